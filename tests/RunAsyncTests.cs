/*
 * Tests start Converter.RunAsync from a real window's Shown event and watch Application.OpenForms
 * with a 50 ms timer on the same message loop. Each tick records what is open, dismisses dialogs
 * by setting DialogResult, and closes the window when done or after a one-minute deadline. Closing
 * the window ends Application.Run, so the asserts run only afterwards.
 */
using System;
using System.Collections.Generic;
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
            // Unlike the package in the next test, this one contains doc.rb, so the run is
            // expected to succeed.
            string package = Host.Package(Host.NewFolder() + "/Form.zip", null, "doc.rb", "x = 1\n");
            bool sawSplash = false;
            // Starts true so the assert fails if the results dialog never appears.
            bool splashOpenAtResults = true;
            string message = null;
            // If the run hangs, this deadline still closes the window, so the test fails instead
            // of waiting forever.
            DateTime deadline = DateTime.Now.AddMinutes(1);
            using (Form window = new Form())
            using (Timer timer = new Timer() { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The |= keeps the flag true once the splash has been seen on any tick, even
                    // after it closes.
                    sawSplash |= Application.OpenForms.OfType<frmSplash>().Any();
                    frmResults results = Application.OpenForms.OfType<frmResults>().FirstOrDefault();
                    if (results != null)
                    {
                        // Taken at the moment the results dialog is found, so the splash must
                        // already be gone by then.
                        splashOpenAtResults = Application.OpenForms.OfType<frmSplash>().Any();
                        message = results.Controls.OfType<Label>().Single().Text;
                        // Setting DialogResult closes the dialog; on the next tick no results form
                        // is found and message is set, so the window closes.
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
                    // Run from Shown so the window has a handle and the loop is running; the timer
                    // starts first so it ticks while the conversion runs.
                    new Converter().RunAsync(window.Handle, package, "", true, true);
                };
                Application.Run(window);
            }

            Assert.Equal("The form was converted successfully.", message);
            Assert.True(sawSplash);
            Assert.False(splashOpenAtResults);
        }

        [Fact]
        public void RunAsync_ShowsAFailedRunAndAFailedConversionInAMessageBox()
        {
            string nothing = Host.Package(Host.NewFolder() + "/Empty.zip", null, "doc.xml", "<doc/>");
            // A set, so a box still open across several ticks counts once.
            HashSet<Form> boxes = new HashSet<Form>();
            DateTime deadline = DateTime.Now.AddMinutes(1);
            using (Form window = new Form())
            using (Timer timer = new Timer() { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Copied to a list first, because setting DialogResult closes forms and
                    // changes OpenForms.
                    List<Form> open = Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList();
                    foreach (Form box in open)
                    {
                        boxes.Add(box);
                        box.DialogResult = DialogResult.OK;
                    }
                    // Finish only when two distinct boxes were seen and none is still open.
                    if ((boxes.Count == 2 && open.Count == 0) || DateTime.Now > deadline)
                    {
                        window.Close();
                    }
                };
                window.Shown += (sender, e) =>
                {
                    timer.Start();
                    // An empty path makes Run throw; a package without doc.rb is a process error.
                    new Converter().RunAsync(window.Handle, "", "", false, false);
                    new Converter().RunAsync(window.Handle, nothing, "", false, false);
                };
                Application.Run(window);
            }

            Assert.Equal(2, boxes.Count);
        }
    }
}
