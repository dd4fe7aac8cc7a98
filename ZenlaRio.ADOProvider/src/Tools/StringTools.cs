/*
 * Turns byte arrays into hex text and splits carriage-return separated text into a cleaned array
 * of strings.
 */
using System;
using System.Text;

namespace ZenlaRio.Tools
{
    [CoverageExclude]
    public class StringTools
    {
        /// <summary>
        /// Emits two uppercase hex digits per byte, high nibble first. {0x0A, 0xFF} gives "0AFF",
        /// null gives null, and an empty array gives "".
        /// </summary>
        public static String toHex(byte[] b)
        {
            if(b==null) { return null; }
            char[] alpha = { '0', '1', '2', '3', '4', '5', '6', '7', '8',
					'9', 'A', 'B', 'C', 'D', 'E', 'F'};
            StringBuilder sb = new StringBuilder();
            int c;

            for (int i = 0; i < b.Length; i++)
            {
                c = b[i] & 0xFF;
                char ch1 = alpha[c / 16];
                char ch2 = alpha[c % 16];
                sb.Append(ch1);
                sb.Append(ch2);
            }

            return sb.ToString();
        }
		  public static string[] GetStringArray(string astring)
		  {
			  return GetStringArray(astring, null);
		  }

		  public static string[] GetStringArray(string astring, char[] TrimChars)
		  {
			  // An empty string gives null. The split is only on '\r', so the '\n' of a CRLF pair
			  // stays on the next item unless the trim removes it.
			  if (astring == "")
			  {
				  return null;
			  }
			  string[] l;
			  l = astring.Split('\r');

			  CleanList(ref l, TrimChars);

			  return l;
		  }
		  /// <summary>
		  /// Cuts each item at its first NUL unless the NUL is at index 0, and drops items that are
		  /// blank after a whitespace trim. The rest are trimmed with TrimChars, or whitespace when
		  /// it is null, so "a", "", " b\0x" becomes "a", "b". The list is replaced through ref.
		  /// </summary>
		  public static void CleanList(ref string[] aList, char[] TrimChars)
		  {
			  for (int i = 0; i < aList.Length; i++)
			  {
				  int p = aList[i].IndexOf("\0");
				  if (p > 0)
				  {
					  aList[i] = aList[i].Substring(0, p);
				  }

			  }

			  int j = 0;
			  for (int i = 0; i < aList.Length; i++)
			  {
				  if (aList[i].Trim() != "")
				  {
					  j++;
				  }
			  }

			  string[] l2;
			  l2 = new string[j];

			  j = 0;
			  for (int i = 0; i < aList.Length; i++)
			  {
				  if (aList[i].Trim() != "")
				  {
					  l2[j++] = aList[i].Trim(TrimChars);
				  }
			  }

			  aList = l2;
		  }
    }


}
