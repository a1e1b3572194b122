/*
 * Checks Converter's tool lookups against the test machine: fixed ruby and TypeScript versions,
 * node's version read by running node -v, and the TypeScript folder under node_modules/.bin beside
 * the host folder. It also checks that a missing ruby gives empty strings and that RestartExplorer
 * returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SELRETOR.SFConverter.Tests
{
    /// <summary>
    /// The tools that Converter finds through SFConverter.Versions.exe in the host folder.
    /// </summary>
    public class ToolTests
    {
        [Fact]
        public void Converter_ReportsTheToolsOnThePath()
        {
            Converter converter = new Converter();
            Process node = Process.Start(new ProcessStartInfo("node", "-v") { UseShellExecute = false, RedirectStandardOutput = true });
            // node -v prints a leading v, as in v1.2.3; trimming leaves 1.2.3 for the comparison.
            string nodeVersion = node.StandardOutput.ReadToEnd().Trim().TrimStart('v');

            Assert.Equal("1.8.7", converter.GetRubyVersion());
            Assert.Equal("2.2.1", converter.GetTypeScriptVersion());
            Assert.Equal(nodeVersion, converter.GetNodeJSVersion());
            Assert.Equal(Path.GetFullPath(Path.Combine(Host.Folder, "..", "node_modules", ".bin")), converter.GetTypeScriptPath());
        }

        [Fact]
        public void Converter_GivesNothingForAToolThatIsNotOnThePath()
        {
            Converter converter = new Converter();
            // The folder list given to WithPath drops every folder holding a file named ruby, so
            // both lookups are expected to return "".
            Host.WithPath(Host.PathWithoutRubyStub().Where(folder => !File.Exists(Path.Combine(folder, "ruby"))), () =>
            {
                Assert.Equal("", converter.GetRubyPath());
                Assert.Equal("", converter.GetRubyVersion());
            });
        }

        [Fact]
        public void RestartExplorer_ReturnsWhereThereIsNoExplorer()
        {
            // The test passes as long as this call returns without throwing.
            SFConverter.RestartExplorer();
        }
    }
}
