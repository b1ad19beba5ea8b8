/*
 * Holds genomic regions as chromosome, start and end triples in a list, read from and written to
 * tab-separated BED text, with "-" meaning standard input or output. Load passes each parsed line
 * to AddLine, which checks the coordinates before building a Line. Sort, Merge, Extend and
 * Subtract then rewrite the list in place. Line objects are shared by reference, so Merge, Extend
 * and Subtract change objects that callers may still hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common
{
	public class BEDFile
	{
		public BEDFile()
		{
			this.Lines = new List<Line>(100);
		}

		public void Load(string filename)
		{
			this.Clear();

			Stream stream = null;
			if (filename == "-")
			{
				stream = Console.OpenStandardInput();
			}
			else
			{
				stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
			}

			// Blank and header lines are counted too, so the number in the error message matches
			// the file's own line numbering.
			int line_count = 0;
			using (StreamReader reader = new StreamReader(stream))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					++line_count;
					if (line.Trim().Length == 0)
					{
						continue; //ignore empty lines
					}
					if (line.StartsWith("track") || line.StartsWith("browser"))
					{
						continue;
					}

					string[] parts = line.Split(new char[] { '\t' });
					if (parts.Length < 3)
					{
						throw new InvalidDataException("BED file '" + filename + "' line " + line_count + " contains " + parts.Length + " elements, but at least 3 elements are required.");
					}

					this.AddLine(parts[0], parts[1], parts[2]);
				}
			}
		}

		public void Store(string filename)
		{
			Stream stream = null;
			if (filename == "-")
			{
				stream = Console.OpenStandardOutput();
			}
			else
			{
				stream = new FileStream(filename, FileMode.Create);
			}

			using (StreamWriter writer = new StreamWriter(stream))
			{
				foreach (Line line in this.Lines)
				{
					writer.Write(line.Chrom + "\t" + line.Start + "\t" + line.End + "\n");
				}
			}
		}

		public void AddLine(Line line)
		{
			this.Lines.Add(line);
		}

		public void AddLine(string chr, int start, int end)
		{
			this.AddLine(new Line(chr, start, end));
		}

		public void AddLine(string chr, string start, string end)
		{
			if (!ConversionHelper.StringRepresentsInteger(start))
			{
				throw new InvalidDataException("Unparsable start position '" + start + "' in BED file line.");
			}
			if (!ConversionHelper.StringRepresentsInteger(end))
			{
				throw new InvalidDataException("Unparsable end position '" + end + "' in BED file line.");
			}

			this.AddLine(chr, Convert.ToInt32(start), Convert.ToInt32(end));
		}

		public void Clear()
		{
			this.Lines.Clear();
		}

		public long BaseCount()
		{
			// Sums End minus Start for each line, so overlapping lines count their shared bases
			// once per line; for example, [10,20) and [15,25) give 20, not 15.
			return this.Lines.Sum(x => x.End - x.Start);
		}

		public List<string> Chromosomes()
		{
			List<string> chromosomes = this.Lines.Select(line => line.Chrom.Replace("chr", "")).Distinct().ToList();
			chromosomes.Sort();
			return chromosomes;
		}

		public void Sort()
		{
			// Chromosomes are ordered as strings, so "chr10" sorts before "chr2". Within a
			// chromosome OrderBy is stable, so lines with equal starts keep their existing order.
			var grouping = this.Lines.GroupBy(x => x.Chrom).OrderBy(x => x.Key);
			List<Line> lines = new List<Line>(this.Lines.Count);
			foreach (var group in grouping)
			{
				foreach (Line line in group.OrderBy(x => x.Start))
				{
					lines.Add(line);
				}
			}
			this.Lines = lines;
		}

		public bool IsSorted()
		{
			for (int index = 0; index < this.Lines.Count - 1; ++index)
			{
				int comparison = String.Compare(this.Lines[index].Chrom, this.Lines[index + 1].Chrom);
				if (comparison > 0)
				{
					return false;
				}
				else if (comparison == 0 && this.Lines[index].Start > this.Lines[index + 1].Start)
				{
					return false;
				}
			}
			return true;
		}

		public void Merge()
		{
			// ToArray materialises the groups before Lines.Clear(); a lazy grouping would read the
			// already cleared list and yield nothing.
			var grouping = this.Lines.GroupBy(x => x.Chrom).ToArray();
			this.Lines.Clear();
			foreach (var group in grouping)
			{
				Line[] lines = group.OrderBy(x => x.Start).ToArray();
				// Each overlapping or touching pair is folded into the later line, which then
				// takes part in the next comparison. Example: [10,20), [15,30), [30,40) becomes
				// [10,30) after the first step and [10,40) after the second, with the first two
				// lines marked.
				for (int index = 0; index < lines.Count() - 1; ++index)
				{
					if (lines[index].End >= lines[index + 1].Start)
					{
						lines[index + 1].Start = Math.Min(lines[index].Start, lines[index + 1].Start);
						lines[index + 1].End = Math.Max(lines[index].End, lines[index + 1].End);
						lines[index].Start = -1; //mark line to be deleted later
					}
				}

				// Groups keep the order in which each chromosome first appeared, so the result is
				// sorted within a chromosome but not across chromosomes.
				this.Lines.AddRange(lines.Where(x => x.Start != -1));
			}
		}

		public bool IsMerged()
		{
			var grouping = this.Lines.GroupBy(x => x.Chrom);
			foreach (var group in grouping)
			{
				Line[] lines = group.OrderBy(x => x.Start).ToArray();
				for (int index = 0; index < lines.Count() - 1; ++index)
				{
					// This uses > where Merge uses >=, so touching lines such as [10,20) and
					// [20,30) pass as merged even though Merge would join them.
					if (lines[index].End > lines[index + 1].Start)
					{
						return false;
					}
				}
			}
			return true;
		}

		public List<Line> Lines
		{
			get;
			protected set;
		}

		public int Count()
		{
			return this.Lines.Count;
		}

		public static BEDFile FromVariantList(TSVFile input, int indel_window = 0)
		{
			BEDFile file = new BEDFile();
			foreach (List<string> line in input.Data)
			{
				string chr = line[0];
				int pos = Convert.ToInt32(line[1]);
				int size = Convert.ToInt32(line[2]);
				string allele1 = line[3];
				string allele2 = line[4];

				if (allele1 != "-" && allele2 != "-")
				{
					file.AddLine(chr, pos - 1, size);
				}
				else
				{
					file.AddLine(chr, Math.Max(0, pos - 1 - indel_window), size + indel_window);
				}
			}
			return file;
		}

		public void Extend(int bases)
		{
			foreach (Line line in this.Lines)
			{
				// Start is clamped at 0 while End grows without bound, so extending [3,10) by 5
				// gives [0,15).
				line.Start = Math.Max(0, line.Start - bases);
				line.End = line.End + bases;
			}
		}

		//substracts the bed lines of given bed file from this one
		public void Subtract(BEDFile file2)
		{
			// Merging makes this file's lines disjoint before cutting. file2 may itself be
			// rewritten in place by its own Merge.
			if (!this.IsMerged())
			{
				this.Merge();
			}
			if (!file2.IsMerged())
			{
				file2.Merge();
			}

			foreach (Line line2 in file2.Lines)
			{
				for (int i = 0; i < this.Lines.Count; ++i)
				{
					if (!this.Lines[i].Overlap(line2))
					{
						continue;
					}

					// The four cases against a line [10,50): line2 [0,60) empties it to [0,0),
					// which RemoveAll drops at the end; [20,30) keeps [10,20) and appends [30,50);
					// [40,60) cuts it to [10,40); [0,20) cuts it to [20,50).
					if (line2.Start <= this.Lines[i].Start && line2.End >= this.Lines[i].End) //delete complete line
					{
						this.Lines[i].Start = 0;
						this.Lines[i].End = 0;
					}
					else if (line2.Start > this.Lines[i].Start && line2.End < this.Lines[i].End) //split line in two
					{
						// The appended piece sits past i, so the loop reaches it too, but it
						// starts at line2.End and so never overlaps line2. The list is left
						// unsorted.
						this.AddLine(line2.Chrom, line2.End, this.Lines[i].End);
						this.Lines[i].End = line2.Start;
					}
					else if (line2.Start > this.Lines[i].Start) //cut end of line
					{
						this.Lines[i].End = line2.Start;
					}
					else //cut start of line
					{
						this.Lines[i].Start = line2.End;
					}
				}
			}

			this.Lines.RemoveAll(x => x.Length() == 0);
		}

		public class Line
		{
			public Line(string chr, int start, int end)
			{
				if (start < 0)
				{
					throw new ArgumentException("BED file lines must not contain start positions below 0. Could not create line with start position '" + start + "'.");
				}
				if (end <= start)
				{
					throw new ArgumentException("BED file lines must not contain empty regions. Could not create line with start position '" + start + "' and end position '" + end + "'.");
				}

				this.Chrom = chr;
				this.Start = start;
				this.End = end;
			}

			public string Chrom
			{
				get;
				set;
			}

			public int Start
			{
				get;
				set;
			}

			public int End
			{
				get;
				set;
			}

			public int Length()
			{
				return this.End - this.Start;
			}

			public bool Overlap(Line line2)
			{
				if (this.Chrom != line2.Chrom)
				{
					return false;
				}
				// Coordinates are half-open, so [10,20) and [20,30) do not overlap, because
				// line2.Start equals this.End.
				if (this.Start <= line2.Start && line2.Start >= this.End)
				{
					return false;
				}
				if (this.Start > line2.Start && this.Start >= line2.End)
				{
					return false;
				}
				return true;
			}

			public override string ToString()
			{
				// Prints the 1-based inclusive form: Start 99 and End 200 give "chrom:100-200".
				return this.Chrom + ":" + (Start + 1).ToString() + "-" + End.ToString();
			}
		}
	}
}
