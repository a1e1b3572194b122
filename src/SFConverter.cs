/*
 * Runs an external script converter from a host window. Calls to ConvertForm, CreateInputFile and
 * RestartExplorer go through an internal Converter object, after assembly resolution has been
 * hooked so that embedded DLLs can be loaded. ConvertForm first checks NodeJS and then Ruby,
 * offering to run an installer when either is missing or too old. It then sets the converter's
 * config paths, runs the conversion and shows an optional splash screen and result dialog. Each
 * failure is an exception whose Data carries an ErrorNumber and an ErrorMessage, which becomes the
 * method's return code. The script from the last successful conversion is kept in a static field
 * for GetOutputScript.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SELRETOR.SFConverter
{
    public class SFConverter
    {
        private static string TypeScriptVersionRequired = "2.2.1";
        private static string NodeJSVersionRequired = "6.10.0";
        /// <summary>
        /// Either listed version is accepted; the check is exact membership, so any other version
        /// (even a newer one) triggers the install prompt.
        /// </summary>
        private static string[] RubyVersionRequired = { "1.8.6", "1.8.7" };
        /// <summary>
        /// Shared by all callers and overwritten only by a successful ConvertForm, so it still
        /// holds the previous script after a failed run.
        /// </summary>
        private static string OutputScript = "";

        public static string CreateInputFile(string inFile, string cid_val = "", string cidver_val = "")
        {
            Console.Write("CreateInputFile");
            // Removing before adding keeps exactly one subscription, because a delegate to the
            // same static method compares equal; repeated calls or a mix with ConvertForm never
            // stack handlers.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(Resolver);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Resolver);
            return Converter.CreateInputFile(inFile, cid_val, cidver_val);
        }

        public static void RestartExplorer()
        {
            Converter.RestartExplorer();
        }

        public static string GetOutputScript()
        {
            return OutputScript;
        }

        /// <summary>
        /// This is function used to execute the Cita|Script converter.
        /// </summary>
        /// <param name="parent">A handle to the window of the calling application.</param>
        /// <param name="inFile">The full path to the Cita|Script JSON file or Sapphire zip file.</param>
        /// <param name="outFile">[Optional] The full path and name of the test file that will be created.</param>
        /// <param name="bDisplaySplash">[Optional Default:False] A flag to specify whether the converter should show a splash screen when processing.</param>
        /// <param name="bDisplayResultDialog">[Optional Default:False] A flag to specify whether the converter result dialog should be displayed at the end of the process.</param>
        /// <param name="bAddScriptToInput">[Optional Default:False] A flag to specify whether result script should be added to the input .zip file
        /// after or in addition to being saved to the output file.  The default is to save result only to the output file.</param>
        /// <returns></returns>
        public static int ConvertForm(IntPtr parent, string inFile, string outFile = "", bool bDisplaySplash = false, bool bDisplayResultDialog = false, bool bAddScriptToInput = false)
        {
            // Stays -1 unless a Ruby success result sets 0 or a caught exception supplies its
            // ErrorNumber, so any other ResultType from Run also returns -1.
            int conversionResult = -1;

            Converter converter = null;

            try
            {
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(Resolver);
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Resolver); 
                // Created before the prerequisite checks, because every check, install and config
                // step below runs through this one instance.
                converter = new Converter();
                string installerPath;

                //If no NodeJS is found or the wrong version is found, then offer to install NodeJS.
                string curNodeJSVersion = "";
                string nodePath = converter.GetNodeJSPath();
                if (nodePath != "")
                {
                    curNodeJSVersion = converter.GetNodeJSVersion();
                }
                // System.Version compares parts numerically, so "6.9.1" counts as lower than
                // "6.10.0", which a string comparison would rank higher; a version string that
                // Version cannot parse throws and ends up in the catch below.
                if (curNodeJSVersion == "" || (curNodeJSVersion != "" && new Version(curNodeJSVersion) < new Version(NodeJSVersionRequired)))
                {
                    string nodeJsMsg = "";
                    if (curNodeJSVersion == "")
                    {
                        nodeJsMsg = string.Format("NodeJS version {0} needs to be installed and/or added to your PATH environment variable.", NodeJSVersionRequired);
                    }
                    else
                    {
                        nodeJsMsg = string.Format("NodeJS version {0} is installed.  Version {1} needs to be installed.", curNodeJSVersion, NodeJSVersionRequired);
                    }
                    if (System.Windows.Forms.MessageBox.Show(nodeJsMsg, "Install", System.Windows.Forms.MessageBoxButtons.OK) == DialogResult.OK)
                    {
                        installerPath = converter.GetNodeJSInstallerPath();
                        if (installerPath.Length > 0 && converter.InstallProduct(installerPath) == 0)
                        {
                            curNodeJSVersion = converter.GetNodeJSVersion();
                            // After an install the version must equal the required string exactly,
                            // a stricter test than the "not lower" test used before installing.
                            if (curNodeJSVersion != NodeJSVersionRequired)
                            {
                                // ErrorNumber 10 marks every prerequisite failure, for NodeJS and
                                // Ruby alike, so callers can't tell them apart by number.
                                throw new Exception() { Data = { { "ErrorNumber", 10 }, { "ErrorMessage", "NodeJS was not installed properly." } } };
                            }
                        }
                        else
                        {
                            if (installerPath.Length == 0)
                            {
                                throw new Exception() { Data = { { "ErrorNumber", 10 }, { "ErrorMessage", "NodeJS Installer could not be found." } } };
                            }
                            else
                            {
                                throw new Exception() { Data = { { "ErrorNumber", 10 }, { "ErrorMessage", "NodeJS could not be installed." } } };
                            }
                        }
                    }
                    else
                    {
                        //Throw exception
                        throw new Exception() { Data = { { "ErrorNumber", 10 }, { "ErrorMessage", nodeJsMsg } } };
                    }
                }

                //If no Ruby is found or the wrong version is found, then offer to install Ruby.
                string curRubyVersion = "";
                string rubyPath = converter.GetRubyPath();
                if (rubyPath != "")
                {
                    curRubyVersion = converter.GetRubyVersion();
                }
                // An empty version (Ruby not found) is never in the list, so a missing Ruby takes
                // this branch as well.
                if (!RubyVersionRequired.Contains(curRubyVersion))
                {
                    string rubyMsg = "";
                    string allVersions = "";
                    foreach (string ver in RubyVersionRequired)
                    {
                        allVersions += ver + " or ";
                    }
                    // Drops the trailing " or " (4 characters), so the two versions become "1.8.6
                    // or 1.8.7".
                    allVersions = allVersions.Remove(allVersions.Length - 4);

                    if (curRubyVersion == "")
                    {
                        rubyMsg = string.Format("Ruby version {0} needs to be installed.", allVersions);
                    }
                    else
                    {
                        rubyMsg = string.Format("Ruby version {0} is installed.  Version {1} needs to be installed.", curRubyVersion, allVersions);
                    }
                    if (System.Windows.Forms.MessageBox.Show(rubyMsg, "Install", System.Windows.Forms.MessageBoxButtons.OK) == DialogResult.OK)
                    {
                        installerPath = converter.GetRubyInstallerPath();
                        if (installerPath.Length > 0 && converter.InstallProduct(installerPath) == 0)
                        {
                            curRubyVersion = converter.GetRubyVersion();
                            if (!RubyVersionRequired.Contains(curRubyVersion))
                            {
                                throw new Exception() { Data = { { "ErrorNumber", 10 }, { "ErrorMessage", "Ruby was not installed properly." } } };
                            }
                        }
                        else
                        {
                            if (installerPath.Length == 0)
                            {
                                throw new Exception() { Data = { { "ErrorNumber", 10 }, { "ErrorMessage", "Ruby Installer could not be found." } } };
                            }
                            else
                            {
                                throw new Exception() { Data = { { "ErrorNumber", 10 }, { "ErrorMessage", "Ruby could not be installed." } } };
                            }
                        }
                    }
                    else
                    {
                        //Throw exception
                        throw new Exception() { Data = { { "ErrorNumber", 10 }, { "ErrorMessage", rubyMsg } } };
                    }
                }

                InputFileType inputFileType = converter.GetInputFileType(inFile);
                // Only file types other than InputRuby and InputError go on to conversion; those
                // two go to the else branch with ErrorNumber 15.
                if (inputFileType != InputFileType.InputRuby && inputFileType != InputFileType.InputError)
                {

                    //Set config paths
                    if (!converter.SetConfigResourcesPath())
                    {
                        throw new Exception() { Data = { { "ErrorNumber", 20 }, { "ErrorMessage", "Failed to set resource path for converter." } } };
                    }
                    if (!converter.SetConfigRubyPath())
                    {
                        throw new Exception() { Data = { { "ErrorNumber", 20 }, { "ErrorMessage", "Failed to set Ruby path for converter." } } };
                    }
                    if (!converter.SetConfigNodeJSPath())
                    {
                        throw new Exception() { Data = { { "ErrorNumber", 20 }, { "ErrorMessage", "Failed to set NodeJS path for converter." } } };
                    }
                    if (!converter.SetConfigTypescriptPath())
                    {
                        throw new Exception() { Data = { { "ErrorNumber", 20 }, { "ErrorMessage", "Failed to set TypeScript path for converter." } } };
                    }

                    // Stays null when no splash is wanted; every later use is guarded by the same
                    // flag.
                    frmSplash splashForm = null;
                    if (bDisplaySplash)
                    {
                        splashForm = new frmSplash(parent);
                        splashForm.Show(new WindowWrapper(parent));
                        // Forces the splash to paint now, because Run blocks the UI thread and no
                        // messages are pumped until it returns. Mono paints it only while pumping.
                        splashForm.Update();
                        Application.DoEvents();
                    }

                    //Run conversion process using converter object.
                    ResultType result = converter.Run(inFile, outFile);

                    // The splash is closed only after Run returns; an exception thrown from Run
                    // skips this and leaves the splash open.
                    if (bDisplaySplash)
                    {
                        splashForm.Close();
                    }

                    //Display Results
                    if (result == ResultType.ProcessError)
                    {
                        throw new Exception() { Data = { { "ErrorNumber", 20 }, { "ErrorMessage", "There was an error running the conversion tool." } } };
                    }
                    // Only these two results set 0 and store the script, and the script is copied
                    // before the finally block deletes converter.OutFile.
                    if (result == ResultType.SuccessRuby || result == ResultType.SuccessRubyAndTestData)
                    {
                        conversionResult = 0;
                        OutputScript = converter.GetOutputScript();
                        // Runs after GetOutputScript, so the script written into the input zip is
                        // the one just produced.
                        if (bAddScriptToInput)
                        {
                            converter.AddOutputScriptToInputFile(inFile);
                        }
                    }
                    if (bDisplayResultDialog)
                    {
                        // The dialog is modal to the host window through WindowWrapper and
                        // receives the output path while that file still exists.
                        frmResults resultsForm = new frmResults(parent, converter.OutFile, result);
                        resultsForm.ShowDialog(new WindowWrapper(parent));
                        resultsForm.Dispose();
                    }
                }
                else
                {
                    Exception ex = new Exception();
                    if (inputFileType == InputFileType.InputRuby)
                    {
                        ex.Data.Add("ErrorNumber", 15);
                        ex.Data.Add("ErrorMessage", "There was no ruby to process.");
                    }
                    else if (inputFileType == InputFileType.InputError)
                    {
                        ex.Data.Add("ErrorNumber", 15);
                        ex.Data.Add("ErrorMessage", "There was an error processing the input file.");
                    }
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                string errMsg = "";
                // An exception without ErrorNumber, such as one from a library call, leaves the
                // return value at -1.
                if (ex.Data.Contains("ErrorNumber"))
                {
                    conversionResult = Convert.ToInt32(ex.Data["ErrorNumber"]);
                }
                if (ex.Data.Contains("ErrorMessage"))
                {
                    errMsg = ex.Data["ErrorMessage"].ToString();
                }
                else
                {
                    errMsg = ex.Message;
                }
                // Every failure is reported to the user with a message box here, in addition to
                // the code returned.
                System.Windows.Forms.MessageBox.Show(errMsg);
            }
            finally
            {
                try
                {
                    // Runs on success and failure alike, so the output file never outlives the
                    // call; the caller reads the result through GetOutputScript instead. Errors
                    // while deleting are ignored.
                    if (File.Exists(converter.OutFile)) { File.Delete(converter.OutFile); }
                }
                catch { }
            }

            return conversionResult;
        }

        /// <summary>
        /// Loads a requested assembly from a resource named
        /// "SELRETOR.SFConverter.&lt;name&gt;.dll". Any name containing "Ionic" maps to Ionic.Zip,
        /// whatever its version or culture. It returns null when no resource matches, so normal
        /// probing fails.
        /// </summary>
        static Assembly Resolver(object sender, ResolveEventArgs args)
        {
            // Any requested name containing "Ionic" maps to the one embedded Ionic.Zip resource;
            // other names are used whole, version and culture included.
            var dllName = args.Name.Contains("Ionic") ? "Ionic.Zip" : args.Name;
            var resourceName = "SELRETOR.SFConverter." + dllName + ".dll";

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // The resource is copied to a byte array and loaded from memory, so no DLL file is
                // needed on disk.
                return stream != null ? System.Reflection.Assembly.Load(StreamToBytes(stream)) : null;
            }
        }

        static byte[] StreamToBytes(Stream input)
        {
            // A seekable stream presizes the buffer to its length, which avoids regrowth;
            // otherwise the MemoryStream grows as it is written.
            using (var ms = new MemoryStream(input.CanSeek ? (int)input.Length : 0))
            {
                int read;
                var buffer = new byte[0x1000];
                do
                {
                    // Reads 4096 bytes at a time; the last read returns 0, writes nothing and ends
                    // the loop.
                    read = input.Read(buffer, 0, buffer.Length);
                    ms.Write(buffer, 0, read);
                }
                while (read != 0);
                return ms.ToArray();
            }
        }
    }
}
