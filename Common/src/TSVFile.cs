/*
 * Holds a tab-separated table in memory as a list of header names plus a list of rows of cell
 * strings, reads it from a file or standard input, and writes it out as TSV, HTML or a padded
 * console table. Merge, Intersect and Subtract match the rows of two tables by a key built from
 * chosen columns, then append cells, keep rows or drop rows of this instance in place. Sort,
 * Slice, the filters and the column methods also change this instance in place. Columns are
 * zero-based indices; ConvertColumn and ConvertColumns turn user text, either 1-based numbers or
 * "%name" headers, into those indices. Merge, Intersect, Subtract, Sort, Slice, IsNumeric,
 * RemoveColumn and the filters check them with CheckColumn or CheckColumns before touching data.
 * Cells stay strings, and numeric work parses them on demand, with "n/a" as a missing value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class TSVFile
    {
        public TSVFile()
        {
            // Both lists start empty, so a new instance has zero rows and zero columns until Load,
            // AddColumn or AppendBottom fills it.
            Headers = new List<string>();
            Data = new List<List<string>>();
        }

        /// <summary>
        /// One name per column; ColumnCount is its length and every column loop below runs to that
        /// count, so each row needs at least this many cells.
        /// </summary>
        public List<string> Headers { get; protected set; }

        /// <summary>
        /// Rows in file order, each a list of cell strings; Load keeps all rows the same width.
        /// </summary>
        public List<List<string>> Data { get; protected set; }

        public void Clear()
        {
            Headers.Clear();
            Data.Clear();
        }

        public int RowCount()
        {
            return Data.Count;
        }

        public int ColumnCount()
        {
            return Headers.Count;
        }

        public void Load(string filename)
        {
            // A filename of "-" reads standard input instead of a file.
            Stream input_stream = null;

            if (filename == "-")
            {
                input_stream = Console.OpenStandardInput();
            }
            else
            {
                input_stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
            }

            // Clearing happens only after the stream has opened, so a file that cannot be opened
            // leaves the current contents untouched.
            Clear();
            List<string> headers_comments = new List<string>();
            int length = -1;
            // Disposing the reader also closes the underlying stream, standard input included when
            // "-" is used.
            using (StreamReader reader = new StreamReader(input_stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines holding only whitespace are skipped wherever they appear and never
                    // count as rows.
                    if (line.Trim().Length == 0)
                    {
                        // no error if an empty line is read
                    }
                    else if (line[0] == '#') // line is headers
                    {
                        // Only a '#' in the very first character marks a comment line; the text
                        // after it becomes a header candidate, and which candidate wins is decided
                        // after all rows are read.
                        headers_comments.Add(line.Substring(1));
                    }
                    else
                    {
                        // Splitting on tabs keeps empty cells, so "a\t\tb" gives three cells.
                        string[] split = line.Split('\t');
                        // The first data line fixes the width, with -1 meaning none seen yet;
                        // every later line must have exactly that many cells or parsing stops with
                        // the offending line attached.
                        if (length == -1)
                        {
                            length = split.Length;
                        }
                        else if (length != split.Length)
                        {
                            throw new TSVParseException("Line contains " + split.Length + " elements, but expected " + length + " elements.", line);
                        }
                        Data.Add(new List<string>(split));
                    }
                }
            }
            if (length == -1) // no Data read yet
            {
                length = 0;
            }
            // Default headers are empty strings, one per column, and are used when no comment line
            // has the data's width.
            Headers = Enumerable.Repeat("", length).ToList();
            // With no data rows, the last comment line alone defines the columns. Otherwise the
            // loop keeps the last comment whose tab-split width equals the data width. Example:
            // comments "run 1" and "x\ty" over two-column rows give headers x and y.
            if (length == 0 && headers_comments.Count() != 0)
            {
                string[] split = headers_comments.Last().Split('\t'); // last line of comments are Headers
                Headers = new List<string>(split);
            }
            else
            {
                foreach (string comment in headers_comments)
                {
                    string[] split = comment.Split('\t');
                    if (split.Length == length)
                        Headers = new List<string>(split);
                }
            }
        }

        public void Store(string filename)
        {
            Stream output_stream = null;

            // As in Load, "-" means standard output.
            if (filename == "-")
            {
                output_stream = Console.OpenStandardOutput();
            }
            else
            {
                // FileMode.Create replaces any existing file.
                output_stream = new FileStream(filename, FileMode.Create);
            }

            using (StreamWriter writer = new StreamWriter(output_stream))
            {
                // The header line gets a leading '#' and the same width as the rows, so Load reads
                // the output back with the same headers; every line ends with '\n' regardless of
                // platform.
                writer.Write('#');
                for (int i = 0; i < ColumnCount(); i++)
                {
                    if (i != 0)
                        writer.Write('\t');
                    writer.Write(Headers[i]);
                }
                writer.Write('\n');
                for (int j = 0; j < RowCount(); j++)
                {
                    for (int i = 0; i < ColumnCount(); i++)
                    {
                        if (i != 0)
                            writer.Write('\t');
                        // Only the first ColumnCount cells of each row are written, and a row
                        // shorter than that throws from the list indexer.
                        writer.Write(Data[j][i]);
                    }
                    writer.Write('\n');
                }
            }
        }

        public void StoreHTML(string filename, string title)
        {
            Stream output_stream = null;

            if (filename == "-")
            {
                output_stream = Console.OpenStandardOutput();
            }
            else
            {
                output_stream = new FileStream(filename, FileMode.Create);
            }

            using (StreamWriter writer = new StreamWriter(output_stream))
            {
                writer.WriteLine("<html>");
                writer.WriteLine("  <header>");
                writer.WriteLine("  \t<title>" + title + "</title>");
                writer.WriteLine("  </header>");
                writer.WriteLine("  <body>");
                writer.WriteLine("    <table border=\"1\" style=\"border-collapse:collapse\" cellpadding=\"3\">");
                writer.WriteLine("      <tr style=\"background-color: #DDDDDD\">");
                writer.Write("        ");
                for (int i = 0; i < ColumnCount(); i++)
                {
                    writer.Write("<th>" + Headers[i] + "</th>");
                }
                writer.Write("\n");
                writer.WriteLine("      </tr>");
                for (int j = 0; j < RowCount(); j++)
                {
                    // Odd indices, meaning the second, fourth and later even-numbered rows, get
                    // the header's grey background, which gives alternating stripes.
                    if (j % 2 == 1)
                    {
                        writer.WriteLine("      <tr style=\"background-color: #DDDDDD\">");
                    }
                    else
                    {
                        writer.WriteLine("      <tr>");
                    }
                    writer.Write("        ");
                    for (int i = 0; i < ColumnCount(); i++)
                    {
                        writer.Write("<td>" + Data[j][i] + "</td>");
                    }
                    writer.Write("\n");
                    writer.WriteLine("      </tr>");
                }
                writer.WriteLine("   </table>");
                writer.WriteLine("  </body>");
                writer.WriteLine("</html>");
            }
        }

        public void Print()
        {
            // length[i] becomes the widest of column i's header and all its cells. Example: header
            // "id" with cells "7" and "123" gives 3, so every cell in that column is padded to 3
            // characters.
            List<int> length = new List<int>();
            for (int i = 0; i < ColumnCount(); i++)
                length.Add(Headers[i].Length);
            // Here j walks columns and i walks rows, the reverse of the loops below.
            for (int j = 0; j < ColumnCount(); j++)
                for (int i = 0; i < RowCount(); i++)
                    length[j] = Math.Max(length[j], Data[i][j].Length);
            Console.Write('|');
            for (int i = 0; i < ColumnCount(); i++)
            {
                Console.Write(Headers[i].PadRight(length[i]) + '|');
            }
            Console.Write('\n');
            Console.Write('|');
            for (int i = 0; i < ColumnCount(); i++)
            {
                // The separator row repeats '-' to each column's width so the '|' borders line up
                // with the padded cells.
                Console.Write(new string('-', length[i]) + '|');
            }
            Console.Write('\n');
            for (int j = 0; j < RowCount(); j++)
            {
                Console.Write('|');
                for (int i = 0; i < ColumnCount(); i++)
                {
                    Console.Write(Data[j][i].PadRight(length[i]) + '|');
                }
                Console.Write('\n');
            }
        }

        /// <summary>
        /// Joins file2 onto this table by the key columns cols, which must sit at the same
        /// positions in both tables; each key must be unique within each table.
        /// </summary>
        public void Merge(TSVFile file2, List<int> cols, bool allow_mismatches)
        {
            CheckColumns(cols);
            file2.CheckColumns(cols);
            Dictionary<string, int> rowmap1 = new Dictionary<string, int>();
            Dictionary<string, int> rowmap2 = new Dictionary<string, int>();
            // s and f hold the last key and table number tried, so the catch can report which
            // combination repeated and in which table.
            string s = "";
            string f = "";
            try
            {
                f = "1";
                for (int i = 0; i < RowCount(); i++)
                {
                    s = "";
                    foreach (int col in cols)
                        s = s + Data[i][col] + '\t';
                    // Dictionary.Add throws ArgumentException on a repeated key, which the catch
                    // turns into the duplicate-key message.
                    rowmap1.Add(s, i);
                }
                f = "2";
                for (int i = 0; i < file2.RowCount(); i++)
                {
                    s = "";
                    foreach (int col in cols)
                        s = s + file2.Data[i][col] + '\t';
                    rowmap2.Add(s, i);
                }
            }
            catch (ArgumentException)
            {
                // Empty key cells vanish from the message because of RemoveEmptyEntries.
                string str = string.Join(",", s.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries));
                throw new ArgumentException("The given columns contain non-unique value combinations in file " + f + ": " + str);
            }
            // keep lists file2's non-key columns in ascending order; only these are appended, so
            // the key columns are not duplicated.
            List<int> keep = new List<int>();
            for (int i = 0; i < file2.ColumnCount(); i++)
            {
                if (!cols.Contains(i)) keep.Add(i);
            }
            foreach (int i in keep)
            {
                Headers.Add(file2.Headers[i]);
            }
            // Only this table's rows drive the loop, so file2 rows without a partner add nothing.
            // Dictionary order does not matter, because each row is reached through its stored
            // index.
            foreach (KeyValuePair<string, int> pair in rowmap1)
            {
                int i = pair.Value;
                if (!rowmap2.ContainsKey(pair.Key))
                {
                    // Without allow_mismatches an unmatched row aborts the merge. With it, the row
                    // is padded with one "n/a" per added column, which IsNumeric and the numeric
                    // filters treat as missing.
                    if (!allow_mismatches)
                    {
                        string str = string.Join(",", pair.Key.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries));
                        throw new ArgumentException("Missing value combination in file 2: " + str);
                    }
                    else
                    {
                        foreach (int k in keep)
                        {
                            Data[i].Add("n/a");
                        }
                    }
                }
                else
                {
                    int j = rowmap2[pair.Key];
                    foreach (int k in keep)
                    {
                        Data[i].Add(file2.Data[j][k]);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the rows whose key also occurs in file2; columns are left as they are.
        /// </summary>
        public void Intersect(TSVFile file2, List<int> cols)
        {
            CheckColumns(cols);
            file2.CheckColumns(cols);
            Dictionary<string, int> rowmap1 = new Dictionary<string, int>();
            Dictionary<string, int> rowmap2 = new Dictionary<string, int>();
            string s = "";
            string f = "";
            try
            {
                f = "1";
                for (int i = 0; i < RowCount(); i++)
                {
                    s = "";
                    foreach (int col in cols)
                        s = s + Data[i][col] + '\t';
                    rowmap1.Add(s, i);
                }
                f = "2";
                for (int i = 0; i < file2.RowCount(); i++)
                {
                    s = "";
                    foreach (int col in cols)
                        s = s + file2.Data[i][col] + '\t';
                    rowmap2.Add(s, i);
                }
            }
            catch (ArgumentException)
            {
                string str = string.Join(",", s.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries));
                throw new ArgumentException("The given columns contain non-unique value combinations in file " + f + ": " + str);
            }
            // Rows to drop are cleared rather than removed, so the indices stored in rowmap1 stay
            // valid during the loop; RemoveAll then deletes every emptied row in one pass and
            // keeps the survivors in order.
            foreach (KeyValuePair<string, int> pair in rowmap1)
            {
                if (!rowmap2.ContainsKey(pair.Key))
                {
                    Data[pair.Value].Clear();
                }
            }
            Data.RemoveAll(x => x.Count == 0);
        }

        public void Subtract(TSVFile file2, List<int> cols)
        {
            // remove all lines from this TSVFile which are present inside file2
            CheckColumns(cols);
            file2.CheckColumns(cols);
            Dictionary<string, int> rowmap1 = new Dictionary<string, int>();
            Dictionary<string, int> rowmap2 = new Dictionary<string, int>();
            string s = "";
            string f = "";
            try
            {
                f = "1";
                for (int i = 0; i < RowCount(); i++)
                {
                    s = "";
                    foreach (int col in cols)
                        s = s + Data[i][col] + '\t';
                    rowmap1.Add(s, i);
                }
                f = "2";
                for (int i = 0; i < file2.RowCount(); i++)
                {
                    s = "";
                    foreach (int col in cols)
                        s = s + file2.Data[i][col] + '\t';
                    rowmap2.Add(s, i);
                }
            }
            catch (ArgumentException)
            {
                string str = string.Join(",", s.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries));
                throw new ArgumentException("The given columns contain non-unique value combinations in file " + f + ": " + str);
            }
            // Same clear-then-remove scheme as Intersect with the test inverted: a row goes when
            // file2 has its key.
            foreach (KeyValuePair<string, int> pair in rowmap1)
            {
                if (rowmap2.ContainsKey(pair.Key))
                {
                    Data[pair.Value].Clear();
                }
            }
            Data.RemoveAll(x => x.Count == 0);
        }

        public void Sort(List<int> cols, bool uniq = false)
        {
            CheckColumns(cols);
            // Reverse changes the caller's list in place, so cols comes back reversed. Sorting by
            // the last key first works because OrderBy is stable, and each later pass by an
            // earlier column keeps the previous order among ties. Example: cols [0,1] sorts by
            // column 1 and then by column 0, so column 0 is primary.
            cols.Reverse(); // sort after last column first - to ensure primary sorting
            foreach (int col in cols)
            {
                // IsNumeric accepts "n/a" and floats: they sort by value, "n/a" as NaN, which sorts
                // first.
                if (IsNumeric(col))
                {
                    // A column is numeric only if every row passes IsNumeric, so a single text
                    // cell switches the whole column to string order, where "10" comes before "9".
                    Data = new List<List<string>>(Data.OrderBy(row => ToDouble(row[col])));
                }
                else
                {
                    Data = new List<List<string>>(Data.OrderBy(row => row[col]));
                }
            }
            if (uniq)
            {
                // uniq removes each row that equals the row before it on all key columns and keeps
                // the first row of each run. The comparison is on strings, so the numeric keys "1"
                // and "1.0" stay as separate rows.
                int i = 1;
                while (i < Data.Count)
                {
                    bool equal = true;
                    foreach (int col in cols)
                    {
                        if (Data[i - 1][col] != Data[i][col])
                        {
                            equal = false;
                            break;
                        }
                    }
                    if (equal)
                        Data.RemoveAt(i);
                    else
                        i++;
                }
            }
        }

        public void Slice(List<int> cols)
        {
            CheckColumns(cols);
            // Indices may repeat or come in any order, so Slice can also reorder or duplicate
            // columns; e.g. [2,0] on columns a,b,c leaves c,a.
            List<string> new_headers = new List<string>(cols.Count);
            foreach (int col in cols)
            {
                new_headers.Add(Headers[col]);
            }
            Headers = new_headers;
            for (int i = 0; i < RowCount(); i++)
            {
                List<string> new_row = new List<string>(cols.Count);
                foreach (int col in cols)
                {
                    new_row.Add(Data[i][col]);
                }
                // Each row is replaced by a new list rather than edited, so any other holder of
                // the old row list sees no change.
                Data[i] = new_row;
            }
        }

        public void AppendBottom(TSVFile file2)
        {
            // Widths are compared only when both tables have rows, so an empty side can be
            // combined with anything.
            if (RowCount() != 0 && file2.RowCount() != 0 && ColumnCount() != file2.ColumnCount())
            {
                throw new ArgumentException("Merging two files is not possible if the column counts differ.");
            }
            // An empty table takes file2's header list object itself, and AddRange adds file2's
            // row list objects themselves, so later in-place edits to those headers or rows show
            // in both tables.
            if (RowCount() == 0) Headers = file2.Headers;
            Data.AddRange(file2.Data);
        }

        public void AppendRight(TSVFile file2)
        {
            // Rows are paired by position and column counts are not compared; file2's cells are
            // appended to this table's row lists, and file2 is left unchanged.
            if (RowCount() != file2.RowCount())
            {
                throw new ArgumentException("Merging two files is not possible if the row counts differ.");
            }
            Headers.AddRange(file2.Headers);
            for (int i = 0; i < RowCount(); i++)
            {
                Data[i].AddRange(file2.Data[i]);
            }
        }

        public bool IsNumeric(int column)
        {
            // The single index is wrapped in a list only to reuse CheckColumns.
            List<int> cols = new List<int>();
            cols.Add(column);
            CheckColumns(cols);
            // With no rows the loop never runs, and the column counts as numeric.
            foreach (List<string> row in Data)
            {
                string element = row[column];
                if (element != "n/a" && ! ConversionHelper.StringRepresentsFloat(element))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The value of a numeric cell; "n/a", which IsNumeric accepts, is NaN.
        /// </summary>
        private static double ToDouble(string value)
        {
            return value == "n/a" ? double.NaN : Convert.ToDouble(value);
        }

        public void CheckColumn(int col)
        {
            // Valid indices run from 0 to ColumnCount()-1 and are based on Headers, not on row
            // width; with no headers every index fails.
            if (col < 0 || col >= ColumnCount())
            {
                throw new ArgumentOutOfRangeException("column", col, "Column index '" + col + "' out of range (0-" + (ColumnCount() - 1) + ").");
            }
        }

        public void CheckColumns(List<int> cols)
        {
            foreach (int col in cols)
            {
                CheckColumn(col);
            }
        }

        public int GetColumnIndex(string header, bool exact)
        {
            // With exact false, a header matches if it contains the text anywhere, e.g. "id"
            // matches both "id" and "pid", which then throws as ambiguous; an empty search text
            // matches every header.
            List<int> matches = new List<int>();
            for (int i = 0; i < Headers.Count; i++)
            {
                if (exact && Headers[i] == header)
                {
                    matches.Add(i);
                }
                if ((!exact) && Headers[i].Contains(header))
                {
                    matches.Add(i);
                }
            }
            if (matches.Count == 0)
            {
                throw new ArgumentException("No column name matching '" + header + "' found in TSV file!");
            }
            else if (matches.Count > 1)
            {
                throw new ArgumentException("More than one column name matching '" + header + "' found in TSV file!");
            }
            else
            {
                return matches[0];
            }
        }

        public enum StringFilterOperation
        {
            IS, IS_NOT, CONTAINS, CONTAINS_NOT
        };
        public enum FloatFilterOperation
        {
            EQUAL, GREATER, GREATER_EQUAL, LESS, LESS_EQUAL
        };

        public void Filter(int column, StringFilterOperation op, string str)
        {
            CheckColumn(column);
            switch (op)
            {
                case StringFilterOperation.IS:
                    // Each case removes the rows that fail its condition, so the operation's name
                    // describes the rows that are kept.
                    Data.RemoveAll(x => x[column] != str);
                    break;
                case StringFilterOperation.IS_NOT:
                    Data.RemoveAll(x => x[column] == str);
                    break;
                case StringFilterOperation.CONTAINS:
                    Data.RemoveAll(x => !x[column].Contains(str));
                    break;
                case StringFilterOperation.CONTAINS_NOT:
                    Data.RemoveAll(x => x[column].Contains(str) == true);
                    break;
                default:
                    throw new ArgumentException("Unknown string filter operation '" + op.ToString() + "'.");
            }
        }

        public void Filter(int column, FloatFilterOperation op, double num)
        {
            CheckColumn(column);
            switch (op)
            {
                case FloatFilterOperation.EQUAL:
                    Data.RemoveAll(x => !double.IsNaN(ToDouble(x[column])) && ToDouble(x[column]) != num);
                    break;
                case FloatFilterOperation.GREATER:
                    Data.RemoveAll(x => !double.IsNaN(ToDouble(x[column])) && ToDouble(x[column]) <= num);
                    break;
                case FloatFilterOperation.GREATER_EQUAL:
                    Data.RemoveAll(x => !double.IsNaN(ToDouble(x[column])) && ToDouble(x[column]) < num);
                    break;
                case FloatFilterOperation.LESS:
                    Data.RemoveAll(x => !double.IsNaN(ToDouble(x[column])) && ToDouble(x[column]) >= num);
                    break;
                case FloatFilterOperation.LESS_EQUAL:
                    Data.RemoveAll(x => !double.IsNaN(ToDouble(x[column])) && ToDouble(x[column]) > num);
                    break;
                default:
                    throw new ArgumentException("Unknown float filter operation '" + op.ToString() + "'.");
            }

        }

        public void AddColumn(string name, List<string> values)
        {
            // On a table with no rows the values create the rows, one single-cell row per value.
            // Otherwise values needs one entry per row, and an empty values list adds only the
            // header.
            bool empty = RowCount() == 0;
            if (! empty && values.Count != 0 && values.Count != RowCount())
            {
                throw new ArgumentException(string.Format("Expected {0} columns, but got {1} columns.", RowCount(), values.Count));
            }
            Headers.Add(name);
            for (int i = 0; i < values.Count; i++)
            {
                if (empty)
                    Data.Add(new List<string>());
                Data[i].Add(values[i]);
            }
        }

        public List<string> GetColumn(int col)
        {
            List<string> values = new List<string>();
            // There is no index check here; a bad col throws from the list indexer, but only when
            // at least one row exists.
            for (int i = 0; i < Data.Count; i++)
            {
                values.Add(Data[i][col]);
            }
            return values;
        }

        public void RemoveColumn(int col)
        {
            CheckColumn(col);

            // The header and every row lose the same position, so cells stay aligned with their
            // names.
            Headers.RemoveAt(col);
            for (int i = 0; i < Data.Count; i++)
                Data[i].RemoveAt(col);
        }

        public int ConvertColumn(string col)
        {
            if (col == "")
            {
                throw new ArgumentException("Empty column name '' given.");
            }
            // A leading '%' selects a column by exact header name; anything else is a 1-based
            // column number, e.g. "3" gives index 2.
            if (col[0] == '%') // column name given
            {
                return GetColumnIndex(col.Substring(1), true);
            }
            else // column number given
            {
                try
                {
                    // The result is not range-checked, so "0" yields -1, which CheckColumn rejects
                    // in the methods that call it.
                    return Convert.ToInt32(col) - 1;
                }
                catch (FormatException)
                {
                    throw new ArgumentException("Column '" + col + "' could not be converted to an integer.");
                }
            }
        }

        public List<int> ConvertColumns(string columns_string)
        {
            List<int> cols = new List<int>();
            columns_string = columns_string.Trim();
            if (columns_string.Length == 0) // zero columns = empty list
            {
                return cols;
            }
            // Only the whole string is trimmed, so " 2" still parses as a number, but " %name"
            // does not start with '%' and fails as an integer; an empty part, as in "1,,2", throws
            // as an empty column name.
            string[] split = columns_string.Split(',');
            foreach (string col in split)
            {
                cols.Add(ConvertColumn(col));
            }
            return cols;
        }

        /// <summary>
        /// Static variant for callers without a table: it accepts only 1-based numbers, no '%'
        /// names, and shifts each down by one, e.g. "1,3" gives [0,2].
        /// </summary>
        public static List<int> ConvertColumnsNumeric(string columns_string)
        {
            List<int> cols = new List<int>();
            columns_string = columns_string.Trim();
            if (columns_string.Length == 0) // zero columns = empty list
            {
                return cols;
            }
            string[] split = columns_string.Split(',');
            foreach (string col in split)
            {
                try
                {
                    cols.Add(Convert.ToInt32(col) - 1);
                }
                catch (FormatException)
                {
                    throw new ArgumentException("Column '" + col + "' could not be converted to an integer.");
                }
            }
            return cols;
        }
    }
}
