using System;

using System.IO;

using System.Xml;

using System.Xml.Serialization;

using System.Globalization;

using System.Diagnostics;

using System.Collections.Generic;

using System.Reflection;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;



namespace Sony.RaldaVo.TextGen.CorePrimitives

{

	/// <summary>
	/// Caches the serializers be instantiated and used repeatedly
	/// </summary>
	public class SerializerCache

	{

		#region types



		/// <summary>
		/// A container class to hold the information about a serializer
		/// </summary>
		public class SerializerElement

		{

			/// <summary>
			/// The typename of the serializer
			/// </summary>
			public readonly string TypeName;

			/// <summary>
			/// The serializer
			/// </summary>
			public readonly XmlSerializer Serializer;



			/// <summary>
			/// Constructor
			/// </summary>
			public SerializerElement(string typename, XmlSerializer serializer)

			{

				this.TypeName = typename;

				this.Serializer = serializer;

			}

		}



		/// <summary>
		/// Hold single instance of this class
		/// </summary>
		class StaticConstructor

		{

			internal static readonly SerializerCache Instance;



			static StaticConstructor()

			{

				Instance = new SerializerCache();

			}

		}

		#endregion





		#region constructors

		//Singleton

		private SerializerCache()

		{

		}

		#endregion



		#region methods

		/// <summary>
		/// Return the Instance
		/// </summary>
		public static SerializerCache Instance

		{

			get

			{

				return StaticConstructor.Instance;

			}

		}



		#region ImportedSerializers



		/// <summary>
		/// Pregenerated serializer contracts, searched in order of addition. The first one whose
		/// CanSerialize accepts a type is used.
		/// </summary>
		List<XmlSerializerImplementation> contracts = new List<XmlSerializerImplementation>();



		/// <summary>

		/// An XmlSerializerImplementation can come from another library if it was previously generated, 

		/// and passed as an attribute of the Xml document being serialized. We can handler multiple implementations

		/// with this code (in theory).

		/// </summary>

		/// <param name="contract"></param>

		public void AddSerializerImplementation(XmlSerializerImplementation contract)

		{

			contracts.Add(contract);

		}



		/// <summary>

		/// See if any of the contracts understands this type.

		/// </summary>

		/// <param name="type"></param>

		/// <returns></returns>

		private XmlSerializer GetSerializerFromContracts(Type type)

		{

			XmlSerializer serializer = null;

			foreach (XmlSerializerImplementation contract in contracts)

			{

				if (contract.CanSerialize(type))

				{

					serializer = contract.GetSerializer(type);

					break;

				}

			}

			return serializer;

		}



		private XmlSerializerImplementation FindPregeneratedContract(Type type)

		{

			XmlSerializerImplementation contract = null;



			string dllName = type.Assembly.Location;

			string xmlserializerdllName;

			// NGen native images end in ".ni.dll", so the serializer assembly name keeps that
			// suffix. "A.ni.dll" maps to "A.XmlSerializers.ni.dll".
			if (dllName.Contains("ni.dll"))

			{

				xmlserializerdllName = dllName.Replace(".ni.dll", ".XmlSerializers.ni.dll");

			}

			else

			{

				xmlserializerdllName = dllName.Replace(".dll", ".XmlSerializers.dll");

			}

			if (File.Exists(xmlserializerdllName))

			{

				try

				{

					Assembly xmlserializerassembly = Assembly.LoadFrom(xmlserializerdllName);

					if (xmlserializerassembly != null)

					{

						object serializerobj;

						foreach (Type xmltype in xmlserializerassembly.GetTypes())

						{

							// This is the well-known type name that sgen emits in pregenerated
							// XmlSerializers assemblies.
							if (xmltype.IsClass && xmltype.FullName == "Microsoft.Xml.Serialization.GeneratedAssembly.XmlSerializerContract")

							{

								serializerobj = Activator.CreateInstance(xmltype);

								contract = (XmlSerializerImplementation)serializerobj;

								break;

							}

						}

					}

				}

				catch (Exception)

				{

					//just don't load it;

				}

			}



			return contract;

		}

		#endregion ImportedSerializers



		/// <summary>
		/// Get a serializer from the cache or create it.
		/// </summary>
		/// <param name="type"></param>
		public SerializerElement GetSerializer(Type type)

		{

			// Contracts are checked first, then a pregenerated assembly next to the type's DLL,
			// and only then is a serializer built at runtime.
			XmlSerializer xmls = GetSerializerFromContracts(type);



			if (xmls == null)

			{

				XmlSerializerImplementation contract = FindPregeneratedContract(type);

				if (contract != null && !contracts.Exists(c => c.GetType() == contract.GetType()))

				{

					// Adding the contract lets later calls for any type it handles skip the file
					// probe. A contract already listed is not added again.
					AddSerializerImplementation(contract);

					xmls = GetSerializerFromContracts(type);

				}

			}



			if (xmls == null)

			{

				xmls = new XmlSerializer(type);

			}



			// A new wrapper every time. Nothing is pooled, so ReturnSerializer has nothing to take
			// back.
			return new SerializerElement(type.FullName, xmls);

		}

		/// <summary>
		/// Return a serializer to the cache
		/// </summary>
		/// <param name="cache"></param>
		public void ReturnSerializer(SerializerElement cache)

		{

		}



		/// <summary>

		/// Deserializes a stream into an object.

