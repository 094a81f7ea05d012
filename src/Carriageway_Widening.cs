/*
 * Builds a C# assembly at runtime from a template file by filling its placeholder tokens with a
 * class name, a file name and a version, then loads that assembly to get a type and four of its
 * methods. The static constructor does this once per process, before any member is used. It
 * rebuilds the DLL beside this assembly only when the DLL is absent or older than the template,
 * then loads it. Every instance forwards its four public calls, by reflection, to one shared
 * object created from that type.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;

namespace Subassembly
{
	internal class Carriageway_Widening
	{
		private static object _subassemblyProxy = null;

		private static System.Reflection.MethodInfo _DrawMethod = null;

		private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
		
		private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
		
		private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;
		

		/// <summary>
		/// Any exception here leaves the type unusable, and later uses raise a
		/// TypeInitializationException that wraps it.
		/// </summary>
		static Carriageway_Widening()
		{
			string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string dllFile = Path.Combine(currentDirectory, "373e3ecf4a43407d8a4a84eb20b5be13_Proxy.dll");

			string pluginsDirectory = Path.GetDirectoryName(Application.ExecutablePath);
			string templateFile = Path.Combine(pluginsDirectory, "ProxyDllTemplate.tpl");

			// if dll file does not exist or dll file is older than template file, build dll file
			bool needRebuildDll = false;
			if (!File.Exists(dllFile))
				needRebuildDll = true;
			else
			{
				// With an existing DLL and no template, the existing DLL is kept; with neither
				// file, ReadAllText below throws FileNotFoundException.
				if (File.Exists(templateFile))
				{
				DateTime dllDate = File.GetLastWriteTime(dllFile);
				DateTime templateDate = File.GetLastWriteTime(templateFile);
				// This compares local last-write times, so a template edited after the last build
				// forces a rebuild.
				if (dllDate < templateDate)
					needRebuildDll = true;
				}
				else
				{
				}
			}

			if (needRebuildDll)
			{
				string codeText = File.ReadAllText(templateFile);
				string runtimeCodeText = codeText.Replace("%SubassemblyClassName_Proxy%", "Carriageway_Widening");
				runtimeCodeText = runtimeCodeText.Replace("%XamlFileName_Proxy%", "373e3ecf4a43407d8a4a84eb20b5be13");
				runtimeCodeText = runtimeCodeText.Replace("%Version_Proxy%", "13.3.854.0");

				string[] dllReferences = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

				// The old DLL is removed before compiling, so if the compile fails the next run
				// finds no DLL and tries to build again.
				if (File.Exists(dllFile))
					File.Delete(dllFile);

				CompileCodes(runtimeCodeText, dllReferences, dllFile);
			}

			InitializeMethods(dllFile);
		}

		private static void InitializeMethods(string dllFile)
		{
			// A load or lookup failure escapes the static constructor with its cause, as a failed
			// compile does.
			try
			{
				Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
				// The true argument makes GetType throw when the type is missing instead of
				// returning null, and the catch then wraps that error.
				Type classRuntime = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Carriageway_Widening", true);

				_DrawMethod = classRuntime.GetMethod("Draw");

				_GetLogicalNamesMethod = classRuntime.GetMethod("GetLogicalNames");

				_GetInputParametersMethod = classRuntime.GetMethod("GetInputParameters");

				_GetOutputParametersMethod = classRuntime.GetMethod("GetOutputParameters");

				_subassemblyProxy = Activator.CreateInstance(classRuntime);
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Failed to load the proxy class from " + dllFile, ex);
			}
		}

		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
		{
			using (var provider = new Microsoft.CSharp.CSharpCodeProvider())
			{
				// The third argument asks for debug information, and setting GenerateExecutable to
				// false makes the output a library at outputDLLPath.
				var compilerParameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);

				compilerParameters.GenerateExecutable = false;

				System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(compilerParameters, sourceCodes);

				if (results.Errors.HasErrors)
				{
					// The message lists every compiler error, one per line.
					throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
				}
			}
		}

		/// <summary>
		/// Each call passes no arguments and drops any return value, and it goes to the single
		/// static object, so any state that object holds is shared by all instances.
		/// </summary>
		public void Draw()
		{
			_DrawMethod.Invoke(_subassemblyProxy, null);
		}

		public void GetLogicalNames()
		{
			_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
		}

		public void GetOutputParameters()
		{
			_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
		}

		public void GetInputParameters()
		{
			_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
		}


	}

}
