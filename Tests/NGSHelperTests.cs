/*
 * Builds a small indexed BAM with samtools and checks pileups, depths, the SNP list and the
 * parsing of a single SAM line into a view. MakeBam writes the reference, the reads and their
 * indexes into a temp folder and sets process-wide environment variables that stay set for later
 * facts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Xunit;

namespace Tests
{
	public class NGSHelperTests
	{
		/// <summary>
		/// The SAM header declares this sequence as chr1 of length 60.
		/// </summary>
		const string Reference = "CAGATTTTCATATTATGCAGAAAATCTACTTCGCCTGATACGAGTCGGTTATCTTCGGAT";

		// Five reads on chr1: r2 (reverse strand) has G for A at position 10, r3 an insertion of GG
		// after position 12, r4 a base of quality 2 at position 12, r5 mapping quality 0.
		static string MakeBam(string folder)
		{
			string samtools = Environment.GetEnvironmentVariable("SAMTOOLS");
			if (samtools == null)
			{
				// Takes the first PATH entry holding a samtools file; First throws when none
				// exists, failing the fact.
				samtools = Environment.GetEnvironmentVariable("PATH").Split(':').Select(x => x + "/samtools").First(File.Exists);
				Environment.SetEnvironmentVariable("SAMTOOLS", samtools);
			}
			Environment.SetEnvironmentVariable("SAMTOOLS_GENOME", folder + "/ref.fa");
			File.WriteAllText(folder + "/ref.fa", ">chr1\n" + Reference + "\n");
			string sam = "@HD\tVN:1.6\tSO:coordinate\n@SQ\tSN:chr1\tLN:60\n";
			// Each entry is name, flag, 1-based position, mapping quality, CIGAR, sequence and
			// qualities; they are listed by start position because the header declares coordinate
			// order.
			foreach (string read in new[] {
				"r1\t0\t1\t60\t20M\t" + Reference.Substring(0, 20) + "\t" + new string('I', 20),
				"r5\t0\t3\t0\t10M\t" + Reference.Substring(2, 10) + "\t" + new string('I', 10),
				"r2\t16\t5\t60\t20M\t" + Reference.Substring(4, 5) + "G" + Reference.Substring(10, 14) + "\t" + new string('I', 20),
				"r3\t0\t8\t60\t5M2I10M\t" + Reference.Substring(7, 5) + "GG" + Reference.Substring(12, 10) + "\t" + new string('I', 17),
				"r4\t0\t8\t60\t10M\t" + Reference.Substring(7, 10) + "\tIIII#IIIII" })
			{
				string[] parts = read.Split('\t');
				// Fills the mate fields with "*", 0 and 0 to make the 11 mandatory SAM columns.
				sam += string.Join("\t", parts[0], parts[1], "chr1", parts[2], parts[3], parts[4], "*", "0", "0", parts[5], parts[6]) + "\n";
			}
			File.WriteAllText(folder + "/reads.sam", sam);
			// The reference index, BAM and BAM index are built in this order because indexing
			// needs the finished BAM.
			FileIOHelper.Execute(samtools, "faidx " + folder + "/ref.fa");
			FileIOHelper.Execute(samtools, "view -b -o " + folder + "/reads.bam " + folder + "/reads.sam");
			FileIOHelper.Execute(samtools, "index " + folder + "/reads.bam");
			return folder + "/reads.bam";
		}

		[Fact]
		public void PileupsAndDepthsOfRegion()
		{
			string bam = MakeBam(ToolTests.TempFolder());
			var regions = new BEDFile();
			regions.AddLine("chr1", 0, 30);

			List<NGSHelper.Pileup> pileups = NGSHelper.CreatePileups(bam, regions);
			// Positions run only to 24, the last base r2 covers, not to the region end of 30.
			Assert.Equal(Enumerable.Range(1, 24), pileups.Select(x => x.pos));
			NGSHelper.Pileup pileup = NGSHelper.FindPileup("chr1", 10, pileups);
			// Reads are listed by start; r2's reverse-strand base is lowercase.
			Assert.Equal("AgAA", pileup.bases);
			Assert.Equal(0.25, pileup.GetFrequency('a', 'G'));
			// A missing position yields a pileup with pos -1, not null.
			Assert.Equal(-1, NGSHelper.FindPileup("chr1", 40, pileups).pos);
			// Index 7 is position 8, as the list starts at position 1.
			Assert.Equal("TtTT", pileups[7].bases);
			Assert.Equal("GgG", pileups[19].bases);
			pileup = pileups[11];
			// r4's quality-2 base is dropped here, leaving depth 3, and r3's GG insertion after
			// this base appears as "+2GG".
			Assert.Equal("AaA", pileup.bases);
			Assert.Equal(3, pileup.depth);
			Assert.Equal(new[] { "+2GG" }, pileup.indels);

			List<NGSHelper.Pileup> depths = NGSHelper.CreateDepths(bam, regions);
			Assert.Equal(Enumerable.Range(1, 24), depths.Select(x => x.pos));
			// Positions 1 to 4 have depth 1 because r5, with mapping quality 0, is not counted;
			// position 12 drops to 3 because of r4's low-quality base.
			Assert.Equal(new[] { 1, 1, 1, 1, 2, 2, 2, 4, 4, 4, 4, 3, 4, 4, 4, 4, 4, 3, 3, 3, 2, 2, 1, 1 }, depths.Select(x => x.depth));
		}

		[Fact]
		public void SNPsOfAllOrOneChromosome()
		{
			Assert.Equal(7, NGSHelper.GetSNPs().Count);
			List<List<string>> snps = NGSHelper.GetSNPs("chr1");
			Assert.Equal(3, snps.Count);
			// Each SNP row's second column is one less than its third, a 0-based start with a
			// 1-based end.
			Assert.All(snps, x => Assert.Equal(new[] { "chr1", (Convert.ToInt32(x[2]) - 1).ToString() }, x.Take(2)));
		}

		[Fact]
		public void ViewOfReadWithDeletion()
		{
			// Read at 100: GGTA, then 104 and 105 deleted, then TCACACAG at 106 to 113.
			NGSHelper.View view = NGSHelper.ExtractView("r1\t0\tchr1\t100\t60\t4M2D8M\t=\t300\t200\tGGTATCACACAG\tIIIIII+IIIII");
			// Deleted reference bases 104 and 105 appear as '-'.
			Assert.Equal("TA--TCA", view.GetGenotype("chr1", 102, 108));
			// Qualities are Phred+33: '+' (43) gives 10 for the base at 108.
			Assert.Equal(10, view.GetQuality("chr1", 108));
			Assert.Null(view.GetQuality("chr1", 104));
			// The span is inclusive, 100 to 113, as 4M2D8M covers 14 reference bases.
			Assert.True(view.Overlap("chr1", 100) && view.Overlap("chr1", 113));
			Assert.False(view.Overlap("chr1", 99) || view.Overlap("chr1", 114) || view.Overlap("chr2", 100));
			// Bases 107 to 112 read CACACA, three copies of CA.
			Assert.Equal(3, view.CountRepeats("CA", "chr1", 107, 112));
			// A line with too few fields yields a view with pos -1.
			Assert.Equal(-1, NGSHelper.ExtractView("r1\t0\tchr1\t100").pos);
		}
	}
}
