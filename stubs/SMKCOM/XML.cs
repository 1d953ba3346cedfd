// Stand-in for SMKCOM.XML from the maker's common library, which is not served.
// Element lookup and XSL transforms over System.Xml.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace SMKCOM
{
    public class XML
    {
        /// <summary>
        /// Inner text of the first element with that local name, or "false" when there is none
        /// or the text is not XML.
        /// </summary>
        public static string getElement(string xml, string name)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                foreach (XmlElement element in doc.GetElementsByTagName("*"))
                {
                    if (element.LocalName == name) return element.InnerText;
                }
            }
            catch (XmlException)
            {
            }
            return "false";
        }

        /// <summary>
        /// Transforms xml with the stylesheet at xslPath. Throws when the file is missing or the
        /// transform fails.
        /// </summary>
        public static string buildSOAPMessage(string xml, string xslPath, string encoding)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            using (XmlReader xsl = XmlReader.Create(File.OpenRead(xslPath)))
            {
                xslt.Load(xsl);
            }

            Encoding outputEncoding = Encoding.GetEncoding(encoding);
            if (outputEncoding.CodePage == Encoding.UTF8.CodePage) outputEncoding = new UTF8Encoding(false);
            XmlWriterSettings settings = xslt.OutputSettings.Clone();
            settings.Encoding = outputEncoding;

            using (XmlReader input = XmlReader.Create(new StringReader(xml)))
            using (MemoryStream output = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(output, settings))
                {
                    xslt.Transform(input, writer);
                }
                return outputEncoding.GetString(output.ToArray());
            }
        }

        public bool nodeExists(string xml, string xpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.SelectSingleNode(xpath) != null;
        }
    }
}
