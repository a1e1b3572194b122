using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ionic.Zip;

namespace SELRETOR.SFConverter.Tests
{
    /// <summary>
    /// The host folder and packages for the tests, which run in the host environment of ./run.
    /// </summary>
    static class Host
    {
        public const string ZipPassword = "ZIP_PASSWORD_PLACEHOLDER";

        public static readonly string Folder = Path.GetDirectoryName(typeof(Converter).Assembly.Location);
        public static readonly string RubyStub = Path.GetFullPath(Path.Combine(Folder, "..", "stubs", "ruby"));

        /// <summary>
        /// A new empty folder under the temp path.
        /// </summary>
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// Writes a zip of the given entries, name then text, each encrypted when a password is given.
        /// </summary>
        public static string Package(string file, string password, params string[] entries)
        {
            using (ZipFile zip = new ZipFile())
            {
                zip.Password = password;
                for (int i = 0; i < entries.Length; i += 2)
                {
                    zip.AddEntry(entries[i], System.Text.Encoding.UTF8.GetBytes(entries[i + 1]));
                }
                zip.Save(file);
            }
            return file;
        }

        public static string ReadEntry(string file, string name, string password = null)
        {
            using (ZipFile zip = ZipFile.Read(file))
            using (StreamReader reader = new StreamReader(zip[name].OpenReader(password)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Runs the call while a timer on this thread answers each modal form it opens, such as a
        /// message box, with OK; returns the forms answered.
        /// </summary>
        public static List<Form> Answering(Action call)
        {
            List<Form> answered = new List<Form>();
            using (Timer timer = new Timer() { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        answered.Add(box);
                        box.DialogResult = DialogResult.OK;
                    }
                };
                timer.Start();
                call();
            }
            return answered;
        }

        /// <summary>
        /// Runs the call with the PATH variable set to the given folders, then puts PATH back.
        /// </summary>
        public static void WithPath(IEnumerable<string> folders, Action call)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), folders));
            try
            {
                call();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        /// <summary>
        /// The folders of PATH without the stand-in Ruby.
        /// </summary>
        public static IEnumerable<string> PathWithoutRubyStub()
        {
            return Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Where(f => f.TrimEnd(Path.DirectorySeparatorChar) != RubyStub);
        }
    }
}
