/*
 * Plain data holders shared by the rest of the program: a tag with a count, the arguments parsed
 * from one multimedia tag together with its regex match, a media definition pairing a URL pattern
 * with two templates, a calendar marker pairing a background colour with a pattern, and the tag
 * cloud sizing mode.
 */
using System.Drawing;
using System.Text.RegularExpressions;

namespace VALMELIN
{
	/// <summary>
	/// タグ名と件数（ListupTagsFromDiaryIDでは relation.rowid）
	/// </summary>
	public class TagData
	{
		public string name;
		public int count;

		public TagData(string name, int count)
		{
			this.name = name;
			this.count = count;
		}
	}

	/// <summary>
	/// マルチメディアタグの引数
	/// </summary>
	public class MediaPar
	{
		public string url = string.Empty;
		public string name = string.Empty;
		public string image = string.Empty;
		public string text = string.Empty;
		public string width = string.Empty;
		public string height = string.Empty;
		public string max_width = string.Empty;
		public string max_height = string.Empty;
		public string float_side = string.Empty;
		public string template = string.Empty;
		public Match match;
	}

	/// <summary>
	/// マルチメディアの定義（URLのパターンと雛形）
	/// </summary>
	public class MediaDef
	{
		public string pattern;
		public string template_with = string.Empty;
		public string template_without = string.Empty;
		/// <summary>
		/// The pattern string and this compiled Regex are separate fields, and nothing in this
		/// class keeps the two in step.
		/// </summary>
		public Regex rex;
	}

	/// <summary>
	/// カレンダーのマーカー（本文に一致した日の背景色）
	/// </summary>
	public class MarkParameter
	{
		public Color bg;
		public string pattern;
		public Regex rex;
	}

	/// <summary>
	/// タグクラウドの文字の大きさの付け方
	/// </summary>
	public enum CloudType : int
	{
		/// <summary>
		/// The explicit values fix each member's number, so adding or reordering members does not
		/// change what a stored int converts back to.
		/// </summary>
		Linear = 0,
		Logarithm = 1
	}
}
