/*
 * Declares attributes that describe how properties are shown and edited, and a reflection-based
 * binding that reads and writes values along dotted property paths. A path such as "A.B.[2].C" is
 * split into a PropertyChain of PropertyLevel steps. Each step resolves one property, list index
 * or dictionary key against the object reached by the step before it. Index ranges such as "[0:3]"
 * or the fractional "[0~1]" make a chain address several targets, and IterateThroughTargets
 * expands them into one sub-chain per index. The static DataBinding helpers build a new chain on
 * every call and convert between simple types when reading or writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;


namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	public class DisplayAttribute : Attribute
	{
		public string DisplayName = String.Empty;
		public int Order;
		public string ActivationBinding = String.Empty;
		public bool GenerateEditor = true;
		public string ListItemActivationBinding = String.Empty;
		public string Tags = String.Empty;
		public object Category = String.Empty;
		public bool LookupEnumDisplayName = false;
		public DisplayAttribute(string displayName, int order) {
			DisplayName = displayName;
			Order = order;
		}
	}
	public class PeerModifierAttribute : Attribute	{
		public bool InvalidateOnly = false;
		public PeerModifierAttribute() { }
	}
	public class CanvasAttribute : Attribute {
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
			PropertyTab,
		}
		public readonly StringListCategory Category;
		/// <summary>
		/// Stays empty when the single-argument constructor is used.
		/// </summary>
		public readonly string DictionaryBinding = String.Empty;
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
			ColorComponent,
		}
		public double Min;
		public double Max;
		public double Neutral;
		public double Quantum;
		public NumericCategory Category;
		public bool NumericEntry = true;
		public int DecimalDigits = 2;
		public double DisplayScaler = 1; // Raw values are multiplied by this to display to the user
		public double ExtraRange = 1.0;
		/// <summary>
		/// This constructor leaves Quantum at 0, Category at Generic and DisplayScaler at 1.
		/// </summary>
		public NumberAttribute(double min, double max, double neutral)
		{
			Min = min;
			Max = max;
			Neutral = neutral;
		}

		public NumberAttribute(double min, double max, double neutral, double quantum, double displayScaler)
		{
			Min = min;
			Max = max;
			Quantum = quantum;
			Neutral = neutral;
			DisplayScaler = displayScaler;
		}

		public NumberAttribute(double min, double max, double neutral, double quantum, double displayScaler,
			NumericCategory category)
		{
			Min = min;
			Max = max;
			Quantum = quantum;
			Neutral = neutral;
			DisplayScaler = displayScaler;
			Category = category;
		}
	}

	public class DataBinding
	{
		public class PropertyChain
		{

			/// <summary>
			/// One step of a chain. Object is the container the step reads from. Info is set for a
			/// named property, ListIndex and ListIndexLast for an index or range, and Key for a
			/// dictionary key.
			/// </summary>
			public class PropertyLevel
			{
				public enum PropertyClass
				{
					Normal,
					List,
					Dictionary,
				};

				public readonly object Object = null;
				public readonly string Path = null;
				public readonly PropertyInfo Info;
				public readonly PropertyClass ItemClass = PropertyClass.Normal;
				public readonly int ListIndex;
				public readonly int ListIndexLast;
				public readonly string Key;
				public readonly bool IsContainer;

				public PropertyLevel(object obj, string path, PropertyInfo propertyInfo)
				{
					Object = obj;
					Info = propertyInfo;
					Path = path;
					// The container test is a type-name prefix match, so List<T> and IList<T>
					// count whatever T is. Arrays, other collections and steps without a
					// PropertyInfo stay false.
					if (propertyInfo != null)
					{
						string typeName = propertyInfo.PropertyType.FullName;
						if (typeName.StartsWith("System.Collections.Generic.List") ||
							typeName.StartsWith("System.Collections.Generic.IList"))
						{
							IsContainer = true;
						}
					}
				}

				/// <summary>
				/// The index and key constructors pass a null PropertyInfo, so Info is null for
				/// them and only ItemClass tells which kind of step it is.
				/// </summary>
				public PropertyLevel(object obj, string path, int listIndex, int listIndexLast) :
					this(obj, path, (PropertyInfo) null)
				{
					ItemClass = PropertyClass.List;
					ListIndex = listIndex;
					ListIndexLast = listIndexLast;
				}

				public PropertyLevel(object obj, string path, string key) :
					this(obj, path, (PropertyInfo) null)
				{
					ItemClass = PropertyClass.Dictionary;
					Key = key;
				}

				/// <summary>
				/// True only for a real range such as [2:5]. Both [3] and [3:3] give ListIndex ==
				/// ListIndexLast, so they count as one target.
				/// </summary>
				public bool HasMultipleTargets
				{
					get
					{
						return ((ItemClass == PropertyClass.List) && (ListIndex != ListIndexLast));
					}
				}

				public object GetProperty(Type type, int index)
				{
					if (ItemClass != PropertyClass.List)
						throw new Exception("GetProperty with an index argument only makes sense for List class items");

					// The indexer is found by its accessor name on Object's runtime type, so any
					// list-like type with a get_Item method works here.
					MethodInfo methodInfo = Object.GetType().GetMethod("get_Item");
					object val = methodInfo.Invoke(Object, new object[] { index });
					if (val != null && type != null && !(type.IsAssignableFrom(val.GetType())))
					{
						// Try conversions
						val = Convert(type, val);
					}
					return val;
				}

				public object GetProperty(Type type)
				{
					object val = null;
					switch(ItemClass)
					{
						case PropertyClass.Normal:
						{
							MethodInfo methodInfo = Info.GetGetMethod();
							val = methodInfo.Invoke(Object, new object[] {});
						}
						break;
						case PropertyClass.List:
						{
							MethodInfo methodInfo = Object.GetType().GetMethod("get_Item");
							try
							{
								// Read failures are swallowed, so an index past the end of a List
								// gives null. The chain constructor then records that null as a
								// missing link.
								val = methodInfo.Invoke(Object, new object[] { ListIndex });
							}
							catch(Exception){}
						}
						break;
						case PropertyClass.Dictionary:
						{
							MethodInfo methodInfo = Object.GetType().GetMethod("get_Item");
							val = methodInfo.Invoke(Object, new object[] { Key });
						}
						break;
					}

					// Conversion happens only when a type is requested and the value is not
					// already assignable to it. Null passes through unchanged.
					if (val != null && type != null && !(type.IsAssignableFrom(val.GetType())))
					{
						// Try conversions
						val = Convert(type, val);
					}

					return val;
				}

				/// <summary>
				/// Only named properties can be written. The value is first converted to the
				/// declared property type; for example, a double 0.7 written to a bool property
				/// becomes true.
				/// </summary>
				public void SetProperty(object val)
				{
					if (ItemClass == PropertyClass.Normal)
					{
						Type typesrc = Info.PropertyType;
						if (val != null && !(typesrc.IsAssignableFrom(val.GetType())))
						{
							// Try conversions
							val = Convert(typesrc, val);
						}

						MethodInfo methodInfo = Info.GetSetMethod();
						methodInfo.Invoke(Object, new object[] { val });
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
							object[] attrs = Info.GetCustomAttributes(typeof(PeerModifierAttribute), true);
							if ((attrs != null) && (attrs.Length > 0))
							{
								return true;
							}
						}
						return false;
					}
				}

				/// <summary>
				/// The checks run in order: exact type, float and double either way, bool to 0.0 or
				/// 1.0, then double to bool at a 0.5 threshold (0.49 gives false, 0.5 gives true).
				/// After that, anything becomes a string through ToString. As a last resort the
				/// target type's TypeConverter is used, which throws when it cannot convert.
				/// </summary>
				private object Convert(Type typeTarget, object obj)
				{
					Type typesrc = obj.GetType();
					if (typeTarget.Equals(typesrc))
						return obj;
					if (typesrc.Equals(typeof(float)) && typeTarget.Equals(typeof(double)))
						return (double) (float) obj;
					if (typesrc.Equals(typeof(double)) && typeTarget.Equals(typeof(float)))
						return (float) (double) obj;
					if (typesrc.Equals(typeof(bool)) && typeTarget.Equals(typeof(double)))
					{
						if ((bool) obj == false)
							return 0.0;
						return 1.0;
					}
					if (typesrc.Equals(typeof(double)) && typeTarget.Equals(typeof(bool)))
					{
						return ((double) obj < 0.5 ? false : true);
					}
					if (typeTarget.Equals(typeof(String)))
					{
						return obj.ToString();
					}
					TypeConverter tc = TypeDescriptor.GetConverter(typeTarget);
					return tc.ConvertFrom(obj);
				}
			}

			/// <summary>
			/// Called once for each resolved target. itemRank runs from 0 to 1 across a range and
			/// is 0 for a single target.
			/// </summary>
			public delegate void TargetHandler(PropertyLevel item, double itemRank, params object[] args);

			public bool HasMultipleTargets = false;
			public object DataContext;
			// base variables
			public bool HasMissingLinks = false;
			public string MissingLink;
			public List<PropertyLevel> Chain = new List<PropertyLevel>();

			/// <summary>
			/// Walks the path starting from obj, resolving each element against the value of the
			/// element before it. The final element is added but never read. If an intermediate
			/// value is null, the walk stops and MissingLink holds the path up to and including
			/// that step; for example, with "A.B.C" and A null, MissingLink is "A".
			/// </summary>
			public PropertyChain(object obj, string propertyPath)
			{
				DataContext = obj;
				string[] all;

				// hack to exclude inverter signals (with '<' before property name)
				// from the property path
				if (propertyPath.Contains("<"))
				{
					// create a temporary vector containing all
					// path elements, up to first appearance of "<" as the prefix of
					// an element.  This element (and a preceiding element - if exists)
					// should be excluded from the final 'all' variable
					List<string> tmp = new List<string>();
					// Each leading '<' drops the element kept just before it. "A.B.<C.D" becomes
					// A, C, D, and "A.B.<<C" becomes C alone.
					string[] stmp = propertyPath.Split('.');
					foreach (string el in stmp)
					{
						string str = el; //make original string
						while (str.StartsWith("<"))
						{
							str = str.Substring(1);  //remove '<' from the string
							//remove last element we processed (if any), since it belongs to inverter
							if (tmp.Count > 0)
								tmp.RemoveAt(tmp.Count - 1);
						}
						// An element made only of '<' signs, such as "<", removes the previous
						// element and adds nothing.
						if (str != String.Empty) // make sure that an empty element is not added to the list
							tmp.Add(str);
					}
					all = tmp.ToArray(); //convert to an array
				}
				else //nothing to do
				{
					all = propertyPath.Split('.');
				}
				for (int ix = 0; ix < all.Length; ix++)
				{
					string itemname = all[ix];
					PropertyLevel item = null;
					if (itemname.StartsWith("[") && itemname.EndsWith("]"))
					{
						// An index applies to the value of the previous step, or to the root
						// object when it is the first element. ParseIndex uses that value to size
						// fractional ranges.
						object list = LastItem != null ? LastItem.GetProperty(null) : obj;
						item = ParseIndex(obj, list, itemname);
						if (item.HasMultipleTargets)
							HasMultipleTargets = true;
					}
					else
					{
						// Type.GetProperty matches only public properties by exact name; when
						// there is no match, Info is null.
						PropertyInfo propertyInfo = obj.GetType().GetProperty(itemname);
						item = new PropertyLevel(obj, itemname, propertyInfo);
					}
					if (item != null)
						Chain.Add(item);

					// Breaking at the last element means that building a chain never reads the
					// final value, only the containers that lead to it.
					if ((item == null) || (ix >= (all.Length - 1)))
						break;

					obj = item.GetProperty(null);
					if (obj == null)
					{
						HasMissingLinks = true;
						MissingLink = String.Join(".", all, 0, ix + 1);
						break;
					}
				}
			}

			public PropertyLevel LastItem
			{
				get { return Chain.Count > 0 ? Chain[Chain.Count - 1] : null; }
			}

			public Type LastPropertyType
			{
				get
				{
					// If the last element in the property chain isn't a List or Dictionary, we need to return its type,
					// otherwise its container's
					if (LastItem.Info != null)
						return LastItem.Info.PropertyType;
					// For example, for "Items.[2]" the last step has no Info, so the declared type
					// of Items is returned.
					if (Chain.Count > 1 && Chain[Chain.Count - 2].Info != null)
						return Chain[Chain.Count - 2].Info.PropertyType;
					// Two index levels in a row: the container is the inner list itself.
					return Chain.Count > 1 ? LastItem.Object.GetType() : null;
				}
			}

			/// <summary>
			/// Joins the original element texts with dots, including their brackets. A negative
			/// length means through to the end. For a chain A, [1], B, FlatPath(0, 2) gives
			/// "A.[1]".
			/// </summary>
			public string FlatPath(int start, int length)
			{
				string flatpath = Chain[start].Path;
				if (length < 0)
					length = Chain.Count - start;
				for (int ix = start + 1; ix < start + length; ++ix)
				{
					flatpath = flatpath + "." + Chain[ix].Path;
				}
				return flatpath;
			}

			/// <summary>
			/// Accepts ["key"] for a dictionary key, [a:b] for an inclusive range, [n] for a single
			/// index, and [a~b] for fractions of the list length. With 5 items, [0.5~1] gives first
			/// = (int)(0.5*4+0.5) = 2 and last = (int)(1*4+0.5) = 4. Numbers are parsed with the
			/// invariant culture, so '.' is always the decimal point.
			/// </summary>
			public static PropertyLevel ParseIndex(object obj, object list, string path)
			{
				PropertyLevel result = null;
				string indices = path.Trim(new Char[]{'[',']'}).Trim();
				if (indices.StartsWith("\""))
				{
					// Every quote character is trimmed from both ends, so a key cannot begin or
					// end with a quote.
					string name = indices.Trim(new Char[]{'"'});
					result = new PropertyLevel(obj, path, name);
				}
				else
				{
					int first;
					int last;
					if (indices.Contains("~"))
					{
						Type type = list.GetType();
						string[] els = indices.Split('~');
						double el1 = Double.Parse(els[0], CultureInfo.InvariantCulture);
						double el2 = Double.Parse(els[1], CultureInfo.InvariantCulture);
						MethodInfo count = type.GetMethod("get_Count");
						int size = (int) count.Invoke(list, new object[] {});
						first = (int) (el1 * (size-1) + 0.5);
						last = (int) (el2 * (size-1) + 0.5);
					}
					else if (indices.Contains(":"))
					{
						string[] els = indices.Split(':');
						first = Int32.Parse(els[0], CultureInfo.InvariantCulture);
						last = Int32.Parse(els[1], CultureInfo.InvariantCulture);
					}
					else
					{
						first = Int32.Parse(indices, CultureInfo.InvariantCulture);
						last = first;
					}
					result = new PropertyLevel(obj, path, first, last);
				}
				return result;
			}

			/// <summary>
			/// Descends level by level. At a ranged level it rebuilds one concrete path per index
			/// and builds a fresh chain from DataContext. For example, "A.[0:2].B" at level 1
			/// yields "A.[0].B", "A.[1].B" and "A.[2].B". The walk then continues one level deeper
			/// in each sub-chain, so several ranges expand as a product. Rank is (index - first) /
			/// (last - first), giving 0, 0.5 and 1 for [0:2]. A deeper range replaces the rank
			/// passed down from above.
			/// </summary>
			private static void iterateThroughTargets(PropertyChain chain, TargetHandler handler, double itemRank,
				int level, params object[] args)
			{
				PropertyLevel item = chain.Chain[level];
				bool lastItem = level == (chain.Chain.Count - 1);
				if (lastItem && !item.HasMultipleTargets)
				{
					handler(item, itemRank, args);
				}
				else if (item.HasMultipleTargets)
				{
					// build alternative property expressions for index range
					string prefixPath = level > 0 ? chain.FlatPath(0, level) + "." : String.Empty;
					for (int index = item.ListIndex; index <= item.ListIndexLast; ++index)
					{
						string path = prefixPath + (lastItem ?
							DataBinding.IndexPropertyString(null, index) :
							DataBinding.IndexPropertyString(null, index) + "." + chain.FlatPath(level + 1, -1));
						PropertyChain subchain = new PropertyChain(chain.DataContext, path);
						// A target behind a null link is skipped; it has nothing to write to.
						if (subchain.HasMissingLinks)
							continue;

						double rank = item.ListIndex == item.ListIndexLast ? 0.0 : (double)(index - item.ListIndex)/
							(item.ListIndexLast - item.ListIndex);
						if (lastItem)
						{
							handler(subchain.Chain[subchain.Chain.Count - 1], rank, args);
						}
						else
						{
							iterateThroughTargets(subchain, handler, rank, level + 1, args);
						}
					}
				}
				else
				{
					iterateThroughTargets(chain, handler, itemRank, level + 1, args);
				}
			}

			/// <summary>
			/// Without ranges, the handler is called once on the last level with rank 0.
			/// </summary>
			public void IterateThroughTargets(TargetHandler handler, params object[] args)
			{
				if (HasMultipleTargets)
				{
					iterateThroughTargets(this, handler, 0.0, 0, args);
				}
				else
				{
					handler(LastItem, 0, args);
				}
			}
		}

		public DataBinding() {}

		/// <summary>
		/// The type argument is not used; index 3 gives "[3]".
		/// </summary>
		public static string IndexPropertyString(Type type, int index)
		{
			string indexString = index.ToString(CultureInfo.InvariantCulture);
			return "[" + indexString + "]";
		}

		/// <summary>
		/// Returns the first attribute of the given type on the final named property. The result is
		/// null when the last step is an index or key, or when no such attribute exists.
		/// </summary>
		public static object GetAttribute(object obj, string propertyPath, Type attributeType)
		{
			PropertyChain chain = new PropertyChain(obj, propertyPath);
			if (chain.LastItem.Info != null)
			{
				object[] attributes = chain.LastItem.Info.GetCustomAttributes(attributeType, true);
				if (attributes.Length > 0)
					return attributes[0];
			}
			return null;
		}

		public static object GetProperty(object obj, string path)
		{
			return GetProperty(obj, path, null);
		}

		/// <summary>
		/// A null or empty path returns obj itself, and asking for a different type then throws
		/// instead of converting. A missing link also gives null, so null can mean a null value or
		/// an unreachable one.
		/// </summary>
		public static object GetProperty(object obj, string path, Type type)
		{
			if ((path == null) || (path == String.Empty))
			{
				if (type != null && !type.Equals(obj.GetType()))
				{
					throw new NotImplementedException("type conversion for null paths");
				}
				return obj;
			}

			PropertyChain chain = new PropertyChain(obj, path);
			if (chain.HasMissingLinks)
			{
				return null;
			}

			return chain.LastItem.GetProperty(type);
		}

		/// <summary>
		/// For a one-level path this returns obj; otherwise it returns the container of the last
		/// step, so "A.B" gives the value of A.
		/// </summary>
		public static object GetPropertyParent(object obj, string path)
		{
			PropertyChain chain = new PropertyChain(obj, path);
			if (chain.Chain.Count <= 1)
				return obj;
			return chain.LastItem.Object;
		}

		private static void _setProperty(PropertyChain.PropertyLevel item, double rank, params object[] args)
		{
			object val = args[0];
			item.SetProperty(val);
		}

		/// <summary>
		/// Writes newvalue to every target and reports whether the last level carries
		/// PeerModifierAttribute. It returns the value read back, converted to newvalue's type, so
		/// the caller sees what was stored after conversion. If a write fails partway through a
		/// range, earlier targets keep their new values, later ones are skipped, and peerModifier
		/// is false.
		/// </summary>
		public static object SetProperty(object obj, string path, object newvalue, out bool peerModifier)
		{
			PropertyChain chain = new PropertyChain(obj, path);
			// As with GetProperty, a null link gives null and nothing is written; in a range, only
			// the targets behind a null link are skipped.
			if (chain.HasMissingLinks && !chain.HasMultipleTargets)
			{
				peerModifier = false;
				return null;
			}
			try {
				chain.IterateThroughTargets(_setProperty, newvalue);
				peerModifier = chain.LastItem.IsPeerModifier;
			}
			catch(Exception) { peerModifier = false; }
			// For a ranged last level, LastItem is the range step itself, so the read-back returns
			// the element at ListIndex; for "A.[0:2]" that is element 0.
			return chain.LastItem.GetProperty(newvalue == null ? null : newvalue.GetType());
		}

		public static object SetProperty(object obj, string path, object newvalue)
		{
			bool dummy;
			return SetProperty(obj, path, newvalue, out dummy);
		}

		/// <summary>
		/// Any failure while building the chain gives false.
		/// </summary>
		public static bool IsPeerModifier(object obj, string path)
		{
			try {
				PropertyChain chain = new PropertyChain(obj, path);
				return chain.LastItem.IsPeerModifier;
			}
			catch(Exception) {}
			return false;
		}

		/// <summary>
		/// True only for a reachable non-null value; a property that exists but holds null counts
		/// as absent.
		/// </summary>
		public static bool Exists(object obj, string path)
		{
			try
			{
				object ret = GetProperty(obj, path);
				return ret != null;
			}
			catch (Exception) { return false; }
		}

		/// <summary>
		/// Wraps any list-like object by looking up its methods by name once, in the constructor. A
		/// type without one of these methods leaves that MethodInfo null.
		/// </summary>
		public class GenericList
		{
			private MethodInfo getCount;
			private MethodInfo getItem;
			private MethodInfo insertItem;
			private MethodInfo removeAt;
			private object list;

			public GenericList(object list)
			{
				Type type = list.GetType();
				this.list = list;
				getCount = type.GetMethod("get_Count");
				getItem = type.GetMethod("get_Item");
				insertItem = type.GetMethod("Insert");
				removeAt = type.GetMethod("RemoveAt");
			}

			public int Count
			{
				get { return (int) getCount.Invoke(list, new object[]{}); }
			}

			public object GetItem(int index)
			{
				return getItem.Invoke(list, new object[] {index});
			}

			public void Insert(int insertPos, object item)
			{
				insertItem.Invoke(list, new object[] {insertPos, item});
			}

			public void RemoveAt(int index)
			{
				 removeAt.Invoke(list, new object[] {index});
			}

			/// <summary>
			/// Compares by reference, so value-type items never match: GetItem boxes a new copy on
			/// every call, and a boxed 3 will not equal another boxed 3.
			/// </summary>
			public int IndexOf(object obj)
			{
				int count = Count;
				for (int ix = 0; ix < count; ++ix)
				{
					object item = GetItem(ix);
					if (item == obj)
						return ix;
				}
				return -1;
			}
		}
	}
}
