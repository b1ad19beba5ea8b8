/*
 * Unit tests for the shared helper library: moving averages and statistics, running a shell with
 * captured output, XML well-formedness and schema checks, gzip detection, line-wise file
 * comparison, random strings and the elapsed-time notice. Each fact writes its files into a fresh
 * folder from ToolTests.TempFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Common;
using Xunit;

namespace Tests
{
	public class HelperTests
	{
		[Fact]
		public void MovingAverageAndStatistics()
		{
			var values = new List<double> { 1, 2, 3, 4, 10 };
			// The window reaches window/2 values to each side and is cut off at the list ends; at
			// index 0 only 1 and 2 fall inside, giving 1.5.
			Assert.Equal(new List<double> { 1.5, 2, 3, 17 / 3.0, 7 }, Numerics.MovingAverage(values, 3));
			// With window 4 the reach is also 2 to each side, so index 2 averages all five values
			// (20/5 = 4) and index 1 averages 1..4 (2.5).
			Assert.Equal(new List<double> { 2, 2.5, 4, 4.75, 17 / 3.0 }, Numerics.MovingAverage(values, 4));

			Assert.Equal(1.0, Statistics.Correlation(new List<double> { 1, 2, 3 }, new List<double> { 2, 4, 6 }), 12);
			// Squared deviations from the mean 5 sum to 32, and 32/8 = 4 gives 2, so the divisor
			// is n rather than n-1.
			Assert.Equal(2.0, Statistics.Stdev(new List<double> { 2, 4, 4, 4, 5, 5, 7, 9 }));
			Assert.Equal(3, Statistics.Median(values));
			// Even counts are sorted first and the two middle values averaged: 3 and 4 give 3.5.
			Assert.Equal(3.5, Statistics.Median(new List<double> { 4, 1, 3, 10 }));
			// Phi is the standard normal cumulative distribution, checked to six decimals.
			Assert.Equal(0.975, Statistics.Phi(1.959964), 6);
			Assert.Equal(0.5, Statistics.Phi(0), 6);
		}

		[Fact]
		public void ExecuteAndValidateXml()
		{
			string stdout = "", stderr = "";
			FileIOHelper.Execute("sh", "-c \"echo out; echo err >&2\"", ref stdout, ref stderr);
			Assert.Equal("out\n", stdout);
			Assert.Equal("err\n", stderr);
			// Without the ref arguments a nonzero exit raises an Exception whose message carries
			// the exit code and the stderr text.
			var e = Assert.Throws<Exception>(() => FileIOHelper.Execute("sh", "-c \"echo failed >&2; exit 3\""));
			Assert.Contains("exit code = 3: failed", e.Message);
			// Stderr receives 100000 bytes before stdout is written, so the call only returns if
			// both pipes are drained while the process runs; the task and the 10 second wait keep
			// the test from hanging.
			var run = System.Threading.Tasks.Task.Run(() => FileIOHelper.Execute("sh", "-c \"printf %0100000d 0 >&2; echo out\"", ref stdout, ref stderr));
			Assert.True(run.Wait(10000));
			Assert.Equal(100000, stderr.Length);

			string folder = ToolTests.TempFolder();
			File.WriteAllText(folder + "/s.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"n\" type=\"xs:int\"/></xs:schema>");
			File.WriteAllText(folder + "/ok.xml", "<n>5</n>");
			File.WriteAllText(folder + "/bad.xml", "<n>five</n>");
			string error;
			Assert.True(FileIOHelper.IsValidXml(folder + "/ok.xml", out error, folder + "/s.xsd"));
			Assert.False(FileIOHelper.IsValidXml(folder + "/bad.xml", out error, folder + "/s.xsd"));
			// Without a schema only well-formedness is checked, so "five" passes.
			Assert.True(FileIOHelper.IsValidXml(folder + "/bad.xml", out error));
			File.WriteAllText(folder + "/broken.xml", "<n>");
			Assert.False(FileIOHelper.IsValidXml(folder + "/broken.xml", out error));
		}

		[Fact]
		public void GzipCompareFilesRandomAndTimer()
		{
			string folder = ToolTests.TempFolder();
			using (var writer = new StreamWriter(new GZipStream(File.Create(folder + "/a.gz"), CompressionMode.Compress)))
			{
				writer.Write("#header\n\nline 1\nline 2\n");
			}
			File.WriteAllText(folder + "/a.txt", "line 1\n#other comment\nline 2\n\n");
			File.WriteAllText(folder + "/b.txt", "line 1\nline 3\n");
			Assert.True(FileIOHelper.IsGZipFile(folder + "/a.gz"));
			Assert.False(FileIOHelper.IsGZipFile(folder + "/a.txt"));
			Assert.Equal("a.gz", FileIOHelper.Basename(folder + "/a.gz"));
			// Passes because comment lines and blank lines are skipped and the gzip file is read
			// as text.
			ToolTest.CompareFiles(folder + "/a.gz", folder + "/a.txt");
			var e = Assert.Throws<Exception>(() => ToolTest.CompareFiles(folder + "/a.txt", folder + "/b.txt"));
			Assert.Contains("Content line 1 differs", e.Message);
			Assert.Matches("^[xyz]{20}$", StringHelper.Random(20, "xyz"));

			var output = new StringWriter();
			TextWriter stderr = Console.Error;
			// Console.Error is redirected to capture the notice and restored before the assertion.
			Console.SetError(output);
			new Common.Timer().PrintElapsed("Test");
			Console.SetError(stderr);
			Assert.StartsWith("Notice: Test took 00:00:00.", output.ToString());
		}
	}
}
