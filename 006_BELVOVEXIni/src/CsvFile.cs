/*
 * Reads a delimited text file into a list of rows, each a list of field strings, and writes such
 * rows back out. Load parses each non-blank line with a small quote-aware state machine that uses
 * Delimiter, so Delimiter must be set before Load runs; the two-argument constructor does this.
 * Load also records the smallest and largest field count of any row in MinRowCount and
 * MaxRowCount. The Save overloads write Rows with either the Delimiter field or a given character,
 * quoting a field only when it contains that character.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace BELVOVEX.Ini
{
	public class CsvFile
	{
		/// <summary>
		/// Each inner list is one parsed line, and rows may differ in length; Save writes them as
		/// they stand.
		/// </summary>
		public List<List<string>> Rows;


		/// <summary>
		/// Smallest number of fields in any loaded row, or 0 when the file has no non-blank lines;
		/// rows of 3 and 5 fields give 3 here and 5 in MaxRowCount.
		/// </summary>
		public int MinRowCount
		{
			get;
			private set;
		}

		public int MaxRowCount
		{
			get;
			private set;
		}

        public char Delimiter = ';';


        public CsvFile()
        {
            Rows = new List<List<string>>();
        }

        public CsvFile(string filename)
        {
            Rows = new List<List<string>>();
            Load(filename);
        }

        public CsvFile(string filename, char delimiter)
        {
            Delimiter = delimiter;
            Rows = new List<List<string>>();
            Load(filename);
        }

        public void Load(string filename)
        {
            using (StreamReader sr = new StreamReader(filename, Encoding.Default))
            {
                // Clearing happens only after the file has opened, so a missing file throws before
                // the existing rows are lost.
                Rows.Clear();
                // Starting at int.MaxValue lets the first row set the minimum.
                MinRowCount = int.MaxValue;
                MaxRowCount = 0;
                try
                {
                    string s;
                    while ((s = sr.ReadLine()) != null)
                    {
                        // Leading and trailing whitespace is dropped, so whitespace-only lines are
                        // skipped and produce no row.
                        s = s.Trim();
                        if (s != "")
                        {
                            string str;
                            int i;
                            char ch;
                            // waschar means the scan is inside a quoted section, and charislocked
                            // means a quote was just seen there that is either closing or the
                            // first half of a doubled quote.
                            bool waschar, charislocked, ended;

                            List<string> row = new List<string>();
                            // Each pass of the outer loop builds one field; for a;"b;c";d it
                            // yields a, b;c and d.
                            for (i = 0; i < s.Length; )
                            {
                                waschar = false;
                                charislocked = false;
                                ended = false;
                                str = "";
                                for (; i < s.Length; )
                                {
                                    ch = s[i];
                                    i++;
                                    if (ch == Delimiter && !waschar)
                                    {
                                        ended = true;
                                        break;
                                    }
                                    if (ch == '"' && !waschar)
                                    {
                                        waschar = true;
                                        continue;
                                    }
                                    if (ch == '"' && waschar && !charislocked)
                                    {
                                        charislocked = true;
                                        continue;
                                    }
                                    // A doubled quote inside quotes adds one literal quote, so
                                    // "x""y" gives x"y.
                                    if (ch == '"' && waschar && charislocked)
                                    {
                                        str += ch.ToString();
                                        charislocked = false;
                                        continue;
                                    }
                                    if (ch != '"' && waschar && charislocked)
                                    {
                                        waschar = false;
                                        // Stepping back lets the character after a closing quote
                                        // be read again outside quotes, so a delimiter there ends
                                        // the field.
                                        i--;
                                        continue;
                                    }
                                    str += ch.ToString();
                                }
                                // Trimming after unquoting also strips spaces just inside the
                                // quotes.
                                str = str.Trim();
                                row.Add(str);
                                // A delimiter at the end of the line is followed by an empty field.
                                if (ended && i == s.Length)
                                    row.Add("");
                            }
                            Rows.Add(row);
                            if (row.Count > MaxRowCount)
                                MaxRowCount = row.Count;
                            if (row.Count < MinRowCount)
                                MinRowCount = row.Count;
                        }
                    }
                }
                finally
                {
                    sr.Close();
                    // With no rows the minimum would still be int.MaxValue, so it is reset to 0.
                    if (MinRowCount > MaxRowCount)
                        MinRowCount = 0;
                }
            }
        }

        public void Save(string filename)
        {
            using (StreamWriter sr = new StreamWriter(filename, false, Encoding.Default))
            {
                for (int i = 0; i < Rows.Count; i++)
                {
                    for (int j = 0; j < Rows[i].Count; j++)
                    {
                        string s = Rows[i][j];
                        // Only fields that contain the delimiter are wrapped in quotes.
                        if (s.IndexOf(Delimiter) != -1)
                            s = "\"" + s + "\"";
                        sr.Write(s);
                        if (j != Rows[i].Count - 1)
                            sr.Write(Delimiter.ToString());
                    }
                    // No line break is written after the last row.
                    if (i != Rows.Count - 1)
                        sr.WriteLine();
                }
                sr.Close();
            }
        }

        /// <summary>
        /// Writes with the given delimiter and leaves the Delimiter field unchanged.
        /// </summary>
        public void Save(string filename, char delimiter)
        {
            using (StreamWriter sr = new StreamWriter(filename, false, Encoding.Default))
            {
                for (int i = 0; i < Rows.Count; i++)
                {
                    for (int j = 0; j < Rows[i].Count; j++)
                    {
                        string s = Rows[i][j];
                        if (s.IndexOf(delimiter) != -1)
                            s = "\"" + s + "\"";
                        sr.Write(s);
                        if (j != Rows[i].Count - 1)
                            sr.Write(delimiter.ToString());
                    }
                    if (i != Rows.Count - 1)
                        sr.WriteLine();
                }
                sr.Close();
            }
        }
    }
}
