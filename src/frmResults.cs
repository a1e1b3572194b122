using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;

namespace SELRETOR.SFConverter
{
    /// <summary>
    /// The results dialog: a message for the result and, for a validation error, the converter's
    /// test results in a grid.
    /// </summary>
    public partial class frmResults : Form
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">A handle to the window of the calling application.</param>
        /// <param name="outFile">The converter's output archive.</param>
        /// <param name="result">The result of the conversion.</param>
        public frmResults(IntPtr parent, string outFile, ResultType result)
        {
            InitializeComponent();
            switch (result)
            {
                case ResultType.SuccessRuby:
                case ResultType.SuccessRubyAndTestData:
                    lblMessage.Text = "The form was converted successfully.";
                    break;
                case ResultType.RubyError:
                    lblMessage.Text = "The Ruby script has errors:" + Environment.NewLine + ReadEntry(outFile, "TypeScript.err");
                    break;
                case ResultType.ValidationError:
                    lblMessage.Text = "The form failed its test data:";
                    ShowValidationGrid(outFile);
                    break;
                default:
                    lblMessage.Text = "There was an error running the conversion tool.";
                    break;
            }
            dgvResults.Visible = dgvResults.Columns.Count > 0;
        }

        /// <summary>
        /// Returns the text of the first entry of the archive whose name starts with entryName, or
        /// "" when there is none.
        /// </summary>
        private static string ReadEntry(string outFile, string entryName)
        {
            using (ZipFile zip1 = ZipFile.Read(outFile))
            {
                ZipEntry e = zip1.Entries.FirstOrDefault(entry => entry.FileName.StartsWith(entryName));
                if (e == null)
                    return "";
                MemoryStream ms = new MemoryStream();
                e.Extract(ms);
                return Encoding.Default.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Fills the grid from the test_ CSV entry of the output archive, through a temporary file.
        /// </summary>
        private void ShowValidationGrid(string outFile)
        {
            string csvFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(csvFile, ReadEntry(outFile, "test_"));
                ValidationGridData grid = ValidationGridData.FromCSVFile(csvFile);
                foreach (string name in grid.ColumnNames)
                {
                    dgvResults.Columns.Add(name, name);
                }
                foreach (var row in grid.RowData)
                {
                    dgvResults.Rows.Add(row.ToArray());
                }
            }
            finally
            {
                File.Delete(csvFile);
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
