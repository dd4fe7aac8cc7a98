using System;
using System.Text;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// Splits SQL text into tokens for NxDataset.FindBaseTableName. Names run over letters,
	/// digits, '_', '$', '#' and '.', so "db.orders" and ".orders" are one token each; quoted text
	/// is one token with its quotes; any other character, ',' among them, is a token of its own.
	/// </summary>
	public class NXTokenizer
	{
		private readonly string fText;
		private int fPos = 0;

		public NXTokenizer(string aText)
		{
			fText = aText ?? "";
		}

		private static bool IsNameChar(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#' || c == '.';
		}

		/// <summary>
		/// The next token, or null at the end of the text.
		/// </summary>
		public string NextToken()
		{
			while (fPos < fText.Length && char.IsWhiteSpace(fText[fPos]))
				fPos++;
			if (fPos >= fText.Length)
				return null;

			int start = fPos;
			char c = fText[fPos++];
			if (c == '"' || c == '\'')
			{
				while (fPos < fText.Length && fText[fPos++] != c) { }
			}
			else if (IsNameChar(c))
			{
				while (fPos < fText.Length && IsNameChar(fText[fPos]))
					fPos++;
			}
			return fText.Substring(start, fPos - start);
		}
	}
}
