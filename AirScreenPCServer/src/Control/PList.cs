/*
 * Reads an XML property list from a stream into itself, a dictionary from key text to converted
 * values. Load reads the document and walks the children of the root plist's dict as key and value
 * pairs. ParseValue maps each value element to a .NET object, recursing into nested dict elements
 * as new PList instances and array elements as List<object>.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AirScreenPCServer.Control
{
    public class PList : Dictionary<string, object>
    {
        public PList()
        {

        }

        public PList(Stream fileStream)
        {
            Load(fileStream);
        }

        public void Load(Stream fileStream)
        {
            // Clearing first makes a reload replace earlier entries instead of merging with them.
            Clear();

            XmlReaderSettings settings = new XmlReaderSettings();
            // The plist DOCTYPE is ignored and no resolver is set, so no external DTD is fetched
            // while reading.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;

            XDocument doc;
            using (XmlReader reader = XmlReader.Create(fileStream, settings))
            {
                doc = XDocument.Load(reader);
            }

            var plistElement = doc.Element("plist");
            var rootDictElement = plistElement.Element("dict");

            var parsedDict = rootDictElement.Elements();


            // Now we have a list of elements. Every even one is a key (<key>), and the next is a value (<string>, <integer> or <true/><false/>

            Parse(this, parsedDict);
        }

        private void Parse(PList dict, IEnumerable<XElement> elements)
        {
            // Elements are taken two at a time: element i is the key, whose text names the entry,
            // and i + 1 is its value. Example: <key>width</key><integer>1280</integer> stores 1280
            // under "width". A repeated key keeps the later value.
            for (int i = 0; i < elements.Count(); i += 2)
            {
                var key = elements.ElementAt(i);
                var val = elements.ElementAt(i + 1);
                dict[key.Value] = ParseValue(val);
            }
        }

        private List<object> ParseArray(IEnumerable<XElement> elements)
        {
            List<object> array = new List<object>();

            foreach (var element in elements)
            {
                array.Add(ParseValue(element));
            }

            return array;
        }

        private object ParseValue(XElement val)
        {
            // Dispatches on the element name. Any other type, such as date or data, throws
            // ArgumentException.
            switch (val.Name.ToString())
            {
                case "string":
                    return val.Value;
                case "integer":
                    // Both parses use the invariant culture, as a plist writes numbers the same
                    // way on every machine; an integer outside the Int32 range throws.
                    return Int32.Parse(val.Value, CultureInfo.InvariantCulture);
                case "real":
                    return float.Parse(val.Value, CultureInfo.InvariantCulture);
                // Booleans are empty elements, so the element name alone gives the value.
                case "true":
                    return true;
                case "false":
                    return false;
                case "dict":
                    PList dict = new PList();
                    Parse(dict, val.Elements());
                    return dict;
                case "array":
                    return ParseArray(val.Elements());
                default:
                    throw new ArgumentException("Unsupported");
            }
        }
    }
}
