/*
 * Checks that XmlSerializer maps a Configuration's Extensions to Item child elements both ways: a
 * hand-written XML string is read, then a newly built Configuration is written and read back.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace VSEncoder.Tests
{
    /// <summary>
    /// The vssaveas.config format that Options.SaveConfig writes and Options.LoadConfig reads.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own serializer.
        /// </summary>
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(Configuration));

        [Fact]
        public void ConfigFileReadsAndWritesItemElements()
        {
            const string file = "<Configuration><Extensions><Item>cs</Item><Item>xml</Item></Extensions></Configuration>";
            var read = (Configuration)_serializer.Deserialize(new StringReader(file));
            Assert.Equal(new[] { "cs", "xml" }, read.Extensions);

            var writer = new StringWriter();
            _serializer.Serialize(writer, new Configuration(new[] { "cs", "xml" }));
            // The round trip alone would pass whatever element name the serializer wrote, so the
            // written text is checked for Item directly.
            Assert.Contains("<Item>cs</Item>", writer.ToString());
            var roundTrip = (Configuration)_serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal(new[] { "cs", "xml" }, roundTrip.Extensions);
        }
    }
}
