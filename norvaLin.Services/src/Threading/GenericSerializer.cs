/*
 * Converts objects of one type to and from XML with XmlSerializer, as strings and as files, and
 * splices a serialized object into an existing XML tree. GetXmlString is the base the DOM helpers
 * build on: they load its output into an XmlDocument and move the root element's inner XML under
 * another element or into another root. The readers that accept any root name serialize a fresh
 * default instance to get the root the serializer expects, graft the input's children into it and
 * deserialize that. No state is kept between calls; each call builds its own serializer and
 * document.
 */
using System;

using System.Linq;
using System.Xml;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using System.Timers;



namespace norvaLin.Services.Threading
{
    public static class GenericSerializer<TSerializable> where TSerializable : new()
    {
        /// <summary>
        /// Serializes the supplied object of type TSerializable to XML.
        /// </summary>
        /// <param name="t">The object to serialize to XML</param>
        /// <returns>Containing the serialized contents of 
        /// the supplied object</returns>
        public static string GetXmlString(TSerializable t)
        {
            // An empty prefix mapped to an empty namespace keeps XmlSerializer from writing the
            // xsi and xsd namespace declarations on the root element.
            XmlSerializerNamespaces xmlNameSpace = new XmlSerializerNamespaces();
            xmlNameSpace.Add("", "");

            using (StringWriter xmlWriter = new StringWriter())
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TSerializable));
                xmlSerializer.Serialize(xmlWriter, t, xmlNameSpace);
                xmlWriter.Close();

