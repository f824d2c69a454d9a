/*
 * Unit tests for the imported core-primitives types: background calls and job queues, a counting
 * semaphore, a serial work queue with cancellation, path-based data binding, a cached XML
 * serializer with localized loading and a sorted-list wrapper, resource lookup, timing and
 * profiling, a pop-up form helper, tag sets and numeric helpers. Item, Model, Contracted,
 * ByContract and Helpers from Samples.cs supply the data, the pregenerated serializer assembly, a
 * UI thread and direct message sending. Several tests touch process-wide state such as
 * SerializerCache.Instance, AsyncJobs.Instance, MiniProfiler and the thread culture.
 */
#define hidethis
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using Semaphore = CalsaVel.RaldaVo.TextGen.CorePrimitives.Semaphore;

namespace RaldaVo.Tests
{
	public class CalsaVelTests
	{
		/// <summary>
		/// The first Begin throws inside its delegate, and the test passes only if that failure
		/// never reaches the caller. The second passes its one-element argument array to an
		/// Action&lt;int&gt; and records whether the call ran on a thread-pool thread. The 5-second
		/// wait makes a lost call fail instead of hang.
		/// </summary>
		[Fact]
		public void BeginRunsOnAPoolThreadAndSwallowsFailures()
		{
			AsyncCall.Begin(new Action(() => { throw new Exception("lost"); }), null);
			bool onPool = false;
			ManualResetEvent done = new ManualResetEvent(false);
			AsyncCall.Begin(new Action<int>(n => { onPool = Thread.CurrentThread.IsThreadPoolThread; done.Set(); }), new object[] { 1 });
			Assert.True(done.WaitOne(5000));
			Assert.True(onPool);
		}

		/// <summary>
		/// StartOnThread gives a form whose message loop runs on thread ui. With false the call
		/// must run on ui before AutoInvoke returns, which is why syncThread can be checked at
		/// once. With true it only has to run eventually, so the test waits on the event.
		/// </summary>
		[Fact]
		public void AutoInvokeRunsOnTheControlsThread()
		{
			Thread ui;
			Form form = Helpers.StartOnThread(out ui);
			int syncThread = 0;
			AsyncCall.AutoInvoke(form, false, new Action(() => syncThread = Thread.CurrentThread.ManagedThreadId), null);
			Assert.Equal(ui.ManagedThreadId, syncThread);
			ManualResetEvent done = new ManualResetEvent(false);
			AsyncCall.AutoInvoke(form, true, new Action(() => done.Set()), null);
			Assert.True(done.WaitOne(5000));
			// Close has to run on the form's own thread. Join then waits for Application.Run to
			// end, so no UI thread outlives the test.
			form.Invoke(new Action(form.Close));
			ui.Join();

			// On its own thread the call runs inline, and a disposed control drops it.
			Control here = new Control();
			// CreateControl gives the control a handle on the test thread, so there is no thread
			// to cross. Even the asynchronous request (true) is expected to run in place, which
			// makes inline true right after the call.
			here.CreateControl();
			bool inline = false;
			AsyncCall.AutoInvoke(here, true, new Action(() => inline = true), null);
			Assert.True(inline);
			here.Dispose();
			// After Dispose the delegate that would reset inline is not run, so inline stays true.
			AsyncCall.AutoInvoke(here, false, new Action(() => inline = false), null);
			Assert.True(inline);
		}

		/// <summary>
		/// Tasks 1 and 2 share one job, and 3 is in a job queued only after the first has finished,
		/// so the expected order is 1, 2, 3. The lock guards the list against the job thread.
		/// RuntimeException stays null for a job whose tasks all return.
		/// </summary>
		[Fact]
		public void JobsRunTheirTasksInOrder()
		{
			List<int> order = new List<int>();
			Action<int> add = n => { lock (order) order.Add(n); };
			AsyncJobs.Job job = new AsyncJobs.Job();
			job.AddTask(add, new object[] { 1 });
			job.AddTask(add, new object[] { 2 });
			AsyncJobs.Instance.QueueJob(job);
			job.WaitForCompletion();
			AsyncJobs.Job single = AsyncJobs.Instance.CreateAndQueueJob(add, new object[] { 3 });
			single.WaitForCompletion();
			Assert.Equal(new[] { 1, 2, 3 }, order);
			Assert.Null(job.RuntimeException);
		}

