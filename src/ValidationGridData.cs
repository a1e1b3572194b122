/*
 * Loads a comma-separated file into a grid of column names and rows of strings. The first line
 * gives the headers, and each later line fills one row, starting at row 0. AddRowData grows rows
 * and columns on demand, and GetRowData returns an empty string for any cell outside the grid. A
 * missing file yields an empty grid, while a read error yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SELRETOR.SFConverter
{
    public class ValidationGridData
    {
        private List<string> _ColumnNames;
        private List<List<string>> _RowData;

        public static ValidationGridData FromCSVFile(string csv_file)
        {
            string line = "";
            ValidationGridData retVal = new ValidationGridData();
            if (File.Exists(csv_file))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(csv_file))
                    {
                        int rCount = 0;
                        int cCount = 0;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Splits on every comma with no quote handling, so the number of cells
                            // can vary from line to line.
                            string[] segments = line.Split(',');
                            cCount = 0;
                            for (;cCount < segments.Length; cCount++)
                            {
                                if (rCount == 0)
                                {
                                    retVal.ColumnNames.Add(segments[cCount]);
                                }
                                else
                                {
                                    // The header line counts in rCount, so the second line of the
                                    // file becomes row 0.
                                    retVal.AddRowData(rCount - 1, cCount, segments[cCount]);
                                }
                            }
                            rCount++;
                        }
                    }
                }
                catch
                {
                    // Null here differs from the empty grid returned when the file does not exist,
                    // so callers can tell a read failure from a missing file.
                    retVal = null;
                }
            }
            return retVal;
        }

        public List<string> ColumnNames
        {
            get { return _ColumnNames; }
            set { _ColumnNames = value; }
        }

        public List<List<string>> RowData
        {
            get { return _RowData; }
            set { _RowData = value; }
        }

        /// <summary>
        /// Pads with empty rows and cells up to the target. For example, row 2, column 3 on an
        /// empty grid adds three rows, fills row 2 with four empty strings, and sets index 3.
        /// </summary>
        public void AddRowData(int row, int column, string data)
        {
            while (_RowData.Count - 1 < row)
            {
                _RowData.Add(new List<string>());
            }
            while (_RowData[row].Count - 1 < column)
            {
                _RowData[row].Add("");
            }
            _RowData[row][column] = data;
        }

        public string GetRowData(int row, int column)
        {
            string retVal = "";
            try
            {
                // An out-of-range row or column throws here and is swallowed, so a missing cell
                // reads as "".
                retVal = _RowData[row][column];
            }
            catch { }
            return retVal;
        }

        /// <summary>
        /// Both lists start empty rather than null, which AddRowData and FromCSVFile rely on.
        /// </summary>
        public ValidationGridData()
        {
            _ColumnNames = new List<string>();
            _RowData = new List<List<string>>();
        }
    }
}
