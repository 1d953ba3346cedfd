/*
 * Reads and writes the simulator's Application.xml at a fixed path relative to the working
 * directory, always in encrypted form. New entries are built under a <cache> root in memory and
 * written by save. selectElements returns an element's text by tag name, and selectElementsKeys
 * returns the value attribute of a Param element matched by its key attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using SMKCOM;

namespace TelviRel
{	
	public class simApplication
	{
		private System.Xml.XmlDocument doc;
        private String filename;
 
		public simApplication()
        {
			filename = @".\Simescar_Data\configuration\Application.xml";
            doc = new System.Xml.XmlDocument();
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
			// A missing file or tag gives "false", the same text a stored value of false would
			// give.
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

		public string selectElementsKeys(string itemName)
        {
			if (File.Exists(filename)){
				// Every Param checked before the match needs a key attribute, and the matched one
				// needs a value attribute.
				XDocument doc = XDocument.Parse(Encryption.ReadEncryptedFile(filename));
				// The first Param with that key wins, so a repeated key does not throw; a missing
				// key gives "false", like the other miss paths
				XElement param = doc.Descendants("Param").FirstOrDefault(x => x.Attribute("key").Value == itemName);
				return param == null ? "false" : param.Attribute("value").Value;
			}
			else
			{
				return "false";
			}
        }
	}
}
