/*
 * Runs the built UpdateVSPath.exe under mono as a user does, in a temporary folder that holds a
 * batch file and a Mono registry folder (MONO_REGISTRY_PATH) written by each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UpdateVSPath
{
	public class UpdateVSPathTests : IDisposable
	{
		/// <summary>
		/// Only the second line holds the value the tool replaces; the CRLF endings let the tests
		/// check that every other line and the line endings come back unchanged.
		/// </summary>
		private const string Batch = "@echo off\r\nset visualStudioDir=old\r\necho %visualStudioDir%\r\n";
		private const string InstallDir = "C:\\VS2003\\Common7\\IDE\\";
		/// <summary>
		/// A fresh random temp folder per instance; xUnit builds a new instance for each test, so
		/// tests never share a batch file or registry.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string batchFile;
		private string output;

		public UpdateVSPathTests()
		{
			batchFile = Path.Combine(folder, "build.bat");
			Directory.CreateDirectory(folder);
			File.WriteAllText(batchFile, Batch);
			WriteRegistry("<value name=\"InstallDir\" type=\"string\">" + InstallDir + "</value>");
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Writes values.xml under the 7.1 key in the Mono registry layout that Run points to;
		/// calling it again replaces every value, and an empty string leaves the key with no
		/// values.
		/// </summary>
		private void WriteRegistry(string values)
		{
			string key = Path.Combine(folder, "registry/LocalMachine/software/microsoft/visualstudio/7.1");
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values>" + values + "</values>");
		}

		private int Run(params string[] args)
		{
			// The assembly path is quoted, but the arguments are joined with plain spaces, so a
			// caller passing a path with spaces must quote it itself.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Stamp).Assembly.Location + "\" " + string.Join(" ", args));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			// Relative names such as "build.bat" resolve against the test folder.
			start.WorkingDirectory = folder;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
			using (Process process = Process.Start(start))
			{
				// Standard output is read to the end before WaitForExit, so a full pipe cannot
				// stall the child; the text stays in output for the assertions.
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Fact]
		public void HelpIsShownWithNoArgumentOrQuestionMark()
		{
			Run();
			Assert.Contains("Usage: UpdateVSPath batchFilePath", output);
			Run("/?");
			Assert.Contains("Usage: UpdateVSPath batchFilePath", output);
		}

		[Fact]
		public void InstallDirReplacesTheValueAndOtherLinesStay()
		{
			Assert.Equal(0, Run("\"" + batchFile + "\""));
			Assert.Equal(Batch.Replace("=old", "=" + InstallDir), File.ReadAllText(batchFile));
			// The second run uses LF-only endings and a relative name, so the rewrite must keep
			// whichever line ending the file already has.
			File.WriteAllText(batchFile, Batch.Replace("\r\n", "\n"));
			Assert.Equal(0, Run("build.bat"));
			Assert.Equal(Batch.Replace("=old", "=" + InstallDir).Replace("\r\n", "\n"), File.ReadAllText(batchFile));
		}

		[Fact]
		public void LastLineWithoutCrlfRunsToTheEndOfTheFile()
		{
			File.WriteAllText(batchFile, "@echo off\r\nset visualStudioDir=old");
			Assert.Equal(0, Run("build.bat"));
			Assert.Equal("@echo off\r\nset visualStudioDir=" + InstallDir, File.ReadAllText(batchFile));
		}

		[Fact]
		public void ReadOnlyFileIsUpdatedAndMadeReadOnlyAgain()
		{
			File.SetAttributes(batchFile, FileAttributes.ReadOnly);
			Assert.Equal(0, Run("build.bat"));
			Assert.Contains(InstallDir, File.ReadAllText(batchFile));
			Assert.True((File.GetAttributes(batchFile) & FileAttributes.ReadOnly) != 0);
		}

		[Fact]
		public void MissingSubkeyOrValueIsReportedAndTheFileIsLeft()
		{
			WriteRegistry(string.Empty);
			Run("build.bat");
			Assert.Contains("Unable to retrieve InstallDir value.", output);
			// Removing the whole visualstudio subkey yields a different message from the missing
			// value; after both runs the batch file must still equal Batch.
			Directory.Delete(Path.Combine(folder, "registry/LocalMachine/software/microsoft/visualstudio"), true);
			Run("build.bat");
			Assert.Contains("Visual Studio subkey does not exist.", output);
			Assert.Equal(Batch, File.ReadAllText(batchFile));
		}

		[Fact]
		public void MissingLineOrFileFailsWithExitCodeOneAndNamesTheFullPath()
		{
			// An uppercase SET line does not count as the target, so the run fails with exit code
			// 1 and the file is left as written.
			File.WriteAllText(batchFile, "SET visualStudioDir=old\r\n");
			Assert.Equal(1, Run("build.bat"));
			Assert.Contains("Attribute visualStudioDir not found", output);
			Assert.Equal("SET visualStudioDir=old\r\n", File.ReadAllText(batchFile));
			Assert.Equal(1, Run("missing.bat"));
			Assert.Contains("Unable to modify file attributes for " + Path.Combine(folder, "missing.bat"), output);
		}
	}
}