		/// <summary>
		/// The first task throws, so the second must not run. The job is expected to keep the
		/// failure as a TargetInvocationException whose InnerException is the thrown
		/// InvalidOperationException.
		/// </summary>
		[Fact]
		public void AFailingTaskStopsTheRestOfItsJob()
		{
			bool ranLater = false;
			AsyncJobs.Job job = new AsyncJobs.Job();
			job.AddTask(new Action(() => { throw new InvalidOperationException("bad"); }), null);
			job.AddTask(new Action(() => ranLater = true), null);
			AsyncJobs.Instance.QueueJob(job);
			job.WaitForCompletion();
			Assert.False(ranLater);
			Assert.IsType<InvalidOperationException>(Assert.IsType<TargetInvocationException>(job.RuntimeException).InnerException);
		}

		/// <summary>
		/// Trace: the count starts at 1 and Wait takes it to 0. RemoveCount puts one extra release
		/// in the way, so the other thread's Wait stays blocked through the first Release (checked
		/// over 200 ms) and passes only after the second.
		/// </summary>
		[Fact]
		public void SemaphoreBlocksUntilReleasedPastRemovedCounts()
		{
			Semaphore semaphore = new Semaphore(1);
			semaphore.Wait();
			semaphore.RemoveCount();
			ManualResetEvent passed = new ManualResetEvent(false);
			new Thread(() => { semaphore.Wait(); passed.Set(); }).Start();
			semaphore.Release();
			Assert.False(passed.WaitOne(200));
			semaphore.Release();
			Assert.True(passed.WaitOne(5000));
		}

		/// <summary>
		/// Three class "a" items queued without replace run one after another. The middle one
		/// throws and is expected to be dropped without stopping the queue, so done holds "1" then
		/// "2". BusyStateChanged must report true first and false last, and that false event is
		/// what releases the wait.
		/// </summary>
		[Fact]
		public void WorkQueueRunsInOrderAndReportsBusyState()
		{
			SerialWorkQueue queue = new SerialWorkQueue();
			List<bool> busyStates = new List<bool>();
			List<string> done = new List<string>();
			ManualResetEvent idle = new ManualResetEvent(false);
			queue.BusyStateChanged += busy => { busyStates.Add(busy); if (!busy) idle.Set(); };
			Action<string> work = s => { Thread.Sleep(20); done.Add(s); };
			queue.QueueWorkItem("a", false, work, null, new object[] { "1" });
			queue.QueueWorkItem("a", false, new Action(() => { throw new InvalidOperationException("dropped"); }), null, null);
			queue.QueueWorkItem("a", false, work, null, new object[] { "2" });
			Assert.True(idle.WaitOne(5000));
			Assert.Equal(new[] { "1", "2" }, done);
			Assert.True(busyStates[0]);
			Assert.False(busyStates[busyStates.Count - 1]);
			queue.Dispose();
		}

		/// <summary>
		/// The "block" item holds the queue's worker on the gate, so the items behind it stay
		/// pending. Queuing a2 with true cancels the pending a1 synchronously, so seen already
		/// holds it when QueueWorkItem returns. b1, of another class, is left alone. Once the gate
		/// opens, b1 then a2 run in queue order.
		/// </summary>
		[Fact]
		public void WorkQueueCancelsPendingItemsOfAClassAndOnShutDown()
		{
			SerialWorkQueue queue = new SerialWorkQueue();
			List<string> seen = new List<string>();
			ManualResetEvent gate = new ManualResetEvent(false);
			Action<string> work = s => { lock (seen) seen.Add("run " + s); };
			Action<string> cancel = s => { lock (seen) seen.Add("cancel " + s); };
			queue.QueueWorkItem("block", false, new Action(() => gate.WaitOne()), null, null);
			queue.QueueWorkItem("a", false, work, cancel, new object[] { "a1" });
			queue.QueueWorkItem("b", false, work, cancel, new object[] { "b1" });
			queue.QueueWorkItem("a", true, work, cancel, new object[] { "a2" });
			Assert.Equal(new[] { "cancel a1" }, seen);
			gate.Set();
			// SpinUntil returns false on timeout without failing, so a missing item is caught by
			// the assertion that follows.
			SpinWait.SpinUntil(() => { lock (seen) return seen.Count == 3; }, 5000);
			Assert.Equal(new[] { "cancel a1", "run b1", "run a2" }, seen);

			gate.Reset();
			queue.QueueWorkItem("block", false, new Action(() => gate.WaitOne()), null, null);
			// The pause lets the worker pick up this second block item, so c1 is still pending
			// when ShutDown is called.
			Thread.Sleep(100);
			queue.QueueWorkItem("c", false, work, cancel, new object[] { "c1" });
			// ShutDown cancels the pending c1 through its cancel delegate. c2, queued after
			// shut-down and after the gate opens, is expected neither to run nor to be cancelled.
			queue.ShutDown();
			gate.Set();
			queue.QueueWorkItem("c", false, work, cancel, new object[] { "c2" });
			Thread.Sleep(200);
			Assert.Equal(new[] { "cancel a1", "run b1", "run a2", "cancel c1" }, seen);
		}

