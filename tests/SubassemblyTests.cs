using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Subassembly.Tests
{
	/// <summary>
	/// Runs the stand-in host on the subassembly in a fresh folder, since the static constructor
	/// runs once a process and reads the template beside the executable.
	/// </summary>
	public class SubassemblyTests : IDisposable
	{
		private const string _subassembly = "bb0cb168cea049ffb098bd89b8330eeb.dll";
		private const string _proxy = "bb0cb168cea049ffb098bd89b8330eeb_Proxy.dll";
		private const string _template = "ProxyDllTemplate.tpl";
		private static readonly DateTime _past = new DateTime(2020, 1, 1);

		/// <summary>
		/// A new GUID per test object keeps tests from sharing a proxy or template.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public SubassemblyTests()
		{
			Directory.CreateDirectory(_dir);
			foreach (string file in new[] { "Host.exe", _template, _subassembly })
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_dir, file));
		}

		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

		// Runs the host under mono and returns its exit code and all it printed
		private Tuple<int, string> Run(string methods)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "Host.exe " + _subassembly + " " + methods);
			start.WorkingDirectory = _dir;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process host = Process.Start(start))
			{
				string error = host.StandardError.ReadToEndAsync().Result;
				// Standard error is appended after standard output, so a message is found
				// whichever stream it was written to.
				string output = host.StandardOutput.ReadToEnd() + error;
				host.WaitForExit();
				return Tuple.Create(host.ExitCode, output);
			}
		}

		[Theory]
		[InlineData("Draw")]
		[InlineData("GetLogicalNames")]
		[InlineData("GetInputParameters")]
		[InlineData("GetOutputParameters")]
		public void EachCallAnswersFromTheBuiltProxy(string method)
		{
			Tuple<int, string> run = Run(method);

			Assert.Equal(0, run.Item1);
			// The trimmed output must be exactly this one line: the method name, then the fixed
			// text shown.
			Assert.Equal(method + " bb0cb168cea049ffb098bd89b8330eeb 10.5.604.0", run.Item2.Trim());
		}

		[Theory]
		[InlineData(1, true)]
		[InlineData(0, false)]
		public void ProxyIsRebuiltOnlyWhenTheTemplateIsNewer(int templateSecondsLater, bool rebuilt)
		{
			// No method names are passed, so the host only creates the instance, and the proxy
			// exists before its file times are changed.
			Run("");
			File.SetLastWriteTime(Path.Combine(_dir, _proxy), _past);
			// With 1, the template is one second newer than the proxy, so it is rebuilt and its
			// time moves past _past. With 0, the times are equal and the proxy keeps _past.
			File.SetLastWriteTime(Path.Combine(_dir, _template), _past.AddSeconds(templateSecondsLater));

			Assert.Equal(0, Run("Draw").Item1);
			Assert.Equal(rebuilt, File.GetLastWriteTime(Path.Combine(_dir, _proxy)) > _past);
		}

		[Fact]
		public void TemplateThatDoesNotCompileFails()
		{
			File.WriteAllText(Path.Combine(_dir, _template), "not C#");

			Tuple<int, string> run = Run("Draw");

			Assert.NotEqual(0, run.Item1);
			Assert.Contains("Failed to compile assembly from source!", run.Item2);
		}

		[Fact]
		public void ExistingProxyAnswersWithoutTemplate()
		{
			Run("");
			// With the template gone, the call can only be answered by the proxy already built.
			File.Delete(Path.Combine(_dir, _template));

			Tuple<int, string> run = Run("Draw");

			Assert.Equal(0, run.Item1);
			Assert.Contains("Draw bb0cb168cea049ffb098bd89b8330eeb", run.Item2);
		}
	}
}
