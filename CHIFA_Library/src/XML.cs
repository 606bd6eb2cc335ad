/*
 * Returns the text of the first XML element with a given name.
 */
using System;
using System.Windows.Forms;
using System.Xml;
  public class XML
    {
        /// <summary>
        /// Reopens and scans the file on each call and returns the text of the first element with
        /// an exactly matching name. A missing file, a parse error or no match all give "".
        /// </summary>
        public string getElementValue(string element, string chemin_fichier_xml)
        {
            try
            {
                using (XmlTextReader reader = new XmlTextReader(chemin_fichier_xml))
                {
                    // External resources are not resolved.
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                            if (reader.Name.Equals(element))
                            {
                                return reader.ReadString();
                            }
                    }
                }
            }
            catch
            {   
            }
            return "";
        }



    }
