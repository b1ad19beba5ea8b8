/*
 * Builds and reads a sidecar ".cidx" index for a tab-separated file of chromosomal ranges that is
 * grouped by chromosome and sorted by start, so a query can seek near a region instead of scanning
 * the whole file. Create scans the data file once and records per chromosome an opening offset,
 * the start and byte offset of every bin_size-th row, and a closing sentinel, then writes metadata
 * and position lines. Load reads those lines back into MetaData and PositionData. FindLines asks
 * FindPos for a byte window and rescans only that window. Create or Load must run first, since
 * FindLines needs DBFileName and the column metadata.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace Common
{
	/// <summary>
	/// Index based access to chromosomal data files.
	/// </summary>
	public class ChrIndex
	{
		public ChrIndex ()
		{
			MetaData = new Dictionary<string, string>();
			PositionData = new Dictionary<string, List<Tuple<int, long>>>();
			Timer = new Common.Timer();
		}

		public static bool IsUpToDate(string filename)
		{
			// A missing index counts as stale.
			if(!File.Exists(filename+".cidx"))
				return false;

			FileInfo db_info = new FileInfo(filename);
			using (FileStream stream = new FileStream(filename+".cidx", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
			
				string line;
				while((line = ReadLine(stream)) != null)
				{
					if(line == "")
						continue;
					// Metadata lines come first in the index, so the first data line ends the
					// check; an index without size or time lines passes as up to date.
					if(line[0] != '#')
						break;

					if(line.StartsWith("#META\tdb_size\t"))
					{
						string index_db_size = line.Split('\t').ElementAt(2);
						if(index_db_size != db_info.Length.ToString())
							return false;
					}
					if(line.StartsWith("#META\tdb_last_mod\t"))
					{
						string index_db_last_mod = line.Split('\t').ElementAt(2);
						// This compares strings, which matches because Create stored the same
						// ToString form.
						if(index_db_last_mod != db_info.LastWriteTime.ToString())
							return false;
					}
				}
			}

			return true;
		}

		//---------------------------------------------------------------------
		// Create and save

		public void Create(string filename, int chr_col, int start_col, int end_col, char comment, int bin_size = 1000)
		{
			Timer.Start();
			Init(filename);

			string last_chr = "";
			int last_start = -1;
			long last_pos = 0;
			int count = 0;

			// Split yields at most max_col pieces, so trailing columns stay joined; for columns 0,
			// 1 and 2, max_col is 4 and a row needs at least 3 fields.
			int max_col = Math.Max(Math.Max(chr_col, start_col), end_col) + 2;

			using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
			
				string line;
				while((line = ReadLine(stream)) != null)
				{
					if(line == "" || line[0] == comment)
						continue;

					string[] tok = line.Split("\t".ToCharArray(), max_col);
					if (tok.Length < max_col - 1) throw new Exception("Database '" + filename + "' has line with less than " + (max_col - 1) + " columns: " + line);
					string chr = SanitizeChr(tok[chr_col]);
					if(chr == "") throw new Exception("Database '" + filename + "' contains invalid chromosome '" + tok[chr_col] + "'");
					int start = -1;
					try { start = Convert.ToInt32(tok[start_col]); } catch { throw new Exception("Database '" + filename + "' contains invalid start position '" + tok[start_col] + "'"); }
					int end = -1;
					try { end = Convert.ToInt32(tok[end_col]); } catch { throw new Exception("Database '" + filename + "' contains invalid end position '" + tok[end_col] + "'"); }

					if(chr != last_chr)
					{
						// A chromosome seen again means its rows are not contiguous, which the
						// per-chromosome offsets depend on.
						if(PositionData.ContainsKey(chr)) throw new Exception("Database '" + filename + "' not sorted according to chromosome column. Chromosome '" + chr + "' found several times!");
						// Resetting lets the first row of each chromosome pass the sort check.
						last_start = -1;
					}
					if(last_start > start) throw new Exception("Database '" + filename + "' not sorted according to start position. Position '" + start + "' after position '" + last_start + "' on chromosome '" + chr + "'!");
					if(start > end) throw new Exception("Database '" + filename + "' contains invalid chromosomal range. Start position '" + start + "' greater than end position'" + end + "' on chromosome '" + chr + "'!");
				
					if(chr != last_chr)
					{
						// The sentinel start 999999999 exceeds any real start, so FindPos can
						// always find an entry past the query end.
						if(last_chr!="") PositionData[last_chr].Add(new Tuple<int,long>(999999999, stream.Position));
						count = 1;
						PositionData.Add(chr, new List<Tuple<int,long>>());
						// The opening entry has start 0 and the offset where this chromosome's
						// first row begins, so a query before the first recorded row scans from
						// there.
						PositionData[chr].Add(new Tuple<int,long>(0, last_pos));
					}
					// Every bin_size-th row of a chromosome records its start together with the offset
					// where that row begins, so no later row starts before the recorded position. With
					// bin_size 1000, rows 1000, 2000 and so on are recorded.
					if(count % bin_size == 0) PositionData[chr].Add(new Tuple<int,long>(start, last_pos));
				
					last_start = start;
					// After ReadLine the stream sits just past this row, which is where the next
					// row begins.
					last_pos = stream.Position;
					last_chr = chr;
					count += 1;
				}
				// With no data rows, last_chr is still "" and this lookup throws.
				PositionData[last_chr].Add(new Tuple<int,long>(999999999, stream.Position));
			}

			//build meta information
			FileInfo info = new FileInfo(filename);
			MetaData.Add("db_size", info.Length.ToString());
			MetaData.Add("db_last_mod", info.LastWriteTime.ToString());
			MetaData.Add("chr_index", chr_col.ToString());
			MetaData.Add("start_index", start_col.ToString());
			MetaData.Add("end_index", end_col.ToString());
			MetaData.Add("comment_char", comment.ToString());
			MetaData.Add("bin_size", bin_size.ToString());
			
			//write index to file
			Stream stream2 = new FileStream(filename+".cidx", FileMode.Create);
            using (StreamWriter writer = new StreamWriter(stream2)) 
			{
				foreach (KeyValuePair<string, string> p in MetaData)
				{
					writer.Write("#META\t" + p.Key + "\t" + p.Value + "\n");
				}
				writer.Write("#chr\tpos\tfile_pos\n");
				foreach(string chr_key in PositionData.Keys)
				{
					List<Tuple<int,long>> list = PositionData[chr_key];
					foreach(Tuple<int,long> e in list)
					{
						writer.Write(chr_key + "\t" + e.Item1.ToString() + "\t" + e.Item2.ToString() + "\n");
					}
				}
			}
			
			if(MeasureTime)
			{
				Timer.PrintElapsed("Creating index file '"+DBFileName+".cidx'");
			}
			
		}

		public void Load(string filename)
		{
			Timer.Start();
			Init(filename);

			using (FileStream stream = new FileStream(DBFileName+".cidx", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader reader = new StreamReader(stream))
			{

				string line;
			
				while((line = reader.ReadLine()) != null)
				{
					if(line.Length==0)  continue; //empty
					if(line[0] == '#') //special case
					{
						if(line.StartsWith("#META\t"))
						{
							string[] mline = line.Split('\t');
							if(mline.Length != 3) throw new Exception("Malformed meta data line: '" + line + "' in index file '" + DBFileName +".cidx'");
							// A repeated key keeps its last value.
							MetaData[mline[1]] = mline[2];
						}
						continue;
					}
				
					string[] tok = line.Split('\t');
					if(tok.Length != 3) throw new Exception("Malformed data line: '" + line + "' in index file '" + DBFileName +".cidx'");
				
					if(!PositionData.ContainsKey(tok[0]))
						PositionData[tok[0]] = new List<Tuple<int,long>>();
				
					// Entries are appended in file order, which Create wrote ascending; FindPos
					// depends on that order.
					PositionData[tok[0]].Add(new Tuple<int,long>(Convert.ToInt32(tok[1]), Convert.ToInt64(tok[2])));
				}
			}
			
			if(MeasureTime)
			{
				Timer.PrintElapsed("Loading index file '"+DBFileName+".cidx'");
			}
		}

		//---------------------------------------------------------------------
		//query file and retrieve line(s)

		public Tuple<long,long> FindPos(string chr, int start, int end)
		{
			if(PositionData.Count() == 0) throw new Exception("Cannot search in empty CIDX index!");
			if(start > end) throw new Exception("Invalid position rage - start '" + start.ToString() + "' is greater than end '" + end.ToString() + "'");
			chr = SanitizeChr(chr);
			if(!PositionData.ContainsKey(chr))
			{
				Logger.Warning("Could not locate chromosome '" + chr + "' in index file '" + DBFileName + ".cidx'");
				// FindLines then reads from offset 0, stops after the first row, which cannot
				// match, and returns an empty list.
				return new Tuple<long,long>(0,0);
			}
			
			List<Tuple<int,long>> pos = PositionData[chr];
			long before = -1, after = -1;
			// For entries (0,0), (5000,A), (9000,B) and (999999999,C), the query 6000-7000 passes
			// 5000, sets before to A at 9000, and returns (A,B), since 7000 < 9000.
			foreach(Tuple<int,long> e in pos)
			{
				if(before == -1 && start < e.Item1)
					before = after;
				
				if(before != -1 && end < e.Item1)
					return new Tuple<long,long>(before, e.Item2);

				after = e.Item2;
			}
			// Reached only when no entry's start exceeds end.
			throw new Exception("Could not locate position '" + chr + ":" + start + "-" + end + "' in index file '" + DBFileName + ".cidx'");
		}

		public List<string> FindLines(string chr, int start, int end)
		{
			Timer.Start();
			
			// These keys exist only after Create or Load; with MetaData empty, the lookup throws.
			char comment_char = MetaData["comment_char"][0];
			int chr_index = Convert.ToInt32(MetaData["chr_index"]);
			int start_index = Convert.ToInt32(MetaData["start_index"]);
			int end_index = Convert.ToInt32(MetaData["end_index"]);
			int max_col = Math.Max(Math.Max(chr_index, start_index), end_index) + 2;
			
			List<string> Result = new List<string>();
			chr = SanitizeChr(chr);
			
			Tuple<long,long> pos = FindPos(chr, start, end);
			using (FileStream stream = new FileStream(DBFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				stream.Seek(pos.Item1, SeekOrigin.Begin);
			
				string line;
				while((line = ReadLine(stream)) != null)
				{
					if(line == "" || line[0] == comment_char)
						continue;
				
					string[] tok = line.Split("\t".ToCharArray(), max_col);
					string line_chr = SanitizeChr(tok[chr_index]);
					// Rows of other chromosomes inside the window are skipped.
					if (line_chr == chr)
					{
						int line_start = Convert.ToInt32(tok[start_index]);
						int line_end = Convert.ToInt32(tok[end_index]);
						if(RangeOverlap(line_start, line_end, start, end))
							Result.Add(line);
					}
				
					// The bound is tested after the row is handled, so the row that crosses Item2
					// is still checked.
					if(stream.Position > pos.Item2)
						break;
				}
			}
			if(MeasureTime)
			{
				Timer.PrintElapsed("Search for file position in index file '"+DBFileName+".cidx'");
			}
			return Result;
		}

		//---------------------------------------------------------------------
		// Protected
		
		protected static string SanitizeChr(string chr)
		{
			// Every "chr" substring is removed, so "chr1" and "1" map to the same key.
			return chr.Replace("chr", "");
		}
		
		protected void Init(string filename)
		{
			DBFileName = filename;
			MetaData.Clear();
			PositionData.Clear();
		}

		//If [start1,end1] and [start2,end2] overlap
		protected static bool RangeOverlap(int start1, int end1, int start2, int end2)
		{
			// Bounds are inclusive: the second range covers start1, covers end1, or lies inside
			// the first. [10,20] and [15,30] overlap by the second test, since 15 <= 20 and 30 >=
			// 20.
			if((start2 <= start1 && end2 >= start1) || (start2 <= end1 && end2 >= end1) || (start2 >= start1 && end2 <= end1))
				return true;

			return false;
		}

		/// <summary>
		/// Returns a line from the stream, reads chunks and seeks to end of line again, to avoid byte-by-byte reading.
		/// </summary>
		/// <returns>The line from file.</returns>
		protected static string ReadLine(FileStream stream)
		{
			string TheLine = "";
			
			int chunk  = 100;
			byte[] buffer = new byte[chunk];

			int read;
			// This reads 100-byte chunks. On a newline it seeks back so the stream sits just past
			// '\n'; with read 100 and '\n' at i = 30, the seek is -69.
			while((read = stream.Read(buffer, 0, chunk)) != 0) {
				
				int num_cr = 0;
				for(int i = 0; i < read; ++i)
				{
					byte c = buffer[i]; 
					if(c == (byte)'\r')
						++num_cr;
					else if(c == (byte)'\n') {
						stream.Seek(-read + i + 1, SeekOrigin.Current);
						// The count of '\r' bytes seen in this chunk is cut from the end of the
						// text, so "\r\n" endings drop the '\r'.
						TheLine += Encoding.ASCII.GetString(buffer, 0, i - num_cr);
						
						return TheLine;
					}
				}
				TheLine += Encoding.ASCII.GetString(buffer, 0, read - num_cr);
			}
			// An empty line returns "", and null means only that the stream is at its end; a last
			// line without '\n' is still returned.
			if (TheLine.Length > 0) return TheLine;
			else return null;
		}
	
		//---------------------------------------------------------------------
		// Properties
		
		public bool MeasureTime { get; set; }

		public string DBFileName { get; protected set;}

		//chromosome, position, file position
		public Dictionary<string,List<Tuple<int,long>>> PositionData { get; protected set; }

		public Dictionary<string,string>MetaData { get; protected set; }

		protected Timer Timer { get; set;}
	}
}
