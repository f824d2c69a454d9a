/*
 * Finds resources embedded in an assembly by the namespace of a given type or object, and returns
 * them as streams, text, or localized display strings. Every resource name is built by
 * ResourcePath as the type's namespace, then ".Resources.", then the given name. Display strings
 * come from one ResourceManager per namespace, cached in a shared dictionary under a lock, and any
 * lookup that fails falls back to the string id itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Resources;
using System.Reflection;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    public class ResManager
    {
        /// <summary>
        /// Maps a resource base name to its ResourceManager; it is shared by all threads and
        /// touched only inside the lock in ResourceManager.
        /// </summary>
        static Dictionary<string, ResourceManager> ResourceManagers = new Dictionary<string, ResourceManager>();

        /// <summary>
        /// Lets callers pass either a Type or any instance; an instance stands for its runtime
        /// type.
        /// </summary>
        private static Type GetType(object obj)
        {
            if (obj is Type)
                return (Type)obj;
            return obj.GetType();
        }

        public static Stream GetStream(System.Globalization.CultureInfo culture, object obj, string name)
        {
            return GetStream(culture, GetType(obj), name);
        }

        public static Stream GetStream(object obj, string name)
        {
            return GetStream(GetType(obj), name);
        }

		public static Stream GetStream(System.Globalization.CultureInfo culture, Type type, string name) 
		{
			// GetSatelliteAssembly throws when no satellite exists for the culture, which lets
			// SerializerCache.DeserializeLocalized fall back to a parent culture.
			Assembly assembly = type.Assembly.GetSatelliteAssembly(culture);
			string path = ResourcePath(type, name);
			// Returns null when no resource has that name, so callers get null rather than an
			// exception here.
			Stream stream = assembly.GetManifestResourceStream(path);
			return stream;
		}

		public static Stream GetStream(Type type, string name) 
		{
			Assembly assembly = type.Assembly;
			string path = ResourcePath(type, name);
			Stream stream = assembly.GetManifestResourceStream(path);
			return stream;
		}


        /// <summary>
        /// Every type in one namespace shares the single manager whose base name is
        /// "&lt;namespace&gt;.Resources.DisplayStrings", created on first request.
        /// </summary>
        private static ResourceManager ResourceManager(Type type)
        {
            Assembly assembly = type.Assembly;
            ResourceManager rm = null;

            lock (ResourceManagers)
            {
                string rmpath = ResourcePath(type, "DisplayStrings");
                if (!ResourceManagers.ContainsKey(rmpath))
                {
                    ResourceManager rman = new ResourceManager(rmpath, assembly);
                    ResourceManagers.Add(rmpath, rman);
                }

                rm = ResourceManagers[rmpath];
            }

            return rm;
        }

        /// <summary>
        /// A null culture lets the ResourceManager use the current UI culture; a missing or empty
        /// entry, or any exception such as missing resources, yields stringId unchanged.
        /// </summary>
        public static string GetDisplayString(Type type, System.Globalization.CultureInfo culture, string stringId)
        {
            try
            {
                ResourceManager rm = ResourceManager(type);
                string str = rm.GetString(stringId, culture);

                if (String.IsNullOrEmpty(str))
                    return stringId;
                return str;
            }

            catch (Exception)
            {


            }

            return stringId;
        }

        public static string GetDisplayString(Type type, string stringId)
        {
            return GetDisplayString(type, null, stringId);
        }

        public static string[] GetResourceNames(object obj)
        {
            Type type = GetType(obj);
            Assembly assembly = type.Assembly;
            return assembly.GetManifestResourceNames();
        }

        /// <summary>
        /// Any failure, including a missing resource that gives a null stream, propagates to the
        /// caller after both objects are closed.
        /// </summary>
        public static string GetFileAsString(object obj, string name)
        {
            Stream stream = null;
            StreamReader reader = null;
            try
            {
                stream = GetStream(obj, name);
                reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
                if (reader != null)
                    reader.Close();
            }
        }

        public static string ResourcePath(object obj, string name)
        {
            return ResourcePath(GetType(obj), name);
        }

        /// <summary>
        /// For a type in namespace "N.Sub" and name "a.xml" this gives "N.Sub.Resources.a.xml"; a
        /// type with no namespace concatenates null as empty and gives ".Resources.a.xml".
        /// </summary>
        public static string ResourcePath(Type type, string name)
        {
            return type.Namespace + ".Resources." + name;
        }

    }
}
