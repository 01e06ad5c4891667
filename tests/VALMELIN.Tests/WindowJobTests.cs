/*
 * Exercises the calendar popup, the options dialog, the define file editor and the page source
 * view through the main window. It then checks the rules beneath them directly: annual day
 * matching, DefTool writing and reading the define file, and PrefTool and Database keeping option
 * values. The window tests share helpers that open an editor by a command, wait until exactly one
 * EditWindow is visible, and close it again. The calendar is driven by calling its OnMouseUp with
 * a label as sender. Private controls are found by field name through TestEnv, and a modal dialog
 * is answered by TestEnv.Answer queued before the action that opens it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Sgry.Azuki.WinForms;
using Xunit;

namespace VALMELIN.Tests
{
	/// <summary>JOBS.md 10, 11, 12, 14: the calendar popup, the options dialog, the define file editor and the source view, then the rules they rest on.</summary>
	public class WindowJobTests
	{
		static T Get<T>(object o, string name) => TestEnv.Get<T>(o, name);
		static List<EditWindow> Editors(MainWindow w) => Get<List<EditWindow>>(w, "edwins");
		static AzukiControl Editor(EditWindow ed) => Get<AzukiControl>(ed, "Editor");
		static string Page() => File.ReadAllText(PrefTool.path_file_html);
		/// <summary>
		/// Matches an item by the object in its Tag, a CommandType for toolbar and option commands;
		/// the overload below matches by text instead, for the calendar's menu.
		/// </summary>
		static ToolStripItem Item(ToolStripItemCollection items, object tag) => items.Cast<ToolStripItem>().First(i => tag.Equals(i.Tag));
		static ToolStripItem Item(ToolStripItemCollection items, Func<string, bool> text) => items.Cast<ToolStripItem>().First(i => text(i.Text));

		/// <summary>The option menu item of the main window's option button.</summary>
		static void OptionMenu(MainWindow w, CommandType c) => Item(Get<ToolStripSplitButton>(w, "OptionButton").DropDownItems, c).PerformClick();

		/// <summary>Clicks the edit window's toolbar button that carries the command.</summary>
		static void Click(EditWindow ed, CommandType c)
		{
			// ToolBars[0] is the edit window's first toolbar; the button must be enabled, because
			// PerformClick on a disabled item does nothing and the test would go on unaware.
			var item = Item(Get<ToolStrip[]>(ed, "ToolBars")[0].Items, c);
			Assert.True(item.Enabled, c + " is disabled");
			item.PerformClick();
		}

		/// <summary>A mouse button released over a label of the calendar, as the window system hands it on.</summary>
		static void Mouse(CalendarWindow cal, Label label, MouseButtons b, int x = 2) => TestEnv.Call(cal, "OnMouseUp", label, new MouseEventArgs(b, 1, x, 2, 0));

		static EditWindow WaitEditor(MainWindow w)
		{
			// Waits for exactly one visible editor in the main window's list; these tests keep no
			// more than one open at a time.
			TestEnv.Pump(() => Editors(w).Count == 1 && Editors(w)[0].Visible);
			return Editors(w)[0];
		}

		static void CloseEditor(MainWindow w)
		{
			// The Empty check right after Close requires the editor to leave the list at once.
			Editors(w)[0].Close();
			Assert.Empty(Editors(w));
		}

		[Fact]
		public void CalendarPopupFromTheDateBox()
		{
			var win = TestEnv.StartMain("calendar");
			// A template named ## auto is added so the with-template entry has text to insert;
			// {{caret}} should disappear, leaving Weather: followed by a space.
			PrefTool.templates.Add(new Template("## auto", "Weather: {{caret}}"));
			var picker = Get<ToolStripDatePickerEx>(win, "DatePicker").DatePickerEx;
			// Clicking the date box button shows the calendar window kept in the picker's mWin
			// field.
			Get<Button>(picker, "Btn").PerformClick();
			var cal = Get<CalendarWindow>(picker, "mWin");
			Assert.True(cal.Visible);
			var title = Get<Label>(cal, "TitleLabel");
			var menu = Get<ContextMenuStrip>(cal, "cmenu");
			// The calendar opens on the month of the shown page.
			Assert.Equal("2026年1月", title.Text);

			// months and years: the arrows, the year menu (left of the title) and the month menu (right of it)
			Mouse(cal, Get<Label>(cal, "NextMonthLabel"), MouseButtons.Left);
			Assert.Equal("2026年2月", title.Text);
			// x defaults to 2, the title's left part, so this click opens the year menu; the next
			// one passes Width - 2 to reach the month menu.
			Mouse(cal, title, MouseButtons.Left);
			Item(menu.Items, t => t == "2025年").PerformClick();
			Assert.Equal("2025年2月", title.Text);
			Mouse(cal, title, MouseButtons.Left, title.Width - 2);
			Item(menu.Items, t => t == "1月").PerformClick();
			// From 2025年1月, one year forward gives 2026年1月 again.
			Mouse(cal, Get<Label>(cal, "NextYearLabel"), MouseButtons.Left);
			Assert.Equal("2026年1月", title.Text);

			// 2026-01-01 (a Thursday: cell 4) has the diary shown on the page
			var days = Get<Label[]>(cal, "DateLabels");
			// Bold and italic mark the day with a diary; 01-02 has none.
			Assert.True(days[4].Font.Bold && days[4].Font.Italic);
			Assert.False(days[5].Font.Bold);
			// The first tooltip part names the day (元日 for 01-01), and the second carries the
			// diary text.
			Assert.Contains("元日", ((TooltipExContent[])TestEnv.Call(cal, "GetTooltipExContents", days[4]))[0].text);
			string content = Get<Diary[]>(win, "diaries")[0].CONTENT;
			DefTool.calendar_tt_length = content.Length;		// a text as long as the tooltip's length is not cut
			Assert.Equal(content.Trim(), ((TooltipExContent[])TestEnv.Call(cal, "GetTooltipExContents", days[4]))[1].text);

			// right-click: edit that diary, or start a new one with or without the template
			Mouse(cal, days[4], MouseButtons.Right);
			// On a day with a diary the menu has an entry ending in 編集, which opens that diary;
			// its text holds the welcome line.
			Item(menu.Items, t => t.EndsWith("編集")).PerformClick();
			Assert.Contains("VALMELIN へようこそ", Editor(WaitEditor(win)).Text);
			CloseEditor(win);
			Mouse(cal, days[5], MouseButtons.Right);
			// On a day with no diary, the with-template entry starts a new diary for that date,
			// 2026-01-02, filled from the ## auto template.
			Item(menu.Items, t => t.EndsWith("（定型文あり）")).PerformClick();
			Assert.Equal("Weather: ", Editor(WaitEditor(win)).Text);
			Assert.Equal(new DateTime(2026, 1, 2), Editors(win)[0].Diary.DATE.Date);
			CloseEditor(win);
			Mouse(cal, days[6], MouseButtons.Right);
			// The without-template entry starts an empty diary.
			Item(menu.Items, t => t.EndsWith("（定型文なし）")).PerformClick();
			Assert.Equal("", Editor(WaitEditor(win)).Text);
			CloseEditor(win);
			// The popup is hidden by hand before the main window closes.
			cal.Hide();
			win.Close();
		}

		[Fact]
		public void OptionsDialogOkAppliesEveryTab()
		{
			var win = TestEnv.StartMain("options");
			// the define file editor stays open meanwhile: OK must not stumble on it (issue 10)
			OptionMenu(win, CommandType.EditDefineFile);
			WaitEditor(win);
			// Queued before the split button's click, which opens the dialog modally. The asserts
			// below show the pairing: N01 to main_browser_max_normal, C01 to main_browser_popup,
			// C03 to edit_open_immediate, and E01 to search_implicit.
			TestEnv.Answer<PrefWindow>(f =>
			{
				Get<NumericUpDown>(f, "N01").Value = 1;
				Get<CheckBox>(f, "C01").Checked = true;
				Get<CheckBox>(f, "C03").Checked = false;
				Get<TextBox>(f, "E01").Text = "iw";
				var tabs = Get<TabControl>(f, "TC");
				tabs.SelectedIndex = 1;
				// B11, B21 and B31 each add a new row to their tab before its fields are filled: a
				// template, an annual day and a bookmark.
				Get<Button>(f, "B11").PerformClick();
				Get<TextBox>(f, "E11").Text = "## auto";
				Get<AzukiControl>(f, "E12").Text = "Weather: {{caret}}";
				tabs.SelectedIndex = 2;
				Get<Button>(f, "B21").PerformClick();
				Get<TextBox>(f, "E21").Text = "Anniv";
				tabs.SelectedIndex = 3;
				Get<Button>(f, "B31").PerformClick();
				Get<TextBox>(f, "E31").Text = "BM1";
				Get<Button>(f, "GB1").PerformClick();
			});
			// When PerformButtonClick returns, the dialog has closed and its values are in
			// PrefTool, so the asserts need no wait.
			Get<ToolStripSplitButton>(win, "OptionButton").PerformButtonClick();

			Assert.Equal(1, PrefTool.main_browser_max_normal);
			Assert.True(PrefTool.main_browser_popup);
			Assert.False(PrefTool.edit_open_immediate);
			Assert.Equal("iw", PrefTool.search_implicit);
			Assert.Equal(("## auto", "Weather: {{caret}}"), (PrefTool.templates[0].name, PrefTool.templates[0].content));
			Assert.True(PrefTool.EnableAutoTemplate);
			// Only the title was set, so a new annual row should default to month 1, day 1.
			Assert.Equal((1, 1, "Anniv"), (PrefTool.annuals[0].month, PrefTool.annuals[0].day, PrefTool.annuals[0].title));
			Assert.Contains(Get<ToolStripDropDownButton>(win, "BookmarkButton").DropDownItems.Cast<ToolStripItem>(), i => i.Text == "BM1");
			TestEnv.Pump(() => Page().Contains("<span class=\"dayname annual\">Anniv"));	// the page is drawn again
			// The define editor opened before the dialog is still the only one.
			Assert.Single(Editors(win));
			CloseEditor(win);
			win.Close();
		}

		[Fact]
		public void DefineFileEditedSavedReloadedAndRedrawn()
		{
			var win = TestEnv.StartMain("define");
			OptionMenu(win, CommandType.EditDefineFile);
			var ed = WaitEditor(win);
			// The command opens an editor in define mode on the define file's text.
			Assert.Equal(EditContent.Define, ed.editContent);
			var doc = Editor(ed).Document;
			Assert.Equal(FileTool.LoadFile(PrefTool.path_file_define).Trim(), Editor(ed).Text.Trim());
			// Two edits: the date format the page shows, and the empty markers element replaced by
			// one marker on the text VALMELIN with a background colour.
			foreach (var (from, to) in new[] { ("yyyy年M月d日(ddd)", "yyyy/M/d(ddd)"), ("<markers />", "<markers><mk bg=\"#FFC0C0\"><![CDATA[VALMELIN]]></mk></markers>") })
			{
				int at = Editor(ed).Text.IndexOf(from);
				// Replaces the document range from at to at + from.Length with the new text.
				doc.Replace(to, at, at + from.Length);
			}
			// Saving the define file closes its editor, and the page is drawn again with the new
			// date format.
			Click(ed, CommandType.Save);
			Assert.Empty(Editors(win));
			TestEnv.Pump(() => Page().Contains("2026/1/1(Thu)"));
			Assert.Contains("<markers><mk bg=\"#FFC0C0\">", File.ReadAllText(PrefTool.path_file_define));
			Assert.StartsWith("2026/1/1(", DefTool.ConvDateStandard(new DateTime(2026, 1, 1)));
			// the calendar is set up again too: the diary's day carries the new marker
			var picker = Get<ToolStripDatePickerEx>(win, "DatePicker").DatePickerEx;
			Get<Button>(picker, "Btn").PerformClick();
			var cal = Get<CalendarWindow>(picker, "mWin");
			// Cell 4, the day of the 01-01 diary, should take the marker's background, because
			// that diary contains VALMELIN.
			Assert.Equal(ColorTranslator.FromHtml("#FFC0C0").ToArgb(), Get<Label[]>(cal, "DateLabels")[4].BackColor.ToArgb());
			cal.Hide();
			// opened again, the saved file reads back as it was written
			OptionMenu(win, CommandType.EditDefineFile);
			// Reopening compares the file on disk with the editor text, so what is saved must read
			// back the same.
			Assert.Equal(File.ReadAllText(PrefTool.path_file_define), Editor(WaitEditor(win)).Text.Trim());
			CloseEditor(win);
			win.Close();
		}

		[Fact]
		public void PageSourceViewReadOnlyAndSavedAsFile()
		{
			var win = TestEnv.StartMain("source");
			var browser = Get<BrowserClass>(win, "Browser");
			// F10 in the page, as the page's script posts it
			var args = (CoreWebView2WebMessageReceivedEventArgs)Activator.CreateInstance(typeof(CoreWebView2WebMessageReceivedEventArgs),
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { "keydown,false-false-false-F10" }, null);
			TestEnv.Call(browser, "OnWebMessageReceived", browser.CoreWebView2, args);
			var ed = WaitEditor(win);
			Assert.Equal(EditContent.Source, ed.editContent);
			// The title should begin with the program's window title for HTMLソース： followed by the
			// page address.
			Assert.StartsWith(PrefTool.CreateWindowTitle("HTMLソース：" + browser.Source.AbsoluteUri), ed.Text);
			// Line endings are normalised on both sides, so the check does not depend on how the
			// editor stores newlines.
			string html = Page().Replace("\r\n", "\n").Trim();
			Assert.Equal(html, Editor(ed).Text.Replace("\r\n", "\n").Trim());
			Assert.True(Editor(ed).IsReadOnly);

			// Save asks for a file name, then writes the source; the view stays open
			string path = Path.Combine(PrefTool.path_dir_user, "saved.html");
			// The save dialog is found among the open forms by its type name, DialogForm; its file
			// name box is the combo box showing source.HTML, which gets the full path before the
			// dialog is accepted.
			TestEnv.Answer<Form>(f =>
			{
				Descendants(f).OfType<ComboBox>().First(c => c.Text == "source.HTML").Text = path;
				f.AcceptButton.PerformClick();
			}, "DialogForm");
			Click(ed, CommandType.Save);
			Assert.Equal(html, File.ReadAllText(path).Replace("\r\n", "\n").Trim());
			// Unlike the define file editor, saving the source leaves the view open.
			Assert.Single(Editors(win));
			CloseEditor(win);
			win.Close();
		}

		[Fact]
		public void AnnualDayRulesAsTheOptionsDialogSetsThemMarkTheCalendar()
		{
			var win = TestEnv.StartMain("annual");
			var db = Get<Database>(win, "db");
			// Shown modelessly with FirstAction.None, so the test can work the dialog directly,
			// without Answer.
			var pref = new PrefWindow(PrefWindow.FirstAction.None);
			pref.Show();
			Get<TabControl>(pref, "TC").SelectedIndex = 2;
			Assert.False(Get<Button>(pref, "B22").Enabled);		// nothing to duplicate yet
			// the dialog's four kinds: X 月 Y 日, 毎月 Y 日, 第 X Y 曜日, 毎週 Y 曜日
			foreach (var (kind, x, y, title) in new[] { (0, 4, 4, "5/5"), (1, 0, 24, "25th"), (2, 1, 1, "2nd Mon"), (3, 0, 0, "Sun") })
			{
				// M21 takes the kind, and M22 and M23 take zero-based list indexes: (0,4,4) is May
				// 5, (1,0,24) the 25th, (2,1,1) the second Monday, and (3,0,0) Sunday, as the name
				// checks below show.
				Get<Button>(pref, "B21").PerformClick();
				Get<ComboBox>(pref, "M21").SelectedIndex = kind;
				Get<ComboBox>(pref, "M22").SelectedIndex = x;
				Get<ComboBox>(pref, "M23").SelectedIndex = y;
				Get<TextBox>(pref, "E21").Text = title;
			}
			Get<Button>(pref, "GB1").PerformClick();
			// Returns the rule names matching a date, or null; when more than one matches, as on
			// 2026-01-25 (the 25th and a Sunday), the names are joined with Constants.SPCW.
			Func<string, string> name = d => db.IsAnnualDay(DateTime.Parse(d), out string n) ? n : null;
			Assert.Equal("5/5", name("2027-05-05"));
			Assert.Null(name("2026-05-06"));
			Assert.Equal("25th", name("2026-02-25"));
			Assert.Equal("2nd Mon", name("2026-01-12"));
			// 2026-01-12 and 2026-03-09 are the second Mondays of their months.
			Assert.Equal("2nd Mon", name("2026-03-09"));
			Assert.Null(name("2026-01-05"));		// the first Monday
			Assert.Null(name("2026-01-19"));		// the third
			Assert.Equal("Sun", name("2026-01-04"));
			Assert.Equal("25th" + Constants.SPCW + "Sun", name("2026-01-25"));
			// the dialog lists them again as they were set
			pref = new PrefWindow(PrefWindow.FirstAction.None);
			Assert.Equal(new[] { "5 月/5 日", "毎月/25 日", "第 2/月曜日", "毎週/日曜日" },
				Get<ListViewEx>(pref, "LV2").Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + "/" + i.SubItems[1].Text));
			pref.Show();
			Get<TabControl>(pref, "TC").SelectedIndex = 2;
			var lv2 = Get<ListViewEx>(pref, "LV2");
			lv2.Items[0].Selected = false;
			lv2.Items[1].Selected = true;		// clicked: 毎月 has no month to choose
			var click = new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0);
			// Mouse down then up on the list acts as a click and loads the selected row into the
			// combo boxes; M22 is disabled for the 毎月 kind and enabled again once kind 0 is
			// chosen.
			TestEnv.Call(pref, "OnListMouseDown", lv2, click);
			TestEnv.Call(pref, "OnListMouseUp", lv2, click);
			Assert.False(Get<ComboBox>(pref, "M22").Enabled);
			Get<ComboBox>(pref, "M21").SelectedIndex = 0;
			Assert.True(Get<ComboBox>(pref, "M22").Enabled);
			pref.Dispose();

			// the calendar marks them with the define file's colour and names them in the tooltip
			DefTool.calendar_bg_annualday = Color.Khaki;
			var picker = Get<ToolStripDatePickerEx>(win, "DatePicker").DatePickerEx;
			Get<Button>(picker, "Btn").PerformClick();
			var cal = Get<CalendarWindow>(picker, "mWin");
			var days = Get<Label[]>(cal, "DateLabels");		// cell 0 is 2025-12-28
			Assert.Equal(Color.Khaki, days[15].BackColor);		// 01-12
			// 01-13 matches no rule and keeps the plain date background.
			Assert.Equal(DefTool.calendar_bg_date, days[16].BackColor);
			Assert.EndsWith("成人の日" + Constants.SPCW + "2nd Mon", ((TooltipExContent[])TestEnv.Call(cal, "GetTooltipExContents", days[15]))[0].text);
			cal.Hide();
			win.Close();
		}

		[Fact]
		public void DefineFileSavedAndReadBackByDefTool()
		{
			TestEnv.Setup("deftool");
			File.Delete(PrefTool.path_file_define);		// made again from the default one
			DefTool.Setup();
			// Setup then Load rebuild the define file and read it into DefTool's statics.
			DefTool.Load();
			Assert.True(File.Exists(PrefTool.path_file_define));
			// values unlike the defaults in each part of the file, and texts that have to be escaped in it
			DefTool.calendar_bg_annualday = Color.FromArgb(1, 2, 3);
			DefTool.calendar_fg_holiday = Color.DeepPink;		// written by its name, which begins with hex letters
			DefTool.calendar_size_celly = 31;
			DefTool.calendar_tt_upper = true;
			DefTool.calendar_menu_year = new[] { -3, 0, 3 };
			// The marker is stored with a regex built from its pattern; after reading back,
			// Matches checks that the regex was built again from the stored pattern.
			DefTool.calendar_markers.Add(new MarkParameter { bg = Color.FromArgb(9, 8, 7), pattern = "@r ^!!<x>]]>", rex = RegexTool.CreateRegex("@r ^!!<x>]]>") });
			var set = DefTool.editor_sets.Find(x => x.editContent == EditContent.Diary);
			set.font_size = 13;
			set.select.bg = Color.FromArgb(4, 5, 6);
			set.col_find = Color.FromArgb(7, 7, 7);
			set.sw_wrap = false;
			set.sp_tab = 8;
			// Each highlight group has a foreground and a background; pairing a colour with
			// Color.Empty checks that Empty reads back as Empty and not as a zero colour.
			set.highlights.Add(new HighlightParameter("(a)(b)]]>", new[] { Color.FromArgb(1, 1, 1), Color.Empty }, new[] { Color.Empty, Color.FromArgb(2, 2, 2) }));
			// Two outline lines, a search and an exclude marked by exclude:, should read back as
			// two entries in total.
			set.outline_text = "^#.*$\nexclude:^x";
			DefTool.edit_options_media_with = "400 ]]> 300";
			DefTool.browser_link_options_innerfrom = true;
			DefTool.browser_tagcloud_options_letter = 2;
			DefTool.browser_iframe_def.template_without = "<iframe src=\"{{url}}\">";
			DefTool.edited = true;
			// BackupAndSave should leave a .BAK beside the define file and clear edited.
			DefTool.BackupAndSave();
			Assert.True(File.Exists(Path.ChangeExtension(PrefTool.path_file_define, ".BAK")));
			Assert.False(DefTool.edited);

			DefTool.calendar_fg_holiday = Color.Empty;		// to be read again from the file
			DefTool.Setup();
			DefTool.Load();
			// Colours are compared by ToArgb, because Color equality also compares how a colour
			// was made, so a colour read back by value need not equal one made by name.
			Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), DefTool.calendar_bg_annualday.ToArgb());
			Assert.Equal(Color.DeepPink.ToArgb(), DefTool.calendar_fg_holiday.ToArgb());
			Assert.Equal((31, true), (DefTool.calendar_size_celly, DefTool.calendar_tt_upper));
			Assert.Equal(new[] { -3, 0, 3 }, DefTool.calendar_menu_year);
			var mk = DefTool.calendar_markers.Single();
			Assert.Equal(("@r ^!!<x>]]>", Color.FromArgb(9, 8, 7).ToArgb()), (mk.pattern, mk.bg.ToArgb()));
			Assert.Matches(mk.rex, "!!<x>]]>");
			set = DefTool.editor_sets.Find(x => x.editContent == EditContent.Diary);
			Assert.Equal((13f, false, 8), (set.font_size, set.sw_wrap, set.sp_tab));
			Assert.Equal((Color.FromArgb(4, 5, 6).ToArgb(), Color.FromArgb(7, 7, 7).ToArgb()), (set.select.bg.ToArgb(), set.col_find.ToArgb()));
			var h = set.highlights.Last();
			Assert.Equal("(a)(b)]]>", h.pattern);
			Assert.Equal((Color.FromArgb(1, 1, 1).ToArgb(), Color.Empty, Color.Empty, Color.FromArgb(2, 2, 2).ToArgb()),
				(h.fgs[0].ToArgb(), h.fgs[1], h.bgs[0], h.bgs[1].ToArgb()));
			Assert.Equal(2, set.outline_searches.Count + set.outline_excludes.Count);
			Assert.Equal("400 ]]> 300", DefTool.edit_options_media_with);
			Assert.Equal((true, 2), (DefTool.browser_link_options_innerfrom, DefTool.browser_tagcloud_options_letter));
			Assert.Equal("<iframe src=\"{{url}}\">", DefTool.browser_iframe_def.template_without);
			// The media definitions read back with three entries.
			Assert.Equal(3, DefTool.browser_media_defs.Count);
		}

		[Fact]
		public void OptionValuesKeptInTheSettingsFileAndTheDatabase()
		{
			// Only the folder name is kept, to pass as the /USER argument when setting up again.
			string user = Path.GetFileName(TestEnv.Setup("keepopts"));
			var db = new Database();
			// what the options dialog sets, unlike the first settings
			PrefTool.main_browser_popup = PrefTool.main_browser_clear = true;
			PrefTool.main_browser_max_caption = 12;
			PrefTool.extra_browser_path = "/opt/web browser";
			PrefTool.edit_open_immediate = PrefTool.edit_initial_imemode = PrefTool.edit_highlight = false;
			PrefTool.edit_new_lineIndex = PrefTool.edit_send_extra_browser = true;
			PrefTool.search_internet_url = "https://example.org/?q=%s&a=1";
			// The templates include group lines, <<group and >>, with empty content, and a
			// template whose name has a quote and whose content has a newline.
			PrefTool.templates.AddRange(new[] { new Template("<<group", ""), new Template("## it's", "{{now:yyyy}}\n{{caret}}"), new Template(">>", "") });
			// Annual rules of the four kinds, kept as month/day pairs that include zero and
			// negative values, must read back unchanged.
			PrefTool.annuals.AddRange(new[] { new Annual(12, 31, "大晦日"), new Annual(0, 15, "15th"), new Annual(-2, -1, "2nd Mon"), new Annual(0, 0, "Sun") });
			PrefTool.auto_template = false;
			PrefTool.bookmarks_advanced = true;
			PrefTool.save_other |= SaveOther.template | SaveOther.annual | SaveOther.autotemp | SaveOther.advbook;
			db.Close();
			PrefTool.Save();

			// Setting PrefTool up again for the same folder, then opening and closing a database,
			// reads everything back as the next start would.
			PrefTool.SetupPrefPath(new[] { "/" + user });
			Assert.True(PrefTool.Setup(out _));
			new Database().Close();
			Assert.True(PrefTool.main_browser_popup && PrefTool.main_browser_clear);
			Assert.Equal(12, PrefTool.main_browser_max_caption);
			Assert.Equal("/opt/web browser", PrefTool.extra_browser_path);
			Assert.Equal((false, false, false, true, true),
				(PrefTool.edit_open_immediate, PrefTool.edit_initial_imemode, PrefTool.edit_highlight, PrefTool.edit_new_lineIndex, PrefTool.edit_send_extra_browser));
			Assert.Equal("https://example.org/?q=%s&a=1", PrefTool.search_internet_url);
			// Template names and contents read back in order, including the empty ones.
			Assert.Equal(new[] { "<<group|", "## it's|{{now:yyyy}}\n{{caret}}", ">>|" }, PrefTool.templates.Select(t => t.name + "|" + t.content));
			Assert.Equal(new[] { "12/31 大晦日", "0/15 15th", "-2/-1 2nd Mon", "0/0 Sun" }, PrefTool.annuals.Select(a => a.month + "/" + a.day + " " + a.title));
			Assert.False(PrefTool.auto_template);
			Assert.True(PrefTool.bookmarks_advanced);
		}

		/// <summary>
		/// Every control under c, depth first, each one before its children; used to find the file
		/// name box inside the save dialog.
		/// </summary>
		static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
	}
}
