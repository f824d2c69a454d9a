/*
 * Gives a SortedList an XML form in which each entry is an element holding key and value child
 * elements, each written with a serializer for its type. Serializers come from
 * SerializerCache.Instance and are handed back in finally blocks. For object-valued lists,
 * WriteXml records the concrete value type in an alternatetype attribute on the wrapper element so
 * that ReadXml can read the values back as that type.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    public class SerializableSortedList<TKey,TValue> : SortedList<TKey,TValue>, IXmlSerializable
    {

        #region IXmlSerializable Members

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // Type.GetType returns null for an alternatetype it cannot resolve, and the null check
            // below then skips the whole element, leaving the list unchanged.
            Type effectiveValueType = typeof(TValue);
            // alternatetype takes effect wherever it stands among the attributes.
            if ( reader.HasAttributes)
            {
                if (reader.MoveToAttribute("alternatetype"))
                    effectiveValueType = Type.GetType(reader.Value);
                // MoveToContent takes the reader from the attribute back to the wrapper element
                // before IsEmptyElement is read.
                reader.MoveToContent();
            }

            if (reader.IsEmptyElement || effectiveValueType == null)
            {
                reader.Skip();
                return;
            }

            SerializerCache.SerializerElement _keyEl = SerializerCache.Instance.GetSerializer(typeof(TKey));
            SerializerCache.SerializerElement _valEl = SerializerCache.Instance.GetSerializer(effectiveValueType);

            XmlSerializer _keySer = _keyEl.Serializer as XmlSerializer;
            XmlSerializer _valSer = _valEl.Serializer as XmlSerializer;

            try
            {
                // Steps past the wrapper start tag to the first element entry or to the wrapper's
                // end tag.
                reader.Read();

                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    reader.ReadStartElement("element");

                    reader.ReadStartElement("key");
                    TKey key = (TKey)_keySer.Deserialize(reader);
                    reader.ReadEndElement();

                    reader.ReadStartElement("value");
                    TValue val = (TValue)_valSer.Deserialize(reader);
                    reader.ReadEndElement();

                    // Entries are added to whatever the list already holds, and SortedList.Add
                    // throws on a key already present, so a duplicate key in the XML aborts the
                    // read.
                    this.Add(key, val);

                    reader.ReadEndElement();
                    // Skips whitespace between entries so the loop's EndElement test sees the
                    // wrapper's end tag.
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
            }
            catch (Exception e)
            { 
                throw e; 
            }
            finally
            {
                SerializerCache.Instance.ReturnSerializer(_keyEl);
                SerializerCache.Instance.ReturnSerializer(_valEl);
            }
        }

        /// <summary>
        /// Keeps the type name and only the simple assembly name, so type N.Item in an assembly
        /// whose full name starts "N," gives "N.Item,N" and Type.GetType can resolve it without
        /// version details.
        /// </summary>
        string AssemblyQualifiedTypeNameShort(Type type)
        {
            string[] parts = type.Assembly.FullName.Split(new char[] { ',' });
            return type.FullName + "," + parts[0];
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            Type effectiveValueType = typeof(TValue);
            bool includeType = false;

            // With object values, every value is written with the serializer of the first value's
            // type, so all values must share that type; a null first value keeps the object one.
            if (effectiveValueType.Equals(typeof(Object)) && this.Values.Count > 0 && this.Values[0] != null)
            {
                effectiveValueType = Values[0].GetType();
                includeType = true;
            }

            SerializerCache.SerializerElement _keyEl = SerializerCache.Instance.GetSerializer(typeof(TKey));
            SerializerCache.SerializerElement _valEl = SerializerCache.Instance.GetSerializer(effectiveValueType);

            XmlSerializer _keySer = _keyEl.Serializer as XmlSerializer;
            XmlSerializer _valSer = _valEl.Serializer as XmlSerializer;

            try
            {
                if (includeType)
                {
                    // The attribute is written before any child element, so it lands on the
                    // wrapper element that the caller has already opened.
                    writer.WriteAttributeString("alternatetype", AssemblyQualifiedTypeNameShort(effectiveValueType));
                }
                // Entries are written in the list's sorted key order.
                foreach (TKey key in this.Keys)
                {
                    writer.WriteStartElement("element");

                    writer.WriteStartElement("key");
                    _keySer.Serialize(writer, key);
                    writer.WriteEndElement();

                    writer.WriteStartElement("value");
                    _valSer.Serialize(writer, this[key]);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                SerializerCache.Instance.ReturnSerializer(_keyEl);
                SerializerCache.Instance.ReturnSerializer(_valEl);
            }
        }
        #endregion
    }

}
