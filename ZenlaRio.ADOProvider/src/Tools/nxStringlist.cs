/*
 * Holds a list of trimmed strings that is loaded from or rendered to text split on line or comma
 * separators. It looks up and sets name=value entries by case-insensitive name. The constructor
 * chosen decides whether the input is split as lines or as a comma list.
 */
using System;

namespace ZenlaRio.Tools
{
	[CoverageExclude]
	public class nxStringlist
	{
		protected string[] fList;
		/// <summary>
		/// Used as a set of characters when splitting, so each '\n' and each '\r' ends an item and
		/// "a\r\nb" yields "a", "", "b". When rendering, the whole two-character string follows
		/// each item.
		/// </summary>
		protected string fSeparator = "\n\r";
		protected string fCommaSeparator = ",";

		public nxStringlist(string astring)
		{
			Text = astring;
		}
		public nxStringlist(string astring, string aseparator)
		{
			fCommaSeparator = aseparator;
			CommaText = astring;
		}
		public string CommaSeparator
		{
			get { return fCommaSeparator; }
			set { fCommaSeparator=value; }
		}
		public  string CommaText
		{
			 get
			 {
				string routput = "";
				// Each item is followed by the separator, including the last, so the items a and b
				// render as "a,b,".
				for (int i = 0; i < fList.Length; i++)
				{
					routput = routput + fList[i] + fCommaSeparator;
				}

				return routput;
			 }
			 set
			{
				// A null value empties the list instead of throwing.
				if (value != null)
				{
					fList = value.Split(fCommaSeparator.ToCharArray());
					for (int i = 0; i < fList.Length; i++)
					{
						fList[i] = fList[i].Trim();
					}
				}
				else
				{
					fList = new string[0];
				}
			}
		}

		public  string Text
		{
			get
			{
				string routput = "";
				for (int i = 0; i < fList.Length; i++)
				{
					routput = routput.Insert(routput.Length, fList[i] + fSeparator);
				}

				return routput;
			}
			set
			{
				// Unlike CommaText, a null value here makes Split throw NullReferenceException.
				fList = value.Split(fSeparator.ToCharArray());

				for (int i = 0; i < fList.Length; i++)
				{
					fList[i] = fList[i].Trim();
				}
			}
		}

		public void SetValue(string aName, string aValue)
		{
			for (int i = 0; i < fList.Length; i++)
			{
				// j is the index just past the first '=', so 0 means the entry has no '=' and is
				// skipped.
				int j = fList[i].IndexOf("=") + 1;
				if (j > 0)
				{
					string l_n = fList[i].Substring(0, j - 1).Trim();

					if (l_n.ToUpper() == aName.ToUpper())
					{
						// The matched entry is replaced whole and takes aName's casing.
						fList[i] = aName + "=" + aValue;
						return;
					}
				}
			}
			// With no matching name, name=value is appended to the list.
			Array.Resize(ref fList, fList.Length + 1);
			fList[fList.Length - 1] = aName + "=" + aValue;
		}
		public string Value(string aName)
		{
			// Returns the trimmed value of the first entry whose name matches, so "Port = 42"
			// gives "42" for "PORT". Returns null when no entry matches.
			for (int i = 0; i < fList.Length; i++)
			{
				int j = fList[i].IndexOf("=") + 1;
				if (j > 0)
				{
					string l_n = fList[i].Substring(0, j - 1).Trim();
					string l_v = fList[i].Substring(j, (fList[i].Length - j)).Trim();

					if (l_n.ToUpper() == aName.ToUpper())
						return l_v;
				}
			}

			return null;
		}
		public string Value(string aName, string aDefault)
		{
			string lValue;
			lValue = Value(aName);
			if (lValue != null)
			{
				return lValue;
			}
			else
			{
				return aDefault;
			}
		}
		public int Value(string aName, int aDefault)
		{
			string lValue;
			lValue = Value(aName);
			if (lValue == null)
			{
				return aDefault;
			}
			try
			{
				// A value that is not a valid integer, such as "abc" or a number beyond Int32's
				// range, gives aDefault.
				return Convert.ToInt32(lValue);
			}
			catch
			{
				return aDefault;
			}
		}
	}
}
