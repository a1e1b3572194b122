using System;
using System.Diagnostics;
using System.IO;

namespace SELRETOR.SFConverter.Versions
{
    /// <summary>
    /// Reports a tool that the converter needs: -ruby, -nodejs or -tsc, then -path for the folder
    /// of the PATH that holds it or -version for what the tool prints for -v. A tool that isn't
    /// found writes nothing.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
                return;
            string tool = "";
            switch (args[0])
            {
                case "-ruby":
                    tool = "ruby";
                    break;
                case "-nodejs":
                    tool = "node";
                    break;
                case "-tsc":
                    tool = "tsc";
                    break;
                default:
                    return;
            }
            string toolFile = FindTool(tool);
            if (toolFile == "")
                return;

            if (args[1] == "-path")
            {
                // No newline: the library appends file names and Path separators to it as it is.
                Console.Write(Path.GetDirectoryName(toolFile));
            }
            else if (args[1] == "-version")
            {
                Process procTool = new Process()
                {
                    StartInfo = {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        FileName = toolFile,
                        Arguments = "-v"
                    }
                };
                procTool.Start();
                Console.Write(procTool.StandardOutput.ReadToEnd());
                procTool.WaitForExit();
            }
        }

        /// <summary>
        /// The first folder of the PATH variable that holds the tool, as its name or its name with
        /// .exe, gives the tool's file; "" when no folder holds it.
        /// </summary>
        static string FindTool(string tool)
        {
            string pathValue = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string folder in pathValue.Split(Path.PathSeparator))
            {
                foreach (string name in new string[] { tool, tool + ".exe" })
                {
                    if (folder.Length > 0 && File.Exists(Path.Combine(folder, name)))
                        return Path.Combine(folder, name);
                }
            }
            return "";
        }
    }
}
