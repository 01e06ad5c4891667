/*
 * Copies an EditorSet's font, display switches, margins and colours onto an Azuki editor control,
 * then picks highlighting by the kind of content being edited. The colour scheme is set before the
 * highlighter because the highlighter setup reads it. ChangeWordWrap switches wrapping alone on a
 * control that is already styled.
 */
using System.Drawing;
using System.Windows.Forms;
using Sgry.Azuki;
using Sgry.Azuki.WinForms;
using Sgry.Azuki.Highlighter;

namespace VALMELIN {
	public class AzukiTool {
		/// <summary>
		/// プロパティ設定をあずきコントロールに反映します
		/// </summary>
		/// <param name="eset">エディタの現在の設定値</param>
		public static void SetStyle(AzukiControl azuki, EditorSet eset) {
			//メインプロパティ
			azuki.Font = new Font(eset.font_name, eset.font_size);
			/*単語記号＝半角全角空白と予約記号 */
			azuki.DrawsSpace = azuki.DrawsFullWidthSpace = false;
			azuki.HRulerIndicatorType = HRulerIndicatorType.Segment;
			/*編集エリアのプロパティ設定 */
			azuki.DrawsEolCode = eset.sw_eol;
			azuki.DrawsEofMark = eset.sw_eof;
			azuki.DrawsTab = eset.sw_tab;
			azuki.HighlightsCurrentLine = eset.sw_ul;
			azuki.ShowsDirtBar = eset.sw_dirt;
			azuki.HighlightsMatchedBracket = eset.sw_bra;
			azuki.ShowsHRuler = eset.sw_ruler;
			azuki.ShowsLineNumber = eset.sw_lnum;
			azuki.MarksUri = eset.sw_url;
			/*折り返しメニュー */
			azuki.ShowsHScrollBar = !eset.sw_wrap;
			// Same wrap rule as ChangeWordWrap, but without the width reset and repaint it does.
			azuki.ViewType = eset.sw_wrap ? ViewType.WrappedProportional : ViewType.Proportional;
			/*レイアウトメニュー */
			azuki.AutoIndentHook = eset.sw_indt ? AutoIndentHooks.CHook : AutoIndentHooks.GenericHook;
			azuki.ScrollsBeyondLastLine = false;
			azuki.LeftMargin = eset.sp_left;
			azuki.TopMargin = eset.sp_top;
			azuki.LinePadding = eset.sp_line;
			azuki.TabWidth = eset.sp_tab;
			//色メニュー
			azuki.ColorScheme = new ColorScheme();
			azuki.ColorScheme.BackColor = eset.text.bg;
			azuki.ColorScheme.ForeColor = eset.text.fg;
			azuki.ColorScheme.SelectionBack = eset.select.bg;
			azuki.ColorScheme.SelectionFore = eset.select.fg;
			azuki.ColorScheme.LineNumberBack = eset.number.bg;
			azuki.ColorScheme.LineNumberFore = eset.number.fg;
			azuki.ColorScheme.MatchedBracketBack = eset.bracket.bg;
			azuki.ColorScheme.MatchedBracketFore = eset.bracket.fg;
			azuki.ColorScheme.HRulerIndicator = eset.col_indct;
			azuki.ColorScheme.EolColor = eset.col_eol;
			azuki.ColorScheme.EofColor = eset.col_eof;
			azuki.ColorScheme.HighlightColor = eset.col_ul;
			azuki.ColorScheme.DirtyLineBar = eset.col_dirt;
			// Text marked with Constants.FIND_MARK gets a col_find background; URI marks get a
			// wavy underline with a transparent colour.
			azuki.ColorScheme.SetMarkingDecoration(Constants.FIND_MARK, new BgColorTextDecoration(eset.col_find));
			azuki.ColorScheme.SetMarkingDecoration(Marking.Uri,
				new UnderlineTextDecoration(LineStyle.Waved, Color.Transparent));
			//最後に編集設定
			switch (eset.editContent) {
			case EditContent.Diary:
				// Diary content is highlighted by a UserHighlighter only when
				// PrefTool.edit_highlight is set; otherwise the highlighter is null.
				azuki.Highlighter = PrefTool.edit_highlight ? new UserHighlighter(eset.highlights, azuki.ColorScheme) : null;
				break;
			// Source and Define share the XML highlighter, and Source is also made read-only.
			case EditContent.Source:
			case EditContent.Define:
				if (eset.editContent == EditContent.Source) {
					azuki.IsReadOnly = true;
				}
				azuki.Highlighter = Highlighters.Xml;
				// Each highlight entry in eset has its fg and bg overwritten with the scheme's
				// plain colours before its class colour is registered, so the entries in the
				// settings object change too.
				foreach(var itm in eset.highlights) {
					itm.fg = azuki.ColorScheme.ForeColor;
					itm.bg = azuki.ColorScheme.BackColor;
					azuki.ColorScheme.SetColor(itm.klass, itm.ForeColor, itm.BackColor);
				}
				break;
			}
		}
		/// <summary>
		/// 折り返しの設定を切り替えます。
		/// </summary>
		public static void ChangeWordWrap(AzukiControl azuki, bool wordWrap) {
			azuki.ShowsHScrollBar = !wordWrap;
			azuki.ViewType = wordWrap ? ViewType.WrappedProportional : ViewType.Proportional;
			// Resets the view width to the client width and recomputes the scrollbar range so the
			// new layout is measured before the repaint.
			azuki.ViewWidth = azuki.ClientSize.Width;
			azuki.UpdateScrollBarRange();
			azuki.Invalidate();
		}
	}
}
