/*
 * Helpers for tool tests. ToolTest runs another tool's Debug build and returns its standard
 * output, compares an output file line by line with an expected one, and checks that an expected
 * file exists and is non-empty. StringHelper builds random strings from a character set.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
	public static class ToolTest
	{
		public static string Execute(string name, string options, bool error_expected=false)
		{
			string std_out_result = "";
			string std_err_result = "";
			// The executable is looked up three directories above the working directory, at
			// name/bin/Debug/name.exe.
			FileIOHelper.Execute(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + name + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + "Debug" + Path.DirectorySeparatorChar + name + ".exe", options, ref std_out_result, ref std_err_result, error_expected);
			return std_out_result;
		}

		public static void CompareFiles(string expected_file, string current_file, char comment_char = '#')
		{
			GZipStream zip_stream = null;
			StreamReader reader = null;
			// Each file is checked for gzip on its own, so a plain expected file can be compared
			// against a gzipped output, or the other way round.
			if (FileIOHelper.IsGZipFile(expected_file))
			{
				zip_stream = new GZipStream(File.OpenRead(expected_file), CompressionMode.Decompress);
				reader = new StreamReader(zip_stream);
			}
			else
			{
				reader = new StreamReader(File.OpenRead(expected_file));
			}
			List<string> ex_lines = new List<string>();
			string line = "";
			// Expected lines are held in memory while the current file is streamed. In both files,
			// blank lines and lines whose very first character is comment_char are skipped.
			while ((line = reader.ReadLine()) != null)
			{
				line = line.TrimEnd(new char[] { '\n', '\r' });
				if (line.Trim().Length == 0)
				{
					continue;
				}
				if (line[0] == comment_char)
				{
					continue;
				}
				ex_lines.Add(line);
			}
			reader.Close();

			if (FileIOHelper.IsGZipFile(current_file))
			{
				zip_stream = new GZipStream(File.OpenRead(current_file), CompressionMode.Decompress);
				reader = new StreamReader(zip_stream);
			}
			else
			{
				reader = new StreamReader(File.OpenRead(current_file));
			}
			int index = 0;
			while ((line = reader.ReadLine()) != null)
			{
				line = line.TrimEnd(new char[] { '\n', '\r' });
				if (line.Trim().Length == 0)
				{
					continue;
				}
				if (line[0] == comment_char)
				{
					continue;
				}
				// index counts only content lines, so the 0-based number in these messages is not
				// the file's line number.
				if (index >= ex_lines.Count)
				{
					reader.Close();
					throw new Exception("Found " + (index + 1) + " or more lines instead of  expected " + ex_lines.Count + " lines in " + current_file + "!");
				}
				if (line != ex_lines[index])
				{
					string error = "Content line " + index + " differs in files!";
					error += "\nExpected file: " + expected_file;
					error += "\nCurrent file : " + current_file;
					error += "\nExpected line: " + ex_lines[index];
					error += "\nCurrent line : " + line;
					reader.Close();
					throw new Exception(error);
				}
				++index;
			}
			reader.Close();

			// This catches a current file that ended early; extra lines were already caught inside
			// the loop.
			if (index != ex_lines.Count)
			{
				throw new Exception("Expected " + ex_lines.Count + " lines instead of " + index + " lines in " + current_file + "!");
			}
		}

		public static void FileNotEmpty(string file)
		{
			if (!File.Exists(file))
			{
				throw new Exception("Missing expected file '" + file + "'!");
			}
			FileInfo file_info = new FileInfo(file);
			if (file_info.Length == 0)
			{
				throw new Exception("Empty expected file '" + file + "'!");
			}
		}
	}

	public static class StringHelper
	{
		public static string Random(int length, string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789")
		{
			var rng = new System.Random();
			// A negative length is clamped to 0, giving an empty string. Each position
			// independently picks one character of chars.
			return new string(Enumerable.Repeat(chars, Math.Max(0, length)).Select(s => s[rng.Next(s.Length)]).ToArray());
		}
	}
}
