/*
 * Runs UPD detection for every child/father/mother trio in a pedigree file by starting two
 * external programs per trio. The pedigree is loaded, sorted and validated in full before any
 * folder is created, so a bad row stops the run before any output exists. Each trio then gets its
 * own folder. UPDconvert turns the shared genotype and annotation files into a converted table for
 * that child, and UPDtool reads that table along with the threshold and flag options. Both command
 * lines and their standard output are appended, with timestamps, to a log file in the trio's
 * folder.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.IO;
using Common;

namespace TSVtools
{
	/// <summary>
	/// A tool for batch mode processing.
	/// </summary>
	internal class UPDbatch : ToolBase
	{
		/// <summary>
		/// Registers the command-line options. The defaults here only fill in missing values;
		/// ExecInternal later forwards every threshold to UPDtool as the unparsed string from the
		/// parsed dictionary.
		/// </summary>
		public UPDbatch()
		: base("UPDbatch", "Allows batch processing using a pedigree file.", "Allows batch processing using a pedigree file.")
		{
			AddInfile("geno", "Affymetrix genotype file.");
			AddInfile("anno", "Affymetrix annotation file.");
			AddInfile("ped", "Tab-delimited pedigree file.");
			AddString("out", "Output folder.", false);
			AddInt("min_mes", "The minimum number of paternal/maternal mendelian errors in a stretch for processing.", true, 300);
			AddInt("window_size", "The sliding window size for processing streches.", true, 1000);
			AddDouble("min_mes_fraction", "The minimum fraction of mendelian errors in a window to be considered as an UPD.", true, 0.01);
			AddDouble("min_hetero", "The minimum fraction of genotype identity to a parent to classify a stretch as hetero disomy.", true, 0.9);
			AddDouble("min_iso", "The minimum fraction of homozygous genotypes to classify a stretch as iso disomy.", true, 0.85);
			AddDouble("min_mes_paternal", "The minimum fraction of paternal mendelian errors to classify an isodisomic stretch as paternal.", true, 0.8);
			AddDouble("max_mes_paternal", "The maximum fraction of paternal mendelian errors to classify an isodisomic stretch as maternal.", true, 0.2);
			AddFlag("inheritance", "Stores the input data after trimming, sorting and inhertiance determination to the output directory.");
			AddFlag("stretches", "Stores the calcualted sliding window values of each stretch to the output directory.");
			AddFlag("images", "Stores the calcualted sliding window and images for each chromosome.");
		}

		/// <summary>
		/// Works in two passes over the sorted pedigree: the first loop only validates rows, and
		/// the second creates folders and runs the tools.
		/// </summary>
		public override void ExecInternal(Dictionary<string, string> parsed)
		{
			// Open pedigree file
			Console.WriteLine();
			Console.WriteLine("Loading pedigree file.");
			TSVFile ped = new TSVFile();
			ped.Load(parsed["ped"]);

			// Validate pedigree file
			Console.WriteLine("Validating pedigree file.");
			int child_col = ped.GetColumnIndex("child", true);
			int father_col = ped.GetColumnIndex("father", true);
			int mother_col = ped.GetColumnIndex("mother", true);
			// Sorting puts identical trios on adjacent rows, which the duplicate check below needs
			// because it compares each row only with the row before it.
			ped.Sort(new List<int>() { child_col, father_col, mother_col });

			for (int i = 0; i < ped.RowCount(); ++i)
			{
				List<string> row = ped.Data[i];
				// Check for illegal chars in out folder
				string outfolder = parsed["out"] + "/" + row[child_col] + "_" + row[father_col] + "_" + row[mother_col];
				// The whole folder path, including the out option, is checked here. The trio names
				// are checked separately below.
				char[] chars = Path.GetInvalidPathChars();
				foreach (char c in chars)
				{
					if (outfolder.Contains(c)) throw new ArgumentException("Illegal char '" + c + "' in ped-file. Cannot create outfolder '" + outfolder + "'. Aborting!");
				}

				// Check in trio
				chars = Path.GetInvalidFileNameChars();
				// The three names are joined into one folder name, so they are also checked
				// against invalid file-name characters. This set includes path separators, which
				// the path-character check above accepts.
				foreach (char c in chars)
				{
					if (row[child_col].Contains(c) || row[father_col].Contains(c) || row[mother_col].Contains(c))
						throw new ArgumentException("Illegal char '" + c + "' in trio '" + row[child_col] + " " + row[father_col] + " " + row[mother_col] + "'. Aborting!");
				}

				// Check for output folder
				if (Directory.Exists(outfolder))
					throw new ArgumentException("Folder " + outfolder + " already exists. Aborting!");

				// Check for duplicates in pedigree file
				if (i > 0)
				{
					List<string> previous = ped.Data[i - 1];
					// For example, rows "c1,f1,m1" and "c1,f1,m1" end up next to each other after
					// sorting and are rejected here. "c1,f1,m1" followed by "c1,f2,m1" passes.
					if (row[child_col] == previous[child_col] && row[father_col] == previous[father_col] && row[mother_col] == previous[mother_col])
						throw new ArgumentException("Duplicate entry " + row[child_col] + "_" + row[father_col] + "_" + row[mother_col] + ". Aborting!");
				}
			}
			Console.WriteLine("Finished.");

			// Iterate over pedigree trios
			for (int i = 0; i < ped.RowCount(); ++i)
			{
				List<string> row = ped.Data[i];
				Console.WriteLine();
				Console.WriteLine("Trio " + row[child_col] + ", " + row[father_col] + ", " + row[mother_col]);
				// This must be built the same way as outfolder in the validation loop, or the
				// existence check would have tested a different folder.
				string datadir = parsed["out"] + "/" + row[child_col] + "_" + row[father_col] + "_" + row[mother_col];
				string log = datadir + "/" + row[child_col] + "_" + row[father_col] + "_" + row[mother_col] + ".log";

				// Create folder
				Console.WriteLine("  Creating folder '" + datadir + "'");
				Directory.CreateDirectory(datadir);

				// Run UPDconvert
				string current_dir = AppDomain.CurrentDomain.BaseDirectory + "/";
				// The same two output strings are passed by ref to both tool runs. The UPDtool log
				// uses whatever stdout_string holds after the second call.
				string stdout_string = "";
				string stderr_string = "";
				string cmd = "";
				string args = "";
				string log_temp = "";
				Console.WriteLine("  Converting trio for UPDtool");

				// Find suitable tool binary
				if (File.Exists(current_dir + "UPDconvert.exe"))
				{
					// The ".exe" name is tried before the bare name. Both are looked up in the
					// program's base directory, not the working directory.
					cmd = current_dir + "UPDconvert.exe";
				}
				else if (File.Exists(current_dir + "UPDconvert"))
				{
					cmd = current_dir + "UPDconvert";
				}
				else
				{
					throw new Exception("Could not find UPDconvert in '" + current_dir + "'.");
				}

				// Compose arguments
				args = "-geno " + QuoteArgument(parsed["geno"]) + " -anno " + QuoteArgument(parsed["anno"]) + " -out " + QuoteArgument(datadir + "/" + row[child_col] + "_conv.tsv") + " -father " + QuoteArgument(row[father_col]) + " -mother " + QuoteArgument(row[mother_col]) + " -child " + QuoteArgument(row[child_col]);

				// Execute
				FileIOHelper.Execute(cmd, args, ref stdout_string, ref stderr_string);

				// Log
				log_temp = "UPDconvert" + "\n" +
					"cmd: " + current_dir + "UPDconvert " + args + "\n" +
					stdout_string;
				// The logged command always reads "UPDconvert" without ".exe", even when the
				// ".exe" binary was found and run.
				Log(log_temp, log);

				// Run UPDtool
				Console.WriteLine("  Detecting UPDs");

				// Find suitable tool binary
				if (File.Exists(current_dir + "UPDtool.exe"))
				{
					cmd = current_dir + "UPDtool.exe";
				}
				else if (File.Exists(current_dir + "UPDtool"))
				{
					cmd = current_dir + "UPDtool";
				}
				else
				{
					throw new Exception("Could not find UPDtool in '" + current_dir + "'.");
				}

				// Compose arguments
				args = "-in " + QuoteArgument(datadir + "/" + row[child_col] + "_conv.tsv") + " -out " + QuoteArgument(datadir + "/" + row[child_col] + "_upd.tsv") +
					" -min_mes " + parsed["min_mes"] + " -window_size " + parsed["window_size"] +
					" -min_mes_fraction " + parsed["min_mes_fraction"] + " -min_hetero " + parsed["min_hetero"] +
					" -min_iso " + parsed["min_iso"] + " -min_mes_paternal " + parsed["min_mes_paternal"] +
					" -max_mes_paternal " + parsed["max_mes_paternal"];
				// Flags arrive as strings, so only the exact value "true" adds the switch to the
				// UPDtool command.
				if (parsed["inheritance"] == "true") args += " -inheritance";
				if (parsed["stretches"] == "true") args += " -stretches";
				if (parsed["images"] == "true") args += " -images";

				// Execute
				FileIOHelper.Execute(cmd, args, ref stdout_string, ref stderr_string);

				// Log
				log_temp = "UPDtool" + "\n" +
					"cmd: " + current_dir + "UPDtool " + args + "\n" +
					stdout_string;
				// Each Log call appends to the file, so the trio's log ends up holding the
				// UPDconvert entry followed by the UPDtool entry.
				Log(log_temp, log);

				// Output status
				Console.WriteLine("Finished trio " + row[child_col] + ", " + row[father_col] + ", " + row[mother_col]);
			}
		}

		/// <summary>
		/// Main.
		/// </summary>
		/// <param name="args">Arguments.</param>
		public static int Main(string[] args)
		{
			UPDbatch instance = new UPDbatch();
			// The value returned by Exec becomes the process exit code.
			return instance.Exec(args);
		}

		/// <summary>
		/// Logs the message with a timestamp.
		/// </summary>
		/// <param name="message">Log message.</param>
		/// <param name="path_to_log">Path to the log file.</param>
		protected void Log(string message, string path_to_log)
		{
			// The timestamp text comes from DateTime's default formatting, so it follows the
			// current culture.
			string time = DateTime.Now + "\t";
			// Only Environment.NewLine sequences get the timestamp inserted after them. For
			// example, "a\r\nb" on Windows becomes "T\ta\r\nT\tb\n", where T is the timestamp; a
			// bare "\n" there would not be prefixed.
			message = time + message.Replace(Environment.NewLine, Environment.NewLine + time) + "\n";
			File.AppendAllText(path_to_log, message);
		}

		/// <summary>
		/// Wraps a value in quotes so it is passed as a single command line argument.
		/// </summary>
		/// <param name="value">Argument value.</param>
		private static string QuoteArgument(string value)
		{
			// A null value is turned into an empty string, so the result is an empty quoted
			// argument ("").
			if (value == null) value = "";
			string escaped = value.Replace("\"", "\\\"");
			// Counts trailing backslashes. For example, "C:\dir\" has one, which is doubled to
			// give "C:\dir\\" in quotes. Otherwise the final backslash would escape the closing
			// quote.
			int trailing = escaped.Length - escaped.TrimEnd('\\').Length;
			return "\"" + escaped + new string('\\', trailing) + "\"";
		}
	}
}
