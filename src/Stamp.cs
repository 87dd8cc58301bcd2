/*
 * Replaces the value of one "set name=" line in a batch file. Run resets the exit code to 0 and
 * then calls four steps in order. Init stores the arguments, ModifyFileAttributes records the
 * attributes and clears ReadOnly, SearchReplace rewrites the text, and RestoreFileAttributes puts
 * the recorded attributes back, even when SearchReplace fails. Each step wraps a failure in a new
 * exception that names the file. Run prints that message and sets the exit code to 1, so the
 * other steps after it are skipped.
 */
using System;
using System.IO;
using System.Text;

namespace UpdateVSPath
{
	public class Stamp
	{
		private string batchFilePath = string.Empty;
		private string variableName = string.Empty;
		private string variableValue = string.Empty;
		/// <summary>
		/// Written by ModifyFileAttributes and read by RestoreFileAttributes, so the two must run
		/// in that order.
		/// </summary>
		private FileAttributes originalFileAttributes = FileAttributes.Archive;

		public Stamp()
		{
		}

		public void Run(string batchFilePath, string variableName, string variableValue)
		{
			try
			{
				Environment.ExitCode = 0;
				Init(batchFilePath, variableName, variableValue);
				ModifyFileAttributes();
				try
				{
					SearchReplace();
				}
				finally
				{
					RestoreFileAttributes();
				}
			}
			catch (Exception ex)
			{
				Environment.ExitCode = 1;
				Console.WriteLine(ex.Message);
			}
		}

		private void Init(string batchFilePath, string variableName, string variableValue)
		{
			this.batchFilePath = batchFilePath;
			this.variableName = variableName;
			this.variableValue = variableValue;

			// A relative path is joined to the current directory, so "a.bat" run from C:\b becomes
			// C:\b\a.bat.
			if (!Path.IsPathRooted(this.batchFilePath))
			{
				this.batchFilePath = Path.Combine(Environment.CurrentDirectory, this.batchFilePath);
			}
		}

		private void ModifyFileAttributes()
		{
			try
			{
				originalFileAttributes = File.GetAttributes(batchFilePath);

				// Make sure the file is read-write
				if ((originalFileAttributes & FileAttributes.ReadOnly) != 0)
				{
					// Only the ReadOnly bit is cleared, so ReadOnly|Archive becomes Archive.
					FileAttributes fileAttributes = originalFileAttributes & ~FileAttributes.ReadOnly;
					File.SetAttributes(batchFilePath, fileAttributes);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Unable to modify file attributes for {0} file to be read/write - {1}", batchFilePath, ex.Message));
			}
		}

		private void RestoreFileAttributes()
		{
			try
			{
				FileAttributes fileAttributes = File.GetAttributes(batchFilePath);
				if (fileAttributes != originalFileAttributes)
				{
					File.SetAttributes(batchFilePath, originalFileAttributes);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Unable to restore file attributes for {0} file - {1}", batchFilePath, ex.Message));
			}
		}

		private void SearchReplace()
		{
			try
			{
				string fileData = string.Empty;

				using (StreamReader sr = new StreamReader(batchFilePath))
				{
					fileData = sr.ReadToEnd();
				}

				// Search for variable assignment text
				string searchText = string.Format("set {0}=", variableName);

				// Only the first match is changed, and the search is case-sensitive, so "SET
				// name=" is not found.
				int startIndex = fileData.IndexOf(searchText);
				if (startIndex == -1)
				{
					throw new Exception(string.Format("Attribute {0} not found", variableName));
				}

				// Calculate the index of the value to replace
				int replaceValueStart = startIndex + searchText.Length;

				// Calculate the index of the end of the line
				int lineEnd = fileData.IndexOfAny(new char[] { '\r', '\n' }, replaceValueStart);
				// The old value runs up to the next CR or LF, or to the end of the file on a last
				// line. With the value "new", "set a=old\r\nrem" becomes "set a=new\r\nrem".
				if (lineEnd == -1)
				{
					lineEnd = fileData.Length;
				}

				// The whole file is rewritten as ASCII text.
				using (StreamWriter sw = new StreamWriter(batchFilePath, false, Encoding.ASCII))
				{
					sw.Write(fileData.Substring(0, replaceValueStart));
					sw.Write(variableValue);
					sw.Write(fileData.Substring(lineEnd));
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Unable to search/replace {0} file - {1}", batchFilePath, ex.Message));
			}
		}
	}
}
