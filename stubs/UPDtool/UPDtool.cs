// Stand-in for UPDtool, the UPD detector that UPDbatch runs; the real program is not part of
// this project. It counts markers and mendelian errors per chromosome and classifies nothing:
// the thresholds and flags are accepted so that UPDbatch's command line runs, and are unused.
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace TSVtools
{
	class UPDtool : ToolBase
	{
		public UPDtool() : base("UPDtool", "Stand-in: counts mendelian errors per chromosome.", "Stand-in: counts mendelian errors per chromosome.")
		{
			AddInfile("in", "UPDconvert output file.");
			AddOutfile("out", "Output TSV file.");
			AddInt("min_mes", "Unused.", true, 300);
			AddInt("window_size", "Unused.", true, 1000);
			AddDouble("min_mes_fraction", "Unused.", true, 0.01);
			AddDouble("min_hetero", "Unused.", true, 0.9);
			AddDouble("min_iso", "Unused.", true, 0.85);
			AddDouble("min_mes_paternal", "Unused.", true, 0.8);
			AddDouble("max_mes_paternal", "Unused.", true, 0.2);
			AddFlag("inheritance", "Unused.");
			AddFlag("stretches", "Unused.");
			AddFlag("images", "Unused.");
		}

		public override void ExecInternal(Dictionary<string, string> parsed)
		{
			TSVFile input = new TSVFile();
			input.Load(parsed["in"]);
			List<string> chrs = new List<string>();
			List<int> markers = new List<int>();
			List<int> errors = new List<int>();
			foreach (List<string> row in input.Data)
			{
				if (chrs.Count == 0 || chrs[chrs.Count - 1] != row[0])
				{
					chrs.Add(row[0]);
					markers.Add(0);
					errors.Add(0);
				}
				markers[chrs.Count - 1]++;
				string f = row[2], m = row[3], c = row[4];
				if (f.Length == 2 && m.Length == 2 && c.Length == 2
					&& !(f.Contains(c[0]) && m.Contains(c[1])) && !(f.Contains(c[1]) && m.Contains(c[0])))
				{
					errors[chrs.Count - 1]++;
				}
			}

			TSVFile output = new TSVFile();
			output.AddColumn("chr", chrs);
			output.AddColumn("markers", markers.ConvertAll(x => x.ToString()));
			output.AddColumn("mendelian_errors", errors.ConvertAll(x => x.ToString()));
			output.Store(parsed["out"]);
			Console.WriteLine("UPDtool: " + input.RowCount() + " markers on " + chrs.Count + " chromosomes, " + errors.Sum() + " mendelian errors");
		}

		public static int Main(string[] args)
		{
			return new UPDtool().Exec(args);
		}
	}
}
