/*
 * Tests the conversion tool by loading its assembly, invoking its entry point with command-line
 * arguments and capturing what it writes to the console. Each test gets a fresh temporary folder
 * holding a copy of the sample export as its source. Run swaps the SRC and TGT placeholders for
 * the source and target paths in that folder. ChangeSource edits the source copy before a run to
 * make variants, and Load reads the converted target with the fpc4 prefix bound so XPath queries
 * can check it. The cases cover converting the sample, converting an edited version and edition,
 * refused exports, bad command lines and a missing source.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xunit;

namespace EESingleServerConversion.Tests
{
    // Runs the tool through its entry point on a copy of the sample export. Console.SetOut is
    // process-wide, so all the tests stay in this one class and xunit runs them one at a time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new instance for every test case, so each case gets its own folder,
        /// which Dispose deletes recursively.
        /// </summary>
        private readonly string m_Folder = Directory.CreateTempSubdirectory().FullName;

        private string Source => Path.Combine(m_Folder, "export.xml");
        private string Target => Path.Combine(m_Folder, "converted.xml");

        public ProgramTests()
        {
            // If the sample file is not copied next to the test assembly, this throws and the case
            // fails before anything runs.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ee2006-export.xml"), Source);
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        private string Run(params string[] args)
        {
            // Only the exact tokens SRC and TGT are replaced, so "/s", "SRC" becomes "/s" followed
            // by the full path of export.xml, and every other argument passes through unchanged.
            args = args.Select(a => a == "SRC" ? Source : a == "TGT" ? Target : a).ToArray();
            StringWriter output = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            try
            {
                // The argument array is wrapped in an object array so that Invoke passes it as the
                // single string[] parameter of the entry point.
                Assembly.Load("EESingleServerConversion").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring the writer in finally keeps later cases from writing into this case's
                // buffer, even when Invoke throws a TargetInvocationException.
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        private static XmlDocument Load(string file, out XmlNamespaceManager namespaces)
        {
            XmlDocument document = new XmlDocument();
            document.Load(file);
            namespaces = new XmlNamespaceManager(document.NameTable);
            // XPath in XmlDocument has no default namespace, so elements in this namespace only
            // match through a bound prefix.
            namespaces.AddNamespace("fpc4", "http://schemas.microsoft.com/isa/config-4");
            return document;
        }

        // Sets the text of the node at path in the source copy, or, with no value, adds a second copy of it.
        private void ChangeSource(string path, string value)
        {
            XmlDocument document = Load(Source, out XmlNamespaceManager ns);
            XmlNode node = document.SelectSingleNode(path, ns);
            if (value == null)
            {
                // Clone copies the node with its children and appends the copy as the parent's
                // last child, leaving two siblings. If the path matches nothing, node is null and
                // this throws.
                node.ParentNode.AppendChild(node.Clone());
            }
            else
            {
                node.InnerText = value;
            }
            document.Save(Source);
        }

        [Fact]
        public void Converts2006Export()
        {
            string output = Run("/s", "SRC", "/t", "TGT", "/v");

            Assert.Contains("The operation completed successfully.", output);
            // Splitting on '\n' leaves any '\r' at the end of each line, so StartsWith still
            // matches.
            Assert.Equal(17, output.Split('\n').Count(l => l.StartsWith("Completed transformation:")));
            XmlDocument target = Load(Target, out XmlNamespaceManager ns);
            Assert.Equal("16", target.SelectSingleNode("/fpc4:Root/fpc4:Edition", ns).InnerText);
            Assert.Equal("{3C1D2E4F-5A6B-4C7D-8E9F-0A1B2C3D4E5F}", target.SelectSingleNode("/fpc4:Root/fpc4:ExportItemStorageName", ns).InnerText);
            Assert.Equal("0", target.SelectSingleNode("/fpc4:Root/fpc4:ExportItemScope", ns).InnerText);
            // Ordinal sorting puts the Order values in character order, so "FFFFFFFA…" comes
            // before "FFFFFFFB…". Only the first eight characters of each Order are kept, next to
            // the rule name.
            string[] rules = target.SelectNodes("//fpc4:ArrayPolicy/fpc4:PolicyRules/fpc4:PolicyRule", ns).Cast<XmlNode>()
                .OrderBy(r => r["fpc4:Order"].InnerText, StringComparer.Ordinal).Select(r => r["fpc4:Order"].InnerText.Substring(0, 8) + " " + r["fpc4:Name"].InnerText).ToArray();
            Assert.Equal(new[] { "FFFFFFFA Allow DNS from ISA Server", "FFFFFFFB Contoso Block Sites", "FFFFFFFC Array Web Access",
                "FFFFFFFD Array Publishing", "FFFFFFFE Contoso Allow Partners", "FFFFFFFF Default rule" }, rules);
            Assert.NotNull(target.SelectSingleNode("//fpc4:Array/fpc4:RuleElements/fpc4:ComputerSets/fpc4:ComputerSet[fpc4:Name=\"Contoso Joe's Web Servers\"]", ns));
            Assert.Equal(2, target.SelectNodes("//fpc4:Refs[@StorageName='Networks']/fpc4:Ref[fpc4:Scope='0']", ns).Count);
            // The union of the three queries must select no node at all.
            Assert.Empty(target.SelectNodes("//fpc4:Refs[@StorageName='EnterpriseNetworks'] | //fpc4:Enterprise | //fpc4:PolicyAssignment", ns));
        }

        [Fact]
        public void Converts2004Export()
        {
            // Each ChangeSource call loads and saves the file, so the second edit is applied on
            // top of the first.
            ChangeSource("/fpc4:Root/fpc4:IsaXmlVersion", "3.0");
            ChangeSource("/fpc4:Root/fpc4:Edition", "81");

            Assert.Contains("The operation completed successfully.", Run("/s", "SRC", "/t", "TGT"));
            XmlDocument target = Load(Target, out XmlNamespaceManager ns);
            Assert.Equal("80", target.SelectSingleNode("/fpc4:Root/fpc4:Edition", ns).InnerText);
            Assert.Equal("1.10", target.SelectSingleNode("/fpc4:Root/fpc4:IsaXmlVersion", ns).InnerText);
            // The scope element must be absent from this output, not just empty.
            Assert.Null(target.SelectSingleNode("/fpc4:Root/fpc4:ExportItemScope", ns));
        }

        [Theory]
        [InlineData("/fpc4:Root/fpc4:Edition", "16", "Error: This tool supports files exported from Enterprise Edition only.")]
        [InlineData("/fpc4:Root/fpc4:ExportItemStorageName", "{3C1D2E4F-5A6B-4C7D-8E9F-0A1B2C3D4E5F}", "Error: This tool supports files exported from the root node only.")]
        [InlineData("/fpc4:Root/fpc4:Arrays/fpc4:Array", null, "Error: This tool supports files exported from a single array configuration only.")]
        [InlineData("//fpc4:Servers/fpc4:Server", null, "Error: This tool supports files exported from a single server configuration only.")]
        [InlineData("/fpc4:Root/fpc4:IsaXmlVersion", "4.0", "Error: This tool supports files exported from ISA Server 2006 and ISA Server 2004 only.")]
        public void RefusesUnsupportedExport(string path, string value, string message)
        {
            ChangeSource(path, value);

            // Trim removes the trailing newline, so the output must consist of nothing but the
            // message.
            Assert.Equal(message, Run("/s", "SRC", "/t", "TGT").Trim());
            Assert.False(File.Exists(Target));
        }

        [Theory]
        [InlineData(new string[] { "/?" }, "Usage: ")]
        [InlineData(new string[0], "Please run the tool according to the syntax below.\nUsage: ")]
        [InlineData(new[] { "/s", "SRC", "/t", "TGT", "/x" }, "Illegal parameter '/x'.\nUsage: ")]
        [InlineData(new[] { "/t", "TGT", "/v", "/s" }, "Please supply a source XML file.\nUsage: ")]
        [InlineData(new[] { "/s", "SRC", "/v", "/t" }, "Please supply a target XML file.\nUsage: ")]
        public void ChecksCommandLine(string[] args, string start)
        {
            string output = Run(args);

            Assert.StartsWith(start, output);
            // Splitting on "Usage: " and skipping the first piece leaves one piece for each time
            // the usage text appears, so it must be printed exactly once.
            Assert.Single(output.Split("Usage: ").Skip(1));
            Assert.False(File.Exists(Target));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReportsMissingSource(bool verbose)
        {
            // The "/v" flag is appended only in the verbose case.
            string output = Run(new[] { "/s", Path.Combine(m_Folder, "missing.xml"), "/t", "TGT" }.Concat(verbose ? new[] { "/v" } : new string[0]).ToArray());

            Assert.StartsWith("The operation did not complete successfully.", output);
            // Error details must appear when "/v" is given and must not appear without it.
            Assert.Equal(verbose, output.Contains("Error details"));
            Assert.False(File.Exists(Target));
        }
    }
}