		/// <summary>
		/// Paths are dot-separated steps, and a bracketed step indexes a list by number or a
		/// dictionary by quoted key. SetProperty returns the value it wrote. GetPropertyParent
		/// returns the object owning the last step, which is the model itself for a one-step path.
		/// Words is declared but still null here, and Exists reports false for it. GetAttribute
		/// reads this namespace's attributes from the final property and gives null when Ratio has
		/// none of the asked type. SetProperty's out flag and IsPeerModifier both reflect the
		/// PeerModifier mark on Enabled.
		/// </summary>
		[Fact]
		public void BindingReadsAndWritesByPath()
		{
			Model model = new Model(3);
			Assert.Equal(2.0, DataBinding.GetProperty(model, "Items.[2].Value"));
			Assert.Equal("bee", DataBinding.GetProperty(model, "Named.[\"b\"].Name"));
			Assert.Equal("x", DataBinding.SetProperty(model, "Named.[\"b\"].Name", "x"));
			Assert.Equal("x", model.Named["b"].Name);
			Assert.Same(model.Items[1], DataBinding.GetPropertyParent(model, "Items.[1].Name"));
			Assert.Same(model, DataBinding.GetPropertyParent(model, "Scale"));
			Assert.True(DataBinding.Exists(model, "Items.[0]"));
			Assert.False(DataBinding.Exists(model, "Words"));
			Assert.Equal("Scale", ((DisplayAttribute)DataBinding.GetAttribute(model, "Scale", typeof(DisplayAttribute))).DisplayName);
			Assert.Equal(10, ((NumberAttribute)DataBinding.GetAttribute(model, "Scale", typeof(NumberAttribute))).Max);
			Assert.Equal("Named", ((StringListAttribute)DataBinding.GetAttribute(model, "Words", typeof(StringListAttribute))).DictionaryBinding);
			Assert.Equal(CanvasAttribute.CanvasType.Strokes, ((CanvasAttribute)DataBinding.GetAttribute(model, "Words", typeof(CanvasAttribute))).Type);
			Assert.Null(DataBinding.GetAttribute(model, "Ratio", typeof(DisplayAttribute)));
			bool peer;
			DataBinding.SetProperty(model, "Enabled", true, out peer);
			Assert.True(peer);
			Assert.True(DataBinding.IsPeerModifier(model, "Enabled"));
			Assert.False(DataBinding.IsPeerModifier(model, "Scale"));
		}

		/// <summary>
		/// [1:3] is an inclusive index range: items 1, 2 and 3 get 9 while items 0 and 4 keep 0 and
		/// 4. [0~1] is a fractional range over all 5 items, each visited with rank ix/4 (0, 0.25,
		/// 0.5, 0.75, 1). The rank is formatted with the invariant culture so the decimal point
		/// matches in any locale. ParseIndex maps [0.25~0.75] on 5 items to 0.25*4 = 1 and 0.75*4 =
		/// 3.
		/// </summary>
		[Fact]
		public void RangesWriteEveryTargetWithItsRank()
		{
			Model model = new Model(5);
			DataBinding.SetProperty(model, "Items.[1:3].Value", 9.0);
			Assert.Equal(new[] { 0.0, 9, 9, 9, 4 }, model.Items.ConvertAll(i => i.Value));
			DataBinding.PropertyChain chain = new DataBinding.PropertyChain(model, "Items.[0~1].Name");
			Assert.True(chain.HasMultipleTargets);
			List<string> targets = new List<string>();
			chain.IterateThroughTargets((item, rank, args) => targets.Add(item.GetProperty(null) + "@" + rank.ToString(CultureInfo.InvariantCulture)));
			Assert.Equal(new[] { "i0@0", "i1@0.25", "i2@0.5", "i3@0.75", "i4@1" }, targets);
			DataBinding.PropertyChain.PropertyLevel level = DataBinding.PropertyChain.ParseIndex(model.Items, model.Items, "[0.25~0.75]");
			Assert.Equal(new[] { 1, 3 }, new[] { level.ListIndex, level.ListIndexLast });
		}

