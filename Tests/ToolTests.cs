/*
 * Runs the built tools through ToolTest.Execute and checks their files, messages and exit codes:
 * TSVplot image sizes, the shared parameter handling of ToolBase, and the UPDconvert and UPDbatch
 * pipeline on trios from the data folder. Test parallelization is turned off for the assembly.
 */
using System;
using System.Drawing;
using System.IO;
using Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class ToolTests
	{
		/// <summary>
		/// Each call creates a new folder under the system temp path with a random 12-character
		/// name; nothing removes it.
		/// </summary>
		public static string TempFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), StringHelper.Random(12));
			Directory.CreateDirectory(folder);
			return folder;
		}

		static void AssertFails(string tool, string options, string message)
		{
			var e = Assert.Throws<Exception>(() => ToolTest.Execute(tool, options));
			// Tools report errors by exiting with code 1, which Execute turns into an Exception
			// carrying the message.
			Assert.Contains("exit code = 1", e.Message);
			Assert.Contains(message, e.Message);
		}

		[Fact]
		public void TSVplotDrawsChosenColumnsToPng()
		{
			string folder = TempFolder();
			string tsv = folder + "/in.tsv", png = folder + "/plot.png";
			File.WriteAllText(tsv, "#pos\ta\tb\n1\t2\t3.5\n2\t4\t1\n5\t3\t2\n");

			// Columns can be given by 1-based number or by '%' plus header name; without -width
			// and -height the image is 1000 by 800.
			ToolTest.Execute("TSVplot", "-in " + tsv + " -out " + png + " -cols 2,%b -xcol %pos -title Plot");
			ToolTest.FileNotEmpty(png);
			using (var image = new Bitmap(png)) Assert.Equal(new Size(1000, 800), image.Size);
			ToolTest.Execute("TSVplot", "-in " + tsv + " -out " + png + " -cols 2 -width 300 -height 200 -ymin -1 -ymax 5");
			using (var image = new Bitmap(png)) Assert.Equal(new Size(300, 200), image.Size);

			File.WriteAllText(tsv, "#pos\ta\n1\t2\n2\tx\n");
			// A non-numeric value in a plotted column makes the tool fail.
			AssertFails("TSVplot", "-in " + tsv + " -out " + png + " -cols 2", "Could not convert value 'x' to float");
		}

		[Fact]
		public void ToolBaseHandlesSpecialAndWrongParameters()
		{
			string help = ToolTest.Execute("TSVplot", "--help");
			Assert.Contains("Mandatory parameters:\n  -in <file>", help);
			Assert.Contains("Optional parameters:\n  -xcol <string>", help);
			Assert.Contains("Plot width in pixels.\n                       Default value: '1000'", help);
			Assert.Equal("TSVplot 1.0.0.0\n", ToolTest.Execute("TSVplot", "--version"));

			// The path is relative to the test working directory; deleting first ensures the check
			// reads a file written by this run.
			string tdx = "../../../TSVplot/bin/Debug/TSVplot.exe.tdx";
			File.Delete(tdx);
			ToolTest.Execute("TSVplot", "--tdx");
			string error;
			Assert.True(FileIOHelper.IsValidXml(tdx, out error));
			Assert.Contains("<Int name=\"width\">", File.ReadAllText(tdx));

			string tsv = TempFolder() + "/in.tsv";
			File.WriteAllText(tsv, "#a\n1\n");
			string options = "-in " + tsv + " -out " + tsv + ".png";
			AssertFails("TSVplot", options, "Mandatory parameter 'cols' not given.");
			AssertFails("TSVplot", options + " -cols 1 -colour red", "Unknown parameter '-colour' given.");
			AssertFails("TSVplot", options + " -cols 1 -cols 1", "Parameter '-cols' given more than once.");
			AssertFails("TSVplot", options + " -cols 1 -width wide", "Value 'wide' given for parameter '-width' cannot be converted to integer.");
		}

		[Fact]
		public void UPDconvertWritesTrioTableInGenotypeOrder()
		{
			string output = TempFolder() + "/conv.tsv";
			// The child comes last so each call can append its own sample name.
			string options = "-geno data/geno.txt -anno data/anno.csv -out " + output + " -father NA01 -mother NA02 -child ";
			ToolTest.Execute("UPDconvert", options + "NA03");
			ToolTest.CompareFiles("data/conv_NA03.tsv", output);

			// NA09 has no columns in the genotype file, so the column lookup fails.
			AssertFails("UPDconvert", options + "NA09", "Could not determine all column indices");
		}

		[Fact]
		public void UPDbatchRunsBothToolsForEachTrio()
		{
			string folder = TempFolder();
			string ped = folder + "/ped.tsv";
			File.WriteAllText(ped, "#child\tfather\tmother\nNA04\tNA01\tNA02\nNA03\tNA01\tNA02\n");
			string options = "-geno data/geno.txt -anno data/anno.csv -ped " + ped + " -out ";

			// Each trio gets a folder named child_father_mother inside the output folder.
			ToolTest.Execute("UPDbatch", options + folder);
			string trio = folder + "/NA03_NA01_NA02/";
			ToolTest.CompareFiles("data/conv_NA03.tsv", trio + "NA03_conv.tsv");
			// NA03 has one mendelian error on chr1 and none on chr2, while NA04 has one on each.
			Assert.Equal("#chr\tmarkers\tmendelian_errors\nchr1\t2\t1\nchr2\t2\t0\n", File.ReadAllText(trio + "NA03_upd.tsv"));
			Assert.Equal("#chr\tmarkers\tmendelian_errors\nchr1\t2\t1\nchr2\t2\t1\n", File.ReadAllText(folder + "/NA04_NA01_NA02/NA04_upd.tsv"));
			string log = File.ReadAllText(trio + "NA03_NA01_NA02.log");
			// The log records each command run with its file arguments quoted.
			Assert.Contains("UPDconvert -geno \"data/geno.txt\"", log);
			Assert.Contains("UPDtool -in \"" + trio + "NA03_conv.tsv\"", log);

			// Running again into the same folder fails because the trio folder exists.
			AssertFails("UPDbatch", options + folder, "NA03_NA01_NA02 already exists");
			string empty = TempFolder();
			File.AppendAllText(ped, "NA03\tNA01\tNA02\n");
			AssertFails("UPDbatch", options + empty, "Duplicate entry NA03_NA01_NA02");
			// The duplicate is rejected before any trio folder is created.
			Assert.Empty(Directory.GetDirectories(empty));
		}
	}
}
