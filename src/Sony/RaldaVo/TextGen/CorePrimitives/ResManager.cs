using System;

using System.IO;

using System.Globalization;

using System.Reflection;

using System.Resources;

using System.Collections.Generic;



namespace Sony.RaldaVo.TextGen.CorePrimitives

{

	/// <summary>

	/// Provides for access to manifest resource streams.

	/// </summary>

	public class ResManager

	{

		/// <summary>

		/// Provides a way to convert an object or a type into the type.

		/// </summary>

		/// <param name="obj"></param>

		private static Type GetType(object obj)

		{

			// Lets callers pass either an instance or a Type. An object that is itself a Type
			// resolves to that Type, not to System.Type.
			if (obj is Type)

			{

				return (Type)obj;

			}

			return obj.GetType();

		}



		/// <summary>

		/// Provides for getting a resource with respect to culture and class name.

		/// </summary>

		/// <param name="culture"></param>

		/// <param name="obj"></param>

		/// <param name="name"></param>

		public static Stream GetStream(CultureInfo culture, object obj, string name)

		{

			return GetStream(culture, GetType(obj), name);

		}



		/// <summary>

		/// Provides for getting a resource with respect to class name.

		/// </summary>

		/// <param name="obj"></param>

		/// <param name="name"></param>

		public static Stream GetStream(object obj, string name)

		{

			return GetStream(GetType(obj), name);

		}



		/// <summary>

		/// Provides for getting a resource with respect to culture and class name.

		/// </summary>

		/// <param name="culture"></param>

		/// <param name="type"></param>

		/// <param name="name"></param>

		public static Stream GetStream(CultureInfo culture, Type type, string name)

		{

			Assembly assembly = type.Assembly;

			// Throws when no satellite assembly exists for the culture. DeserializeLocalized
			// relies on that to fall back to the parent culture and then to the main assembly.
			Assembly sa = assembly.GetSatelliteAssembly(culture);

			string resourcePath = ResourcePath(type, name);

			// GetManifestResourceStream returns null, not an exception, when the name is missing,
			// so callers get null for an unknown resource.
			Stream stream = sa.GetManifestResourceStream(resourcePath);

			return stream;

		}



		/// <summary>

		/// Provides for getting a resource with respect to class name.

		/// </summary>

		/// <param name="type"></param>

		/// <param name="name"></param>

		public static Stream GetStream(Type type, string name)

		{

			Assembly assembly = type.Assembly;

			string resourcePath = ResourcePath(type, name);

			Stream stream = assembly.GetManifestResourceStream(resourcePath);

			return stream;

		}



		/// <summary>
		/// One ResourceManager per "&lt;namespace&gt;.Resources.DisplayStrings" base name, shared
		/// by all types in that namespace, with access serialized by the lock.
		/// </summary>
		static private Dictionary<string, ResourceManager> ResourceManagers = new Dictionary<string, ResourceManager>();



		private static ResourceManager ResourceManager(Type type)

		{

			Assembly resourceAssembly = type.Assembly;



			ResourceManager manager = null;

			lock(ResourceManagers)

			{

				string resourceSearchName = ResourcePath(type, "DisplayStrings");

				if(!ResourceManagers.ContainsKey(resourceSearchName))

				{

					ResourceManager rm = new ResourceManager(resourceSearchName, resourceAssembly);

					ResourceManagers.Add(resourceSearchName, rm);

				}

				// Read under the lock, because Dictionary does not support a read running
				// alongside an insert.
				manager = ResourceManagers[resourceSearchName];

			}



			return manager;

		}



		/// <summary>

		/// Returns the display string for the resource.

		/// </summary>

		/// <param name="type">The type is used to determine the culture.</param>

		/// <param name="stringId">The stringId is used to get this resource from DisplayStrings.resx file.</param>

		/// <returns>Returns the requested resource.</returns>

		public static string GetDisplayString(Type type, CultureInfo culture, string stringId)

		{

			try

			{

				// A null culture makes ResourceManager use the current UI culture.
				string disp = ResourceManager(type).GetString(stringId, culture);

				// A missing or empty string, or any failure below, gives back the id itself, so
				// the UI shows the key and never throws.
				if (String.IsNullOrEmpty(disp))

				{

					return stringId;

				}

				return disp;

			}

			catch (Exception)

			{

				return stringId;

			}

		}



		/// <summary>

		/// Returns the display string for the resource.  This uses the current culture.

		/// </summary>

		/// <param name="type">The type is used to determine the culture.</param>

		/// <param name="stringId">The stringId is used to get this resource from DisplayStrings.resx file.</param>

		/// <returns>Returns the requested resource.</returns>

		public static string GetDisplayString(Type type, string stringId)

		{

			return GetDisplayString(type, null, stringId);

		}



		/// <summary>

		/// Provides for getting the resource names in the assembly with respect to class name.

		/// </summary>

		/// <param name="obj"></param>

		public static string[] GetResourceNames(object obj)

		{

			Type type = GetType(obj);

			Assembly assembly = type.Assembly;

			return assembly.GetManifestResourceNames();

		}



		/// <summary>
		///Returns the contents of a text resourcce file as a string
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="name"></param>

		public static string GetFileAsString(object obj, string name)

		{

			Stream stream = null;

			StreamReader sr = null;

			try

			{

				// A missing resource gives a null stream, and StreamReader throws
				// ArgumentNullException on it.
				stream = GetStream(obj, name);

				sr = new StreamReader(stream);

				return sr.ReadToEnd();

			}

			catch (Exception ex)

			{

				throw ex;

			}

			finally

			{

				if (stream != null)

				{

					stream.Close();

				}

				if (sr != null)

				{

					sr.Close();

				}

			}

		}



		/// <summary>

		/// Surrouces the name with the appropriate pathing.

		/// </summary>

		/// <param name="obj">The object or type to get namespace from.</param>

		/// <param name="name">The name of the resource.</param>

		/// <returns>Returns the path.</returns>

		public static string ResourcePath(object obj, string name)

		{

			return ResourcePath(GetType(obj), name);

		}



		/// <summary>

		/// Surrouces the name with the appropriate pathing.

		/// </summary>

		/// <param name="type">The type to get namespace from.</param>

		/// <param name="name">The name of the resource.</param>

		/// <returns>Returns the path.</returns>

		public static string ResourcePath(Type type, string name)

		{

			// Type Foo.Bar and name "x.xml" give "Foo.Bar.Resources.x.xml". This matches only if
			// the resource sits in a Resources folder under the type's default namespace.
			return type.Namespace + ".Resources." + name;

		}

	}

}