		/// <summary>
		/// Child is null in a new Model, so the chain stops there and names Child as the missing
		/// link. Reading through it, or past the end of a one-item list at [7], gives null instead
		/// of throwing.
		/// </summary>
		[Fact]
		public void AMissingLinkGivesNull()
		{
			Model model = new Model(1);
			DataBinding.PropertyChain chain = new DataBinding.PropertyChain(model, "Child.Name");
			Assert.True(chain.HasMissingLinks);
			Assert.Equal("Child", chain.MissingLink);
			Assert.Null(DataBinding.GetProperty(model, "Child.Name"));
			Assert.Null(DataBinding.GetProperty(model, "Items.[7].Name"));
			Assert.False(DataBinding.Exists(model, "Child.Name"));

			// Nothing is written behind a null link, neither on a plain path nor at a range's target.
			Item item = new Item();
			Assert.Null(DataBinding.SetProperty(item, "Tag.Name", "x"));
			Assert.Null(item.Tag);
			model = new Model(2);
			model.Items[0].Tag = new Item();
			// Of the range's two targets, only item 0 has a Tag. Item 1's Tag is not created and
			// stays null.
			DataBinding.SetProperty(model, "Items.[0:1].Tag.Name", "x");
			Assert.Equal("x", ((Item)model.Items[0].Tag).Name);
			Assert.Null(model.Items[1].Tag);
		}

		/// <summary>
		/// Model(2) makes two items. Child.&lt;Scale discards Child, so the read reaches
		/// model.Scale even though Child is null. In Items.Scale.&lt;.[1] the &lt; discards Scale,
		/// which leaves the list to be indexed and gives "i1". The &lt;&lt; discards both [0] and
		/// Items, landing on model.Scale again.
		/// </summary>
		[Fact]
		public void InverterStepsDropTheElementBefore()
		{
			Model model = new Model(2) { Scale = 4 };
			Assert.Equal(4.0, DataBinding.GetProperty(model, "Child.<Scale"));
			Assert.Equal("i1", DataBinding.GetProperty(model, "Items.Scale.<.[1].Name"));
			Assert.Equal(4.0, DataBinding.GetProperty(model, "Items.[0].<<Scale"));
		}

		/// <summary>
		/// SetProperty converts to the property's type. True written to the double Scale becomes
		/// 1.0. A double written to the float Ratio and a float written to Scale keep their values.
		/// A number written to the bool Enabled is true from 0.5 up, and 0.49 gives false. The
		/// string "7" parses to 7.0. The return is the value passed in (true), not the converted
		/// one. GetProperty with a target type turns the bool into "False", and null clears a
		/// reference property.
		/// </summary>
		[Fact]
		public void ValuesAreConvertedToThePropertyType()
		{
			Model model = new Model(0);
			Assert.Equal(true, DataBinding.SetProperty(model, "Scale", true));
			Assert.Equal(1.0, model.Scale);
			DataBinding.SetProperty(model, "Ratio", 0.25);
			Assert.Equal(0.25f, model.Ratio);
			DataBinding.SetProperty(model, "Scale", 1.5f);
			Assert.Equal(1.5, model.Scale);
			DataBinding.SetProperty(model, "Enabled", 0.5);
			Assert.True(model.Enabled);
			DataBinding.SetProperty(model, "Enabled", 0.49);
			Assert.False(model.Enabled);
			Assert.Equal("False", DataBinding.GetProperty(model, "Enabled", typeof(string)));
			DataBinding.SetProperty(model, "Scale", "7");
			Assert.Equal(7.0, model.Scale);
			model.Words = "w";
			DataBinding.SetProperty(model, "Words", null);
			Assert.Null(model.Words);
		}

		/// <summary>
		/// Asking a plain, non-list level for an element index throws exactly Exception, which is
		/// the type Assert.Throws demands. An empty path given with a conversion type throws
		/// NotImplementedException.
		/// </summary>
		[Fact]
		public void AnIndexOnAPlainLevelThrows()
		{
			DataBinding.PropertyChain chain = new DataBinding.PropertyChain(new Model(1), "Scale");
			Assert.Throws<Exception>(() => chain.LastItem.GetProperty(null, 0));
			Assert.Throws<NotImplementedException>(() => DataBinding.GetProperty(new Model(1), "", typeof(string)));
		}

