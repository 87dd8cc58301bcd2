/*
 * Reads the install folder of Visual Studio .NET 2003 from the local machine's registry and passes
 * it to Stamp, which writes it into the batch file named by the first argument. Each failure
 * prints a message and returns early, closing the registry keys that are open at that point. Any
 * other exception is caught at the end and only its message is printed.
 */
using System;
using Microsoft.Win32;

namespace UpdateVSPath
{
	internal class MainCmdLine
	{
		[STAThread]
		private static void Main(string[] args)
		{
			try
			{
				// Check for Help
				if (args.Length == 0 || args[0] == "/?")
				{
					DisplayHelp();
					return;
				}

				// Open the Visual Studio .NET 2003 key
				RegistryKey localMachine = Registry.LocalMachine;
				RegistryKey visualStudioKey = null;
				try
				{
					// The key is opened without write access because the value is only read.
					visualStudioKey = localMachine.OpenSubKey(
						"Software\\Microsoft\\VisualStudio\\7.1", false);
				}
				catch
				{
					if (visualStudioKey == null)
					{
						Console.WriteLine("An error occurred opening the Visual Studio subkey.");
						localMachine.Close();
						return;
					}
				}

				if (visualStudioKey == null)
				{
					Console.WriteLine("Visual Studio subkey does not exist.");
					localMachine.Close();
					return;
				}

				// Get the Install Directory value
				string visualStudioDir = string.Empty;
				try
				{
					visualStudioDir = (string)visualStudioKey.GetValue("InstallDir");
				}
				catch
				{
					Console.WriteLine("An error occurred reading InstallDir value.");
					visualStudioKey.Close();
					return;
				}

				visualStudioKey.Close();
				localMachine.Close();

				// Error if value doesn't exist
				if (visualStudioDir == null)
				{
					Console.WriteLine("Unable to retrieve InstallDir value.");
					return;
				}

				// Only the first argument is used: the text after "set visualStudioDir=" in that
				// file becomes the folder.
				Stamp stamp = new Stamp();
				stamp.Run(args[0], "visualStudioDir", visualStudioDir);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		private static void DisplayHelp()
		{
			Console.WriteLine(string.Empty);
			Console.WriteLine("UpdateVSPath");
			Console.WriteLine("-----------------");
			Console.WriteLine("Updates the batch file with the install path of Visual Studio.");
			Console.WriteLine(string.Empty);
			Console.WriteLine("Usage: UpdateVSPath batchFilePath");
			Console.WriteLine(string.Empty);
            Console.WriteLine("batchFilePath -  The file path to the batch file to be modified.");
			Console.WriteLine(string.Empty);
		}
	}
}
