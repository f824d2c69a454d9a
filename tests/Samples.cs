using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
		public object Tag { get; set; }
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
		static Assembly probes;

		/// <summary>
		/// Builds Probes.dll (classes Probe and Other) in a folder of its own, with a Probes.XmlSerializers.dll
		/// beside it whose contract serializes Probe alone, under the root "Pregenerated".
		/// </summary>
		public static Assembly PregeneratedProbes()
		{
			if (probes == null)
			{
				string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "probes-" + Guid.NewGuid().ToString("N"))).FullName;
				CodeDomProvider compiler = CodeDomProvider.CreateProvider("CSharp");
				compiler.CompileAssemblyFromSource(new CompilerParameters(new[] { "System.Xml.dll" }, Path.Combine(dir, "Probes.XmlSerializers.dll")),
					"namespace Microsoft.Xml.Serialization.GeneratedAssembly { using System.Xml.Serialization; public class XmlSerializerContract : XmlSerializerImplementation {" +
					" public override bool CanSerialize(System.Type type) { return type.Name == \"Probe\"; }" +
					" public override XmlSerializer GetSerializer(System.Type type) { return new XmlSerializer(type, new XmlRootAttribute(\"Pregenerated\")); } } }");
				compiler.CompileAssemblyFromSource(new CompilerParameters(new string[0], Path.Combine(dir, "Probes.dll")), "public class Probe { } public class Other { }");
				probes = Assembly.LoadFrom(Path.Combine(dir, "Probes.dll"));
			}
			return probes;
		}

		/// <summary>
		/// Delivers a message to a window handle through Mono's message dispatch, as the system would.
		/// </summary>
		public static void Send(IntPtr handle, int msg, int wParam)
		{
			Type xplatui = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
			Type msgType = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
			MethodInfo send = xplatui.GetMethod("SendMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null,
				new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null);
			send.Invoke(null, new object[] { handle, Enum.ToObject(msgType, msg), (IntPtr)wParam, IntPtr.Zero });
		}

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
