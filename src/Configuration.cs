/*
 * Holds the file extensions that are written to and read back from the XML config file, with each
 * entry stored as an Item element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VSEncoder
{
    public class Configuration
    {
        [XmlArrayItem("Item")]
        public List<string> Extensions { get; set; }

        public Configuration()
        {
            Extensions = new List<string>();
        }
        public Configuration(IEnumerable<string> extensions)
            : this()
        {
            foreach (var extension in extensions)
            {
                Extensions.Add(extension);
            }
        }
    }
}
