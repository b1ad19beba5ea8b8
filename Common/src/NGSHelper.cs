using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Common
{
	static public class NGSHelper
	{
		/// <summary>
		/// The regions are written to a temp BED file for samtools mpileup. The -d value lifts the
		/// depth cap. Output lines with fewer than 5 tabs, such as a trailing empty line,
		/// are dropped.
		/// </summary>
		static internal List<string> GetPileupStrings(string bam_file, BEDFile regions, bool include_singleton_pairs, int min_mapping_quality, int min_base_quality)
		{
			var bed_file = FileIOHelper.TempFile(".bed");
			regions.Store(bed_file);
			var pileup_command = String.Format("mpileup -f \"" + NGSHelper.GetSAMtoolsGenome() + "\" -l \"{0}\" -q {1} -Q {2} -E -d9999999 \"{3}\"", bed_file, min_mapping_quality, min_base_quality, bam_file);
			if (include_singleton_pairs)
			{
				pileup_command += " -A";
			}
			string stdout_result = "";
			string stderr_result = "";
			FileIOHelper.Execute(NGSHelper.GetSAMtools(), pileup_command, ref stdout_result, ref stderr_result, false);
			List<string> pileup_strings = new List<string>(stdout_result.Split(new char[] { '\n' }));
			pileup_strings.RemoveAll(x => x.Count(y => y == '\t') < 5);
			return pileup_strings;
		}

		/// <summary>
		/// Parses a single mpileup line: column 3 holds the reference base, 5 the read bases and 6
		/// the Phred+33 qualities. '.' and ',' become the reference base in upper or lower case,
		/// for forward or reverse strand. '^' and its following mapping-quality char are skipped,
		/// as are '$' markers.
		/// </summary>
		static internal NGSHelper.Pileup ProcessPileupString(string pileup_string, int min_base_quality)
		{
			NGSHelper.Pileup pileup = new NGSHelper.Pileup();
			string[] parts = pileup_string.Split(new char[] { '\t' });
			pileup.chr = parts[0];
			pileup.pos = Convert.ToInt32(parts[1]);
			string bases = parts[4];
			string base_call_quality = parts[5];
			char ref_base_fw = parts[2].ToUpper().ElementAt(0);
            char ref_base_rc = parts[2].ToLower().ElementAt(0);

			//replace reference markers and remove read start/end markers
			string clean_bases = "";
			for (int bases_index = 0; bases_index < bases.Count(); ++bases_index)
			{
				char base_char = bases[bases_index];
				if (base_char == '.')
				{
					clean_bases += ref_base_fw;
				}
				else if (base_char == ',')
				{
					clean_bases += ref_base_rc;
				}
				else if (base_char == '^')
				{
					// The loop increment then skips the '^' itself, so two characters are
					// consumed.
					bases_index += 1; //skip mapping quality
				}
				else if (base_char == '$')
				{
					continue; //skip end of read
				}
				else
				{
					clean_bases += base_char;
				}
			}
			bases = clean_bases;

			//find and remove indels
			for (int bases_index = 0; bases_index < bases.Count(); ++bases_index)
			{
				char base_char = bases[bases_index];
				if (base_char == '+' || base_char == '-')
				{
					string indel_count = "";
					for (int i = bases_index; i < bases.Count(); ++i)
					{
						if (char.IsNumber(bases[i + 1]))
						{
							indel_count += bases[i + 1];
							continue;
						}
						else
						{
							break;
						}
					}

					int indel_length = 1 + indel_count.Length + Convert.ToInt32(indel_count);
					string indel_string = bases.Substring(bases_index, indel_length);
					pileup.indels.Add(indel_string);
					bases = bases.Remove(bases_index, indel_length); //remove parsed indel from list of bases 
				}
			}

			// After cleanup there should be exactly one base per quality character. Any mismatch
			// means the parse went wrong.
			if (bases.Length != base_call_quality.Length)
			{
				throw new Exception("Pileup::Create - Pileup and quality string differ in length. This should not happen!");
			}
			int missing_bases_quality = 0;
			for (int i = 0; i < bases.Length; ++i)
			{
				// Deletion placeholders '*' have no usable base but still count toward depth.
				if (bases[i] == '*')
				{
					++missing_bases_quality; //we need to count '*' chars for correct pileup depth string (not important for variant frequency calculations!)
					continue;
				}
                // Phred+33 decoding: for example, '.' (46) decodes to 13.
                if ((base_call_quality[i] - 33) < min_base_quality)
                {
                    continue;
                }
                pileup.bases += bases[i]; //append
                pileup.quality += base_call_quality[i]; //append
			}

			pileup.depth = pileup.bases.Length + missing_bases_quality;

			return pileup;
		}

		/// <summary>
		/// The result is sorted by PileupComparer, which FindPileup needs for its binary search.
		/// </summary>
		public static List<NGSHelper.Pileup> CreatePileups(string bam_file, BEDFile regions, bool include_singleton_pairs = false, int min_mapping_quality = 1, int min_base_quality = 13)
		{
			List<NGSHelper.Pileup> pileups = new List<NGSHelper.Pileup>();
			List<string> pileup_strings = NGSHelper.GetPileupStrings(bam_file, regions, include_singleton_pairs, min_mapping_quality, min_base_quality);

			foreach (string pileup_string in pileup_strings)
			{
				NGSHelper.Pileup pileup = NGSHelper.ProcessPileupString(pileup_string, min_base_quality);
				pileups.Add(pileup);
			}

			pileups.Sort(new NGSHelper.PileupComparer()); //allow fast searching in pileup list
			return pileups;
		}

		/// <summary>
		/// Needs the list sorted with PileupComparer. A miss returns an empty Pileup with pos -1
		/// and depth 0 rather than null.
		/// </summary>
		static public NGSHelper.Pileup FindPileup(string chr, int pos, List<NGSHelper.Pileup> pileups)
		{
			NGSHelper.Pileup dummy_pileup = new NGSHelper.Pileup();
			dummy_pileup.chr = chr;
			dummy_pileup.pos = pos;
			int index = pileups.BinarySearch(dummy_pileup, new NGSHelper.PileupComparer()); //fast lookup in large dataset
			if (index >= 0) //element found in list
			{
				return pileups[index];
			}
			return new NGSHelper.Pileup();
		}

		/// <summary>
		/// Reads the embedded SNP BED resource, all lines or those of one chromosome.
		/// </summary>
		public static List<List<string>> GetSNPs(string chr = "")
		{
			List<List<string>> snps = new List<List<string>>();

			//load embedded resource
			Assembly assembly = Assembly.Load("Common");
			using (Stream stream = assembly.GetManifestResourceStream("Common.Resources.1000g_ccds_snps.bed"))
			{
				using (StreamReader reader = new StreamReader(stream))
				{
					while (!reader.EndOfStream)
					{
						string line = reader.ReadLine();
						if (chr == "" || line.StartsWith(chr + "\t"))
						{
							snps.Add(new List<string>(line.Split(new char[] { '\t' })));
						}
					}
				}
			}

			return snps;
		}

		/// <summary>
		/// Splits a SAM text line. With fewer than 11 columns it returns the default View, with pos
		/// -1.
		/// </summary>
		public static NGSHelper.View ExtractView(string line)
		{
			string[] parts = line.Split(new char[] { '\t' });
			NGSHelper.View view = new NGSHelper.View();
			if (parts.Length < 11)
			{
				return view; //no valid read line
			}
			view.qname = parts[0];
			view.flag = parts[1];
			view.refName = parts[2];
			view.pos = Convert.ToInt32(parts[3]);
			view.mapq = parts[4];
			view.cigar = parts[5];
			view.mrnm = parts[6];
			view.mpos = Convert.ToInt32(parts[7]);
			view.tlen = parts[8];
			view.seq = parts[9];
			view.qual = parts[10];
			return view;
		}

		/// <summary>
		/// samtools depth output is read as chromosome, position, depth, and lines with fewer than
		/// 3 columns are skipped. The result is sorted for FindPileup.
		/// </summary>
		public static List<NGSHelper.Pileup> CreateDepths(string bam_file, BEDFile regions, int min_mapping_quality = 1, int min_base_quality = 13)
		{
			List<NGSHelper.Pileup> depths = new List<NGSHelper.Pileup>();
			var bed_file = FileIOHelper.TempFile(".bed");
			regions.Store(bed_file);
			var depth_command = String.Format("depth -b \"{0}\" -Q {1} -q {2} \"{3}\"", bed_file, min_mapping_quality, min_base_quality, bam_file);
			string stdout_result = "";
			string stderr_result = "";
			FileIOHelper.Execute(NGSHelper.GetSAMtools(), depth_command, ref stdout_result, ref stderr_result, false);
			List<string> depth_strings = new List<string>(stdout_result.Split(new char[] { '\n' }));
			foreach (string depth_string in depth_strings)
			{
				List<string> parts = new List<string>(depth_string.Split(new char[] { '\t' }));
				if (parts.Count < 3)
				{
					continue; //skip empty lines at the end of STDOUT
				}
				NGSHelper.Pileup pileup = new NGSHelper.Pileup();
				pileup.chr = parts[0];
				pileup.pos = Convert.ToInt32(parts[1]);
				pileup.depth = Convert.ToInt32(parts[2]);
				depths.Add(pileup);
			}
			depth_strings.RemoveAll(x => x.Count(y => y == '\t') < 5);
			depths.Sort(new NGSHelper.PileupComparer()); //allow fast searching in pileup list
			return depths;
		}

		/// <summary>
		/// Reads %SAMTOOLS%. If the file is not there, it tries a fixed path, otherwise it logs an
		/// error and still returns the unresolved value.
		/// </summary>
		static public string GetSAMtools()
		{
			string samtools = Environment.ExpandEnvironmentVariables("%SAMTOOLS%");
			if (!File.Exists(samtools))
			{
				string alt_samtools1 = @"/mnt/share/opt/samtools-0.1.18/samtools";
				if (File.Exists(alt_samtools1))
				{
					samtools = alt_samtools1;
				}
				else
				{
					Logger.Error("SAMtools executable '" + samtools + "' from environment variable 'SAMTOOLS' not found!");
				}
			}
			return samtools;
		}

		public static string GetSAMtoolsGenome()
		{
			string sam_genome = Environment.ExpandEnvironmentVariables("%SAMTOOLS_GENOME%");
			if (!File.Exists(sam_genome))
			{
				string alt_sam_genome1 = @"/mnt/share/data/dbs/genomes/hg19.fa";
				if (File.Exists(alt_sam_genome1))
				{
					sam_genome = alt_sam_genome1;
				}
				else
				{
					Logger.Error("SAMtools genome '" + sam_genome + "' from environment variable 'SAMTOOLS_GENOME' not found!");
				}
			}
			return sam_genome;
		}

		public class Pileup
		{
			public Pileup()
			{
				this.chr = "";
				this.pos = -1;
				this.bases = "";
				this.quality = "";
				this.indels = new List<string>();
				this.depth = 0;
			}

			/// <summary>
			/// The frequency is counted only over the two given bases, case-insensitively. It is
			/// NaN if neither base occurs.
			/// </summary>
			public double GetFrequency(char wildtype, char variant)
			{
				wildtype = wildtype.ToString().ToUpper()[0];
				variant = variant.ToString().ToUpper()[0];
				string upper = this.bases.ToUpper();

				double var_count = upper.Count(x => x == variant);
				double wild_count = upper.Count(x => x == wildtype);
				return var_count / (var_count + wild_count);
			}

			public string chr;
			public int pos;
			public string bases;
			public string quality;
			public List<string> indels;
			public int depth;
		}

		public class PileupComparer : IComparer<NGSHelper.Pileup>
		{
			/// <summary>
			/// Orders by chromosome string, then by position. CreatePileups, CreateDepths and
			/// FindPileup must all use this same ordering.
			/// </summary>
			int IComparer<NGSHelper.Pileup>.Compare(NGSHelper.Pileup one, NGSHelper.Pileup two)
			{
				int chr_cmp = string.Compare(one.chr, two.chr);
				if (chr_cmp != 0)
				{
					return chr_cmp;
				}

				if (one.pos > two.pos)
				{
					return 1;
				}
				else if (one.pos < two.pos)
				{
					return -1;
				}
				return 0;
			}
		}

		public class View
		{
			public View()
			{
				this.qname = "";
				this.flag = "";
				this.refName = "";
				this.pos = -1;
				this.mapq = "";
				this.cigar = "";
				this.mrnm = "";
				this.mpos = -1;
				this.tlen = "";
				this.seq = "";
				this.qual = "";
			}

			//function below assumes the repeat is core of chr_repeat/start_repeat/end_repeat and the sequence is padded by left_flank/right_flank (defined in the repeat file)
			public int CountRepeats(string seq, string chr, int start, int end)
			{
				bool iterate = true;
				int repeat_count = 0;
				int seq_pos = this.GetSeqPosition(chr, start - 1) + 1; //go back one base pair (which was added as repeat), but actual repeat sequence starts in next base 
				if (!this.Overlap(chr, start) || !this.Overlap(chr, end))
				{
					Console.WriteLine("NOTICE: Repeat does not overlap current read completely - skipping.");
					return repeat_count;
				}
				while (iterate) //iterate over read and count repeats
				{
					for (int i = 0; i < seq.Length; ++seq_pos, ++i)
					{
						if (seq_pos < this.seq.Length)
						{
							if (seq[i] == this.seq[seq_pos])
							{
								continue;
							}
						}
						iterate = false;
						break;
					}
					if (iterate)
					{
						++repeat_count;
					}
				}
				return repeat_count;
			}

			/// <summary>
			/// Returns null when the read does not cover pos, and '-' when pos falls in a deletion.
			/// </summary>
			public char? GetGenotype(string chr, int pos)
			{
				if (chr != this.refName || !this.Overlap(chr, pos))
				{
					return null;
				}
				int seq_pos = GetSeqPosition(chr, pos);
				if (seq_pos == -1)
				{
					return '-';
				}
				return this.seq[seq_pos];
			}

			//1-based start and end are INCLUDED in the result!
			public string GetGenotype(string chr, int start, int end)
			{
				string genotype = "";
				for (int i = start; i <= end; ++i)
				{
					genotype += this.GetGenotype(chr, i);
				}
				return genotype;
			}

			public int? GetQuality(string chr, int pos)
			{
				if (chr != this.refName || !this.Overlap(chr, pos))
				{
					return null;
				}
				int seq_pos = GetSeqPosition(chr, pos);
				if (seq_pos == -1)
				{
					return null;
				}
				return (this.qual[seq_pos] - 33);
			}

			/// <summary>
			/// Reference span = pos + sum of M and D lengths - 1. For example, pos 100 with 5M2D3M
			/// covers 100-109. I, S and H do not move the reference position.
			/// </summary>
			public bool Overlap(string chr, int start)
			{
				int end = start; //region has length 1
				List<char> cigars = new List<char>(); // collect CIGAR operations
				Dictionary<int, int> cigars_to_cigar_string_pos = new Dictionary<int, int>(); //mapping from operations to position of operation in cigar string. Is needed to parse actual value (which can be more than one character)
				for (int i = 0; i < this.cigar.Length; ++i)
				{
					char cigar_char = this.cigar[i];
					if (Char.IsDigit(cigar_char))
					{
						continue; //skip numbers
					}
					else
					{
						cigars.Add(cigar_char);
						cigars_to_cigar_string_pos.Add(cigars.Count - 1, i);
					}
				}

				string recognized_cigars = "MDISH"; //valid CIGARs for overlap checking
				int cur_chr_pos = 0; //current position in chromosome
				for (int i = 0; i < cigars.Count; ++i)
				{
					char cigar = cigars[i];

					int cigar_number_start = 0;
					int cigar_number_end = 0;
					int cigar_number = 0;

					if (recognized_cigars.Contains(cigar)) //check if CIGAR is supported yet
					{
						if (i == 0)
						{
							cigar_number_start = 0;
						}
						else
						{
							cigar_number_start = cigars_to_cigar_string_pos[i - 1] + 1;
						}
						cigar_number_end = cigars_to_cigar_string_pos[i];

						// The number of each operation is the run of digits between the previous
						// operator and this one, e.g. "12" in "3S12M".
						cigar_number = Convert.ToInt32(this.cigar.Substring(cigar_number_start, cigar_number_end - cigar_number_start));

						if (cigar == 'M')
						{
							cur_chr_pos += cigar_number;
						}
						if (cigar == 'D')
						{
							cur_chr_pos += cigar_number;
						}
					}
					else
					{
						Console.WriteLine("Notice: Skipping unrecognized char '" + cigar + "' in CIGAR '" + this.cigar + "' ");
					}
				}
				if (this.refName == chr && start >= this.pos && end <= this.pos + cur_chr_pos - 1)
				{
					return true;
				}
				return false;
			}

			private int GetSeqPosition(string chr, int pos)
			{
				List<char> cigars = new List<char>(); // collect CIGAR operations
				Dictionary<int, int> cigars_to_cigar_string_pos = new Dictionary<int, int>(); //mapping from operations to position of operation in cigar string. Is needed to parse actual value (which can be more than one character)
				for (int i = 0; i < this.cigar.Length; ++i)
				{
					char cigar_char = this.cigar[i];
					if (Char.IsDigit(cigar_char))
					{
						continue; //skip numbers
					}
					else
					{
						cigars.Add(cigar_char);
						cigars_to_cigar_string_pos.Add(cigars.Count - 1, i);
					}
				}

				string recognized_cigars = "MDISH"; //valid CIGARs for overlap checking
				int seq_pos = pos - this.pos; //converted chrom position to relative variant sequence/read coordinates (to be continously changed during iteration)
				int prev_pos = 0; //previous relative cigar start

				for (int i = 0; i < cigars.Count; ++i)
				{
					char cigar = cigars[i];
					int cigar_number_start = 0;
					int cigar_number_end = 0;
					int cigar_number = 0;
					int curr_end = 0;

					if (recognized_cigars.Contains(cigar)) //check if CIGAR is supported yet
					{
						if (i == 0)
						{
							cigar_number_start = 0;
						}
						else
						{
							cigar_number_start = cigars_to_cigar_string_pos[i - 1] + 1;
						}
						cigar_number_end = cigars_to_cigar_string_pos[i];

						cigar_number = Convert.ToInt32(this.cigar.Substring(cigar_number_start, cigar_number_end - cigar_number_start));

						curr_end = prev_pos + cigar_number - 1;
						if (cigar == 'D')
						{
							if (seq_pos >= prev_pos && seq_pos <= curr_end)
							{
								return -1; //deleted bases do not count as mutated sequence!
							}
							prev_pos -= cigar_number;
							seq_pos -= cigar_number;
						}
						if (cigar == 'I')
						{
							//insertions get their own seq_pos since we do not have to fit into reference seq
							seq_pos += cigar_number;
						}
						if (cigar == 'S')
						{
							//soft-clipped bases are part of the read sequence
							seq_pos += cigar_number;
						}

						if (seq_pos >= prev_pos && seq_pos <= curr_end)
						{
							break;
						}
						prev_pos += cigar_number;
					}
					else
					{
						Console.WriteLine("Notice: Skipping unrecognized char '" + cigar + "' in CIGAR '" + this.cigar + "' ");
					}
				}
				return seq_pos;
			}

			public string qname;//1 FASTQ name/ID of the query, each read have a unique ID, paired ends will also have the suffice /1 or /2  
			public string flag;//2 bitwise FLAG (pairing, strand, mate strand, etc.) 
			public string refName;//3 RNAME, reference sequence name (the name of the chromosome) 
			public int pos;//4 1-based leftmost POSition/coordinate of clipped sequence 
			public string mapq;//5 MAPping Quality (Phred-scaled) Mapping quality in Phred scale = MAPQ 
			public string cigar;//6 CIGAR - extended CIGAR string 
			public string mrnm;//7 reference name of the mate/next read 
			public int mpos;//8 position of the mate/next read 
			public string tlen;//9 observed Template LENgth 
			public string seq;//10 segment SEQuence 
			public string qual;//11 segment sequence QUALity in Phred+33 ASCII 
		}
	}
}
