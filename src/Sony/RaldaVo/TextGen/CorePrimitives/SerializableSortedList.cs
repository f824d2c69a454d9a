/*
 * A sorted list that reads and writes itself as XML, with one "element" per entry holding a "key"
 * and a "value" element, each handled by an XmlSerializer from SerializerCache. When the value
 * type is object, WriteXml writes every value with the first value's runtime type and records that
 * type's name in an alternatetype attribute. ReadXml reads that attribute to choose the value
 * serializer. If the name cannot be resolved, ReadXml skips the whole element.
 */
using System;

using System.Collections.Generic;


using System.Xml.Serialization;

using System.Xml;

using System.Xml.Schema;



namespace Sony.RaldaVo.TextGen.CorePrimitives

{
	public class SerializableSortedList<TKey, TValue> : SortedList<TKey, TValue>, IXmlSerializable

	{

		#region IXmlSerializable Members



		XmlSchema IXmlSerializable.GetSchema()

		{

			return null;

		}



		void IXmlSerializable.ReadXml(XmlReader reader)

		{

			Type altType = typeof(TValue);

			if (reader.HasAttributes)

			{

				//get Attribute named alternatetype which holds an alternate Type for the value

				if(reader.MoveToAttribute("alternatetype"))

				{

					// Type.GetType returns null for a name it cannot resolve, which makes the
					// check below skip the element.
					altType = Type.GetType(reader.Value);

				}

				

				reader.MoveToContent();

			}



			// An empty element or an unresolved value type leaves the list unchanged and moves the
			// reader past the element.
			if (reader.IsEmptyElement || altType == null)

			{

				reader.Skip();

				return;

			}



			SerializerCache.SerializerElement keySerializerElement = SerializerCache.Instance.GetSerializer(typeof(TKey));

			SerializerCache.SerializerElement valueSerializerElement = SerializerCache.Instance.GetSerializer(altType);

			try

			{

				// Steps past the list's own start tag to the first entry.
				reader.Read();

				while (reader.NodeType != XmlNodeType.EndElement)

				{

					reader.ReadStartElement("element");



					reader.ReadStartElement("key");

					TKey key = (TKey)keySerializerElement.Serializer.Deserialize(reader);

					reader.ReadEndElement();



					reader.ReadStartElement("value");

					TValue value = (TValue)valueSerializerElement.Serializer.Deserialize(reader);

					reader.ReadEndElement();



					this.Add(key, value);



					reader.ReadEndElement();



					// Skips whitespace so the loop test sees either the next entry or the closing
					// tag.
					reader.MoveToContent();

				}

				reader.ReadEndElement();

			}

			catch (Exception ex)

			{

				throw ex;

			}

			finally

			{

				SerializerCache.Instance.ReturnSerializer(keySerializerElement);

				SerializerCache.Instance.ReturnSerializer(valueSerializerElement);

			}

		}



		//this method returns the low-depth AssemblyQualifiedTypeName that is returned by the

		//standard AssemblyQualifiedTypeName() in reflection.

		private string AssemblyQualifiedTypeNameShort(Type type)

		{

			string longAssemblyName = type.Assembly.FullName;

			string[] shortAssemblyName = longAssemblyName.Split(',');



			// Keeps only the assembly name before the first comma: type Ns.Item in assembly Lib
			// gives "Ns.Item,Lib".
			return type.FullName + "," + shortAssemblyName[0];

		}



		void IXmlSerializable.WriteXml(XmlWriter writer)

		{

			Type altType = typeof(TValue);

			bool SetNewType = false;



			//this is to help serialize a SortedList<TKey, TValue> with "object" as the TValue if the    

			//contents are not null and differ from the TValue type

			if (altType.Equals(typeof(object)) && this.Values.Count > 0 && this.Values[0] != null)

			{

				// Every value is then written with the serializer for this first value's type.
				altType = this.Values[0].GetType();

				SetNewType = true;

			}



			SerializerCache.SerializerElement keySerializerElement = SerializerCache.Instance.GetSerializer(typeof(TKey));

			SerializerCache.SerializerElement valueSerializerElement = SerializerCache.Instance.GetSerializer(altType);



			try

			{

				//set an Attribute named alternatetype which holds an alternate Type for the value

				if(SetNewType)

				{

					// XmlWriter accepts attributes only before child content, so this is written
					// before the entries.
					writer.WriteAttributeString("alternatetype", AssemblyQualifiedTypeNameShort(altType));

				}

				

				foreach (TKey key in this.Keys)

				{

					writer.WriteStartElement("element");



					writer.WriteStartElement("key");

					keySerializerElement.Serializer.Serialize(writer, key);

					writer.WriteEndElement();



					writer.WriteStartElement("value");

					valueSerializerElement.Serializer.Serialize(writer, this[key]);

					writer.WriteEndElement();



					writer.WriteEndElement();

				}

			}

			catch (Exception ex)

			{

				throw ex;

			}

			finally

			{

				SerializerCache.Instance.ReturnSerializer(keySerializerElement);

				SerializerCache.Instance.ReturnSerializer(valueSerializerElement);

			}

		}



		#endregion

	}

}
