using System;
using System.IO;
using System.Reflection;

/// <summary>
/// Does the host program's part: loads the proxy assembly from this folder, creates the proxy
/// class by reflection and calls each method named on the command line, in that order.
/// </summary>
internal static class Host
{
	private static void Main(string[] args)
	{
		string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		Assembly proxyAssembly = Assembly.LoadFrom(Path.Combine(currentDirectory, "Carriageway_Widening.dll"));
		Type proxyType = proxyAssembly.GetType("Subassembly.Carriageway_Widening", true);
		object proxy = Activator.CreateInstance(proxyType);

		foreach (string methodName in args)
			proxyType.GetMethod(methodName).Invoke(proxy, null);
	}
}
