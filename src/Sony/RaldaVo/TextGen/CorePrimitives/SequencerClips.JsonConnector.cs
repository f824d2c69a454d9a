/*
 * Runs delegates off the caller's thread and resolves dotted property paths against object graphs
 * through reflection. AsyncJobs sends each Job to a CustomThreadPool with two worker threads. Each
 * worker blocks on a counting Semaphore that is released once for every queued item. A job runs
 * its tasks in order, keeps the first exception it meets, and then signals an event that
 * WaitForCompletion waits on. DataBinding turns paths such as "Items.[0:3].Name" into a
 * PropertyChain of PropertyLevel steps, reading each step to reach the next, and spreads writes
 * over index ranges with a rank from 0 to 1 for each target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
/// <summary>
/// Begin hands a delegate and its arguments to the system thread pool; AutoInvoke runs a delegate
/// on the thread that owns a control.
/// </summary>
public class AsyncCall
{
	/// <summary>
	/// Packs the delegate and its arguments into the single state object a WaitCallback accepts.
	/// </summary>
	private class MethodCallInfo
	{
		private Delegate method;

		private object[] args;

		public Delegate Method => this.method;

		public object[] Args => this.args;

		public MethodCallInfo(Delegate method, object[] args)
		{
			this.method = method;
			this.args = args;
		}
	}

	public static void Begin(Delegate method, object[] args)
	{
		ThreadPool.QueueUserWorkItem(new WaitCallback(AsyncCall.DynamicCall), new AsyncCall.MethodCallInfo(method, args));
	}

	private static void DynamicCall(object obj)
	{
		AsyncCall.MethodCallInfo methodCallInfo = (AsyncCall.MethodCallInfo)obj;
		try
		{
			// DynamicInvoke passes the arguments by position; any exception from the call ends
			// here, so the caller of Begin never sees it.
			methodCallInfo.Method.DynamicInvoke(methodCallInfo.Args);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// A disposed control runs nothing. From another thread the call is marshalled: async chooses
	/// BeginInvoke, which returns at once, over Invoke, which blocks until the UI thread has run
	/// it; on the owning thread the delegate is called directly.
	/// </summary>
	public static void AutoInvoke(Control control, bool async, Delegate method, object[] args)
	{
		if (control.IsDisposed)
		{
			return;
		}
		if (control.InvokeRequired)
		{
			if (async)
			{
				control.BeginInvoke(method, args);
				return;
			}
			control.Invoke(method, args);
		}
		else
		{
			method.DynamicInvoke(args);
		}
	}
}

public class AsyncJobs
{
	/// <summary>
	/// Holder for the single AsyncJobs, and so the single two-thread pool, that every caller of
	/// Instance shares.
	/// </summary>
	private class StaticConstructor
	{
		internal static readonly AsyncJobs Instance = new AsyncJobs();
	}

	/// <summary>
	/// An ordered list of tasks that run one after another on one pool thread, plus an event that
	/// is set when they end.
	/// </summary>
	public class Job
	{
		internal class TaskItem
		{
			public readonly Delegate task;

			public readonly object[] args;

			public TaskItem(Delegate task, object[] args)
			{
				this.task = task;
				this.args = args;
			}
		}

		private ManualResetEvent wait;

		private ArrayList tasks;

		/// <summary>
		/// Holds the exception that stopped the task list, or null if every task ran; it is written
		/// before the event is set, so it should be read after WaitForCompletion returns.
		/// </summary>
		public Exception RuntimeException;

		internal ArrayList Tasks => this.tasks;

		public Job()
		{
			// Starts unsignalled so WaitForCompletion blocks until Callback calls Set.
			this.wait = new ManualResetEvent(initialState: false);
			this.tasks = new ArrayList();
		}

		public void WaitForCompletion()
		{
			if (this.wait == null)
			{
				throw new Exception("Invalid wait");
			}
			this.wait.WaitOne();
		}

		/// <summary>
		/// Callback walks this list on a worker thread and the ArrayList enumerator throws if the
		/// list changes during that walk, so tasks go in before the job is queued.
		/// </summary>
		public void AddTask(Delegate task, object[] args)
		{
			TaskItem item = new TaskItem(task, args);
			this.tasks.Add(item);
		}

		/// <summary>
		/// Returns the event to unsignalled so a finished job can be queued again and waited on
		/// anew.
		/// </summary>
		internal void Reset()
		{
			this.wait.Reset();
		}

		internal void Set()
		{
			this.wait.Set();
		}
	}

	private CustomThreadPool threadPool;

	public static AsyncJobs Instance => StaticConstructor.Instance;

	private AsyncJobs()
	{
		// Two workers: at most two jobs run at once, and the rest wait in queue order.
		this.threadPool = new CustomThreadPool(2);
	}

	public Job CreateAndQueueJob(Delegate task, object[] args)
	{
		Job job = new Job();
		job.AddTask(task, args);
		this.threadPool.QueueUserWorkItem(Callback, job);
		return job;
	}

	public void QueueJob(Job job)
	{
		// Neither the event nor RuntimeException is cleared here.
		this.threadPool.QueueUserWorkItem(this.Callback, job);
	}

	private void Callback(object obj)
	{
		Job job = (Job)obj;
		// Tasks run in the order they were added; the first one that throws stops the rest.
		foreach (Job.TaskItem task in job.Tasks)
		{
			try
			{
				task.task.DynamicInvoke(task.args);
			}
			catch (Exception runtimeException)
			{
				// DynamicInvoke wraps the task's own exception in a TargetInvocationException, so
				// the original sits in InnerException.
				job.RuntimeException = runtimeException;
				break;
			}
		}
		// Reached whether the tasks finished or one threw, so a waiter is released in both cases.
		job.Set();
	}
}

/// <summary>
/// Counting semaphore built on Monitor: count is how many Wait calls may pass without blocking.
/// </summary>
public class Semaphore
{
	private int count;

	public Semaphore(int count)
	{
		this.count = count;
	}

	public void Wait()
	{
		lock (this)
		{
			// A loop rather than an if, because a woken thread may find another thread has already
			// taken the count.
			while (this.count <= 0)
			{
				Monitor.Wait(this);
			}
			this.count--;
		}
	}

	public void Release()
	{
		lock (this)
		{
			this.count++;
			// Pulse wakes one waiter, matching the one unit just added.
			Monitor.Pulse(this);
		}
	}

	/// <summary>
	/// Lowers the count without blocking; the count may become negative, and Wait then blocks until
	/// enough Release calls raise it above zero.
	/// </summary>
	public void RemoveCount()
	{
		lock (this)
		{
			this.count--;
		}
	}
}

/// <summary>
/// Fixed set of background threads taking work items from one FIFO queue; the semaphore's count
/// follows the number of queued items.
/// </summary>
public sealed class CustomThreadPool : IDisposable
{
	/// Represents a work item that is waiting to be processed by the pool
	private class WaitQueueItem
	{
		/// The WaitCallback delegate to execute for the work item
		public readonly WaitCallback Callback;
		/// The state with which to invoke the callback
		public readonly object State;
		/// Initialize the work item.
		public WaitQueueItem(WaitCallback callback, object state)
		{
			Callback = callback;
			State = state;
		}
	}

	/// Signals to the waiting threads that there's work available to be processed
	private Semaphore _workWaiting;
	/// The queue of all work items waiting to be processed
	private Queue _queue;
	/// All of the threads contained in the pool
	private ArrayList _threads;

	/// Initializes the pool
	public CustomThreadPool(int numThreads)
	{
		// Validate the argument
		if (numThreads <= 0) throw new ArgumentOutOfRangeException("numThreads");

		// Initialize the queue and the sempahore used to signal waiting threads.
		_threads = new ArrayList(numThreads);
		_queue = new Queue();
		// Starts at zero so every worker blocks until the first item is queued.
		_workWaiting = new Semaphore(0);

		// Create and fire up the background threads
		for (int i = 0; i < numThreads; i++)
		{
			Thread t = new Thread(Run);
			// Background threads do not keep the process alive after the foreground threads end.
			t.IsBackground = true;
			_threads.Add(t);
			t.Start();
		}
	}

	/// <summary>
	/// The interrupt takes effect when a worker next blocks, which may be inside a running
	/// callback; the worker then leaves Run, and queued items are not run.
	/// </summary>
	public void Dispose()
	{
		if (_threads != null)
		{
			foreach (Thread t in _threads)
			{
				t.Interrupt();
			}
			// With _threads null, later QueueUserWorkItem calls throw ObjectDisposedException and
			// a second Dispose does nothing.
			_threads = null;
		}
	}

	/// Queues a user work item to the thread pool.
	public void QueueUserWorkItem(WaitCallback callback, object state)
	{
		// Make sure we've not been disposed.
		if (_threads == null) throw new ObjectDisposedException(GetType().Name);
		if (callback == null) throw new ArgumentNullException("callback");

		// Queue the new item
		WaitQueueItem item = new WaitQueueItem(callback, state);
		// The item is enqueued before Release, so a worker woken by that Release finds it already
		// there.
		lock (_queue)
			_queue.Enqueue(item);

		// Notify waiting threads that there's a work item to be processed.
		_workWaiting.Release();
	}

	/// A thread worker function that processes items from the work queue.
	private void Run()
	{
		try
		{
			// Process indefinitely
			while (true)
			{
				// Wait until there is work to be processed
				_workWaiting.Wait();

				// Get the next item in the queue.
				WaitQueueItem item = null;
				lock (_queue)
				{
					// Each Release follows one Enqueue, so each pass through Wait has one item to
					// take.
					item = (WaitQueueItem)_queue.Dequeue();
				}
				if (item == null)
					continue;

				// Invoke the callback, doing nothing if the callback is null.
				if (item.Callback != null)
					item.Callback(item.State);
			}
		}
		catch (ThreadInterruptedException)
		{
			// Allow thread to exit
		}
	}
}

public class DisplayAttribute : Attribute
{
	public string DisplayName;

	public int Order;

	public bool LookupEnumDisplayName;

	public string ActivationBinding;

	public bool GenerateEditor;

	public string ListItemActivationBinding;

	public string Tags;

	public object Category;

	/// <summary>
	/// Every field other than DisplayName and Order gets a non-null default, and GenerateEditor
	/// starts true.
	/// </summary>
	public DisplayAttribute(string displayName, int order)
	{
		DisplayName = displayName;
		Order = order;
		ActivationBinding = string.Empty;
		GenerateEditor = true;
		ListItemActivationBinding = string.Empty;
		Tags = string.Empty;
		Category = string.Empty;
	}
}

/// <summary>
/// The presence of this attribute on a property is what PropertyLevel.IsPeerModifier checks.
/// </summary>
public class PeerModifierAttribute : Attribute
{
	public bool InvalidateOnly;
}

public class CanvasAttribute : Attribute
{
	public enum CanvasType
	{
		Shapes,
		Strokes,
		FullEditor
	}

	public CanvasType Type;

	public CanvasAttribute(CanvasType type)
	{
		Type = type;
	}
}

public class StringListAttribute : Attribute
{
	public enum StringListCategory
	{
		Generic,
		PropertyTab
	}

	public readonly StringListCategory Category;

	public readonly string DictionaryBinding = string.Empty;

	/// <summary>
	/// DictionaryBinding keeps its empty-string default with this constructor.
	/// </summary>
	public StringListAttribute(StringListCategory category)
	{
		Category = category;
	}

	public StringListAttribute(StringListCategory category, string dictionaryBinding)
	{
		Category = category;
		DictionaryBinding = dictionaryBinding;
	}
}

public class NumberAttribute : Attribute
{
	public enum NumericCategory
	{
		Generic,
		Hue,
		Angle,
		Limit,
		Balance,
		ColorComponent
	}

	public double Min;

	public double Max;

	public bool NumericEntry;

	public int DecimalDigits;

	public double Neutral;

	public double Quantum;

	public double DisplayScaler;

	public double ExtraRange;

	public NumericCategory Category;

	/// <summary>
	/// Quantum stays 0 and Category stays Generic here; every constructor sets DecimalDigits to 2
	/// and ExtraRange to 1.
	/// </summary>
	public NumberAttribute(double min, double max, double neutral)
	{
		Min = min;
		Max = max;
		NumericEntry = true;
		DecimalDigits = 2;
		Neutral = neutral;
		DisplayScaler = 1.0;
		ExtraRange = 1.0;
	}

	public NumberAttribute(double min, double max, double neutral, double quantum, double displayScaler)
	{
		Min = min;
		Max = max;
		Quantum = quantum;
		NumericEntry = true;
		DecimalDigits = 2;
		Neutral = neutral;
		DisplayScaler = displayScaler;
		ExtraRange = 1.0;
	}

	public NumberAttribute(double min, double max, double neutral, double quantum, double displayScaler, NumericCategory category)
	{
		Min = min;
		Max = max;
		Quantum = quantum;
		NumericEntry = true;
		DecimalDigits = 2;
		Neutral = neutral;
		DisplayScaler = displayScaler;
		ExtraRange = 1.0;
		Category = category;
	}
}

public class DataBinding
{
	public class PropertyChain
	{
		/// <summary>
		/// One step of a path: the object it reads from, the segment text, and a PropertyInfo
		/// (Normal), an index range (List) or a string key (Dictionary).
		/// </summary>
		public class PropertyLevel
		{
			public enum PropertyClass
			{
				Normal,
				List,
				Dictionary
			}

			public readonly object Object;

			public readonly string Path;

			public readonly PropertyInfo Info;

			public readonly PropertyClass ItemClass;

			public readonly int ListIndex;

			public readonly int ListIndexLast;

			public readonly string Key;

			public readonly bool IsContainer;

			public PropertyLevel(object obj, string path, PropertyInfo propertyInfo)
			{
				Object = obj;
				Info = propertyInfo;
				Path = path;
				if (propertyInfo != null)
				{
					// Matched by full-name prefix: a List`1 property counts as a container, while
					// arrays and other collection types do not.
					string fullName = propertyInfo.PropertyType.FullName;
					if (fullName.StartsWith("System.Collections.Generic.List") || fullName.StartsWith("System.Collections.Generic.IList"))
					{
						IsContainer = true;
					}
				}
			}

			/// <summary>
			/// Index levels keep Info null, which LastPropertyType and IsPeerModifier rely on.
			/// </summary>
			public PropertyLevel(object obj, string path, int listIndex, int listIndexLast)
				: this(obj, path, propertyInfo: (PropertyInfo)null)
			{
				ItemClass = PropertyClass.List;
				ListIndex = listIndex;
				ListIndexLast = listIndexLast;
			}

			public PropertyLevel(object obj, string path, string key)
				: this(obj, path, propertyInfo: (PropertyInfo)null)
			{
				ItemClass = PropertyClass.Dictionary;
				Key = key;
			}

			/// <summary>
			/// True only for a range whose ends differ: [2:5] gives true, [3:3] gives false.
			/// </summary>
			public bool HasMultipleTargets
			{
				get
				{
					if (ItemClass == PropertyClass.List)
					{
						return ListIndex != ListIndexLast;
					}
					return false;
				}
			}

			/// <summary>
			/// Reads any element through the container's indexer found by the name get_Item; the
			/// index is not checked against ListIndex and ListIndexLast.
			/// </summary>
			public object GetProperty(Type type, int index)
			{
				if (ItemClass != PropertyClass.List)
				{
					throw new Exception("GetProperty with an index argument only makes sense for List class items");
				}
				MethodInfo method = Object.GetType().GetMethod("get_Item");
				object[] parameters = new object[1] { index };
				object item = method.Invoke(Object, parameters);
				if (item != null && type != null && !type.IsAssignableFrom(item.GetType()))
				{
					item = Convert(type, item);
				}
				return item;
			}

			/// <summary>
			/// Normal reads through the getter, List at ListIndex, Dictionary by Key; a null type
			/// means the value comes back as read.
			/// </summary>
			public object GetProperty(Type type)
			{
				object obj = null;
				switch (ItemClass)
				{
					case PropertyClass.Normal:
						{
							MethodInfo getMethod = Info.GetGetMethod();
							obj = getMethod.Invoke(Object, new object[0]);
							break;
						}
					case PropertyClass.List:
						{
							MethodInfo method = Object.GetType().GetMethod("get_Item");
							try
							{
								// For a range only the first index is read.
								object[] parameters = new object[1] { ListIndex };
								obj = method.Invoke(Object, parameters);
							}
							catch (Exception)
							{
							}
							break;
						}
					case PropertyClass.Dictionary:
						{
							MethodInfo method = Object.GetType().GetMethod("get_Item");
							object[] parameters = new object[1] { Key };
							obj = method.Invoke(Object, parameters);
							break;
						}
				}
				if (obj != null && type != null && !type.IsAssignableFrom(obj.GetType()))
				{
					obj = Convert(type, obj);
				}
				return obj;
			}

			public void SetProperty(object val)
			{
				if (ItemClass == PropertyClass.Normal)
				{
					Type propertyType = Info.PropertyType;
					// A null value goes to the setter as it is.
					if (val != null && !propertyType.IsAssignableFrom(val.GetType()))
					{
						// MethodInfo.Invoke does not convert a double argument for a float
						// parameter, so the value is converted first.
						val = Convert(propertyType, val);
					}
					MethodInfo setMethod = Info.GetSetMethod();
					object[] parameters = new object[1] { val };
					setMethod.Invoke(Object, parameters);
				}
				else
				{
					throw new NotImplementedException("SetProperty hasn't been implemented for list and dictionary types");
				}
			}

			public bool IsPeerModifier
			{
				get
				{
					if (Info != null)
					{
						PeerModifierAttribute[] attributes = (PeerModifierAttribute[])Info.GetCustomAttributes(typeof(PeerModifierAttribute), inherit: true);
						if (attributes != null && attributes.Length > 0)
						{
							return true;
						}
					}
					return false;
				}
			}

			/// <summary>
			/// Examples: true to double gives 1.0, 0.5 to bool gives true and 0.49 gives false, and
			/// any value to string uses ToString. Other pairs go to the target type's
			/// TypeConverter, which throws NotSupportedException when it cannot convert from the
			/// source type.
			/// </summary>
			private object Convert(Type typeTarget, object obj)
			{
				Type type = obj.GetType();
				if (typeTarget.Equals(type))
				{
					return obj;
				}
				if (type.Equals(typeof(float)) && typeTarget.Equals(typeof(double)))
				{
					return (double)(float)obj;
				}
				if (type.Equals(typeof(double)) && typeTarget.Equals(typeof(float)))
				{
					return (float)(double)obj;
				}
				if (type.Equals(typeof(bool)) && typeTarget.Equals(typeof(double)))
				{
					if (!(bool)obj)
					{
						return 0.0;
					}
					return 1.0;
				}
				if (type.Equals(typeof(double)) && typeTarget.Equals(typeof(bool)))
				{
					return (double)obj >= 0.5;
				}
				if (typeTarget.Equals(typeof(string)))
				{
					return obj.ToString();
				}
				TypeConverter converter = TypeDescriptor.GetConverter(typeTarget);
				return converter.ConvertFrom(obj);
			}
		}

		/// <summary>
		/// itemRank is the target's place within its range, from 0.0 at the first index to 1.0 at
		/// the last.
		/// </summary>
		public delegate void TargetHandler(PropertyLevel item, double itemRank, params object[] args);

		/// <summary>
		/// Set when any index level of the chain is a range.
		/// </summary>
		public bool HasMultipleTargets;

		public object DataContext;

		public bool HasMissingLinks;

		public string MissingLink;

		public List<PropertyLevel> Chain = new List<PropertyLevel>();

		public PropertyLevel LastItem
		{
			get
			{
				if (Chain.Count > 0)
				{
					return Chain[Chain.Count - 1];
				}
				return null;
			}
		}

		/// <summary>
		/// For an index level this is the container's type, not the element's: for Items.[2] it is
		/// the type of the Items property, and for [0].[1] it is the type of the inner list.
		/// </summary>
		public Type LastPropertyType
		{
			get
			{
				if (LastItem.Info != null)
				{
					return LastItem.Info.PropertyType;
				}
				if (Chain.Count > 1 && Chain[Chain.Count - 2].Info != null)
				{
					return Chain[Chain.Count - 2].Info.PropertyType;
				}
				if (Chain.Count > 1)
				{
					// Two index levels in a row: the container is the inner list itself.
					return LastItem.Object.GetType();
				}
				return null;
			}
		}

		/// <summary>
		/// Joins segment texts with dots; a negative length runs to the end, so FlatPath(1, -1) on
		/// A, [2], B gives "[2].B".
		/// </summary>
		public string FlatPath(int start, int length)
		{
			string path = Chain[start].Path;
			if (length < 0)
			{
				length = Chain.Count - start;
			}
			for (int i = start + 1; i < start + length; i++)
			{
				path = path + "." + Chain[i].Path;
			}
			return path;
		}

		/// <summary>
		/// Forms: ["k"] is a dictionary key, [a:b] an inclusive index range, [n] one index, and
		/// [a~b] fractions of the span. With 11 items, [0.2~0.5] gives first = (int)(0.2*10+0.5) =
		/// 2 and last = (int)(5*1+0.5) = 5. The list argument is only used to count items for the ~
		/// form.
		/// </summary>
		public static PropertyLevel ParseIndex(object obj, object list, string path)
		{
			PropertyLevel result = null;
			string indexText = path.Trim('[', ']').Trim();
			if (indexText.StartsWith("\""))
			{
				string key = indexText.Trim('"');
				result = new PropertyLevel(obj, path, key);
			}
			else
			{
				int first;
				int last;
				if (indexText.Contains("~"))
				{
					string[] parts = indexText.Split('~');
					double startFraction = double.Parse(parts[0], CultureInfo.InvariantCulture);
					double endFraction = double.Parse(parts[1], CultureInfo.InvariantCulture);
					MethodInfo method = list.GetType().GetMethod("get_Count");
					int count = (int)method.Invoke(list, new object[0]);
					first = (int)(startFraction * (double)(count - 1) + 0.5);
					last = (int)(endFraction * (double)(count - 1) + 0.5);
				}
				else if (indexText.Contains(":"))
				{
					string[] parts = indexText.Split(':');
					first = int.Parse(parts[0], CultureInfo.InvariantCulture);
					last = int.Parse(parts[1], CultureInfo.InvariantCulture);
				}
				else
				{
					first = (last = int.Parse(indexText, CultureInfo.InvariantCulture));
				}
				result = new PropertyLevel(obj, path, first, last);
			}
			return result;
		}

		/// <summary>
		/// A leading "&lt;" drops the previous name: "A.B.&lt;C" becomes A, C, and "A.B.&lt;&lt;C"
		/// becomes C alone. Each segment but the last is then read to get the object for the next
		/// one.
		/// </summary>
		public PropertyChain(object obj, string propertyPath)
		{
			string[] parts;
			if (propertyPath.Contains("<"))
			{
				List<string> names = new List<string>();
				foreach (string segment in propertyPath.Split('.'))
				{
					string name = segment;
					while (name.StartsWith("<"))
					{
						if (names.Count > 0)
						{
							names.RemoveAt(names.Count - 1);
						}
						name = name.Substring(1);
					}
					if (!(name == string.Empty))
					{
						names.Add(name);
					}
				}
				parts = names.ToArray();
			}
			else
			{
				parts = propertyPath.Split('.');
			}
			DataContext = obj;
			for (int j = 0; j < parts.Length; j++)
			{
				string part = parts[j];
				PropertyLevel propertyLevel;
				if (part.StartsWith("[") && part.EndsWith("]"))
				{
					object container = ((LastItem != null) ? LastItem.GetProperty(null) : obj);
					propertyLevel = ParseIndex(obj, container, part);
					if (propertyLevel.HasMultipleTargets)
					{
						HasMultipleTargets = true;
					}
				}
				else
				{
					PropertyInfo property = obj.GetType().GetProperty(part);
					propertyLevel = new PropertyLevel(obj, part, property);
				}
				if (propertyLevel != null)
				{
					Chain.Add(propertyLevel);
				}
				// The last segment is added but never read, so a path whose final value is null
				// still gives a full chain without HasMissingLinks.
				if (propertyLevel == null || j >= parts.Length - 1)
				{
					break;
				}
				obj = propertyLevel.GetProperty(null);
				if (obj == null)
				{
					HasMissingLinks = true;
					// Built from the segments after "<" is resolved, so it can differ from the
					// text that was passed in: "A.B" if B read as null.
					MissingLink = string.Join(".", parts, 0, j + 1);
					break;
				}
			}
		}

		/// <summary>
		/// Rewrites the first range it meets as one concrete index per target, so "Items.[0:2].X"
		/// becomes "Items.[0].X", "Items.[1].X" and "Items.[2].X". Each path is resolved again from
		/// DataContext, and the recursion continues at the next level, so later ranges are expanded
		/// the same way.
		/// </summary>
		private static void iterateThroughTargets(PropertyChain chain, TargetHandler handler, double itemRank, int level, params object[] args)
		{
			PropertyLevel propertyLevel = chain.Chain[level];
			bool isLast = level == chain.Chain.Count - 1;
			if (isLast && !propertyLevel.HasMultipleTargets)
			{
				handler(propertyLevel, itemRank, args);
				return;
			}
			if (!propertyLevel.HasMultipleTargets)
			{
				iterateThroughTargets(chain, handler, itemRank, level + 1, args);
				return;
			}
			string prefix = ((level > 0) ? (chain.FlatPath(0, level) + ".") : string.Empty);
			for (int i = propertyLevel.ListIndex; i <= propertyLevel.ListIndexLast; i++)
			{
				string path = prefix + (isLast ? DataBinding.IndexPropertyString(null, i) : (DataBinding.IndexPropertyString(null, i) + "." + chain.FlatPath(level + 1, -1)));
				PropertyChain propertyChain = new PropertyChain(chain.DataContext, path);
				// A target behind a null link is skipped; it has nothing to write to.
				if (propertyChain.HasMissingLinks)
				{
					continue;
				}
				// For [2:6], i = 3 gives (3-2)/(6-2) = 0.25. A later range passes its own rank on,
				// which replaces this one.
				double rank = ((propertyLevel.ListIndex != propertyLevel.ListIndexLast) ? ((double)(i - propertyLevel.ListIndex) / (double)(propertyLevel.ListIndexLast - propertyLevel.ListIndex)) : 0.0);
				if (isLast)
				{
					List<PropertyLevel> targets = propertyChain.Chain;
					handler(targets[targets.Count - 1], rank, args);
				}
				else
				{
					iterateThroughTargets(propertyChain, handler, rank, level + 1, args);
				}
			}
		}

		/// <summary>
		/// Without ranges the handler runs once on the last level, with rank 0.
		/// </summary>
		public void IterateThroughTargets(TargetHandler handler, params object[] args)
		{
			if (HasMultipleTargets)
			{
				iterateThroughTargets(this, handler, 0.0, 0, args);
			}
			else
			{
				handler(LastItem, 0.0, args);
			}
		}
	}

	/// <summary>
	/// Reaches a list of any element type through reflected get_Count, get_Item, Insert and
	/// RemoveAt.
	/// </summary>
	public class GenericList
	{
		private MethodInfo getCount;

		private MethodInfo getItem;

		private MethodInfo insertItem;

		private MethodInfo removeAt;

		private object list;

		public int Count => (int)this.getCount.Invoke(this.list, new object[0]);

		public GenericList(object list)
		{
			Type type = list.GetType();
			this.list = list;
			this.getCount = type.GetMethod("get_Count");
			this.getItem = type.GetMethod("get_Item");
			this.insertItem = type.GetMethod("Insert");
			this.removeAt = type.GetMethod("RemoveAt");
		}

		public object GetItem(int index)
		{
			return this.getItem.Invoke(this.list, new object[1] { index });
		}

		public void Insert(int insertPos, object item)
		{
			this.insertItem.Invoke(this.list, new object[2] { insertPos, item });
		}

		public void RemoveAt(int index)
		{
			this.removeAt.Invoke(this.list, new object[1] { index });
		}

		public int IndexOf(object obj)
		{
			int count = Count;
			for (int i = 0; i < count; i++)
			{
				// Compares references, so a boxed value type never matches, even one with an equal
				// value.
				if (GetItem(i) == obj)
				{
					return i;
				}
			}
			return -1;
		}
	}

	/// <summary>
	/// Produces the [n] segment that ParseIndex reads back, with digits in the invariant culture.
	/// </summary>
	public static string IndexPropertyString(Type type, int index)
	{
		string text = index.ToString(CultureInfo.InvariantCulture);
		return "[" + text + "]";
	}

	/// <summary>
	/// Only a path that ends on a named property can carry attributes; one that ends on an index
	/// gives null. When several attributes match, the first is returned.
	/// </summary>
	public static object GetAttribute(object obj, string propertyPath, Type attributeType)
	{
		PropertyChain propertyChain = new PropertyChain(obj, propertyPath);
		if (propertyChain.LastItem.Info != null)
		{
			object[] customAttributes = propertyChain.LastItem.Info.GetCustomAttributes(attributeType, inherit: true);
			if (customAttributes.Length > 0)
			{
				return customAttributes[0];
			}
		}
		return null;
	}

	public static object GetProperty(object obj, string path)
	{
		return GetProperty(obj, path, null);
	}

	public static object GetProperty(object obj, string path, Type type)
	{
		// An empty path returns obj itself; a requested type that differs from obj's exact type
		// throws even when obj's type could be assigned to it.
		if (path == null || path == string.Empty)
		{
			if (type != null && !type.Equals(obj.GetType()))
			{
				throw new NotImplementedException("type conversion for null paths");
			}
			return obj;
		}
		PropertyChain propertyChain = new PropertyChain(obj, path);
		if (propertyChain.HasMissingLinks)
		{
			return null;
		}
		// For a range, this is the value at its first index.
		return propertyChain.LastItem.GetProperty(type);
	}

	/// <summary>
	/// Returns the object that the last segment is read from. If a link reads as null, the chain
	/// stops there and the result is the parent of that link instead.
	/// </summary>
	public static object GetPropertyParent(object obj, string path)
	{
		PropertyChain propertyChain = new PropertyChain(obj, path);
		if (propertyChain.Chain.Count <= 1)
		{
			return obj;
		}
		return propertyChain.LastItem.Object;
	}

	/// <summary>
	/// TargetHandler for SetProperty: args[0] is the new value, and rank is not used.
	/// </summary>
	private static void _setProperty(PropertyChain.PropertyLevel item, double rank, params object[] args)
	{
		object obj = args[0];
		item.SetProperty(obj);
	}

	/// <summary>
	/// Writes to every target, then reads back through the original chain, at a range's first
	/// index, converted to the new value's type, so the caller sees what the setter stored. If a
	/// write throws, peerModifier is false and the read-back still runs.
	/// </summary>
	public static object SetProperty(object obj, string path, object newvalue, out bool peerModifier)
	{
		PropertyChain propertyChain = new PropertyChain(obj, path);
		// As with GetProperty, a null link gives null and nothing is written; in a range, only the
		// targets behind a null link are skipped.
		if (propertyChain.HasMissingLinks && !propertyChain.HasMultipleTargets)
		{
			peerModifier = false;
			return null;
		}
		try
		{
			propertyChain.IterateThroughTargets(_setProperty, newvalue);
			peerModifier = propertyChain.LastItem.IsPeerModifier;
		}
		catch (Exception)
		{
			peerModifier = false;
		}
		return propertyChain.LastItem.GetProperty(newvalue?.GetType());
	}

	public static object SetProperty(object obj, string path, object newvalue)
	{
		bool peerModifier;
		return SetProperty(obj, path, newvalue, out peerModifier);
	}

	/// <summary>
	/// Any exception while resolving the path gives false.
	/// </summary>
	public static bool IsPeerModifier(object obj, string path)
	{
		try
		{
			PropertyChain propertyChain = new PropertyChain(obj, path);
			return propertyChain.LastItem.IsPeerModifier;
		}
		catch (Exception)
		{
		}
		return false;
	}

	/// <summary>
	/// True only when the path resolves to a non-null value, so a property that holds null counts
	/// as absent.
	/// </summary>
	public static bool Exists(object obj, string path)
	{
		try
		{
			object property = GetProperty(obj, path);
			return property != null;
		}
		catch (Exception)
		{
			return false;
		}
	}
}
}
