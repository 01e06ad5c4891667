// Stand-in for the Azuki editor control (Sgry.Azuki.Highlighter): highlighters.
// Only the members VALMELIN calls. The TextBox behind AzukiControl draws no colours,
// so a highlighter here only keeps the rules it was given.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Sgry.Azuki.Highlighter
{
	/// <summary>What AzukiControl.Highlighter accepts.</summary>
	public interface IHighlighter { }

	public static class Highlighters
	{
		/// <summary>The XML/HTML highlighter (Source and Define editors).</summary>
		public static readonly IHighlighter Xml = new XmlHighlighter();

		sealed class XmlHighlighter : IHighlighter { }
	}

	/// <summary>Highlighter built from keyword, enclosure, line and regex rules.</summary>
	public class KeywordHighlighter : IHighlighter
	{
		/// <summary>One rule as it was added.</summary>
		internal sealed class Rule
		{
			public string[] Keywords;
			public string Open, Close;
			public Regex Regex;
			public CharClass[] Classes;
			public bool MultiLine, IgnoreCase;
			public char EscapeChar;
		}

		internal List<Rule> Rules { get; } = new List<Rule>();

		public bool HighlightsNumericLiterals { get; set; } = true;

		public void AddKeywordSet(string[] keywords, CharClass klass, bool ignoreCase)
		{
			Rules.Add(new Rule { Keywords = keywords, Classes = new[] { klass }, IgnoreCase = ignoreCase });
		}

		public void AddEnclosure(string openToken, string closeToken, CharClass klass, bool multiLine)
		{
			Rules.Add(new Rule { Open = openToken, Close = closeToken, Classes = new[] { klass }, MultiLine = multiLine });
		}

		public void AddEnclosure(string openToken, string closeToken, CharClass klass, bool multiLine, char escapeChar, bool ignoreCase)
		{
			Rules.Add(new Rule { Open = openToken, Close = closeToken, Classes = new[] { klass }, MultiLine = multiLine, EscapeChar = escapeChar, IgnoreCase = ignoreCase });
		}

		/// <summary>Colours from the start sequence to the end of the line.</summary>
		public void AddLineHighlight(string startSequence, CharClass klass, bool ignoreCase)
		{
			Rules.Add(new Rule { Open = startSequence, Classes = new[] { klass }, IgnoreCase = ignoreCase });
		}

		/// <summary>Colours the whole match.</summary>
		public void AddRegex(Regex regex, CharClass klass)
		{
			Rules.Add(new Rule { Regex = regex, Classes = new[] { klass } });
		}

		/// <summary>Colours groups 1..n with classes[0..n-1].</summary>
		public void AddRegex(Regex regex, CharClass[] groupClasses)
		{
			Rules.Add(new Rule { Regex = regex, Classes = groupClasses });
		}
	}
}
