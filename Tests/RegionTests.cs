/*
 * Tests BEDFile loading, sorting, merging, subtracting and extending, building regions from a
 * variant table, and ChrIndex creation, loading and lookup on a sorted TSV file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Xunit;

namespace Tests
{
	public class RegionTests
	{
		static string Lines(BEDFile bed)
		{
			return string.Join(" ", bed.Lines.Select(x => x.ToString()));
		}

		[Fact]
		public void BedLoadSortMergeSubtractAndExtend()
		{
			string file = ToolTests.TempFolder() + "/regions.bed";
			// The track and browser lines are skipped when loading.
			File.WriteAllText(file, "track name=x\nbrowser position chr1\nchr2\t5\t10\tname\nchr1\t10\t20\nchr1\t0\t10\nchr1\t5\t12\nchr1\t30\t40\n");
			var bed = new BEDFile();
			bed.Load(file);
			// Overlapping lines are counted separately before merging: 5 + 10 + 10 + 7 + 10 = 42.
			Assert.Equal(42, bed.BaseCount());
			Assert.Equal(new[] { "1", "2" }, bed.Chromosomes());
			bed.Sort();
			// Starts are stored 0-based and printed 1-based, so 0-10 shows as chr1:1-10.
			Assert.Equal("chr1:1-10 chr1:6-12 chr1:11-20 chr1:31-40 chr2:6-10", Lines(bed));
			bed.Merge();
			Assert.Equal("chr1:1-20 chr1:31-40 chr2:6-10", Lines(bed));
			var cut = new BEDFile();
			cut.AddLine("chr1", 5, 8);
			cut.AddLine("chr1", 35, 50);
			bed.Subtract(cut);
			// Cutting 5-8 out of chr1 0-20 leaves 0-5 in place and appends the right piece 8-20 at
			// the end.
			Assert.Equal("chr1:1-5 chr1:31-35 chr2:6-10 chr1:9-20", Lines(bed));
			bed.Extend(3);
			// Starts are clamped at 0: 0-5 widened by 3 becomes 0-8, printed 1-8.
			Assert.Equal("chr1:1-8 chr1:28-38 chr2:3-13 chr1:6-23", Lines(bed));

			File.WriteAllText(file, "chr1\t10\n");
			// A line with only two fields raises InvalidDataException.
			Assert.Throws<InvalidDataException>(() => bed.Load(file));

			var variants = new TSVFile();
			variants.AddColumn("chr", new List<string> { "chr1", "chr1" });
			variants.AddColumn("start", new List<string> { "100", "200" });
			variants.AddColumn("end", new List<string> { "100", "201" });
			variants.AddColumn("ref", new List<string> { "A", "-" });
			variants.AddColumn("obs", new List<string> { "G", "TT" });
			// Only the insertion (ref "-") is widened by 5 on each side; the single-base
			// substitution stays 100-100.
			Assert.Equal("chr1:100-100 chr1:195-206", Lines(BEDFile.FromVariantList(variants, 5)));
		}

		[Fact]
		public void ChrIndexCreateLoadAndFindLines()
		{
			string file = ToolTests.TempFolder() + "/db.tsv";
			string content = "#chr\tstart\tend\n";
			// The third chr1 line spans 30-80, so it overlaps queries beyond the lines that follow
			// it.
			for (int i = 1; i <= 8; ++i) content += "chr1\t" + (10 * i) + "\t" + (10 * i + (i == 3 ? 50 : 5)) + "\n";
			for (int i = 1; i <= 4; ++i) content += "chr2\t" + i + "\t" + i + "\n";
			File.WriteAllText(file, content);

			new ChrIndex().Create(file, 0, 1, 2, '#', 3);
			Assert.True(ChrIndex.IsUpToDate(file));
			var index = new ChrIndex();
			index.Load(file);
			Assert.Equal(new[] { "chr1\t20\t25" }, index.FindLines("chr1", 22, 24));
			// The chromosome matches without its "chr" prefix, and the long 30-80 line is found
			// although it starts before 35.
			Assert.Equal(new[] { "chr1\t30\t80", "chr1\t40\t45", "chr1\t50\t55", "chr1\t60\t65" }, index.FindLines("1", 35, 62));
			Assert.Equal(new[] { "chr2\t3\t3", "chr2\t4\t4" }, index.FindLines("chr2", 3, 9));
			// Opening with FileShare.None succeeds, so no handle to the file stays open after
			// indexing and loading.
			new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();

			File.AppendAllText(file, "chr2\t5\t5\n");
			Assert.False(ChrIndex.IsUpToDate(file));
			File.AppendAllText(file, "chr2\t1\t1\n");
			// A start of 1 after 5 on chr2 makes Create throw.
			var e = Assert.Throws<Exception>(() => new ChrIndex().Create(file, 0, 1, 2, '#', 3));
			Assert.Contains("not sorted according to start position", e.Message);
		}
	}
}
