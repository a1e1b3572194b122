/*
 * Each test builds a package with Host, runs the library with a timer answering every modal form,
 * and checks the returned code, the output script and what ends up in the package or its prepared
 * copy. The converter in the host folder, as the stub shows, checks doc.rb with the configured
 * Ruby, marks each test .dat file as passed only when it is non-empty, and turns the script into
 * commented lines. Packages are written into fresh temp folders, so the tests never see one
 * another's files.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ionic.Zip;
using Xunit;

namespace SELRETOR.SFConverter.Tests
{
    /// <summary>
    /// Preparing and converting packages through the converter in the host folder.
    /// </summary>
    public class ConvertTests
    {
        [Fact]
        public void ConvertForm_ReturnsTheScript_AndAddsItToThePackage()
        {
            string package = Host.Package(Host.NewFolder() + "/Form.zip", null, "doc.rb", "x = 1\nputs x\n");
            // -2 is none of the codes these tests expect (0, -1, 10, 15), so a call that never
            // assigns result fails the assertion on it.
            int result = -2;

            // The empty list means no modal form opened, with splash and results off; the last
            // argument asks for the script to be added to the package.
            Assert.Empty(Host.Answering(() => result = SFConverter.ConvertForm(IntPtr.Zero, package, "", false, false, true)));

            Assert.Equal(0, result);
            // Traced through the stub: "x = 1\nputs x\n" has its trailing newline trimmed, splits
            // into two lines, and each becomes "// " plus the line plus "\n".
            Assert.Equal("// x = 1\n// puts x\n", SFConverter.GetOutputScript());
            Assert.Equal(SFConverter.GetOutputScript(), Host.ReadEntry(package, "doc.js"));
            // Only Form.zip may remain beside the package, so nothing the conversion makes is left
            // in that folder.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(package)));
            XElement rubyPath = XDocument.Load(Host.Folder + "/FormsConverter/FormConversion.AppCmd.exe.config").Descendants("add")
                .Single(e => e.Attribute("key").Value == "RubyExecutablePath");
            Assert.Equal(Host.RubyStub + @"\ruby.exe", rubyPath.Attribute("value").Value);
        }

        [Fact]
        public void ConvertForm_ConvertsAPreparedPackageWithTestData()
        {
            string folder = Host.NewFolder();
            Host.Package(folder + "/Form.zip", null, "doc.rb", "x = 1\n", "doc.xml", "<doc/>");
            Directory.CreateDirectory(folder + "/test_Form");
            // The file name joins test_1_ with the package name Form, and its text is non-empty,
            // so the stub marks it Passed and exits 0.
            File.WriteAllText(folder + "/test_Form/test_1_Form.dat", "data");
            string copy = SFConverter.CreateInputFile(folder + "/Form.zip");
            int result = -2;

            Assert.Empty(Host.Answering(() => result = SFConverter.ConvertForm(IntPtr.Zero, copy)));

            Assert.Equal(0, result);
            Assert.Equal("// x = 1\n", SFConverter.GetOutputScript());
        }

        [Fact]
        public void Run_ClassifiesTheConverterErrors_AndConvertFormReportsThem()
        {
            string folder = Host.NewFolder();
            // The configured Ruby is expected to reject the open definition, which makes the stub
            // write TypeScript.err and exit 1.
            string rubyError = Host.Package(folder + "/Bad.zip", null, "doc.rb", "def x(\n");
            Host.Package(folder + "/Form.zip", null, "doc.rb", "x = 1\n");
            Directory.CreateDirectory(folder + "/test_Form");
            // An empty .dat file has an uncompressed size of 0, so the stub marks it Failed and
            // exits 2.
            File.WriteAllText(folder + "/test_Form/test_1_Form.dat", "");
            string validationError = SFConverter.CreateInputFile(folder + "/Form.zip");
            // With no doc.rb, GetInputFileType reads this package as InputRuby.
            string nothing = Host.Package(folder + "/Empty.zip", null, "doc.xml", "<doc/>");
            int result = -2;

            Assert.Equal(ResultType.RubyError, new Converter().Run(rubyError));
            Assert.Equal(ResultType.ValidationError, new Converter().Run(validationError));
            Assert.Empty(Host.Answering(() => result = SFConverter.ConvertForm(IntPtr.Zero, rubyError)));
            Assert.Equal(-1, result);
            Assert.Empty(Host.Answering(() => result = SFConverter.ConvertForm(IntPtr.Zero, validationError)));
            Assert.Equal(-1, result);
            // Unlike the two converter errors, the package without doc.rb opens exactly one modal
            // form and gives 15.
            Assert.Single(Host.Answering(() => result = SFConverter.ConvertForm(IntPtr.Zero, nothing)));
            Assert.Equal(15, result);
        }

        [Fact]
        public void CreateInputFile_FillsTheCompanyId_AndPacksOnlyTheTestFiles()
        {
            string folder = Host.NewFolder();
            // Both entries are encrypted with the library's password, and doc.xml holds one filled
            // and one empty cid_value.
            Host.Package(folder + "/Form.zip", Host.ZipPassword, "doc.rb", "x = 1\n",
                "doc.xml", "<doc><cid cid_ref=\"cid\"><cid_value>old</cid_value></cid><cid cid_ref=\"ver\"><cid_value/></cid></doc>");
            Directory.CreateDirectory(folder + "/test_Form");
            File.WriteAllText(folder + "/test_Form/test_1_Form.dat", "data");
            File.WriteAllText(folder + "/test_Form/test_1_Other.dat", "data");
            File.WriteAllText(folder + "/test_Form/notes.txt", "data");

            string copy = SFConverter.CreateInputFile(folder + "/Form.zip", "ACME", "7");

            XDocument docXml = XDocument.Parse(Host.ReadEntry(copy, "doc.xml", Host.ZipPassword));
            // The old value is replaced and the empty one is filled, in document order.
            Assert.Equal(new[] { "ACME", "7" }, docXml.Descendants("cid_value").Select(e => e.Value));
            using (ZipFile zip = ZipFile.Read(copy))
            using (MemoryStream ms = new MemoryStream())
            {
                zip["test_Form.zip"].ExtractWithPassword(ms, Host.ZipPassword);
                ms.Seek(0, SeekOrigin.Begin);
                // Of the three files, only the one named after the package is packed;
                // test_1_Other.dat and notes.txt are left out.
                Assert.Equal(new[] { "test_1_Form.dat" }, ZipFile.Read(ms).EntryFileNames);
            }
            // A package that doesn't exist gives "" and not a copy.
            Assert.Equal("", SFConverter.CreateInputFile(folder + "/Missing.zip"));
            Host.Package(folder + "/Form (1).zip", null, "doc.rb", "x = 1\n");
            Directory.CreateDirectory(folder + "/test_Form (1)");
            File.WriteAllText(folder + "/test_Form (1)/test_1_Form (1).dat", "data");
            // A name with a space and parentheses must still find its test_ folder and name the
            // inner zip after it.
            using (ZipFile zip = ZipFile.Read(SFConverter.CreateInputFile(folder + "/Form (1).zip")))
            {
                Assert.Contains("test_Form (1).zip", zip.EntryFileNames);
            }
        }
    }
}
