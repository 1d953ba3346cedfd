/*
 * Holds one localization file path and uses it in two forms. insertElement and save build a
 * <cache> document in memory and write it through Encryption.WriteEncryptedFile, and
 * selectElements reads that encrypted form back. getSelectedLocalization and getLocalizations
 * parse the file as plain XML of <local key value> entries.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using SMKCOM;

namespace TelviRel
{	
	public class loadLocalization
	{
        private System.Xml.XmlDocument doc;
        private String filename;
 
        public loadLocalization(String flLocal)
        {
            doc = new System.Xml.XmlDocument();
            filename = flLocal;
			// make a root element <cache>
            doc.AppendChild(doc.CreateNode(System.Xml.XmlNodeType.XmlDeclaration, "", ""));
			doc.AppendChild(doc.CreateElement("cache"));
        }
 
        /// <summary>
        /// Returns 0 on success and 1 when name is not a valid XML element name; nothing reaches
        /// disk until save.
        /// </summary>
        public int insertElement(string name, string value)
        {
            try
            {
                System.Xml.XmlElement newItem = doc.CreateElement(name);
                newItem.AppendChild(doc.CreateTextNode(value));
                doc.DocumentElement.AppendChild(newItem);
			}
            catch (System.Xml.XmlException exp)
            {
                Console.WriteLine("Error al insertar linea en el XML: " + exp.Message);
                return 1;
            }
            return 0;
        }
 
		public bool save()
        {
			return Encryption.WriteEncryptedFile(filename, doc.OuterXml);
        }
 
        public string selectElements(string itemName)
        {
			// Gives the text of the first element named itemName anywhere in the decrypted file,
			// or "false" when the file or the element is missing.
			if (File.Exists(filename)){
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml(Encryption.ReadEncryptedFile(filename));
				System.Xml.XmlNodeList list = doc.GetElementsByTagName(itemName);
				if (list.Count > 0){
					return list.Item(0).InnerText;
				} else {
					return "false";
				}
			}
			else
			{
				return "false";
			}
        }

		public string getSelectedLocalization(string itemName)
        {
			if (File.Exists(filename)){
				XDocument doc = XDocument.Parse(File.ReadAllText(filename));
				Dictionary<string, string> kvps = doc.Descendants("local").ToDictionary(x => x.Attribute("key").Value, x => x.Attribute("value").Value);
				// A key that is not in the file gives "false", like the other miss paths
				String returnValue;
				return kvps.TryGetValue(itemName, out returnValue) ? returnValue : "false";
			}
			else
			{
				return "false";
			}
        }

		public Dictionary<string, string> getLocalizations()
        {
			if (File.Exists(filename)){
				XDocument doc = XDocument.Parse(File.ReadAllText(filename));
				// Every local element needs both key and value attributes, and a repeated key
				// makes ToDictionary throw; a missing file gives null, not an empty dictionary.
				Dictionary<string, string> kvps = doc.Descendants("local").ToDictionary(x => x.Attribute("key").Value, x => x.Attribute("value").Value);
				return kvps;
			}
			else
			{
				return null;
			}
        }
	}
}
