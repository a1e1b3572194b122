/*
 * Runs a form-package conversion by launching an external converter process and turns its exit
 * code and output archive into a ResultType. Run does the work, either called directly or from
 * RunAsync through a BackgroundWorker; the completion handler closes an optional splash and shows
 * either an error box or a results dialog. Helper methods copy an input package into a temp
 * folder, inject company-identifier values into its doc.xml and pack sibling test data into it,
 * using DotNetZip. Other helpers ask a companion SFConverter.Versions.exe for TypeScript, Node.js
 * and Ruby paths and versions, write those paths into the converter's config file, and look up or
 * run installers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Ionic.Zip;
using Ionic.Zlib;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace SELRETOR.SFConverter
{
    /// <summary>
    /// Bundles the caller's window handle and both file paths into one object, because
    /// RunWorkerAsync passes a single argument to DoWork.
    /// </summary>
    public class ThreadParams
    {
        public ThreadParams(IntPtr parent, string inFile, string outFile)
        {
            this.parent = parent;
            this.inFile = inFile;
            this.outFile = outFile;
        }

        public IntPtr parent { get; set; }
        public string inFile { get; set; }
        public string outFile { get; set; }

    }

    /// <summary>
    /// Its state is per conversion: Run sets OutFile and OutputScript, RunAsync sets parent and the
    /// display flags, and the completion handler reads them afterwards, so one instance should run
    /// one conversion at a time.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Stays null if the constructor's configuration load fails; the installer-path getters
        /// then catch the null access and return an empty string.
        /// </summary>
        private Configuration Config;
        private AppSettingsSection ConfigSettings;
        private BackgroundWorker backgroundWorker1;
        /// <summary>
        /// Only created by RunAsync when a splash is requested; the completion handler closes it if
        /// it is not null.
        /// </summary>
        private frmSplash Splash;

        /// <summary>
        /// Returns a Windows Installer result code, where 0 means success; InstallProduct passes it
        /// through as an int.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern UInt32 MsiInstallProduct(string packagePath, string commandLine);

        /// <summary>
        /// Set by Run, either to the caller's path or to a name derived from the input file, and
        /// later passed to the results dialog.
        /// </summary>
        public string OutFile { get; set; }

        /// <summary>
        /// Copied from RunAsync's arguments; only bDisplayResultDialog is read after the work
        /// completes.
        /// </summary>
        public bool bDisplaySplash { get; set; }
        public bool bDisplayResultDialog { get; set; }

        public IntPtr parent { get; set; }
       
        /// <summary>
        /// Holds the text of the first .js entry under web/ in the output archive after a
        /// successful Run, or an empty string otherwise.
        /// </summary>
        public string OutputScript { get; set; }


        /// <summary>
        /// Any failure while loading the configuration is swallowed, so construction always
        /// succeeds and the worker is always wired up.
        /// </summary>
        public Converter()
        {
            try
            {
                // Opens the .config file that sits beside this assembly, which can differ from the
                // host executable whose folder GetRunningProcessPath returns.
                Config = ConfigurationManager.OpenExeConfiguration(this.GetType().Assembly.Location);
                ConfigSettings = (AppSettingsSection)Config.GetSection("appSettings");
            }
            catch
            {
            }
            InitializeBackgroundWorker();
        }

        /// <summary>
        /// Created once per instance, so its handlers are attached once; a second RunAsync while a
        /// run is still busy would make RunWorkerAsync throw.
        /// </summary>
        private void InitializeBackgroundWorker()
        {
            backgroundWorker1 = new BackgroundWorker();
            backgroundWorker1.DoWork +=new DoWorkEventHandler(backgroundWorker1_DoWork);
            backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
            backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
        }

        /// <summary>
        /// Runs on a thread-pool thread, so Run must not touch UI objects; its ResultType becomes
        /// e.Result for the completion handler.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            ThreadParams threadParams = (ThreadParams)e.Argument;
            e.Result = Run(threadParams.inFile, threadParams.outFile);
        }
        /// <summary>
        /// Raised on the thread that called RunAsync when that thread has a WinForms
        /// synchronization context, which is why it can close the splash and show dialogs.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if(Splash != null)
            {
                Splash.Close();
            }
            // If DoWork threw, reading e.Result raises the stored exception again, so the e.Error
            // check comes first and ends the handler.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
                return;
            }
            // Reached only when DoWork finished normally, so e.Result holds the ResultType boxed
            // by Run.
            ResultType resultType = (ResultType)e.Result;

            // An exception thrown from this event handler would not reach the caller of RunAsync,
            // so the error is shown in a message box, as ConvertForm shows it.
            if (resultType == ResultType.ProcessError)
            {
                MessageBox.Show("There was an error running the conversion tool.");
            }
            else
            {
                // Every outcome except ProcessError, including RubyError and ValidationError, goes
                // to the results dialog, which receives the ResultType to show.
                if (bDisplayResultDialog)
                {
                    frmResults frmresult = new frmResults(parent, OutFile,resultType );
                    frmresult.ShowDialog(new WindowWrapper(parent));
                    frmresult.Dispose();
                }
            }
        }

        /// <summary>
        /// Left empty; nothing in the shown code reports progress.
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// A missing key makes Settings return null and the .Value access throw, which is caught,
        /// so callers get an empty string rather than an exception.
        /// </summary>
        public string GetNodeJSInstallerPath()
        {
            string path = "";
            try
            {
                path = ConfigSettings.Settings["NodeJSInstaller"].Value;
            }
            catch
            { }
            return path;
        }
        
        public string GetTypeScriptInstallerPath()
        {
            string path = "";
            try
            {
                path = ConfigSettings.Settings["TypeScriptInstaller"].Value;
            }
            catch
            { }
            return path;
        }

        public string GetRubyInstallerPath()
        {
            string path = "";
            try
            {
                path = ConfigSettings.Settings["RubyInstaller"].Value;
            }
            catch
            { }
            return path;
        }

        /// <summary>
        /// Runs the companion tool with PATH replaced by the Ruby folder it reports, then keeps
        /// only the first dotted number in its output; for "ruby 2.7.1p83" the regex yields
        /// "2.7.1". Any failure returns an empty string.
        /// </summary>
        public string GetRubyVersion()
        {
            string returnValue = "";
            try
            {
                Process procConverter = new System.Diagnostics.Process();
                procConverter.StartInfo.UseShellExecute = false;
                procConverter.StartInfo.RedirectStandardOutput = true;
                procConverter.StartInfo.CreateNoWindow = true;
                // The companion tool is expected in the same folder as the running executable.
                procConverter.StartInfo.FileName = GetRunningProcessPath() + @"\SFConverter.Versions.exe";
                procConverter.StartInfo.Arguments = @"-ruby -version";
                // The whole PATH of the child is replaced, not extended, so only the Ruby folder
                // is searched.
                if (procConverter.StartInfo.EnvironmentVariables.ContainsKey("Path"))
                    procConverter.StartInfo.EnvironmentVariables["Path"] = GetRubyPath();
                else
                    procConverter.StartInfo.EnvironmentVariables.Add("Path", GetRubyPath());
                procConverter.Start();

                // Reading to the end blocks until the child closes its standard output.
                string outputString = procConverter.StandardOutput.ReadToEnd();
                Regex regex = new Regex(@"\d+(\.\d+)*");
                Match match = regex.Match(outputString);
                if (match.Success)
                {
                    returnValue = outputString.Substring(match.Index, match.Length);
                }
            }
            catch
            {
            }
            return returnValue;
        }
        
        /// <summary>
        /// Works like GetRubyVersion, but with the tsc arguments and the folder GetTypeScriptPath
        /// reports.
        /// </summary>
        public string GetTypeScriptVersion()
        {
            string returnValue = "";
            try
            {
                Process procConverter = new System.Diagnostics.Process();
                procConverter.StartInfo.UseShellExecute = false;
                procConverter.StartInfo.RedirectStandardOutput = true;
                procConverter.StartInfo.CreateNoWindow = true;
                procConverter.StartInfo.FileName = GetRunningProcessPath() + @"\SFConverter.Versions.exe";
                procConverter.StartInfo.Arguments = @"-tsc -version";
                if (procConverter.StartInfo.EnvironmentVariables.ContainsKey("Path"))
                    procConverter.StartInfo.EnvironmentVariables["Path"] = GetTypeScriptPath();
                else
                    procConverter.StartInfo.EnvironmentVariables.Add("Path", GetTypeScriptPath());
                procConverter.Start();

                string outputString = procConverter.StandardOutput.ReadToEnd();
                Regex regex = new Regex(@"\d+(\.\d+)*");
                Match match = regex.Match(outputString);
                if (match.Success)
                {
                    returnValue = outputString.Substring(match.Index, match.Length);
                }
            }
            catch
            {
            }
            return returnValue;
        }
        
        /// <summary>
        /// Works like GetRubyVersion, but with the nodejs arguments and the folder GetNodeJSPath
        /// reports.
        /// </summary>
        public string GetNodeJSVersion()
        {
            string returnValue = "";
            try
            {
                Process procConverter = new System.Diagnostics.Process();
                procConverter.StartInfo.UseShellExecute = false;
                procConverter.StartInfo.RedirectStandardOutput = true;
                procConverter.StartInfo.CreateNoWindow = true;
                procConverter.StartInfo.FileName = GetRunningProcessPath() + @"\SFConverter.Versions.exe";
                procConverter.StartInfo.Arguments = @"-nodejs -version";
                if (procConverter.StartInfo.EnvironmentVariables.ContainsKey("Path"))
                    procConverter.StartInfo.EnvironmentVariables["Path"] = GetNodeJSPath();
                else
                    procConverter.StartInfo.EnvironmentVariables.Add("Path", GetNodeJSPath());
                procConverter.Start();

                string outputString = procConverter.StandardOutput.ReadToEnd();
                Regex regex = new Regex(@"\d+(\.\d+)*");
                Match match = regex.Match(outputString);
                if (match.Success)
                {
                    returnValue = outputString.Substring(match.Index, match.Length);
                }
            }
            catch
            {
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the companion tool's raw standard output, untrimmed, which callers use both as a
        /// PATH entry and as a folder to append tsc.exe to; any failure to start gives an empty
        /// string.
        /// </summary>
        public string GetTypeScriptPath()
        {
            string outFile = "";
            try
            {
                Process procConverter = new System.Diagnostics.Process()
                {
                    StartInfo = { 
                        UseShellExecute = false, 
                        RedirectStandardOutput = true, 
                        CreateNoWindow = true, 
                        FileName = this.GetRunningProcessPath() + @"\SFConverter.Versions.exe", 
                        Arguments = @"-tsc -path" 
                    }
                };
                
                procConverter.Start();
                outFile = procConverter.StandardOutput.ReadToEnd();
            }
            catch
            {
            }
            return outFile;
        }

        /// <summary>
        /// Same pattern as GetTypeScriptPath, using the nodejs arguments.
        /// </summary>
        public string GetNodeJSPath()
        {
            string outFile = "";
            try
            {
                Process procConverter = new System.Diagnostics.Process()
                {
                    StartInfo = { 
                        UseShellExecute = false, 
                        RedirectStandardOutput = true, 
                        CreateNoWindow = true, 
                        FileName = this.GetRunningProcessPath() + @"\SFConverter.Versions.exe", 
                        Arguments = @"-nodejs -path" 
                    }
                };

                procConverter.Start();
                outFile = procConverter.StandardOutput.ReadToEnd();
            }
            catch
            {
            }
            return outFile;
        }

        /// <summary>
        /// Same pattern as GetTypeScriptPath, using the ruby arguments.
        /// </summary>
        public string GetRubyPath()
        {
            string outFile = "";
            try
            {
                Process procConverter = new System.Diagnostics.Process()
                {
                    StartInfo = { 
                        UseShellExecute = false, 
                        RedirectStandardOutput = true, 
                        CreateNoWindow = true, 
                        FileName = this.GetRunningProcessPath() + @"\SFConverter.Versions.exe", 
                        Arguments = @"-ruby -path" 
                    }
                };

                procConverter.Start();
                outFile = procConverter.StandardOutput.ReadToEnd();
            }
            catch
            {
            }
            return outFile;
        }

        /// <summary>
        /// Moves ValueToAdd to the front of a semicolon-separated path list and drops any entry
        /// that starts with it, ignoring case. For "C:\a;D:\b" with ValueToAdd "C:\a", the first
        /// entry is skipped, "D:\b" is kept without a separator because it is last, and the result
        /// is "C:\a;D:\b".
        /// </summary>
        private string AddEnvPathValue(string EnvPathValue, string ValueToAdd)
        {

            string[] pathArray = EnvPathValue.Split(';');
            string tmpEnvPath = "";
            for (int i = 0; i < pathArray.Length; i++)
            {
                string path = pathArray[i];
                // Empty segments, such as those from ";;", are skipped; the prefix test also drops
                // entries like "C:\a\sub" when ValueToAdd is "C:\a".
                if (path.Length > 0 && !path.ToLower().StartsWith(ValueToAdd.ToLower()))
                    tmpEnvPath += path + (i < pathArray.Length - 1 ? ";" : "");
            }
            tmpEnvPath = ValueToAdd + ";" + tmpEnvPath;
            return tmpEnvPath;
        }

        /// <summary>
        /// Points the FormConversionResources and CodeBlockXml settings of the converter's config
        /// file at files inside the FormsConverter folder beside the running executable. A missing
        /// setting is left alone; a missing file or an add element without a value attribute throws
        /// and returns false.
        /// </summary>
        public bool SetConfigResourcesPath()
        {
            bool RetVal = true;
            try
            {
                string AppPath = this.GetRunningProcessPath() + @"\FormsConverter";
                XDocument xDoc = XDocument.Load(AppPath + @"\FormConversion.AppCmd.exe.config");
                bool Modified = false;
                XElement elem = (from e in xDoc.Descendants("appSettings").Descendants("add")
                                 where e.HasAttributes && e.Attribute("key") != null && e.Attribute("key").Value == "FormConversionResources"
                                 select e).FirstOrDefault();
                // Comparing first means the file is rewritten only when a value actually changes.
                if (elem != null && elem.Attribute("value").Value != AppPath + @"\FormConversionResources.zip")
                {
                    elem.Attribute("value").Value = AppPath + @"\FormConversionResources.zip";
                    Modified = true;
                }
                elem = (from e in xDoc.Descendants("appSettings").Descendants("add")
                        where e.HasAttributes && e.Attribute("key") != null && e.Attribute("key").Value == "CodeBlockXml"
                        select e).FirstOrDefault();
                if (elem != null && elem.Attribute("value").Value != AppPath + @"\CodeBlocks.xml")
                {
                    elem.Attribute("value").Value = AppPath + @"\CodeBlocks.xml";
                    Modified = true;
                }
                // Both settings are saved in one write, after both have been checked.
                if (Modified)
                    xDoc.Save(AppPath + @"\FormConversion.AppCmd.exe.config");
            }
            catch
            {
                RetVal = false;
            }
            return RetVal;
        }

        /// <summary>
        /// Writes the Ruby folder reported by GetRubyPath, plus ruby.exe, into the
        /// RubyExecutablePath setting of the converter config. It returns false when no folder is
        /// reported or anything throws, and true when the setting is missing or already correct.
        /// </summary>
        public bool SetConfigRubyPath()
        {
            bool RetVal = true;
            try
            {
                string RubyPath = GetRubyPath();
                if (RubyPath != "")
                {
                    string AppPath = this.GetRunningProcessPath() + @"\FormsConverter";
                    XDocument xDoc = XDocument.Load(AppPath + @"\FormConversion.AppCmd.exe.config");
                    XElement elem = (from e in xDoc.Descendants("appSettings").Descendants("add")
                                     where e.HasAttributes && e.Attribute("key") != null && e.Attribute("key").Value == "RubyExecutablePath"
                                     select e).FirstOrDefault();
                    // The reported folder is used as returned, so the stored value is that exact
                    // text followed by \ruby.exe.
                    if (elem != null && elem.Attribute("value").Value != RubyPath + @"\ruby.exe")
                    {
                        elem.Attribute("value").Value = RubyPath + @"\ruby.exe";
                        xDoc.Save(AppPath + @"\FormConversion.AppCmd.exe.config");
                    }
                }
                else
                {
                    RetVal = false;
                }
            }
            catch
            {
                RetVal = false;
            }
            return RetVal;
        }

        /// <summary>
        /// Same steps as SetConfigRubyPath for the NodeJSExecutablePath setting and node.exe.
        /// </summary>
        public bool SetConfigNodeJSPath()
        {
            bool RetVal = true;
            try
            {
                string NodeJSPath = GetNodeJSPath();
                if (NodeJSPath != "")
                {
                    string AppPath = this.GetRunningProcessPath() + @"\FormsConverter";
                    XDocument xDoc = XDocument.Load(AppPath + @"\FormConversion.AppCmd.exe.config");
                    XElement elem = (from e in xDoc.Descendants("appSettings").Descendants("add")
                                     where e.HasAttributes && e.Attribute("key") != null && e.Attribute("key").Value == "NodeJSExecutablePath"
                                     select e).FirstOrDefault();
                    if (elem != null && elem.Attribute("value").Value != NodeJSPath + @"\node.exe")
                    {
                        elem.Attribute("value").Value = NodeJSPath + @"\node.exe";
                        xDoc.Save(AppPath + @"\FormConversion.AppCmd.exe.config");
                    }
                }
                else
                {
                    RetVal = false;
                }
            }
            catch
            {
                RetVal = false;
            }
            return RetVal;
        }

        /// <summary>
        /// Same steps as SetConfigRubyPath for the TypeScriptExecutablePath setting and tsc.exe.
        /// </summary>
        public bool SetConfigTypescriptPath()
        {
            bool RetVal = true;
            try
            {
                string TypeScriptPath = GetTypeScriptPath();
                if (TypeScriptPath != "")
                {
                    string AppPath = this.GetRunningProcessPath() + @"\FormsConverter";
                    XDocument xDoc = XDocument.Load(AppPath + @"\FormConversion.AppCmd.exe.config");
                    XElement elem = (from e in xDoc.Descendants("appSettings").Descendants("add")
                                     where e.HasAttributes && e.Attribute("key") != null && e.Attribute("key").Value == "TypeScriptExecutablePath"
                                     select e).FirstOrDefault();
                    if (elem != null && elem.Attribute("value").Value != TypeScriptPath + @"\tsc.exe")
                    {
                        elem.Attribute("value").Value = TypeScriptPath + @"\tsc.exe";
                        xDoc.Save(AppPath + @"\FormConversion.AppCmd.exe.config");
                    }
                }
                else
                {
                    RetVal = false;
                }
            }
            catch
            {
                RetVal = false;
            }
            return RetVal;
        }
        

        /// <summary>
        /// Copies the package into a new random temp folder and returns the copy's path, leaving
        /// the original untouched. When identifier values are given it rewrites doc.xml inside the
        /// copy, and when a sibling test_&lt;name&gt; folder holds matching .dat files it zips them
        /// and adds that zip to the copy. On any failure it returns an empty string and deletes the
        /// temp folder.
        /// </summary>
        public static string CreateInputFile(string inFile, string cid_val = "", string cidver_val = "")
        {
            string outFile = "";
            string destinationFolder = "";
            try
            {
                FileInfo fi = new FileInfo(inFile);
                // Strips the extension: for "Order.sfp", Name length 9 minus ".sfp" length 4
                // leaves "Order", so the test folder looked up is test_Order beside the input.
                string fileNameMinusExt = fi.Name.Remove(fi.Name.Length - fi.Extension.Length);
                string testFolder = fi.DirectoryName + @"\" + "test_" + fileNameMinusExt;

                // A random folder name keeps separate calls from colliding on the same file name.
                string randomFolderName = Path.GetRandomFileName();
                destinationFolder = Path.GetTempPath() + randomFolderName + @"\";
                Directory.CreateDirectory(destinationFolder);
                File.Copy(inFile, destinationFolder + fi.Name);
                outFile = destinationFolder + fi.Name;


                // Any failure in this block is swallowed, so a package whose identifiers cannot be
                // injected is still returned as a plain copy.
                if (cid_val != "" || cidver_val != "") //Injecting CID and/or CIDVer into doc.xml of the copied file
                {

                    byte[] doc_xml = null;
                    MemoryStream docXmlStream = new MemoryStream();
                    try
                    {

                        using (
                            ZipFile zip1 =
                                ZipFile.Read(outFile))
                        {
                            var e = zip1["doc.xml"];
                            if (e != null)
                            {
                                bool bPassword = false;
                                // A weakly encrypted doc.xml needs the fixed password to extract,
                                // and the same password is set on the archive before the update so
                                // the rewritten entry is written the same way.
                                if (e.Encryption == EncryptionAlgorithm.PkzipWeak)
                                {
                                    bPassword = true;
                                    e.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                }
                                e.Extract(docXmlStream);
                                doc_xml = docXmlStream.ToArray();
                                // The archive is saved only when injection succeeds; on false the
                                // copied doc.xml stays as it was.
                                if (InjectCompanyIdentifier(ref doc_xml, cid_val, cidver_val))
                                {
                                    if (bPassword)
                                        zip1.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                    zip1.UpdateEntry("doc.xml", doc_xml);
                                    zip1.Save();
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                if (Directory.Exists(testFolder))
                {
                    //look for associated test data files
                    string[] testFiles = Directory.GetFiles(testFolder);
                    // The pattern is matched against lower-cased file names, so for "Order" it
                    // accepts "test_12_order.dat" or "TEST_3_Order.DAT" and rejects
                    // "test_order.dat", which lacks the number.
                    if (testFiles.Length > 0)
                    {
                        // Assumes that all associated test files will be
                        // prefixed with "test_" and end with ".dat"
                        Regex rg = new Regex(@"(test_)[0-9]+_" + Regex.Escape(fileNameMinusExt.ToLower()) + @"\.dat");
                        // The count doubles as a flag so the staging folder is created only once,
                        // just before the first matching file is copied.
                        int count = 0;
                        foreach (string file in testFiles)
                        {
                            if (rg.IsMatch(Path.GetFileName(file).ToLower()))
                            {
                                //copy the associated test file to the destinationFolder
                                if (count == 0)
                                    Directory.CreateDirectory(destinationFolder + "test_" + fileNameMinusExt);
                                FileInfo fini = new FileInfo(file);
                                File.Copy(file, destinationFolder + "test_" + fileNameMinusExt + @"\" + fini.Name);
                                count++;
                            }
                        }
                        // With no matching file nothing is staged, zipped or added, and the copy
                        // is left as it is.
                        if (count > 0)
                        {
                            // The staged files go into the root of test_<name>.zip, and the
                            // staging folder is deleted once the zip is saved.
                            using (ZipFile zip2 = new ZipFile())
                            {
                                string[] testFilesSrc = Directory.GetFiles(destinationFolder + "test_" + fileNameMinusExt + @"\");
                                zip2.AddFiles(testFilesSrc, "");
                                zip2.Save(destinationFolder + "test_" + fileNameMinusExt + ".zip");
                            }

                            // Clean up!
                            Directory.Delete(destinationFolder + "test_" + fileNameMinusExt, true);

                            // Add the zip file to the copied package
                            using (ZipFile zip3 = ZipFile.Read(destinationFolder + fi.Name))
                            {
                                // Entries are collected first and removed afterwards, because the
                                // archive cannot be changed while it is being enumerated; removing
                                // old test_ entries lets the new zip replace any earlier one.
                                var removeentries = new List<string>();
                                foreach (var tmpentry in zip3)
                                {
                                    if (tmpentry.FileName.StartsWith("test_"))
                                        removeentries.Add(tmpentry.FileName);
                                }
                                if (removeentries.Count > 0)
                                    zip3.RemoveEntries(removeentries);
                                // The archive password here applies to the test zip entry added
                                // after it.
                                zip3.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                zip3.AddFile(destinationFolder + "test_" + fileNameMinusExt + ".zip", "");
                                zip3.Save();
                            }

                            // The standalone zip is no longer needed once it is inside the
                            // package.
                            File.Delete(destinationFolder + "test_" + fileNameMinusExt + ".zip");
                        }
                    }
                }
            }
            catch
            {
                // An empty outFile is the failure signal that the finally block uses to remove the
                // half-built temp folder.
                outFile = "";
            }
            finally
            {
                // The destinationFolder check covers failures that happen before the folder is
                // created, when there is nothing to delete.
                if (outFile == "" && destinationFolder != "" && Directory.Exists(destinationFolder))
                    Directory.Delete(destinationFolder, true);
            }

            return outFile;
        }
        
        /// <summary>
        /// Returns immediately; the result is only seen by the completion handler, which closes the
        /// splash and shows either an error box or the results dialog.
        /// </summary>
        public void RunAsync(IntPtr parent, string inFile, string outFile, bool bDisplaySplash, bool bDisplayResultsDialog)
        {
            ThreadParams threadParams = new ThreadParams(parent,inFile,outFile);
            this.bDisplaySplash = bDisplaySplash;
            this.bDisplayResultDialog = bDisplayResultsDialog;
            this.parent = parent;
            // The splash belongs to the caller's thread, which closes it when the work completes.
            if (bDisplaySplash)
            {
                // Must run on a UI thread with a message loop, since the splash stays open while
                // the worker runs and is closed from the completion handler.
                Splash = new frmSplash(threadParams.parent);
                Splash.Show(new WindowWrapper(threadParams.parent));
                Splash.Update();
            }
            backgroundWorker1.RunWorkerAsync(threadParams);
            
        }

        /// <summary>
        /// Adds OutputScript to the package as doc.js and saves it in place; an empty script leaves
        /// the file untouched and returns true. OutputScript is read before the try, so Run must
        /// have set it first.
        /// </summary>
        public bool AddOutputScriptToInputFile(string inFile)
        {
            bool RetVal = true;
            if (OutputScript.Length > 0)
            {
                try
                {
                    using (ZipFile zip1 = ZipFile.Read(inFile))
                    {
                        zip1.CompressionLevel = CompressionLevel.BestCompression;
                        // Only the first entry's encryption is checked; if it is weakly encrypted,
                        // the new entry gets the same password and algorithm so the package stays
                        // consistent.
                        if (zip1.Entries.Count > 0 && zip1.Entries.ElementAt(0).Encryption == EncryptionAlgorithm.PkzipWeak)
                        {
                            zip1.Password = "ZIP_PASSWORD_PLACEHOLDER";
                            zip1.Encryption = EncryptionAlgorithm.PkzipWeak;
                        }
                        // Any failure reading, adding or saving is caught and turns into a false
                        // result.
                        zip1.AddEntry("doc.js", OutputScript).Attributes = FileAttributes.Archive;
                        zip1.Save();
                    }
                }
                catch
                {
                    RetVal = false;
                }
            }
            return RetVal;

        }

        public string GetOutputScript()
        {
            return OutputScript;
        }
        /// <summary>
        /// Reads the output archive and stores the first entry under web/ whose name ends in .js;
        /// with no such entry the stream stays empty and OutputScript becomes an empty string.
        /// Errors leave OutputScript unchanged.
        /// </summary>
        private void GetOutputScript(string outFile)
        {
            try
            {
                using (ZipFile zip1 = ZipFile.Read(outFile))
                {
                    // Matching is case-sensitive and the web/ prefix uses forward slashes, as zip
                    // entry names do.
                    IEnumerable<ZipEntry> jsEntries = from e in zip1.Entries where e.FileName.StartsWith("web/") select e;
                    MemoryStream ms = new MemoryStream();
                    foreach (ZipEntry e in jsEntries)
                    {
                        if (e.FileName.EndsWith(".js"))
                        {
                            e.Extract(ms);
                            break;
                        }
                    }
                    ms.Seek(0, SeekOrigin.Begin);
                    // Encoding.Default is the system's ANSI code page on .NET Framework, so
                    // non-ASCII script text is decoded with that page.
                    OutputScript = Encoding.Default.GetString(ms.ToArray());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns ProcessError unless the converter exits with 0 and the input type is RubyOnly
        /// or RubyAndTestData. InputRuby or InputError also stays ProcessError.
        /// </summary>
        public ResultType Run(string inFile, string outFile = "")
        {
            // Starting from ProcessError means any path that does not set rt, including an
            // exception, reports a process failure.
            ResultType rt = ResultType.ProcessError;
            OutputScript = "";
            // The input type is read before the converter runs, from the input archive, and
            // decides which success value is returned.
            InputFileType fileType = GetInputFileType(inFile);
            if (outFile == "")
            {
                FileInfo fi = new FileInfo(inFile);
                // The extension is removed except for its dot: "doc.rb" has length 6 and ".rb"
                // length 3, so Remove(4) keeps "doc." and the output is "doc.result.zip" beside
                // the input.
                OutFile = fi.DirectoryName + @"\" + fi.Name.Remove(fi.Name.Length - fi.Extension.Length + 1) + "result.zip";
            }
            else
            {
                OutFile = outFile;
            }

            // Deleting an old output first means the error lookup after a failed run cannot read a
            // stale archive from an earlier run.
            if (File.Exists(OutFile))
                File.Delete(OutFile);

            Process procConverter = new System.Diagnostics.Process();
            procConverter.StartInfo.UseShellExecute = false;
            procConverter.StartInfo.CreateNoWindow = true;
            procConverter.StartInfo.FileName = GetRunningProcessPath() + @"\FormsConverter\FormConversion.AppCmd.exe";
            procConverter.StartInfo.Arguments = String.Format("--packagefile \"{0}\" --outputfile \"{1}\" --nocleanup"
                , inFile, OutFile);
            // The child's PATH is replaced with C:\, C:\Windows and the three tool folders
            // reported by the companion tool, each looked up again for this run.
            if (procConverter.StartInfo.EnvironmentVariables.ContainsKey("Path"))
                procConverter.StartInfo.EnvironmentVariables["Path"] = @"C:\;C:\Windows" + ";" + GetTypeScriptPath() + ";" + GetNodeJSPath() + ";" + GetRubyPath();
            else
                procConverter.StartInfo.EnvironmentVariables.Add("Path", @"C:\;C:\Windows" + ";" + GetTypeScriptPath() + ";" + GetNodeJSPath() + ";" + GetRubyPath());
            try
            {
                procConverter.Start();
                //Wait here until conversion finishes.
                procConverter.WaitForExit();
                // On a nonzero exit the output archive is inspected; if the converter left no
                // readable archive, ZipFile.Read throws and the catch returns ProcessError.
                if (procConverter.ExitCode != 0)
                {
                    rt = GetConverterErrorType(OutFile);
                }
                else
                {
                    // Loaded only after a clean exit, so OutputScript stays empty for failed runs.
                    GetOutputScript(OutFile);
                    // Equality is tested, so InputError or a combined value from GetInputFileType
                    // matches neither branch and keeps ProcessError.
                    if (fileType == InputFileType.RubyOnly)
                        rt = ResultType.SuccessRuby;
                    else if (fileType == InputFileType.RubyAndTestData)
                        rt = ResultType.SuccessRubyAndTestData;
                }
            }
            catch
            {
                rt = ResultType.ProcessError;
            }

            return rt;
   
        }
        
        /// <summary>
        /// Restart the explorer.exe process, thus refreshing the desktop icon/s.
        /// </summary>
        public static void RestartExplorer()
        {
            try
            {
                // taskkill with /f /im ends every explorer.exe process of the session, and the
                // wait makes sure they are gone before a new one starts.
                Process procKill = new System.Diagnostics.Process()
                {
                    StartInfo = { 
                        UseShellExecute = false, 
                        CreateNoWindow = true, 
                        FileName = "taskkill", 
                        Arguments = @"/f /im explorer.exe" 
                    }
                };
                procKill.Start();
                procKill.WaitForExit();

                // UseShellExecute keeps its default here, and the full path starts a fresh shell.
                Process procExpl = new System.Diagnostics.Process()
                {
                    StartInfo = { 
                        FileName = @"c:\windows\explorer.exe", 
                        Arguments = "" 
                    }
                };
                procExpl.Start();

                // Waits until the new explorer's message loop is idle; any failure in either step
                // is swallowed.
                procExpl.WaitForInputIdle();
            }
            catch
            {}

        }

        /// <summary>
        /// Scans the output archive entries in order and stops at the first decisive one:
        /// TypeScript.err gives RubyError, a name starting with test_ gives ValidationError,
        /// otherwise ProcessError. Exceptions are not caught here and reach Run's catch.
        /// </summary>
        private ResultType GetConverterErrorType(string outFile)
        {
            ResultType rt = ResultType.ProcessError;

            using (ZipFile zip1 = ZipFile.Read(outFile))
            {
                foreach (ZipEntry e in zip1.Entries)
                {
                    if (e.FileName == "TypeScript.err")
                    {
                        rt = ResultType.RubyError;
                    }
                    else if (e.FileName.StartsWith("test_"))
                    {
                        rt = ResultType.ValidationError;
                    }
                    // Stopping at the first match means entry order decides the result when both
                    // kinds are present.
                    if (rt != ResultType.ProcessError)
                        break;
                }
            }
            return rt;
        }

        /// <summary>
        /// Entries set bit flags: doc.rb sets RubyOnly and test_ entries set RubyAndTestData, so a
        /// package with both gets the two values OR-ed. An unreadable archive gives InputError.
        /// </summary>
        public InputFileType GetInputFileType(string inFile)
        {
            // Bits are OR-ed so the order of entries does not matter; a package with neither
            // doc.rb nor test_ entries returns the value for 0.
            int fileType = 0;
            try
            {
                using (ZipFile zip1 = ZipFile.Read(inFile))
                {
                    foreach (ZipEntry e in zip1.Entries)
                    {
                        if (e.FileName == "doc.rb")
                            fileType |= (Int32)InputFileType.RubyOnly;
                        else if (e.FileName.StartsWith("test_"))
                            fileType |= (Int32)InputFileType.RubyAndTestData;
                    }
                }
            }
            catch
            {
                // Replaces any bits gathered so far, so a read failure part-way never returns a
                // partial type.
                fileType = (Int32)InputFileType.InputError;
            }
            return (InputFileType)fileType;

        }


        /// <summary>
        /// Returns the folder of the current process's main executable, which every companion tool
        /// and the FormsConverter folder are resolved against; on failure it returns an empty
        /// string, so those paths become rooted at "\".
        /// </summary>
        private string GetRunningProcessPath()
        {
            string path = "";
            try
            {
                FileInfo fi = new FileInfo(Process.GetCurrentProcess().MainModule.FileName);
                path = fi.DirectoryName;
            }
            catch
            {
            }
            return path;
        }

        /// <summary>
        /// Generic form of the version readers: runs any program with the given arguments, without
        /// changing PATH, and returns the first dotted number in its output, or an empty string.
        /// </summary>
        private string _GetVersion(string appName, string args)
        {
            string returnValue = "";
            try
            {
                Process procConverter = new System.Diagnostics.Process()
                {
                    StartInfo = { 
                        UseShellExecute = false, 
                        RedirectStandardOutput = true, 
                        CreateNoWindow = true,
                        FileName = appName,
                        Arguments = args 
                    }
                };
                
                procConverter.Start();
                string outputString = procConverter.StandardOutput.ReadToEnd();

                Regex regex = new Regex(@"\d+(\.\d+)*");

                Match match = regex.Match(outputString);
                if (match.Success)
                {
                    returnValue = outputString.Substring(match.Index, match.Length);
                }
            }
            catch
            {
            }
            return returnValue;
        }
        /// <summary>
        /// Returns -1 only when neither branch runs to completion is impossible here; an .msi goes
        /// to Windows Installer with an empty command line and returns its code, and any other file
        /// is started and waited on, returning its exit code.
        /// </summary>
        public int InstallProduct(string path)
        {
            int returnValue = -1;
            FileInfo fi = new FileInfo(path);
            // The extension test ignores case, so ".MSI" also goes to Windows Installer.
            if (fi.Extension.ToLower() == ".msi")
            {
                returnValue = (int)MsiInstallProduct(path, "");
            }
            else
            {
                // This call uses the shell, so documents as well as executables can be started;
                // exceptions from it are not caught.
                Process p = Process.Start(path);
                p.WaitForExit();
                returnValue = p.ExitCode;
            }
            return returnValue;
        }
        /// <summary>
        /// Searches the per-user Uninstall key, then the machine key, then the 32-bit view under
        /// Wow6432Node, and returns the first non-empty list of InstallLocation values; if all are
        /// empty, the last empty list is returned.
        /// </summary>
        public List<string> GetApplictionInstallPath(string nameOfAppToFind)
        {
            List<string> InstallPath = new List<string>();
            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            InstallPath = ExistsInSubKey(Registry.CurrentUser, uninstallKey, "DisplayName", nameOfAppToFind);
            if (InstallPath.Count > 0)
                return InstallPath;

            InstallPath = ExistsInSubKey(Registry.LocalMachine, uninstallKey, "DisplayName", nameOfAppToFind);
            if (InstallPath.Count > 0)
                return InstallPath;

            uninstallKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            InstallPath = ExistsInSubKey(Registry.LocalMachine, uninstallKey, "DisplayName", nameOfAppToFind);
            if (InstallPath.Count > 0)
                return InstallPath;

            return InstallPath;
        }

        /// <summary>
        /// Adds the InstallLocation of each uninstall entry whose DisplayName contains the search
        /// text. Matching is case-sensitive substring matching, so "Node" matches "Node.js" but
        /// "node" does not. Any exception stops the scan and returns what was gathered so far.
        /// </summary>
        private List<string> ExistsInSubKey(RegistryKey root, string subKeyName, string attributeName, string nameOfAppToFind)
        {
            List<string> InstallPath = new List<string>();
            try
            {
                using (RegistryKey subkey = root.OpenSubKey(subKeyName))
                {
                    if (subkey != null)
                    {
                        foreach (string kn in subkey.GetSubKeyNames())
                        {
                            using (RegistryKey key = subkey.OpenSubKey(kn))
                            {
                                if ((key.GetValue(attributeName) as string ?? "").Contains(nameOfAppToFind))
                                {
                                    // Entries without a string InstallLocation are skipped even
                                    // when their name matches.
                                    if (key.GetValue("InstallLocation") is string)
                                        InstallPath.Add(key.GetValue("InstallLocation") as string);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return InstallPath;
        }

        /// <summary>
        /// Rewrites doc.xml so that each cid element with a non-empty cid_ref holds its value as
        /// CDATA in its first cid_value child. It returns true for empty input, and false if any
        /// needed value is empty or parsing fails; xml is replaced only after a full parse and
        /// save.
        /// </summary>
        private static bool InjectCompanyIdentifier(ref byte[] xml, string cid, string cid_ver)
        {
            bool bRetVal = true;
            if (xml.Length > 0)
            {
                XElement e1 = null;
                bool bErrorFlag = false;
                bool bNullCid = false;
                try
                {
                    var xMemStream = new MemoryStream();
                    xMemStream.Write(xml, 0, xml.Length);
                    xMemStream.Seek(0, SeekOrigin.Begin);
                    XDocument xDoc = XDocument.Load(xMemStream);
                    // Selects every descendant named cid, at any depth, that has a non-empty
                    // cid_ref attribute.
                    var elems = from e in xDoc.Descendants()
                                where e.Name == "cid" &&
                                e.HasAttributes &&
                                e.Attribute("cid_ref") != null &&
                                e.Attribute("cid_ref").Value.Length > 0
                                select e;
                    foreach (var e2 in elems)
                    {
                        // First() throws when a cid element has no cid_value child; the catch then
                        // returns false and leaves xml unchanged.
                        e1 = e2.Descendants("cid_value").First();
                        e1.Value = "";
                        // The cid test comes first, so a reference such as "cid_ver" contains
                        // "cid" and gets the cid value, not the version.
                        if (e2.Attribute("cid_ref").Value.Contains("cid"))
                        {
                            if (cid != "")
                                e1.Add(new XCData(cid));
                            else
                            {
                                bErrorFlag = true;
                                bNullCid = true;
                            }
                        }
                        else if (e2.Attribute("cid_ref").Value.Contains("ver"))
                        {
                            if (cid_ver != "")
                                e1.Add(new XCData(cid_ver));
                            else
                            {
                                bErrorFlag = true;
                                bNullCid = true;
                            }
                        }
                        // When a value is missing, the cleared cid_value is removed and an empty
                        // one is appended at the end of the cid element, so it can move after any
                        // siblings.
                        if (bNullCid)
                        {
                            bNullCid = false;
                            e1.Remove();
                            e2.Add(new XElement("cid_value"));
                        }
                    }
                    // The rewritten document is saved even when a value was missing; the false
                    // result is what stops CreateInputFile from writing it into the package.
                    MemoryStream xMemStream2 = new MemoryStream();
                    xDoc.Save(xMemStream2);
                    xml = xMemStream2.ToArray();
                    if (bErrorFlag == true)
                        bRetVal = false;
                }
                catch
                {
                    bRetVal = false;
                }
            }
            return bRetVal;
        }

    }
}
