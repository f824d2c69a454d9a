using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;
using C = CalsaVel.RaldaVo.TextGen.CorePrimitives;
using S = Sony.RaldaVo.TextGen.CorePrimitives;

// Windows Forms and profile.txt are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaVo.Tests
{
	public class Item : C.IPostDeserialize
	{
		public string Name { get; set; }
		public double Value { get; set; }
		[XmlIgnore]
		public bool Posted;

		public void PostDeserialize()
		{
			Posted = true;
		}
	}

	/// <summary>
	/// Bound to by path in both namespaces' tests; each property carries both namespaces' attributes.
	/// </summary>
	public class Model
	{
		[C.Display("Scale", 1), S.Display("Scale", 1)]
		[C.Number(0, 10, 1), S.Number(0, 10, 1)]
		public double Scale { get; set; }
		public float Ratio { get; set; }
		[C.PeerModifier, S.PeerModifier]
		public bool Enabled { get; set; }
		[C.StringList(C.StringListAttribute.StringListCategory.PropertyTab, "Named")]
		[S.StringList(S.StringListAttribute.StringListCategory.PropertyTab, "Named")]
		[C.Canvas(C.CanvasAttribute.CanvasType.Strokes), S.Canvas(S.CanvasAttribute.CanvasType.Strokes)]
		public string Words { get; set; }
		public Item Child { get; set; }
		public List<Item> Items { get; set; }
		public Dictionary<string, Item> Named { get; set; }

		public Model(int count)
		{
			Items = new List<Item>();
			for (int ix = 0; ix < count; ix++)
				Items.Add(new Item { Name = "i" + ix, Value = ix });
			Named = new Dictionary<string, Item> { { "b", new Item { Name = "bee" } } };
		}
	}

	/// <summary>
	/// Serialized only through ByContract, so the serializer cache's contract lookup can be seen.
	/// </summary>
	public class Contracted
	{
		public int Id;
	}

	public class ByContract : XmlSerializerImplementation
	{
		public override bool CanSerialize(Type type)
		{
			return type == typeof(Contracted);
		}

		public override XmlSerializer GetSerializer(Type type)
		{
			return new XmlSerializer(type, new XmlRootAttribute("FromContract"));
		}
	}

	public static class Helpers
	{
		/// <summary>
		/// Runs a form's message loop on a thread of its own and returns the form once it is shown.
		/// </summary>
		public static Form StartOnThread(out Thread thread)
		{
			Form form = null;
			ManualResetEvent shown = new ManualResetEvent(false);
			thread = new Thread(() =>
			{
				form = new Form();
				form.Shown += (s, e) => shown.Set();
				Application.Run(form);
			});
			thread.Start();
			Assert.True(shown.WaitOne(10000));
			return form;
		}

		/// <summary>
		/// Deletes profile.txt, runs report and returns what it wrote (MONO_IOMAP=all maps the
		/// backslash in the profiler's path).
		/// </summary>
		public static string ReadReport(Action report)
		{
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "profile.txt");
			File.Delete(path);
			report();
			return File.ReadAllText(path);
		}
	}
}
