/*
 * Writes the key=value arguments as a sorted list to the XML file named first, loads that file
 * back and prints each value through a bracketed-key binding path, timed by a stopwatch.
 */
using System;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace SortedListFile
{
	/// <summary>
	/// Saves key=value pairs to an XML file, loads them back and prints each value by its path.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: SortedListFile <file.xml> key=value [key=value ...]");
				return 1;
			}

			StopWatch stopWatch = new StopWatch();
			stopWatch.Start(1);

			SerializableSortedList<string, string> list = new SerializableSortedList<string, string>();
			for (int ix = 1; ix < args.Length; ix++)
			{
				// The limit of 2 keeps later '=' signs in the value, so a=b=c stores b=c under a.
				// An argument without '=' gets an empty value, and a repeated key keeps its last
				// value.
				string[] pair = args[ix].Split(new char[] { '=' }, 2);
				list[pair[0]] = pair.Length > 1 ? pair[1] : String.Empty;
			}
			SerializerCache.Serialize(list, args[0], false);

			object loaded = SerializerCache.Deserialize(null, args[0], list.GetType());
			foreach (string key in list.Keys)
				Console.WriteLine(key + " = " + DataBinding.GetProperty(loaded, "[\"" + key + "\"]"));

			stopWatch.Stop();
			Console.WriteLine(stopWatch.Report);
			return 0;
		}
	}
}
