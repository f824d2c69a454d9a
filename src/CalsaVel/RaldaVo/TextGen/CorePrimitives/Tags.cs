/*
 * Holds an ordered set of string tags read from dot-separated text and counts how many given tags
 * it contains. Parsing trims each part, and AddTags drops empty parts and tags already present, so
 * " a. b..a " stores a and b and prints back as "a.b". Matching uses case-sensitive string
 * equality, and TagString replaces the whole set.
 */
using System;
using System.Collections;
using System.Linq;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	public class Tags
	{
        private ArrayList tagList = new ArrayList();

		public Tags() { }
		public Tags(string tags) { AddTags(tags); }

		private string[] ParseTags(string tags)
		{
			// A null string throws here, so every public method taking tag text needs a non-null
			// argument.
			string[] tagArray = tags.Split(new char[] { '.' });
			for (int i = 0; i < tagArray.Length; i++)
				tagArray[i] = tagArray[i].Trim();
			return tagArray;
		}

		public void AddTags(string tags)
		{
			string[] tagArray = ParseTags(tags);
			foreach (string tag in tagArray)
				if (tag != String.Empty && !tagList.Contains(tag))
					tagList.Add(tag);
		}
		public void RemoveTags(string tags)
        {
			string[] tagArray = ParseTags(tags);
			foreach (string tag in tagArray)
			{
				// AddTags never stores duplicates, so removing the first match removes the tag
				// entirely.
				int ix = tagList.IndexOf(tag);
				if ( ix >= 0)
					tagList.RemoveAt(ix);
			}
        }
        
        /// <summary>
        /// Each array entry is counted separately, so repeated filter tags count more than once:
        /// with tag a stored, "a.a" gives 2.
        /// </summary>
        public int CountMatchingTags(string[] tagArray)
        {
			int count = 0;
			foreach (string filterTag in tagArray)
				if (tagList.Contains(filterTag))
					count++;
			return count;
        }

		public bool Contains(string tag)
		{
			if (tagList.Contains(tag))
				return true;
			return false;
		}

		public int CountMatchingTags(string tags)
        {
			string[] tagArray = ParseTags(tags);
			return CountMatchingTags(tagArray);
        }

		public string TagString {
			get { return this.ToString(); }
			set
			{
				tagList.Clear();
				AddTags(value);
			}
		}

		public override string ToString()
		{
			string str = String.Empty;
			foreach (string tag in tagList)
			{
				if (tag != String.Empty)
				{
					if (str == String.Empty)
						str += tag;
					else
						str += "." + tag;
				}
			}
			return str;
		}
	}
}
