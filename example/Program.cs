using System;
using System.Linq;
using System.Windows.Forms;

namespace SELRETOR.SFConverter.Example
{
    /// <summary>
    /// A short host: its window stands for the calling application's, whose handle the library
    /// gets. Usage: PACKAGE [CID [CIDVER]] [--splash] [--results] [--add-script] [--async]
    /// </summary>
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string[] values = args.Where(arg => !arg.StartsWith("--")).ToArray();
            if (values.Length == 0)
            {
                Console.WriteLine("Usage: SFConverter.Example PACKAGE [CID [CIDVER]] [--splash] [--results] [--add-script] [--async]");
                return 1;
            }
            string cid = values.Length > 1 ? values[1] : "";
            string cidver = values.Length > 2 ? values[2] : "";
            bool splash = args.Contains("--splash");
            bool results = args.Contains("--results");

            Form window = new Form() { Text = "SFConverter example host" };
            window.Shown += (sender, e) =>
            {
                string copy = SFConverter.CreateInputFile(values[0], cid, cidver);
                // Ends the line on which the library wrote "CreateInputFile".
                Console.WriteLine();
                Console.WriteLine(copy);
                if (args.Contains("--async"))
                {
                    new Converter().RunAsync(window.Handle, copy, "", splash, results);
                    return;
                }
                Console.WriteLine(SFConverter.ConvertForm(window.Handle, copy, "", splash, results, args.Contains("--add-script")));
                Console.WriteLine(SFConverter.GetOutputScript());
                window.Close();
            };
            Application.Run(window);
            return 0;
        }
    }
}