		/// </summary>

		/// <param name="stream"></param>

		/// <param name="closeStream"></param>

		/// <param name="type"></param>

		public static object Deserialize(Stream stream, bool closeStream, Type type)

		{

			object o = null;



			SerializerElement element = null;

			try

			{

				element = Instance.GetSerializer(type);

				o = element.Serializer.Deserialize(stream);

				// Objects implementing IPostDeserialize get a hook after all XML is read, before
				// they reach the caller.
				if (o is IPostDeserialize)

				{

					IPostDeserialize post = (IPostDeserialize)o;

					post.PostDeserialize();

				}

			}

			catch (Exception ex)

			{

				throw ex;

			}

			finally

			{

				Instance.ReturnSerializer(element);

				// When closeStream is set the stream is closed even if deserialization throws.
				if (closeStream)

				{

					//leave open if input

					stream.Close();

				}

			}

			return o;

		}



		/// <summary>

		/// Deserializes a resource or a file into an object.

		/// </summary>

		/// <param name="resourceSpace"></param>

		/// <param name="path"></param>

		/// <param name="type"></param>

		public static object Deserialize(object resourceSpace, string path, Type type)

		{

			object o = null;



			// A non-null resourceSpace means path is a manifest resource name under that object's
			// namespace. Null means path is a file path.
			if (resourceSpace != null)

			{

				o = Deserialize(ResManager.GetStream(resourceSpace, path), true, type);

			}

			else

			{

				FileStream fileStream = new FileStream(path, FileMode.Open, 

                    FileAccess.Read, FileShare.Read);

				o = Deserialize(fileStream, true, type);

			}



			return o;

		}



		/// <summary>

		/// Deserializes a resource or a file into an object.

		/// </summary>

		/// <param name="culture"></param>

		/// <param name="resourceSpace"></param>

		/// <param name="path"></param>

		/// <param name="type"></param>

		private static object Deserialize(CultureInfo culture, object resourceSpace, string path, Type type)

		{

			object o = null;



			if (resourceSpace != null)

			{

				o = Deserialize(ResManager.GetStream(culture, resourceSpace, path), true, type);

			}

			else

			{

				FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

				o = Deserialize(fileStream, true, type);

			}



			return o;

		}



		/// <summary>

		/// Deserializes a resource or a file into an object with a culture dependency.

		/// </summary>

		/// <param name="resourceSpace"></param>

		/// <param name="path"></param>

		/// <param name="type"></param>

		public static object DeserializeLocalized(object resourceSpace, string path, Type type)

		{

			object o = null;

			// The order tried is the specific culture, for example fr-FR, then its parent fr, then
			// the neutral resource in the main assembly. The last failure goes to the caller.
			CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;



			try

			{

				o = Deserialize(culture, resourceSpace, path, type);

				return o;

			}

			catch

			{

				try

				{

					o = Deserialize(culture.Parent, resourceSpace, path, type);

					return o;

				}

				catch

				{

					o = Deserialize(resourceSpace, path, type);

				}

			}



			return o;

		}



		/// <summary>

		/// Helper for copying a stream.

		/// </summary>

		/// <param name="dst"></param>

		/// <param name="src"></param>

		public static void CopyStream(Stream dst, Stream src)

		{

			// Needs a seekable source, since Length and Position throw on streams that cannot
			// seek. Copying starts at the current position.
			long remaining = src.Length - src.Position;

			byte[] buffer = new byte[4096];

			while (remaining > 0)

			{

				int read = src.Read(buffer, 0, (int)Math.Min(remaining, (long)buffer.Length));

				remaining -= read;

				// Stops early if the source ends before Length said it would, so the loop cannot
				// spin on zero-byte reads.
				if (read < 1)

				{

					return;

				}

				dst.Write(buffer, 0, read);

			}

		}



		/// <summary>

		/// Serializes an object onto a stream.

		/// </summary>

		/// <param name="obj"></param>

		/// <param name="stream"></param>

		public static void Serialize(object obj, Stream stream)

		{

			SerializerElement element = Instance.GetSerializer(obj.GetType());

			try

			{

				element.Serializer.Serialize(stream, obj);

			}

			finally

			{

				Instance.ReturnSerializer(element);

			}

		}



		/// <summary>

		/// Serializes an object into a file.

		/// </summary>

		/// <param name="obj"></param>

		/// <param name="path"></param>

		/// <param name="openInNotepad"></param>

		public static void Serialize(object obj, string path, bool openInNotepad)

		{

			FileStream fileStream = null;



			try

			{

				fileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

				Serialize(obj, fileStream);

				if (openInNotepad)

				{

					ProcessStartInfo info = new ProcessStartInfo("notepad.exe ", path);

					if (info != null)

					{

						Process.Start(info);

					}

				}

			}

			catch (Exception ex)

			{

				throw ex;

			}

			finally

			{

				if (fileStream != null)

				{

					fileStream.Close();

				}

			}

		}



		public static object CloneUsingXmlSerialization(object obj)

		{

			object clone = null;

			using (MemoryStream ms = new MemoryStream())

			{

				Serialize(obj, ms);

				// The stream is rewound so deserialization reads the XML just written.
				ms.Seek(0, SeekOrigin.Begin);

				clone = Deserialize(ms, true, obj.GetType());

			}

			return clone;

		}

		#endregion methods

	}

}
