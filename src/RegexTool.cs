/*
 * Turns search text with an optional leading "@letters" prefix into Regex objects and an SQL
 * condition. ParseSearchText fills a DisplayData's regexps and basic_query according to its mode,
 * and CreateQuery then wraps basic_query with a date condition and a sort order. The SQL function
 * regexps(content) tests each row against the static RegexTool.regexps list, so that list has to
 * hold the right regexes when the query runs. CombineRegex merges a list into one Regex for
 * highlighting, and InsertOption toggles option letters in a combo box's prefix.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VALMELIN
{
	/// <summary>
	/// 検索テキスト（@オプション 本文）を正規表現とSQL条件に変換する
	/// </summary>
	public static class RegexTool
	{
		/// <summary>
		/// SQL関数 regexps(content) が照合する正規表現（Databaseが問い合わせの直前にセットする）
		/// </summary>
		public static List<Regex> regexps;

		private static Regex rex_option = new Regex(@"^@([rnwqismba]+)(\s+|$)", RegexOptions.IgnoreCase);
		/// <summary>
		/// Two or three &lt; or &gt; followed by braces, whose content ends at the first } not
		/// preceded by a backslash.
		/// </summary>
		private const string PTN_MEDIA = @"(<{2,3}|>{2,3})\{.+?(?<!\\)\}";

		/// <summary>
		/// 先頭の「@オプション 」を取り除き、既定のオプションに続けて返す
		/// </summary>
		private static string SplitOption(string text, string implicit_options, out string options)
		{
			Match m = rex_option.Match(text);
			// Implicit options go first so explicit ones come later and win in IsRegexOption; with
			// no prefix the match is empty, m.Length is 0 and the whole text is returned.
			options = ((implicit_options ?? string.Empty) + m.Groups[1].Value).ToLower();
			return text.Substring(m.Length);
		}

		/// <summary>
		/// r（正規表現）とn（通常表現）のうち後に指定した方を採る
		/// </summary>
		private static bool IsRegexOption(string options)
		{
			// For "rin" r is at 0 and n at 2, so the text is plain; with neither letter both sides
			// are -1 and the result is false.
			return options.LastIndexOf('r') > options.LastIndexOf('n');
		}

		private static Regex NewRegex(string pattern, string options)
		{
			RegexOptions ro = RegexOptions.None;
			foreach (char c in options)
			{
				switch (c)
				{
					case 'i': ro |= RegexOptions.IgnoreCase; break;
					case 's': ro |= RegexOptions.Singleline; break;
					case 'm': ro |= RegexOptions.Multiline; break;
					case 'b': ro |= RegexOptions.RightToLeft; break;
				}
			}
			if (!IsRegexOption(options))
				pattern = options.Contains("w") ? string.Join(".*?", pattern.Split('*').Select(Regex.Escape)) : Regex.Escape(pattern);
			// A match that runs longer than regex_timeout seconds throws
			// RegexMatchTimeoutException.
			return new Regex(pattern, ro, TimeSpan.FromSeconds(PrefTool.regex_timeout));
		}

		/// <summary>
		/// 正規表現を作る（不正ならnull）
		/// </summary>
		public static Regex CreateRegex(string text)
		{
			return CreateRegex(text, null);
		}
		public static Regex CreateRegex(string text, string options)
		{
			try
			{
				string pattern = SplitOption(text, options, out options);
				return NewRegex(pattern, options);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// 検索テキストが正規表現として扱われるか
		/// </summary>
		public static bool IsRegex(string text)
		{
			// Unlike CreateRegex(text), this applies the search_implicit defaults.
			SplitOption(text, PrefTool.search_implicit, out string options);
			return IsRegexOption(options);
		}

		/// <summary>
		/// modeとkeywordから regexps と basic_query を作る
		/// </summary>
		public static bool ParseSearchText(DisplayData data)
		{
			Regex rex;
			data.regexps = new List<Regex>();
			switch (data.mode)
			{
				case DispMode.検索:
					try
					{
						string body = SplitOption(data.keyword, PrefTool.search_implicit, out string options);
						// With q, quoted phrases stay whole: "a b" c gives the words "a b" and c.
						// Each word gets its own Regex and RegexpsFunction needs all of them, so
						// the words are combined with AND.
						foreach (Match m in Regex.Matches(body, options.Contains("q") ? "\"(?<w>.+?)\"|(?<w>\\S+)" : "(?<w>\\S+)"))
						{
							data.regexps.Add(NewRegex(m.Groups["w"].Value, options));
						}
						// Reverse switches CreateQuery to oldest first.
						if (options.Contains("a"))
							data.reverse = true;
					}
					catch
					{
						return false;
					}
					// Text holding only options yields no words and fails.
					if (data.regexps.Count == 0)
						return false;
					break;
				case DispMode.タグ:
					data.basic_query = "id in (select d_id from relation natural inner join tags where name=" + Database.SQLiteString(data.keyword) + ")";
					// Tag search uses SQL alone and returns before basic_query would be replaced
					// by regexps(content).
					return true;
				case DispMode.見出し:
					if ((rex = CreateRegex(string.Format(Constants.PTN_CAPT, data.keyword))) == null)
						return false;
					data.regexps.Add(rex);
					break;
				case DispMode.メディア:
					// "@r " forces regex handling whatever the implicit options say.
					data.regexps.Add(CreateRegex("@r " + PTN_MEDIA));
					break;
				default:
					return false;
			}
			data.basic_query = "regexps(content)";
			return true;
		}

		/// <summary>
		/// basic_query から query を作る
		/// </summary>
		public static void CreateQuery(DisplayData data, string sqlDateCond = "")
		{
			// The date condition is appended with no separator, so it has to bring its own leading
			// space and connector; without reverse, newest entries come first.
			data.query = "where " + data.basic_query + sqlDateCond + " order by date " + (data.reverse ? "asc" : "desc");
		}

		/// <summary>
		/// 検索強調のため regexps をひとつにまとめる
		/// </summary>
		public static Regex CombineRegex(DisplayData data)
		{
			if (data.regexps == null || data.regexps.Count == 0)
				return null;
			if (data.regexps.Count == 1)
				return data.regexps[0];
			try
			{
				// Each Regex is wrapped in an inline group carrying its i, s and m options, for
				// example "(?i:foo)|(?:bar)"; RightToLeft has no inline form and is dropped.
				return new Regex(string.Join("|", data.regexps.Select(r =>
					"(?" + ((r.Options & RegexOptions.IgnoreCase) != 0 ? "i" : "") + ((r.Options & RegexOptions.Singleline) != 0 ? "s" : "")
					+ ((r.Options & RegexOptions.Multiline) != 0 ? "m" : "") + ":" + r.ToString() + ")")),
					RegexOptions.None, TimeSpan.FromSeconds(PrefTool.regex_timeout));
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// 置換テキストの \n \r \t \\ を文字にする
		/// </summary>
		public static string ConvertSpecialCharacter(string text)
		{
			// "\n", "\r", "\t" and "\\" become their characters; any other backslash sequence is
			// left as typed.
			return Regex.Replace(text, @"\\([nrt\\])", m =>
			{
				switch (m.Groups[1].Value)
				{
					case "n": return "\n";
					case "r": return "\r";
					case "t": return "\t";
					default: return "\\";
				}
			});
		}

		/// <summary>
		/// ボックスの「@オプション 」にオプション文字を加える（既にあれば外す）
		/// </summary>
		public static bool InsertOption(ComboBox box, CommandType type)
		{
			string name = type.ToString();
			if (!name.StartsWith("InsertOption_"))
				return false;
			// The last character of the command's name is taken as the option letter.
			char c = name[name.Length - 1];

			string text = box.Text;
			int start = box.SelectionStart, length = box.SelectionLength;
			Match m = rex_option.Match(text);
			string options = m.Groups[1].Value.ToLower();
			if (options.IndexOf(c) >= 0)
				options = options.Replace(c.ToString(), string.Empty);
			else
			{
				// r and n exclude each other, so adding one removes the other.
				if (c == 'r' || c == 'n')
					options = options.Replace(c == 'r' ? "n" : "r", string.Empty);
				options += c;
			}
			string head = options.Length > 0 ? "@" + options + " " : string.Empty;
			box.Text = head + text.Substring(m.Length);
			// The selection moves by the change in prefix length and is kept past the new prefix:
			// text "@i foo" with caret 5, adding w gives head "@iw ", so 5 - 3 + 4 = 6.
			box.SelectionStart = Math.Max(head.Length, start - m.Length + head.Length);
			box.SelectionLength = length;
			return true;
		}
	}

	/// <summary>
	/// SQL関数 regexps(content)：本文が RegexTool.regexps のすべてに一致すれば1
	/// </summary>
	[SQLiteFunction(Name = "regexps", Arguments = 1, FuncType = FunctionType.Scalar)]
	public class RegexpsFunction : SQLiteFunction
	{
		public override object Invoke(object[] args)
		{
			List<Regex> list = RegexTool.regexps;
			string content = args[0] as string;
			// A null list, an empty list or a non-string value gives false; otherwise every Regex
			// must match.
			return list != null && list.Count > 0 && content != null && list.TrueForAll(r => r.IsMatch(content));
		}
	}
}
