/*
 * Keeps a small XML key-value cache. Values are added as child elements of a cache root in memory,
 * and save writes the whole document encrypted to a fixed relative path. selectElements reads from
 * that file, not from memory, so a value inserted here is only visible to it after save.
 */
using System;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using SMKCOM;

namespace TelviRel
{
    public class csCache
    {
        private XmlDocument doc;
        string filename;

        public csCache()
        {
            filename = ".\\Data\\CloudServices\\cloudServices.db";

            doc = new XmlDocument();
            doc.AppendChild(doc.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
            doc.AppendChild(doc.CreateElement("cache"));
        }

        /// <summary>
        /// Returns 0 on success and 1 when CreateElement rejects the name as invalid XML. A
        /// repeated name adds a second element, and selectElements returns only the first one.
        /// </summary>
        public int insertElement(string name, string value)
        {
            try
            {
                XmlElement elemento = doc.CreateElement(name);
                elemento.AppendChild(doc.CreateTextNode(value));
                doc.DocumentElement.AppendChild(elemento);
            }
            catch (XmlException x)
            {
                Console.WriteLine("Error al insertar linea en el XML: " + x.Message);
                return 1;
            }
            return 0;
        }

        public bool save() {
            return Encryption.WriteEncryptedFile(filename, doc.OuterXml);
        }

        /// <summary>
        /// Returns the text of the first element with that tag, or the string "false" when the file
        /// or the tag is missing, so callers that parse the result must handle that text.
        /// </summary>
        public string selectElements(string itemName)
        {
            if (File.Exists(filename))
            {
                XmlDocument elemDoc = new XmlDocument();
                elemDoc.LoadXml(Encryption.ReadEncryptedFile(filename));
                XmlNodeList XMLList = elemDoc.GetElementsByTagName(itemName);
                if (XMLList.Count > 0)
                {
                    return XMLList.Item(0).InnerText;
                }
                else
                {
                    return "false";
                }
            }
            else
            {
                return "false";
            }
        }
    }
}
