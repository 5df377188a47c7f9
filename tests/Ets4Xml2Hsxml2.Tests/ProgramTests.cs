using System;
using System.IO;
using System.Xml;
using Ionic.Zip;
using Xunit;

namespace Selsatia.HomeServer.Ets4Xml2Hsxml2.Tests
{
    /// <summary>
    /// Runs each operation through Program.Main on a container zipped from the sample in Data/:
    /// Container/ as the plain part, Protected/ zipped with a password into P-0002.zip.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder and container.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _knxproj;
        private readonly string _resultFile;
        private readonly string _hsxmlFile;

        public ProgramTests()
        {
            string data = Path.Combine(AppContext.BaseDirectory, "Data");
            Directory.CreateDirectory(_folder);
            string protectedZip = Path.Combine(_folder, "P-0002.zip");
            using (var zip = new ZipFile())
            {
                // Tests that expect success pass "secret"; passing "wrong" must give error 6.
                zip.Password = "secret";
                zip.AddDirectory(Path.Combine(data, "Protected"));
                // The list test expects this text as the name of P-0002 while giving no password.
                zip.Comment = "Secret Flat";
                zip.Save(protectedZip);
            }

            // P-0003.zip holds a project.xml that is not well-formed.
            string brokenZip = Path.Combine(_folder, "P-0003.zip");
            using (var zip = new ZipFile())
            {
                // Same password as P-0002, so the failure comes from parsing rather than the
                // password check.
                zip.Password = "secret";
                // This truncated XML must end in error 15, Unexpected.
                zip.AddEntry("project.xml", "<Project");
                zip.Save(brokenZip);
            }

            _knxproj = Path.Combine(_folder, "sample.knxproj");
            using (var zip = new ZipFile())
            {
                zip.AddDirectory(Path.Combine(data, "Container"));
                // An empty archive folder puts the zip at the container root, beside the contents
                // of Container.
                zip.AddFile(protectedZip, string.Empty);
                zip.AddFile(brokenZip, string.Empty);
                zip.Save(_knxproj);
            }

            _resultFile = Path.Combine(_folder, "result.xml");
            _hsxmlFile = Path.Combine(_folder, "output.hsxml");
        }

        public void Dispose()
        {
            // The delete is recursive, so the container, result and output files all go with the
            // folder.
            Directory.Delete(_folder, true);
        }