		/// <summary>
		/// GenericList edits a list whose element type it is not told. Inserting at 1 into two
		/// items gives three, with the new item at 1, and after RemoveAt(0) that item is found at
		/// 0. The test expects IndexOf(3) on a List&lt;int&gt; that holds 3 to give -1.
		/// </summary>
		[Fact]
		public void GenericListEditsAnyList()
		{
			List<Item> items = new Model(2).Items;
			DataBinding.GenericList list = new DataBinding.GenericList(items);
			Item added = new Item();
			list.Insert(1, added);
			Assert.Equal(3, list.Count);
			Assert.Same(added, list.GetItem(1));
			Assert.Equal(1, list.IndexOf(added));
			list.RemoveAt(0);
			Assert.Equal(0, list.IndexOf(added));
			Assert.Equal(-1, new DataBinding.GenericList(new List<int> { 3 }).IndexOf(3));
		}

		/// <summary>
		/// Both streams are rewound because writing to a MemoryStream leaves its position at the
		/// end. Deserialize with true is expected to leave the stream closed, checked by the
		/// ObjectDisposedException, and to call PostDeserialize on the result, which sets Posted.
		/// The file overloads and CloneUsingXmlSerialization each give an equal but distinct Item.
		/// </summary>
		[Fact]
		public void SerializerCacheSavesLoadsAndClones()
		{
			Item item = new Item { Name = "n", Value = 2.5 };
			MemoryStream stream = new MemoryStream();
			SerializerCache.Serialize(item, stream);
			stream.Position = 0;
			MemoryStream copy = new MemoryStream();
			SerializerCache.CopyStream(copy, stream);
			copy.Position = 0;
			Item loaded = (Item)SerializerCache.Deserialize(copy, true, typeof(Item));
			Assert.Equal(2.5, loaded.Value);
			Assert.True(loaded.Posted);
			Assert.Throws<ObjectDisposedException>(() => copy.ReadByte());

			string path = Path.Combine(Path.GetTempPath(), "calsavel-item.xml");
			SerializerCache.Serialize(item, path, true);
			Assert.Equal("n", ((Item)SerializerCache.Deserialize(null, path, typeof(Item))).Name);
			Item clone = (Item)SerializerCache.CloneUsingXmlSerialization(item);
			Assert.NotSame(item, clone);
			Assert.Equal("n", clone.Name);
		}

		/// <summary>
		/// AddSerializerImplementation registers ByContract with the shared cache. Serializing
		/// Contracted afterwards is expected to use that contract's serializer, so the root is
		/// FromContract rather than a name taken from the type.
		/// </summary>
		[Fact]
		public void ARegisteredContractServesItsTypes()
		{
			SerializerCache.Instance.AddSerializerImplementation(new ByContract());
			MemoryStream stream = new MemoryStream();
			SerializerCache.Serialize(new Contracted { Id = 4 }, stream);
			stream.Position = 0;
			Assert.Contains("<FromContract", new StreamReader(stream).ReadToEnd());
		}

