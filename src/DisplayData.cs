/*
 * Holds one displayed page's state: its mode, query strings, title, regexes and how to restore its
 * scroll. BrowserClass pushes these onto history and reads scroll, scr_x, scr_y and scr_p when
 * restoring a page.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VALMELIN
{
	public class DisplayData
	{
		public DispMode mode;
		public bool reverse;
		public ScrollMode scroll;
		public int scr_x;
		/// <summary>
		/// Pixel offset in Body mode; in Id mode it is the number in a "pn" element id, with -1
		/// meaning none.
		/// </summary>
		public int scr_y;
		public string scr_p;
		public string basic_query;
		public string query;
		public string keyword;
		public string title;
		public List<Regex> regexps;

		public DisplayData()
		{
			this.mode = DispMode.通常;
			this.reverse = false;
			this.scroll = ScrollMode.None;
			this.scr_x = this.scr_y = 0;
			this.basic_query = this.query = this.keyword = Constants.NLSPC;
			this.title = Constants.UNTITLED;
			this.regexps = null;
		}

		/// <summary>
		/// The regex list is new but holds the same Regex objects, and a null list stays null.
		/// </summary>
		public DisplayData Copy()
		{
			DisplayData data = new DisplayData();
			data.mode = mode;
			data.scroll = scroll;
			data.scr_x = scr_x;
			data.scr_y = scr_y;
			data.scr_p = scr_p;
			data.basic_query = basic_query;
			data.query = query;
			data.keyword = keyword;
			data.title = title;
			if (regexps != null)
			{
				data.regexps = new List<Regex>();
				data.regexps.AddRange(regexps.ToArray());
			}
			return data;
		}
	}
}
