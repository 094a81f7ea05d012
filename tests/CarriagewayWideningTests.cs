/*
 * These tests run Host.exe under mono in a fresh temp folder for each test, calling four proxy
 * methods and expecting one output line per call. They also check that the proxy DLL is rebuilt
 * from the template only when the template's write time is newer, that a template which fails to
 * compile fails the run and removes the DLL, and that an existing DLL still serves the calls once
 * the template is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Subassembly.Tests
{
	/// <summary>
	/// The proxy's static constructor runs once per process, so each test runs mono Host.exe in a
	/// fresh folder of its own.
	/// </summary>
	public class CarriagewayWideningTests : IDisposable
	{
		/// <summary>
		/// These names are passed as the host's arguments and split on spaces for the expected
		/// output, so their order here is the order of the expected lines.
		/// </summary>
		private const string Calls = "GetLogicalNames GetInputParameters GetOutputParameters Draw";

		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own unique folder.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		private readonly string _proxyDll;

		private readonly string _template;

		public CarriagewayWideningTests()
		{
			Directory.CreateDirectory(_folder);
			foreach (string file in new[] { "Host.exe", "Carriageway_Widening.dll", "ProxyDllTemplate.tpl" })
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_folder, file));
			_proxyDll = Path.Combine(_folder, "373e3ecf4a43407d8a4a84eb20b5be13_Proxy.dll");
			_template = Path.Combine(_folder, "ProxyDllTemplate.tpl");
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private string RunCalls(out int exitCode)
		{
			var startInfo = new ProcessStartInfo("mono", "Host.exe " + Calls)
			{
				WorkingDirectory = _folder,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			using (Process process = Process.Start(startInfo))
			{
				// Stderr is appended to stdout so that compile errors reach the Contains check.
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				return output;
			}
		}

		private void AssertCallsComeThrough()
		{
			string output = RunCalls(out int exitCode);
			Assert.Equal(0, exitCode);
			var expected = Calls.Split(' ').Select(name => name + " Carriageway_Widening 373e3ecf4a43407d8a4a84eb20b5be13 13.3.854.0");
			// RemoveEmptyEntries drops the empty piece after the final newline, so the output must
			// be exactly four lines in call order.
			Assert.Equal(expected, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void CallsComeThroughTheCompiledProxy()
		{
			AssertCallsComeThrough();
			Assert.True(File.Exists(_proxyDll));
		}

		[Fact]
		public void ProxyDllIsRebuiltOnlyWhenTheTemplateIsNewer()
		{
			AssertCallsComeThrough();
			var earlier = new DateTime(2020, 1, 1);
			// Giving both files the same time means the template is not newer, so the next run
			// must leave the DLL's write time unchanged.
			File.SetLastWriteTime(_proxyDll, earlier);
			File.SetLastWriteTime(_template, earlier);
			AssertCallsComeThrough();
			Assert.Equal(earlier, File.GetLastWriteTime(_proxyDll));

			File.SetLastWriteTime(_template, earlier.AddDays(1));
			AssertCallsComeThrough();
			Assert.True(File.GetLastWriteTime(_proxyDll) > earlier.AddDays(1));
		}

		[Fact]
		public void TemplateThatDoesNotCompileFailsTheRunAndLeavesNoDll()
		{
			// The DLL is written older than the template, so a rebuild is forced and the test can
			// see that the old build is removed.
			File.WriteAllText(_proxyDll, "earlier build");
			File.SetLastWriteTime(_proxyDll, new DateTime(2020, 1, 1));
			// The unclosed brace makes the template fail to compile.
			File.WriteAllText(_template, "public class %SubassemblyClassName_Proxy% {");
			string output = RunCalls(out int exitCode);
			Assert.NotEqual(0, exitCode);
			Assert.Contains("Failed to compile assembly from source!", output);
			Assert.False(File.Exists(_proxyDll));
		}

		[Fact]
		public void ExistingProxyDllIsUsedWhenTheTemplateIsGone()
		{
			AssertCallsComeThrough();
			File.Delete(_template);
			AssertCallsComeThrough();
		}
	}
}