		/// <summary>
		/// Serializing Probe must find the contract in Probes.XmlSerializers.dll next to Probes.dll
		/// and write its Pregenerated root.
		/// </summary>
		[Fact]
		public void APregeneratedContractIsFoundBesideTheAssemblyAndListedOnce()
		{
			Assembly probes = Helpers.PregeneratedProbes();
			MemoryStream stream = new MemoryStream();
			SerializerCache.Serialize(Activator.CreateInstance(probes.GetType("Probe")), stream);
			Assert.Contains("<Pregenerated", System.Text.Encoding.UTF8.GetString(stream.ToArray()));

			// A type the contract refuses gets a runtime serializer, and the contract is not listed again.
			System.Collections.IList contracts = (System.Collections.IList)typeof(SerializerCache).GetField("contracts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SerializerCache.Instance);
			int count = contracts.Count;
			// The side contract accepts only types named Probe, yet a serializer must still come
			// back for Other. The repeated lookup must not list the side assembly's contract a
			// second time.
			Assert.NotNull(SerializerCache.Instance.GetSerializer(probes.GetType("Other")).Serializer);
			SerializerCache.Instance.GetSerializer(probes.GetType("Other"));
			Assert.Equal(count, contracts.Count);
		}

		/// <summary>
		/// With fr-FR the load is expected to give the French Item, named "fr". With de-DE it gives
		/// the neutral file. The first call anchors the resource lookup by a Type and the second by
		/// an instance. The finally block restores the thread culture for later tests.
		/// </summary>
		[Fact]
		public void LocalizedLoadFallsBackToParentThenNeutral()
		{
			CultureInfo saved = Thread.CurrentThread.CurrentCulture;
			try
			{
				Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
				Assert.Equal("fr", ((Item)SerializerCache.DeserializeLocalized(typeof(Item), "Item.xml", typeof(Item))).Name);
				Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
				Assert.Equal("neutral", ((Item)SerializerCache.DeserializeLocalized(new Item(), "Item.xml", typeof(Item))).Name);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = saved;
			}
		}

		/// <summary>
		/// Pairs added as b then a come back ordered a, b with their values. With object values,
		/// the element's runtime type is written as an alternatetype attribute holding the type
		/// name and assembly name. That attribute is read back so the value deserializes as an Item
		/// again.
		/// </summary>
		[Fact]
		public void SortedListRoundTrips()
		{
			SerializableSortedList<string, string> words = new SerializableSortedList<string, string> { { "b", "2" }, { "a", "1" } };
			SerializableSortedList<string, string> wordsBack = (SerializableSortedList<string, string>)SerializerCache.CloneUsingXmlSerialization(words);
			Assert.Equal(new[] { "a", "b" }, wordsBack.Keys);
			Assert.Equal(new[] { "1", "2" }, wordsBack.Values);

			SerializableSortedList<string, object> items = new SerializableSortedList<string, object> { { "x", new Item { Name = "ex" } } };
			MemoryStream stream = new MemoryStream();
			SerializerCache.Serialize(items, stream);
			Assert.Contains("alternatetype=\"RaldaVo.Tests.Item,RaldaVo.TextGen.CorePrimitives.Tests\"", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
			stream.Position = 0;
			SerializableSortedList<string, object> itemsBack = (SerializableSortedList<string, object>)SerializerCache.Deserialize(stream, true, items.GetType());
			Assert.Equal("ex", ((Item)itemsBack["x"]).Name);

			// alternatetype is read after namespace declarations too.
			string xml = "<SerializableSortedListOfStringObject xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" alternatetype=\"RaldaVo.Tests.Item,RaldaVo.TextGen.CorePrimitives.Tests\">" +
				"<element><key><string>x</string></key><value><Item><Name>ex</Name></Item></value></element></SerializableSortedListOfStringObject>";
			itemsBack = (SerializableSortedList<string, object>)SerializerCache.Deserialize(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)), true, items.GetType());
			Assert.Equal("ex", ((Item)itemsBack["x"]).Name);

			// A null first value is written with the object serializer.
			SerializableSortedList<string, object> sparse = new SerializableSortedList<string, object> { { "a", null }, { "b", "s" } };
			// The first value is null, so it has no runtime type to record. The round trip must
			// still give null then "s".
			SerializableSortedList<string, object> sparseBack = (SerializableSortedList<string, object>)SerializerCache.CloneUsingXmlSerialization(sparse);
			Assert.Equal(new object[] { null, "s" }, sparseBack.Values);
		}

		/// <summary>
		/// ResourcePath joins the anchor's namespace, a Resources folder and the file name into
		/// RaldaVo.Tests.Resources.Item.xml. GetStream gives null for a file that is not embedded.
		/// GetDisplayString picks the culture's text: Bonjour for fr-FR and Hello for invariant. It
		/// returns the key itself for an unknown key and for the ResManager anchor.
		/// </summary>
		[Fact]
		public void ResourcesAndDisplayStrings()
		{
			Assert.Equal("RaldaVo.Tests.Resources.Item.xml", ResManager.ResourcePath(new Item(), "Item.xml"));
			Assert.Contains("RaldaVo.Tests.Resources.Item.xml", ResManager.GetResourceNames(typeof(Item)));
			Assert.Contains("neutral", ResManager.GetFileAsString(typeof(Item), "Item.xml"));
			Assert.NotNull(ResManager.GetStream(new CultureInfo("fr"), typeof(Item), "Item.xml"));
			Assert.Null(ResManager.GetStream(typeof(Item), "None.xml"));
			Assert.Equal("Bonjour", ResManager.GetDisplayString(typeof(Item), new CultureInfo("fr-FR"), "Greeting"));
			Assert.Equal("Hello", ResManager.GetDisplayString(typeof(Item), CultureInfo.InvariantCulture, "Greeting"));
			Assert.Equal("Missing", ResManager.GetDisplayString(typeof(Item), "Missing"));
			Assert.Equal("Greeting", ResManager.GetDisplayString(typeof(ResManager), "Greeting"));
		}

