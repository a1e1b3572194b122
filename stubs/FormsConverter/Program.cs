// Stand-in for the external forms converter, which turns a form's Ruby into TypeScript and
// JavaScript and can't be had here. It checks doc.rb with the configured Ruby, runs the package's
// test data and writes the output archive that the library reads.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;

namespace FormConversion.AppCmd
{
    class Program
    {
        /// <summary>
        /// The library's zip password, with which it encrypts package entries.
        /// </summary>
        private const string ZipPassword = "ZIP_PASSWORD_PLACEHOLDER";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// --packagefile "in" --outputfile "out" [--nocleanup]. Exits 0 on success, 1 when there
        /// is no doc.rb or Ruby rejects it, 2 when a test data file fails.
        /// </summary>
        static int Main(string[] args)
        {
            string packageFile = args[Array.IndexOf(args, "--packagefile") + 1];
            string outputFile = args[Array.IndexOf(args, "--outputfile") + 1];

            using (ZipFile package = ZipFile.Read(packageFile))
            using (ZipFile output = new ZipFile())
            {
                string script = ReadEntry(package, "doc.rb");
                if (script == null)
                    return 1;

                string rubyMessages;
                if (!CheckRuby(script, out rubyMessages))
                {
                    output.AddEntry("TypeScript.err", rubyMessages, Utf8);
                    output.Save(outputFile);
                    return 1;
                }

                int exitCode = 0;
                ZipEntry testData = package.Entries.FirstOrDefault(e => e.FileName.StartsWith("test_") && e.FileName.EndsWith(".zip"));
                if (testData != null)
                {
                    StringBuilder results = new StringBuilder("Test,Result\n");
                    MemoryStream ms = new MemoryStream();
                    Extract(testData, ms);
                    ms.Seek(0, SeekOrigin.Begin);
                    using (ZipFile tests = ZipFile.Read(ms))
                    {
                        foreach (ZipEntry e in tests.Entries.Where(entry => entry.FileName.EndsWith(".dat")))
                        {
                            bool passed = e.UncompressedSize > 0;
                            results.Append(e.FileName + "," + (passed ? "Passed" : "Failed") + "\n");
                            if (!passed)
                                exitCode = 2;
                        }
                    }
                    output.AddEntry("test_results.csv", results.ToString(), Utf8);
                }
                if (exitCode == 0)
                {
                    string[] lines = script.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                    output.AddEntry("web/doc.js", string.Concat(lines.Select(line => "// " + line + "\n")), Utf8);
                }
                output.Save(outputFile);
                return exitCode;
            }
        }

        /// <summary>
        /// The text of the entry, or null when the package has none.
        /// </summary>
        static string ReadEntry(ZipFile package, string name)
        {
            ZipEntry e = package[name];
            if (e == null)
                return null;
            MemoryStream ms = new MemoryStream();
            Extract(e, ms);
            ms.Seek(0, SeekOrigin.Begin);
            return new StreamReader(ms).ReadToEnd();
        }

        static void Extract(ZipEntry e, Stream stream)
        {
            if (e.Encryption != EncryptionAlgorithm.None)
                e.ExtractWithPassword(stream, ZipPassword);
            else
                e.Extract(stream);
        }

        /// <summary>
        /// Runs the configured Ruby with -c on the script; false with what Ruby printed when it
        /// fails.
        /// </summary>
        static bool CheckRuby(string script, out string messages)
        {
            string scriptFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(scriptFile, script);
                Process procRuby = new Process()
                {
                    StartInfo = {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        FileName = ConfigurationManager.AppSettings["RubyExecutablePath"],
                        Arguments = "-c \"" + scriptFile + "\""
                    }
                };
                procRuby.Start();
                string errors = procRuby.StandardError.ReadToEnd();
                messages = procRuby.StandardOutput.ReadToEnd() + errors;
                procRuby.WaitForExit();
                return procRuby.ExitCode == 0;
            }
            finally
            {
                File.Delete(scriptFile);
            }
        }
    }
}