        private static XmlDocument Load(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        private static string Value(XmlDocument doc, string xPath)
        {
            XmlNode node = doc.SelectSingleNode(xPath);
            // A missing node gives null, so tests can assert that an attribute is absent.
            return node == null ? null : node.Value;
        }

        [Fact]
        public void ListWritesPlainAndProtectedProjects()
        {
            // List needs no password, yet it still reports the protected project.
            Assert.Equal(0, Program.Main(new[] { "list", _knxproj, _resultFile }));

            XmlDocument result = Load(_resultFile);
            Assert.Equal("0", Value(result, "result/returnCode/@errorCode"));
            Assert.Equal("Sample House", Value(result, "//projectInfo[@id='P-0001']/@name"));
            Assert.Equal("three-level", Value(result, "//projectInfo[@id='P-0001']/@ga-structure"));
            Assert.Equal("false", Value(result, "//projectInfo[@id='P-0001']/@passwordProtected"));
            Assert.Equal("Secret Flat", Value(result, "//projectInfo[@id='P-0002']/@name"));
            Assert.Equal("true", Value(result, "//projectInfo[@id='P-0002']/@passwordProtected"));
        }

        [Fact]
        public void InfoReadsProtectedProjectWithItsPassword()
        {
            Assert.Equal(0, Program.Main(new[] { "info", _knxproj, _resultFile, "P-0002", "secret" }));

            XmlDocument result = Load(_resultFile);
            Assert.Equal("Secret Flat", Value(result, "//projectInfo[@id='P-0002']/@name"));
            Assert.Equal("two-level", Value(result, "//projectInfo[@id='P-0002']/@ga-structure"));
            Assert.Equal("true", Value(result, "//projectInfo[@id='P-0002']/@passwordProtected"));
        }

        [Theory]
        [InlineData("P-0002", "wrong", 6, "The specified password for the project was incorrect.")]
        [InlineData("P-0001", "secret", 9, "The specified project is unexpectedly not protected by a password.")]
        [InlineData("P-0009", "secret", 7, "A project with the specified ID doesn't exist in the knxproj container.")]
        [InlineData("P-0003", "secret", 15, "An unexpected error occured. For further use the log option.")]
        public void InfoReportsErrorBranches(string projectId, string password, int expected, string text)
        {
            // The same number must come back both as the exit code and in the result file, so
            // errors still write the result file.
            Assert.Equal(expected, Program.Main(new[] { "info", _knxproj, _resultFile, projectId, password }));

            XmlDocument result = Load(_resultFile);
            Assert.Equal(expected.ToString(), Value(result, "result/returnCode/@errorCode"));
            Assert.Equal(text, Value(result, "result/returnCode/@errorText"));
        }

        [Fact]
        public void ConvertWritesDevicesAndGroupAddresses()
        {
            Assert.Equal(0, Program.Main(new[] { "convert", _knxproj, _hsxmlFile, _resultFile, "P-0001" }));
            Assert.Equal("0", Value(Load(_resultFile), "result/returnCode/@errorCode"));

            XmlDocument hsxml = Load(_hsxmlFile);
            Assert.Equal("Sample House", Value(hsxml, "project/@name"));
            Assert.Equal("three-level", Value(hsxml, "project/@ga-structure"));

            const string actuator = "project/devices/dev[@addr='1.1.5']";
            Assert.Equal("Kitchen actuator", Value(hsxml, actuator + "/@name"));
            Assert.Equal("Left cabinet", Value(hsxml, actuator + "/@description"));
            Assert.Equal("SA-4", Value(hsxml, actuator + "/@ordernumber"));
            Assert.Equal("Alpha Elektro", Value(hsxml, actuator + "/@manufacturer"));
            Assert.Equal("1", Value(hsxml, actuator + "/@manufacturer-id"));
            Assert.Equal("Switch 4f", Value(hsxml, actuator + "/@appprg-name"));
            Assert.Equal("16", Value(hsxml, actuator + "/@appprg-version"));
            Assert.Equal("1", Value(hsxml, actuator + "/@appprg-devtype"));
            const string status = actuator + "/communication-objects/co[@nr='1']";
            Assert.Equal("Status A", Value(hsxml, status + "/@description"));
            Assert.Equal("true", Value(hsxml, status + "/@update-flag"));
            Assert.Equal("true", Value(hsxml, status + "/@read-flag"));
            // A flag that is not set is left out rather than written as false.
            Assert.Null(Value(hsxml, status + "/@write-flag"));
            Assert.Equal("true", Value(hsxml, status + "/associations/assoc[@addr='2050']/@send"));

            // The product text names a device without a name; the ComObjectRef overrides the size.
            const string button = "project/devices/dev[@addr='1.1.6']";
            Assert.Equal("Push button 2-fold", Value(hsxml, button + "/@name"));
            const string dimValue = button + "/communication-objects/co[@nr='1']";
            Assert.Equal("Dim value", Value(hsxml, dimValue + "/@name"));
            // These values come from the ComObjectRef. A size of 8 bits pairs with object length
            // 7, the code for "1 Byte" in RulesTests.
            Assert.Equal("8", Value(hsxml, dimValue + "/@sizeinbit"));
            Assert.Equal("7", Value(hsxml, dimValue + "/@objectlength"));
            Assert.Equal("true", Value(hsxml, dimValue + "/@readoninit-flag"));

            // Hardware without an application program gets no appprg attributes.
            const string supply = "project/devices/dev[@addr='1.0.1']";
            Assert.Equal("Beta Systems", Value(hsxml, supply + "/@manufacturer"));
            Assert.Equal("2", Value(hsxml, supply + "/@manufacturer-id"));
            Assert.Null(Value(hsxml, supply + "/@appprg-name"));

            const string lighting = "project/group-addresses/range[@name='Lighting']";
            const string kitchenSwitch = lighting + "/range[@name='Kitchen']/ga[@addr='2049']";
            Assert.Equal("Kitchen switch", Value(hsxml, kitchenSwitch + "/@name"));
            Assert.Equal("true", Value(hsxml, kitchenSwitch + "/@sending"));
            // Object length 0 is the code for "1 Bit".
            Assert.Equal("0", Value(hsxml, kitchenSwitch + "/@objectlength"));
            Assert.Equal("1", Value(hsxml, kitchenSwitch + "/@sizeinbit"));
            Assert.Equal("2050", Value(hsxml, kitchenSwitch + "/linked-gas/linked-ga/@addr"));
            // This group address sits in a nested range matched without a name.
            Assert.Equal("7", Value(hsxml, lighting + "/range/ga[@addr='2051']/@objectlength"));
            Assert.Equal("8", Value(hsxml, lighting + "/range/ga[@addr='2051']/@sizeinbit"));
            // Address 4095 hangs directly under Lighting and is flagged unused.
            Assert.Equal("true", Value(hsxml, lighting + "/ga[@addr='4095']/@unused"));
            // No range element may carry an id attribute.
            Assert.Null(Value(hsxml, "//range/@id"));
        }

        [Fact]
        public void ConvertUnlocksProtectedProjectWithItsPassword()
        {
            Assert.Equal(0, Program.Main(new[] { "convert", _knxproj, _hsxmlFile, _resultFile, "P-0002", "secret" }));

            XmlDocument hsxml = Load(_hsxmlFile);
            Assert.Equal("Secret Flat", Value(hsxml, "project/@name"));
            Assert.Equal("Hall actuator", Value(hsxml, "project/devices/dev[@addr='2.3.7']/@name"));
        }

        [Fact]
        public void ConvertReportsErrorsWithoutOutput()
        {
            Assert.Equal(6, Program.Main(new[] { "convert", _knxproj, _hsxmlFile, _resultFile, "P-0002", "wrong" }));
            Assert.Equal("6", Value(Load(_resultFile), "result/returnCode/@errorCode"));
            // A failed conversion must not write the hsxml file. None exists beforehand, because
            // each test has a fresh folder.
            Assert.False(File.Exists(_hsxmlFile));

            string missing = Path.Combine(_folder, "missing.knxproj");
            // A missing container still produces a result file, with code 1.
            Assert.Equal(1, Program.Main(new[] { "convert", missing, _hsxmlFile, _resultFile, "P-0001" }));
            Assert.Equal("1", Value(Load(_resultFile), "result/returnCode/@errorCode"));
        }

        [Fact]
        public void WrongArgumentsExitWithTen()
        {
            // Too few arguments for list.
            Assert.Equal(10, Program.Main(new[] { "list", _knxproj }));
            // A seventh argument is one too many even for convert.
            Assert.Equal(10, Program.Main(new[] { "convert", _knxproj, _hsxmlFile, _resultFile, "P-0002", "secret", "extra" }));
            Assert.Equal(10, Program.Main(new[] { "unknown", _knxproj, _resultFile }));
            // No arguments at all still exits with 10 rather than throwing.
            Assert.Equal(10, Program.Main(new string[0]));
        }

        [Fact]
        public void LogOptionPrintsProgress()
        {
            // Console.Out is process-wide. It is restored in finally so a failed assert doesn't
            // leave later output captured.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Program.Main(new[] { "list", _knxproj, _resultFile });
                // Without -log, list must print nothing.
                Assert.Equal(string.Empty, output.ToString());
                // -log comes first here to show its position doesn't matter.
                Assert.Equal(0, Program.Main(new[] { "-log", "list", _knxproj, _resultFile }));
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Logging is on.", output.ToString());
            Assert.Contains("Project successfully extracted", output.ToString());
            Assert.Contains("Operation finished.", output.ToString());
        }
    }
}