		/// <summary>
		/// Start takes an iteration count, so 30 ms over 2 iterations reports about 30/2 = 15
		/// milliseconds per iteration. Mark returns text led by its label. TotalElapsedTime adds
		/// both runs. QueryTime(false) is read first, and QueryTime(true) times 1000 must be
		/// between 0 and 100 above it, so true gives seconds and false gives milliseconds.
		/// </summary>
		[Fact]
		public void StopWatchTimesAndAddsUp()
		{
			StopWatch watch = new StopWatch();
			watch.Start(2);
			Thread.Sleep(30);
			Assert.StartsWith("m: ", watch.Mark("m"));
			watch.Stop();
			double first = watch.ElapsedTime;
			Assert.InRange(first, 25, 2000);
			Assert.Equal(first / 2 + " milliseconds per iteration", watch.Report);
			watch.Start(1);
			watch.Stop();
			Assert.Equal(first + watch.ElapsedTime, watch.TotalElapsedTime, 6);
			double ms = watch.QueryTime(false);
			Assert.InRange(watch.QueryTime(true) * 1000 - ms, 0, 100);
		}

		/// <summary>
		/// Marks within a section are numbered with two digits, Load[01] for parse and Load[02] for
		/// build, and [1] counts the runs. Report writes profile.txt, which ReadReport deletes
		/// beforehand and reads back. After Reset no Load entry remains, and Mark outside any
		/// section throws.
		/// </summary>
		[Fact]
		public void ProfilerReportsMarkedSteps()
		{
			MiniProfiler.Reset();
			MiniProfiler.BeginSection("Load");
			MiniProfiler.Mark("parse");
			Thread.Sleep(10);
			MiniProfiler.Mark("build");
			MiniProfiler.EndSection();
			string report = Helpers.ReadReport(() => MiniProfiler.Report());
			Assert.Contains("Load[01]: parse[1]: ", report);
			Assert.Contains("Load[02]: build[1]: ", report);
			Assert.Contains("Average iteration time[1] ", report);

			MiniProfiler.Reset();
			Assert.DoesNotContain("Load[", Helpers.ReadReport(() => MiniProfiler.Report()));
			Assert.Throws<InvalidOperationException>(() => MiniProfiler.Mark("no section"));
		}

		/// <summary>
		/// Show moves the form to the given point and makes the parent its owner. Closing the form
		/// directly tells the callback once, with false. OnClose(true) tells true, hides the form
		/// and clears its owner.
		/// </summary>
		[Fact]
		public void PopupShowsOwnedAndTellsOnceWhenClosed()
		{
			using (Form parent = new Form())
			{
				parent.Show();
				Form form = new Form();
				List<bool> told = new List<bool>();
				Popup popup = new Popup(parent, form, (sender, f, external) => told.Add(external));
				popup.Show(new Point(50, 60));
				Assert.Equal(new Point(50, 60), form.Location);
				Assert.Same(parent, form.Owner);
				form.Close();
				Assert.Equal(new[] { false }, told);

				form = new Form();
				popup = new Popup(parent, form, (sender, f, external) => told.Add(external));
				popup.Show(new Point(5, 5));
				popup.OnClose(true);
				Assert.Equal(new[] { false, true }, told);
				Assert.False(form.Visible);
				Assert.Null(form.Owner);
			}
		}

		/// <summary>
		/// Activation (wParam 1) leaves the pop-up open. Deactivation (wParam 0) dismisses it,
		/// hides the form and reports true to the callback.
		/// </summary>
		[Fact]
		public void PopupIsDismissedWhenTheApplicationIsDeactivated()
		{
			using (Form parent = new Form())
			{
				parent.Show();
				Form form = new Form();
				List<bool> told = new List<bool>();
				Popup popup = new Popup(parent, form, (sender, f, external) => told.Add(external));
				popup.Show(new Point(5, 5));
				// WM_ACTIVATEAPP, sent to the pop-up form's own window: activation, then deactivation.
				Helpers.Send(form.Handle, 0x001C, 1);
				Assert.Empty(told);
				Helpers.Send(form.Handle, 0x001C, 0);
				Assert.Equal(new[] { true }, told);
				Assert.False(form.Visible);
			}
		}

