/*
 * Dictionary that XmlSerializer can read and write through IXmlSerializable, under the root
 * element TreeViewCollection. WriteXml first writes a ProductName element taken from the global
 * settings, then one item element per entry holding key and value elements, each serialized with
 * an XmlSerializer for its type. ReadXml walks the same layout back, skipping a leading
 * ProductName element, and adds each pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using RaltaBex.Global;

namespace SerializeDictionary
{
    [Serializable()]
    [XmlRoot("TreeViewCollection")]
    public class SerializableDictionary<TKey, TValue>
            : Dictionary<TKey, TValue>, IXmlSerializable
    {
        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Captured before Read, because Read moves past the start tag; an empty root element
            // leaves the dictionary empty and reads nothing more.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            // The element is skipped only when present, so files written with or without it both
            // load.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "ProductName") //For CES-25095, the Reporter node is add in this element.
                reader.Skip();

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws on a key that is already present, so duplicate keys in the XML stop
                // the load.
                this.Add(key, value);

                reader.ReadEndElement();
                // MoveToContent skips whitespace, so the loop test sees either the next item or
                // the closing tag of the root.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            // Written before the items so ReadXml meets it first and can skip it.
            writer.WriteElementString("ProductName", GlobalDataSingleton.GetInstance().ProductName);
            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
