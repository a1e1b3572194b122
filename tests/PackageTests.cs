/*
 * The tests call GetInputFileType and ValidationGridData.FromCSVFile on packages and files they
 * write themselves, and they build frmResults on small archives set up like the converter's
 * output. frmResults is created but never shown, so its controls are read straight after the
 * constructor has filled them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SELRETOR.SFConverter.Tests
{
    /// <summary>
    /// Reading a package, a validation CSV and the converter's output archive.
    /// </summary>
    public class PackageTests
    {
        [Fact]
        public void GetInputFileType_TellsWhatThePackageHolds()
        {
            string folder = Host.NewFolder();
            Converter converter = new Converter();

            Assert.Equal(InputFileType.RubyOnly, converter.GetInputFileType(Host.Package(folder + "/a.zip", null, "doc.rb", "x = 1")));
            // An entry called test_b.zip is enough for RubyAndTestData, even when its content is
            // empty.
            Assert.Equal(InputFileType.RubyAndTestData, converter.GetInputFileType(Host.Package(folder + "/b.zip", null, "doc.rb", "x = 1", "test_b.zip", "")));
            // A package without doc.rb gives InputRuby (0), not an error.
            Assert.Equal(InputFileType.InputRuby, converter.GetInputFileType(Host.Package(folder + "/c.zip", null, "doc.xml", "<doc/>")));
            File.WriteAllText(folder + "/d.zip", "no zip");
            // A file that isn't a zip gives InputError (-1).
            Assert.Equal(InputFileType.InputError, converter.GetInputFileType(folder + "/d.zip"));
        }

        [Fact]
        public void FromCSVFile_ReadsUnevenRows_AndGivesAnEmptyGridForAMissingFile()
        {
            string csv = Host.NewFolder() + "/results.csv";
            // After the header row, one row has a single field and the next has three, one more
            // than there are columns.
            File.WriteAllText(csv, "Test,Result\ntest_1.dat\ntest_2.dat,Failed,late\n");

            ValidationGridData grid = ValidationGridData.FromCSVFile(csv);

            Assert.Equal(new[] { "Test", "Result" }, grid.ColumnNames);
            // Rows are kept as long as they are, with no padding or trimming to the column count.
            Assert.Equal(new[] { "test_1.dat" }, grid.RowData[0]);
            Assert.Equal(new[] { "test_2.dat", "Failed", "late" }, grid.RowData[1]);
            // A missing file gives an empty grid and does not throw.
            ValidationGridData missing = ValidationGridData.FromCSVFile(csv + ".missing");
            Assert.Empty(missing.ColumnNames);
            Assert.Empty(missing.RowData);
        }

        [Fact]
        public void frmResults_ShowsTheValidationGrid_AndTheRubyErrors()
        {
            string folder = Host.NewFolder();
            // The entry name starts with test_, which is the prefix ShowValidationGrid looks for
            // in the output archive.
            string validation = Host.Package(folder + "/v.zip", null, "test_results.csv", "Test,Result\ntest_1_a.dat,Failed\n");
            string rubyError = Host.Package(folder + "/r.zip", null, "TypeScript.err", "doc.rb:1: syntax error");

            using (frmResults form = new frmResults(IntPtr.Zero, validation, ResultType.ValidationError))
            {
                DataGridView grid = form.Controls.OfType<DataGridView>().Single();
                Assert.Equal(new[] { "Test", "Result" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                // Each cell holds the CSV field text as it was read.
                Assert.Equal(new object[] { "test_1_a.dat", "Failed" }, grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
            }
            using (frmResults form = new frmResults(IntPtr.Zero, rubyError, ResultType.RubyError))
            {
                // For RubyError, the label holds the text of the TypeScript.err entry after the
                // fixed message.
                Assert.Contains("doc.rb:1: syntax error", form.Controls.OfType<Label>().Single().Text);
            }
        }
    }
}
