/*
 * Tests TSVFile loading, storing, HTML and console output, key-based merge, intersect and
 * subtract, sorting, slicing, appending, filtering and column handling. Table writes text to a
 * temp file and loads it, so each case starts from a real file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Xunit;

namespace Tests
{
	public class TSVFileTests
	{
		static TSVFile Table(string content)
		{
			string file = ToolTests.TempFolder() + "/table.tsv";
			File.WriteAllText(file, content);
			var tsv = new TSVFile();
			tsv.Load(file);
			return tsv;
		}

		static string Rows(TSVFile tsv)
		{
			return string.Join(";", tsv.Data.ConvertAll(x => string.Join(",", x)));
		}

		[Fact]
		public void LoadStoreHtmlAndPrint()
		{
			// The last '#' line before the data gives the headers; the earlier comment and the
			// blank line are left out of the stored file.
			TSVFile tsv = Table("#comment\n#id\tname\n\n1\tx\n2\t<y>\n");
			Assert.Equal(new[] { "id", "name" }, tsv.Headers);
			string file = ToolTests.TempFolder() + "/stored.tsv";
			tsv.Store(file);
			Assert.Equal("#id\tname\n1\tx\n2\t<y>\n", File.ReadAllText(file));
			// Loading works while another reader holds the file open, and replaces the rows rather
			// than adding to them.
			using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) tsv.Load(file);
			Assert.Equal("1,x;2,<y>", Rows(tsv));

			tsv.StoreHTML(file, "Names");
			string html = File.ReadAllText(file);
			Assert.Contains("<title>Names</title>", html);
			Assert.Contains("<th>id</th><th>name</th>", html);
			// The second data row gets the grey background.
			Assert.Contains("<tr style=\"background-color: #DDDDDD\">\n        <td>2</td><td><y></td>", html);

			var output = new StringWriter();
			TextWriter stdout = Console.Out;
			Console.SetOut(output);
			tsv.Print();
			Console.SetOut(stdout);
			// Columns are padded to the widest of header and values: "name" sets width 4, so "x"
			// becomes "x   ".
			Assert.Equal("|id|name|\n|--|----|\n|1 |x   |\n|2 |<y> |\n", output.ToString());

			// A row with more fields than the first raises TSVParseException carrying that line.
			var e = Assert.Throws<TSVParseException>(() => Table("1\t2\n1\t2\t3\n"));
			Assert.Equal("1\t2\t3", e.Line);
		}

		[Fact]
		public void MergeIntersectAndSubtractOnKeys()
		{
			TSVFile left = Table("#k\tv\na\t1\nb\t2\n");
			// Rows of the second table are matched by key column 0 regardless of their order, and
			// its non-key columns are appended.
			left.Merge(Table("#k\tw\tx\nb\tB\t20\na\tA\t10\n"), new List<int> { 0 }, false);
			Assert.Equal(new[] { "k", "v", "w", "x" }, left.Headers);
			Assert.Equal("a,1,A,10;b,2,B,20", Rows(left));

			left = Table("#k\tv\na\t1\nc\t3\n");
			var e = Assert.Throws<ArgumentException>(() => left.Merge(Table("#k\tw\na\tA\n"), new List<int> { 0 }, false));
			Assert.Contains("Missing value combination in file 2: c", e.Message);
			left = Table("#k\tv\na\t1\nc\t3\n");
			// With true a key missing from the second table is filled with "n/a" instead of
			// throwing.
			left.Merge(Table("#k\tw\na\tA\n"), new List<int> { 0 }, true);
			Assert.Equal("a,1,A;c,3,n/a", Rows(left));
			// A repeated key in the second table is rejected even when missing keys are allowed.
			e = Assert.Throws<ArgumentException>(() => left.Merge(Table("#k\tw\na\tA\na\tB\n"), new List<int> { 0 }, true));
			Assert.Contains("non-unique value combinations in file 2: a", e.Message);

			left = Table("a\t1\nb\t2\nc\t3\n");
			left.Intersect(Table("c\t3\na\t9\n"), new List<int> { 0 });
			// Only column 0 is compared, so "a" is kept although its values differ (1 versus 9);
			// left order is kept.
			Assert.Equal("a,1;c,3", Rows(left));
			left = Table("a\t1\nb\t2\nc\t3\n");
			left.Subtract(Table("c\t3\na\t9\n"), new List<int> { 0, 1 });
			// Keys are columns 0 and 1 together, so "a,1" does not match "a,9" and stays.
			Assert.Equal("a,1;b,2", Rows(left));
		}

		[Fact]
		public void SortByTextAndNumbers()
		{
			TSVFile tsv = Table("b\t10\nb\t1.5\na\tn/a\nb\t1.5\na\t2\n");
			tsv.Sort(new List<int> { 0, 1 });
			// Column 1 compares as numbers, 1.5 before 10, with "n/a" ahead of numbers.
			Assert.Equal("a,n/a;a,2;b,1.5;b,1.5;b,10", Rows(tsv));
			tsv.Sort(new List<int> { 1, 0 }, true);
			// With true the repeated "b,1.5" row appears only once.
			Assert.Equal("a,n/a;b,1.5;a,2;b,10", Rows(tsv));
		}

		[Fact]
		public void ReshapeFilterAndColumns()
		{
			TSVFile tsv = Table("#a\tb\tc\n1\tx\t0.5\n2\ty\t3\n");
			// Columns are taken in the given order and may repeat.
			tsv.Slice(new List<int> { 2, 0, 2 });
			Assert.Equal(new[] { "c", "a", "c" }, tsv.Headers);
			Assert.Equal("0.5,1,0.5;3,2,3", Rows(tsv));

			tsv = Table("#a\tb\n1\tx\n");
			tsv.AppendBottom(Table("#a\tb\n2\ty\n"));
			tsv.AppendRight(Table("#c\nfoo\nbar\n"));
			Assert.Equal("1,x,foo;2,y,bar", Rows(tsv));
			Assert.Throws<ArgumentException>(() => tsv.AppendRight(Table("#d\nfoo\n")));
			// Appending a one-column table below a two-column one throws.
			Assert.Throws<ArgumentException>(() => tsv.AppendBottom(Table("1\n")));

			tsv = Table("#s\tn\nabc\t1\nbcd\t2.5\ncde\t4\n");
			Assert.True(tsv.IsNumeric(1));
			Assert.False(tsv.IsNumeric(0));
			tsv.Filter(0, TSVFile.StringFilterOperation.CONTAINS, "c");
			tsv.Filter(0, TSVFile.StringFilterOperation.IS_NOT, "cde");
			Assert.Equal("abc,1;bcd,2.5", Rows(tsv));
			tsv.Filter(1, TSVFile.FloatFilterOperation.GREATER, 1);
			Assert.Equal("bcd,2.5", Rows(tsv));
			TSVFile merged = Table("#n\n1\nn/a\n5\n");
			merged.Filter(0, TSVFile.FloatFilterOperation.GREATER, 2);
			// The float filter keeps "n/a" and drops 1.
			Assert.Equal("n/a;5", Rows(merged));

			tsv.AddColumn("x", new List<string> { "7" });
			Assert.Equal(new[] { "7" }, tsv.GetColumn(2));
			tsv.RemoveColumn(0);
			Assert.Equal(new[] { "n", "x" }, tsv.Headers);
			// Headers are named with '%', numbers are 1-based and spaces are trimmed: %x is index
			// 1 and "1" is 0.
			Assert.Equal(new List<int> { 1, 0, 1 }, tsv.ConvertColumns(" %x,1,2 "));
			Assert.Throws<ArgumentException>(() => tsv.ConvertColumns("%y"));
		}
	}
}
