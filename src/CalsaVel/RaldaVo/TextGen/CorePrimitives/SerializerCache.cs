/*
 * Hands out XmlSerializer objects and wraps them in static helpers that serialize, deserialize,
 * localize and clone objects through XML. A serializer for a type comes from the first registered
 * XmlSerializerImplementation that accepts the type, then from a pre-generated serializer assembly
 * beside the type's own assembly, and otherwise from a newly built XmlSerializer. The static
 * helpers reach the single shared instance through Instance and pass each serializer back through
 * ReturnSerializer. Deserialize calls PostDeserialize on results that implement IPostDeserialize,
 * and DeserializeLocalized tries the current culture's resources, then its parent culture's, then
 * the neutral ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Security;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using System.Runtime.CompilerServices;


namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	public class SerializerCache
	{
		/// <summary>
		/// The static constructor of this nested class runs once, on first use of Instance, so the
		/// singleton is created lazily and by one thread.
		/// </summary>
		static class StaticConstructor
		{
			internal static readonly SerializerCache Instance;
			static StaticConstructor()
			{
				Instance = new SerializerCache();
			}
		}
		private SerializerCache() { }

		/// <summary>
		/// Searched in insertion order; the first contract that can serialize a type wins.
		/// </summary>
		List<XmlSerializerImplementation> contracts = new List<XmlSerializerImplementation>();

		public static SerializerCache Instance { get { return SerializerCache.StaticConstructor.Instance; } }

		public class SerializerElement
		{
            public readonly string TypeName;
            public readonly XmlSerializer Serializer;
			public SerializerElement(string typename, XmlSerializer serializer)
			{ TypeName = typename; Serializer = serializer; }
		}


		public void AddSerializerImplementation(XmlSerializerImplementation contract)
		{
			contracts.Add(contract);
		}

		private XmlSerializer GetSerializerFromContracts(Type type)
		{
			XmlSerializer serializer = null;

			// Returns null when no contract accepts the type, which sends GetSerializer on to the
			// next source.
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
			XmlSerializerImplementation serializer = null;
			     // An assembly with no file location gives an empty path here, so the File.Exists
			     // check fails and null is returned.
			     string dllName = type.Assembly.Location;
			     string loadAssemblyName;
			     if (dllName.Contains("ni.dll"))
			     {
			         // A native image such as "Lib.ni.dll" maps to "Lib.XmlSerializers.ni.dll";
			         // otherwise "Lib.dll" maps to "Lib.XmlSerializers.dll".
			         loadAssemblyName = dllName.Replace(".ni.dll", ".XmlSerializers.ni.dll");
			     }
			     else
			     {
				     loadAssemblyName = dllName.Replace(".dll", ".XmlSerializers.dll");
			     }
			     if (System.IO.File.Exists(loadAssemblyName))
			     {
				     try
				     {
					     Assembly assembly = System.Reflection.Assembly.LoadFrom(loadAssemblyName);
					     if (assembly != null)
					     {
						     foreach (Type t in assembly.GetTypes())
						     {
							     // Looks for the contract class that pre-generated XML serializer
							     // assemblies contain; any load or reflection failure is swallowed
							     // and returns null.
							     if (t.IsClass == true && t.FullName == "Microsoft.Xml.Serialization.GeneratedAssembly.XmlSerializerContract")
							     {
								     object o = Activator.CreateInstance(t);
								     serializer = o as XmlSerializerImplementation;
								     break;
							     }
						     }
					     }
				     }
				     catch (Exception)
				     {
				     }
			     }

			return serializer;
		}
        
        List<SerializerElement> serializers = new List<SerializerElement>();
        object cacheMutex = new object();
        int hits = 0;
        int misses = 0;
        int count = 0;
		/// <summary>
		/// A contract found on a miss is added once; a contract of the same type already listed
		/// is not added again.
		/// </summary>
		public SerializerCache.SerializerElement GetSerializer(Type type)
		{
            // Each call returns a new SerializerElement; a serializer built with new XmlSerializer
            // is not kept, so the next call for that type builds another.
            XmlSerializer serializer = GetSerializerFromContracts(type);
            if (serializer == null)
			{
				XmlSerializerImplementation contract = FindPregeneratedContract(type);
				if (contract != null && !contracts.Exists(c => c.GetType() == contract.GetType()))
				{
					AddSerializerImplementation(contract);
					serializer = GetSerializerFromContracts(type);
				}
			}

			if (serializer == null)
			{
				serializer = new XmlSerializer(type);
			}
            return new SerializerElement(type.FullName, serializer);
		}

        /// <summary>
        /// Its body is empty; callers still pair it with GetSerializer in finally blocks, and it
        /// accepts null.
        /// </summary>
        public void ReturnSerializer(SerializerElement cache)
        {
        }


        
        /// <summary>
        /// Deserializes a stream
        /// </summary>
        /// <param name="stream">The stream</param>
        /// <param name="closeStream">If true, the stream will be closed at the end of deserializing</param>
        /// <param name="type">The type to deserialize to</param>
        /// <returns>A deserialized object</returns>
        public static object Deserialize(Stream stream, bool closeStream, Type type)
        {

            object obj = null;

            SerializerCache.SerializerElement xs = null;
            try
            {
                // If GetSerializer throws, xs stays null for the finally block, and the stream is
                // still closed when closeStream is true.
                xs = Instance.GetSerializer(type);
                obj = xs.Serializer.Deserialize(stream);
                IPostDeserialize post = obj as IPostDeserialize;
                if (post != null)
                    post.PostDeserialize();
            }
            catch (Exception e)
            {
				throw e;
            }
            finally
            {
                Instance.ReturnSerializer(xs);
                if (closeStream)
                    stream.Close();
            }

            return obj;
        }

		/// <summary>
		/// Deserializes an XML file
		/// </summary>
		/// <param name="resourceSpace">The resource space that the specified file is contained within, provide null to open the file locally</param>
		/// <param name="path">The path to the file</param>
		/// <param name="type">The type to serialize to</param>
		/// <returns></returns>
		public static object Deserialize(object resourceSpace, string path, Type type)
		{
			object obj = null;
			if (resourceSpace != null)
			{
				// resourceSpace may be a Type or an instance, and path is resolved as an embedded
				// resource under "<namespace>.Resources."; a missing resource gives a null stream,
				// so the call ends in an exception rather than returning null.
				obj = Deserialize(ResManager.GetStream(resourceSpace, path), true, type);
			}
			else
			{
				FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				obj = Deserialize(fs, true, type);
			}
			return obj;
		}

        private static object Deserialize(CultureInfo culture, object resourceSpace, string path, Type type)
        {
            object obj = null;
			if (resourceSpace != null)
            {
                obj = Deserialize(ResManager.GetStream(culture, resourceSpace, path), true, type);
            }
            else
            {
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                obj = Deserialize(fs, true, type);
            }
			return obj;
		}

        /// <summary>
        /// For culture fr-CA this tries the fr-CA satellite assembly, then the fr one, then the
        /// main assembly; any exception, including malformed XML, moves to the next step, and only
        /// the last step's exception reaches the caller.
        /// </summary>
        public static object DeserializeLocalized(object resourceSpace, string path, Type type)
        {
            object obj = null;

            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;


	        try
	        {
		        return Deserialize(culture, resourceSpace, path, type);
	        }
	        catch
	        {
		        try
		        {
			        return Deserialize(culture.Parent, resourceSpace, path, type);
		        }
		        catch
		        {
					return Deserialize(resourceSpace, path, type);
		        }
	        }
	        return obj;
        }

        /// <summary>
        /// Copies the contents of one stream to another.
        /// </summary>
        /// <param name="dst">The stream to copy to.</param>
        /// <param name="src">The stream to copy from.</param>
        public static void CopyStream(Stream dst, Stream src)
        {
            // Copies from src's current position to its end, so src must support Length and
            // Position; a length of 10000 at position 0 is read as 4096, 4096 and 1808 bytes.
            long totbytes = src.Length - src.Position;
            byte[] buffer = new byte[4096];
            while (totbytes > 0)
            {
                int rdbytes = src.Read(buffer, 0, (int)System.Math.Min(totbytes, (long)buffer.Length));
                totbytes -= rdbytes;
                // A zero-byte read ends the copy early, before the stream reports its full length.
                if (rdbytes < 1)
                    break;
                dst.Write(buffer, 0, rdbytes);
            }
        }

        /// <summary>
        /// Serializes an object to a stream
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <param name="stream">The destination stream</param>
        public static void Serialize(object obj, Stream stream)
        {
            // The runtime type of obj picks the serializer, so obj must not be null.
            SerializerElement xs = Instance.GetSerializer(obj.GetType());
            try
            {
                xs.Serializer.Serialize(stream, obj);
            }
            finally
            {
                Instance.ReturnSerializer(xs);
            }
        }

        /// <summary>
        /// Serializes an object to a file
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <param name="path">The path to serialize to</param>
        /// <param name="openInNotepad">Open the file containing the 
        /// serialized object in notepad</param>
        public static void Serialize(object obj, string path, bool openInNotepad)
        {
            FileStream stream = null;
            try
            {
                // FileMode.Create overwrites an existing file at path.
                stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                Serialize(obj, stream);
                if (openInNotepad)
                {
                    ProcessStartInfo psi = new ProcessStartInfo("notepad.exe ", path);
                    if (psi != null)
                        Process.Start(psi);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        public static object CloneUsingXmlSerialization(object obj)
        {
            object clone = null;

            using (MemoryStream stream = new MemoryStream())
            {
                Serialize(obj, stream);
                // The stream is rewound so Deserialize reads from the start of what Serialize just
                // wrote.
                stream.Seek(0, SeekOrigin.Begin);
                // The copy holds only what XmlSerializer writes for the runtime type, and
                // Deserialize closes the memory stream before the using block disposes it again.
                clone = Deserialize(stream, true, obj.GetType());
            }

            return clone;
        }
    }
}
