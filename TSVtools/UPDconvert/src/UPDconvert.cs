/*
 * Converts a tab-separated genotype file and a comma-separated annotation file into one
 * tab-separated text file. The genotype file's first non-blank, non-'#' line is read as a header
 * to find the father, mother and child columns. Each later row keeps its first column as a key
 * plus those three calls. The annotation file maps keys to two position fields, and the output is
 * then written in genotype-file order, dropping genotypes whose key has no annotation.
 */
using System;
using System.IO;
using Common;
using System.Collections.Generic;

namespace TSVtools
{
	class UPDconvert : ToolBase
	{
		/// <summary>
		/// Registers the six named parameters that ExecInternal later reads from the parsed
		/// dictionary by these same keys.
		/// </summary>
		public UPDconvert () : base
			(
				"UPDconvert",
				"Converts Affymetrix genotype files to UPDtool input format.",
				"Converts Affymetrix genotype files to UPDtool input format."
			)
		{
			AddInfile("geno","Affymetrix genotype file.");
			AddInfile("anno","Affymetrix annotation file.");
			AddOutfile("out","Output file TSV format.");
			AddString("father", "ID of father in genotype file");
			AddString("mother", "ID of mother in genotype file");
			AddString("child", "ID of child in genotype file");
		}

		public override void ExecInternal (Dictionary<string, string> parsed)
		{
			// Parse genotypes
			Console.WriteLine("Parsing genotype file");
			List<string[]> genotypes = new List<string[]>();
			using (FileStream file = new FileStream(parsed["geno"], FileMode.Open, FileAccess.Read))
			using (StreamReader reader = new StreamReader(file))
			{
				string fa = parsed["father"];
				string mo = parsed["mother"];
				string ch = parsed["child"];
				int index_fa = -1;
				int index_mo = -1;
				int index_ch = -1;
				
				bool first = true;
				string line;
				
				while ((line = reader.ReadLine()) != null)
				{
					// Blank and '#' lines are skipped before the header check, so the header is
					// the first line that is neither.
					if (line == "" || line[0] == '#')
						continue;
					
					string[] row = line.TrimEnd('\n').Split('\t');
					
					if (first)
					{
						int index = 0;
						foreach (string entry in row)
						{
							if (entry.Contains(".chp Call"))
							{
								// Matching is by substring and tested in the order father, mother,
								// child, so a header containing two of the IDs counts only for the
								// first role it matches.
								if (entry.Contains(fa))
								{
									if (index_fa != -1)
										throw new FileLoadException("Sample-ID not unique! Sample '" + fa + "' was found in at least two columns: Column " + index_fa + " and " + index + ".\n");
									index_fa = index;
									Console.WriteLine("  Column index father: " + index);
								}
								else if (entry.Contains(mo))
								{
									if (index_mo != -1)
										throw new FileLoadException("Sample-ID not unique! Sample '" + mo + "' was found in at least two columns: Column " + index_mo + " and " + index + ".\n");
									index_mo = index;
									Console.WriteLine("  Column index mother: " + index);
								}
								else if (entry.Contains(ch))
								{
									if (index_ch != -1)
										throw new FileLoadException("Sample-ID not unique! Sample '" + ch + "' was found in at least two columns: Column " + index_ch + " and " + index + ".\n");
									index_ch = index;
									Console.WriteLine("  Column index child: " + index);
								}
							}
							index++;
						}
						// Parsing stops with an error unless all three roles were found in the
						// header line.
						if (index_fa == -1 || index_mo == -1 || index_ch == -1)
							throw new FileLoadException("Could not determine all column indices in genotype file header line:\n" + line);
						first = false;
						continue;
					}
					
					// Column 0 becomes the key looked up in the annotation dictionary when
					// writing.
					genotypes.Add ( new string[] {
					              row[0],				// Position
					              row[index_fa],		// Father
					              row[index_mo],		// Mother
					              row[index_ch]			// Child
					});
				}
			}
			Console.WriteLine("  Parsed " + genotypes.Count + " genotypes");
			
			// Parse annotation
			Console.WriteLine("Parsing annotation file");
			Dictionary<string, string[]> positions = new Dictionary<string, string[]>();
			using (FileStream file = new FileStream(parsed["anno"], FileMode.Open, FileAccess.Read))
			using (StreamReader reader = new StreamReader(file))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.StartsWith("\"S"))
					{
						// Only the first 70 characters are used: quotes are removed and the rest
						// is split on commas, so field 0 is the key and fields 2 and 3 are kept.
						string[] fields = line.Substring(0,70).Replace("\"","").Split(',');
						// A repeated key makes Dictionary.Add throw an ArgumentException.
						if (fields[2] != "---")
							positions.Add(fields[0], new string[] {fields[2], fields[3]});
					}
				}
			}
			Console.WriteLine("  Parsed " + positions.Count + " positions");
			
			// Write output
			Console.WriteLine("Writing output file");
			using (Stream output = new FileStream(parsed["out"], FileMode.Create))
			using (StreamWriter writer = new StreamWriter(output))
			{
				foreach (string[] genotype in genotypes)
				{
					// Genotypes whose key has no annotation entry are silently left out of the
					// output.
					if (positions.ContainsKey(genotype[0]))
					{
						string[] position = positions[genotype[0]];
						writer.WriteLine(string.Format("chr{0}\t{1}\t{2}\t{3}\t{4}", position[0], position[1], genotype[1], genotype[2], genotype[3])); 
					}
				}
			}
			Console.WriteLine("Finished");
		}

		/// <summary>
		/// Returns whatever Exec returns as the process exit code.
		/// </summary>
		public static int Main(string [] args)
		{
			UPDconvert obj = new UPDconvert();
			return obj.Exec(args);
		}
	}
}
