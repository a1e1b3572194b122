using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace SELRETOR.SFConverter.Tests
{
    /// <summary>
    /// Installing a missing tool through the installers of the library's own config.
    /// </summary>
    public class InstallTests
    {
        [Fact]
        public void ConvertForm_WithoutARubyInstaller_Returns10()
        {
            string package = Host.Package(Host.NewFolder() + "/Form.zip", null, "doc.rb", "x = 1\n");
            int result = -2;

            // Without Ruby on PATH and with the installer left as configured, two modal forms are
            // expected before ConvertForm gives 10.
            Host.WithPath(Host.PathWithoutRubyStub(), () =>
                Assert.Equal(2, Host.Answering(() => result = SFConverter.ConvertForm(IntPtr.Zero, package)).Count));

            Assert.Equal(10, result);
        }

        [Fact]
        public void ConvertForm_InstallsRubyWithTheConfiguredInstaller()
        {
            string package = Host.Package(Host.NewFolder() + "/Form.zip", null, "doc.rb", "x = 1\n");
            string installFolder = Host.NewFolder();
            string installer = Host.NewFolder() + "/install-ruby.sh";
            File.WriteAllText(installer, "#!/bin/sh\ncp \"" + Host.RubyStub + "/ruby.exe\" \"" + installFolder + "\"\n");
            // The script must be executable before the library can start it.
            System.Diagnostics.Process.Start("chmod", "+x " + installer).WaitForExit();
            string config = Host.Folder + "/SELRETOR.SFConverter.dll.config";
            string original = File.ReadAllText(config);
            XDocument xDoc = XDocument.Parse(original);
            // Only the RubyInstaller value is changed, so every other setting of the library stays
            // as it was.
            xDoc.Descendants("add").Single(e => e.Attribute("key").Value == "RubyInstaller").Attribute("value").Value = installer;
            xDoc.Save(config);
            int result = -2;
            try
            {
                // installFolder is put first on PATH so that the ruby.exe the installer copies
                // there is found after installing, and one modal form is expected.
                Host.WithPath(new[] { installFolder }.Concat(Host.PathWithoutRubyStub()), () =>
                    Assert.Single(Host.Answering(() => result = SFConverter.ConvertForm(IntPtr.Zero, package))));
            }
            finally
            {
                // The config text is written back as it was read, so later tests see the original
                // installer.
                File.WriteAllText(config, original);
            }

            Assert.Equal(0, result);
            Assert.True(File.Exists(installFolder + "/ruby.exe"));
        }

        [Fact]
        public void GetApplictionInstallPath_FindsTheInstallLocationByDisplayName()
        {
            string keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SFConverterTestTool";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                // The display name only contains "Test Tool", so GetApplictionInstallPath is
                // expected to match on part of the name and return the key's InstallLocation.
                key.SetValue("DisplayName", "SFConverter Test Tool 1.0");
                key.SetValue("InstallLocation", "/opt/sfconverter-test-tool");
            }
            try
            {
                Assert.Equal(new[] { "/opt/sfconverter-test-tool" }, new Converter().GetApplictionInstallPath("Test Tool"));
            }
            finally
            {
                // The whole key is deleted, even when the assertion fails.
                Registry.CurrentUser.DeleteSubKeyTree(keyName);
            }
        }
    }
}
