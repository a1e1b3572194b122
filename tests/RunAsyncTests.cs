using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SELRETOR.SFConverter.Tests
{
    /// <summary>
    /// Converting in the background, on the test's own window and message loop.
    /// </summary>
    public class RunAsyncTests
    {
        [Fact]
        public void RunAsync_ClosesTheSplash_AndEndsInTheResultsDialog()
        {
            string package = Host.Package(Host.NewFolder() + "/Form.zip", null, "doc.rb", "x = 1\n");
            bool sawSplash = false;
            bool splashOpenAtResults = true;
            string message = null;
            DateTime deadline = DateTime.Now.AddMinutes(1);
            using (Form window = new Form())
            using (Timer timer = new Timer() { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    sawSplash |= Application.OpenForms.OfType<frmSplash>().Any();
                    frmResults results = Application.OpenForms.OfType<frmResults>().FirstOrDefault();
                    if (results != null)
                    {
                        splashOpenAtResults = Application.OpenForms.OfType<frmSplash>().Any();
                        message = results.Controls.OfType<Label>().Single().Text;
                        results.DialogResult = DialogResult.OK;
                    }
                    else if (message != null || DateTime.Now > deadline)
                    {
                        window.Close();
                    }
                };
                window.Shown += (sender, e) =>
                {
                    timer.Start();
                    new Converter().RunAsync(window.Handle, package, "", true, true);
                };
                Application.Run(window);
            }

            Assert.Equal("The form was converted successfully.", message);
            Assert.True(sawSplash);
            Assert.False(splashOpenAtResults);
        }
    }
}