		/// <summary>
		/// filter is private and is read by reflection so a message can be fed to it directly.
		/// Shown at (100, 100) with size 200 by 120, the form spans x 100 to 300 and y 100 to 220.
		/// The cursor at (180, 160) is inside and leaves it open, while (600, 420) is outside and
		/// dismisses it with true. PreFilterMessage returns false both times, so the message is
		/// passed on.
		/// </summary>
		[Fact]
		public void PopupIsDismissedByAMouseDownOutsideIt()
		{
			using (Form parent = new Form())
			{
				parent.Show();
				Form form = new Form();
				form.Size = new Size(200, 120);
				List<bool> told = new List<bool>();
				Popup popup = new Popup(parent, form, (sender, f, external) => told.Add(external));
				popup.Show(new Point(100, 100));
				IMessageFilter filter = (IMessageFilter)typeof(Popup).GetField("filter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup);
				Message down = Message.Create(IntPtr.Zero, 0x0201, IntPtr.Zero, IntPtr.Zero);

				Cursor.Position = new Point(180, 160);
				Assert.False(filter.PreFilterMessage(ref down));
				Assert.Empty(told);
				Assert.True(form.Visible);

				Cursor.Position = new Point(600, 420);
				Assert.False(filter.PreFilterMessage(ref down));
				Assert.Equal(new[] { true }, told);
				Assert.False(form.Visible);
			}
		}

		/// <summary>
		/// The tag string is split on '.', with spaces and empty parts dropped, and first-seen
		/// order is kept. So " a . b..c" plus "b.d" gives a.b.c.d, with the second b ignored.
		/// Removing "b.x" ignores the absent x. Contains is case-sensitive. CountMatchingTags
		/// counts every held entry of its argument, duplicates included: a, a and d give 3. In the
		/// array form the empty string does not count.
		/// </summary>
		[Fact]
		public void TagsKeepAnOrderedSetOfWords()
		{
			Tags tags = new Tags(" a . b..c");
			tags.AddTags("b.d");
			Assert.Equal("a.b.c.d", tags.TagString);
			tags.RemoveTags("b.x");
			Assert.Equal("a.c.d", tags.ToString());
			Assert.True(tags.Contains("c"));
			Assert.False(tags.Contains("C"));
			Assert.Equal(3, tags.CountMatchingTags("a.a.x.d"));
			Assert.Equal(1, tags.CountMatchingTags(new[] { "c", "" }));
			tags.TagString = "z.y";
			Assert.Equal("z.y", tags.TagString);
		}

		/// <summary>
		/// bound clamps into [min, max], and when min 5 exceeds max 1 the result is 5. A 1.1
		/// against 1 with epsilon 0.1 counts as within, and both epsilon tests are false for NaN.
		/// alignPow2(13, 8) rounds up to 16. Lerp from 2 to 4 at 0.25 gives 2.5, and rectangles
		/// blend each field, so width 2 to 4 at 0.5 gives 3. FindIndexOf returns 1 for 1.04 even
		/// though 1.05 is closer, so the first index within tolerance wins, and an empty list gives
		/// -1.
		/// </summary>
		[Fact]
		public void MacroHelpers()
		{
			Assert.True(Macro.IsNaN(Macro.FastNaN));
			Assert.True(Macro.IsNaN(double.NaN));
			Assert.False(Macro.IsNaN(0));
			Assert.Equal(2.0, Macro.bound(5.0, 0.0, 2.0));
			Assert.Equal(0f, Macro.bound(-1f, 0f, 2f));
			Assert.Equal(5, Macro.bound(3, 5, 1));
			Assert.True(Macro.IsWithinEpsilon(1.1, 1, 0.1));
			Assert.False(Macro.IsOutsideEpsilon(1.1, 1, 0.1));
			Assert.False(Macro.IsWithinEpsilon(double.NaN, 1, 0.1) || Macro.IsOutsideEpsilon(double.NaN, 1, 0.1));
			Assert.Equal(16, Macro.alignPow2(13, 8));
			Assert.Equal(2.5, Macro.Lerp(2.0, 4.0, 0.25));
			Assert.Equal(new RectangleF(1, 2, 3, 4), Macro.Lerp(new RectangleF(0, 0, 2, 2), new RectangleF(2, 4, 4, 6), 0.5));
			Assert.Equal(new[] { 1.0, 1.5, 2.0 }, new[] { Macro.SmoothInterpolation(1, 2, 0), Macro.SmoothInterpolation(1, 2, 0.5), Macro.SmoothInterpolation(1, 2, 1) });
			Assert.Equal(1, Macro.FindIndexOf(new[] { 0.0, 1.0, 1.05 }, 1.04, 0.05));
			Assert.Equal(-1, Macro.FindIndexOf(new List<double>(), 1, 1));
		}
	}
}