                return xmlWriter.ToString();
            }
        }

        /// <summary>
        /// Serializes t, deletes every direct child of xmlParent whose name equals the serialized
        /// root name, then appends one new element of that name at the end. Only the inner XML is
        /// copied, so attributes on the serialized root are not carried over. For example, a parent
        /// holding A, TaskStatus, B, TaskStatus ends up as A, B, TaskStatus.
        /// </summary>
        public static void ReplaceChild(TSerializable t, XmlNode xmlParent)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(GetXmlString(t));

            // A copy of the ChildNodes list is looped over, so removing a child skips no sibling.
            foreach (XmlNode  child in xmlParent.ChildNodes.Cast<XmlNode>().ToList())
            {
                if (child.Name == xmlDoc.DocumentElement.Name)
                {
                    xmlParent.RemoveChild(child);
                }
            }

            // The element is made by the parent's own document because a node created by another
            // XmlDocument cannot be appended to it without importing.
            XmlElement xmlChild = xmlParent.OwnerDocument.CreateElement( xmlDoc.DocumentElement.Name );
            xmlChild.InnerXml = xmlDoc.DocumentElement.InnerXml;
            xmlParent.AppendChild( xmlChild );
        }

        /// <summary>
        /// Parses xmlString, replaces the matching child of its root element with t, and writes the
        /// whole document to filename, overwriting any existing file; FileShare.Read lets other
        /// readers open the file while it is written.
        /// </summary>
        public static void ReplaceChildAndSave(TSerializable t, string xmlString, string filename)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml( xmlString );
            ReplaceChild(t, xmlDoc.DocumentElement);

            using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                xmlDoc.Save(stream);
            }
        }


        /// <summary>
        /// Returns t's serialization with its root element renamed to parentName in no namespace;
        /// e.g. a TaskParams root holding a ScanID child becomes a Params root holding the same
        /// child. Root attributes are dropped, and since the wrapped document holds only the
        /// element, no XML declaration is written.
        /// </summary>
        public static string GetXmlString(TSerializable t, string parentName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(GetXmlString(t));

            XmlDocument xmlDocWrapped = new XmlDocument();
            XmlNode xmlParent = xmlDocWrapped.CreateNode(XmlNodeType.Element, parentName, "");
            xmlDocWrapped.AppendChild(xmlParent);
            xmlDocWrapped.DocumentElement.InnerXml = xmlDoc.DocumentElement.InnerXml;


            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlTextWriter  xmlWriter = new XmlTextWriter(stringWriter))
                {
                     xmlDocWrapped.WriteTo( xmlWriter );
                     return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Creates an object of type TSerializable, containing the 
        /// values of the supplied Xml string.
        /// </summary>
        /// <param name="xmlString">Should contain the values of 
        /// an object of type TSerializable</param>
        /// <returns>Containing the deserialized contents of the 
        /// supplied Xml string</returns>
        public static TSerializable FromXmlString(string xmlString)
        {
            using (XmlTextReader xmlReader = new XmlTextReader(new StringReader(xmlString)))
            {
                // DTDs in the input are skipped and no external entity or schema is fetched while
                // reading.
                xmlReader.DtdProcessing = DtdProcessing.Ignore;
                xmlReader.XmlResolver = null;
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TSerializable));
                TSerializable temp = (TSerializable)xmlSerializer.Deserialize(xmlReader);

                xmlReader.Close();
                return temp;
            }
        }


        /// <summary>
        /// Accepts XML whose root element has any name: only the children of the input's root are
        /// used, placed inside the root the serializer produces for a default instance and then
        /// deserialized, so members missing from the input keep the values the constructor gives
        /// them.
        /// </summary>
        public static TSerializable FromXmlStringParamsOnly(string xmlString)
        {
            TSerializable temp = new TSerializable();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlString);

            XmlDocument xmlDocEntire = new XmlDocument();
            String xmlEntire = GenericSerializer<TSerializable>.GetXmlString(temp);
            xmlDocEntire.LoadXml( xmlEntire);
            xmlDocEntire.DocumentElement.InnerXml = xmlDoc.DocumentElement.InnerXml;

            return GenericSerializer<TSerializable>.FromXmlString(xmlDocEntire.InnerXml);
        }

        /// <summary>
        /// Follows the same steps as FromXmlStringParamsOnly, so the name of the input's root
        /// element is ignored.
        /// </summary>
        public static TSerializable FromXmlStringIgnoreParentName(string xmlString)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlString);

            TSerializable temp = new TSerializable();

            XmlDocument xmlDocEntire = new XmlDocument();
            String xmlEntire = GenericSerializer<TSerializable>.GetXmlString(temp);
            xmlDocEntire.LoadXml( xmlEntire);
            xmlDocEntire.DocumentElement.InnerXml = xmlDoc.DocumentElement.InnerXml;

            return GenericSerializer<TSerializable>.FromXmlString(xmlDocEntire.InnerXml);
        }

        /// <summary>
        /// Serializes the supplied object of type TSerializable to an 
        /// xml file
        /// </summary>
        /// <param name="t">The object to store to disc</param>
        /// <param name="filename">The xml file to write</param>
        public static void SaveXml (TSerializable t, string filename)
        {
            using(FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                using(XmlTextWriter xmlWriter = new XmlTextWriter(stream, Encoding.UTF8 ) )
                {
                    XmlSerializer xmlSerializer;
                    // The runtime type of t is serialized, so a subclass instance is written with
                    // its own members and root, whereas the readers always use TSerializable. This
                    // overload passes no namespace map, so the xsi and xsd declarations are
                    // written.
                    xmlSerializer = new XmlSerializer(t.GetType());
                    xmlWriter.Formatting = Formatting.Indented;
                    xmlSerializer.Serialize(xmlWriter, t);
                    xmlWriter.Close();
                }
            }
        }

        /// <summary>
        /// Writes t with rootName as the root element in no namespace instead of the type's own
        /// root name. LoadXml expects the type's root, so such a file is read back through
        /// FromXmlStringIgnoreParentName on its text.
        /// </summary>
        public static void SaveXml (TSerializable t, string filename, string rootName )
        {
            XmlRootAttribute xRoot = new XmlRootAttribute(rootName);
            xRoot.Namespace = "";
            xRoot.IsNullable = true;
            using(FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                using(XmlTextWriter xmlWriter = new XmlTextWriter(stream, Encoding.UTF8 ) )
                {
                    XmlSerializer xmlSerializer;
                    xmlSerializer = new XmlSerializer(t.GetType(), xRoot);
                    xmlWriter.Formatting = Formatting.Indented;
                    xmlSerializer.Serialize(xmlWriter, t);
                    xmlWriter.Close();
                }
            }
        }

        /// <summary>
        /// Creates an object of type TSerializable stored within the 
        /// supplied Xml file. 
        /// </summary>
        /// <param name="filename">The xml file from where to retrieve the
        /// supplied object</param>
        /// <returns>Containing the deserialized contents of the 
        /// supplied Xml file</returns>
        public static TSerializable LoadXml(string filename)
        {
            // Opens filename for reading and deserializes one TSerializable from it with the same
            // DTD and resolver settings as FromXmlString.
            using (XmlTextReader xmlReader = new XmlTextReader(filename))
            {
                xmlReader.DtdProcessing = DtdProcessing.Ignore;
                xmlReader.XmlResolver = null;
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TSerializable));
                TSerializable temp = (TSerializable)xmlSerializer.Deserialize(xmlReader);

                xmlReader.Close();
                return temp;
            }
        }
    }
}
