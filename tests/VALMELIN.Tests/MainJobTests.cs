/*
 * Runs the main window's browsing features end to end: paging, date picking, links, back and
 * forward, searching, the tag, caption, media and edit-history pages, deletion and replace. After
 * those, it tests the history, search-text, holiday and settings rules directly. Each page change
 * goes through Shows, which waits for the WebView2 NavigationCompleted event before the next
 * assertion. The shown diaries are read from the window's private diaries array. StartWithDiaries
 * gives the UI tests a known set of twenty-two diaries. PrefTool's settings are static, so a test
 * that restarts sets them, saves, overwrites and reads them back through SetupPrefPath and Setup.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VALMELIN.Tests
{
	/// <summary>JOBS.md 1-5 through the main window, then the rules they rest on.</summary>
	public class MainJobTests
	{
		static BrowserClass Browser(MainWindow w) => TestEnv.Get<BrowserClass>(w, "Browser");
		static Database Db(MainWindow w) => TestEnv.Get<Database>(w, "db");
		static DisplayHistory History(MainWindow w) => TestEnv.Get<DisplayHistory>(w, "history");
		/// <summary>
		/// SQL dates of the diaries the page shows, in shown order.
		/// </summary>
		static string[] Shown(MainWindow w) => TestEnv.Get<Diary[]>(w, "diaries").Select(d => d.DATE_SQL).ToArray();
		static string Status(MainWindow w, string label) => TestEnv.Get<ToolStripStatusLabel>(w, label).Text;
		static ComboBox SearchBox(MainWindow w) => TestEnv.Get<ToolStripComboBoxEx>(w, "SearchBox").ComboBox;
		/// <summary>
		/// Items are found by the CommandType in their Tag, not by their text.
		/// </summary>
		static ToolStripItem Item(ToolStripItemCollection items, CommandType c) => items.Cast<ToolStripItem>().First(i => c.Equals(i.Tag));
		static ToolStripItem Tool(MainWindow w, CommandType c) => Item(TestEnv.Get<ToolStrip>(w, "CommandBar").Items, c);

		/// <summary>Runs a user's action and waits until the page it asks for is shown.</summary>
		static void Shows(MainWindow w, Action act)
		{
			var core = Browser(w).CoreWebView2;
			bool done = false;
			// Attached before act runs, so a navigation that ends at once is not missed, and
			// removed afterwards, so handlers do not pile up.
			EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> h = (s, e) => done = true;
			core.NavigationCompleted += h;
			act();
			TestEnv.Pump(() => done);
			core.NavigationCompleted -= h;
		}

		static void Click(MainWindow w, CommandType c) => Shows(w, () => Tool(w, c).PerformClick());
		/// <summary>A link the shown page holds: the browser goes to it and the program takes it as its command.</summary>
		static void Link(MainWindow w, string query)
		{
			// The link must already be in the generated page, so a test follows only links the
			// program really offers.
			Assert.Contains("\"http://valmelin/?" + query + "\"", File.ReadAllText(PrefTool.path_file_html));
			Shows(w, () => Browser(w).CoreWebView2.Navigate("http://valmelin/?" + query));
		}
		/// <summary>
		/// Calls the protected OnKeyPress by reflection; '\r' stands for Enter.
		/// </summary>
		static void Key(Control c, char ch) => TestEnv.Call(c, "OnKeyPress", new KeyPressEventArgs(ch));

		/// <summary>The main window on 2025-01-01..20 (even days tagged [even], every fifth with a picture, 12th linking the 15th) and today, beside the first diary.</summary>
		static MainWindow StartWithDiaries(string user)
		{
			var win = TestEnv.StartMain(user);
			for (int n = 1; n <= 20; n++)
			{
				// Example for n = 10: "[even]caption 10\nday10 apple\n<<{pic10.png}"; n = 12 also
				// gets " [[2025-01-15]]".
				string text = (n % 2 == 0 ? "[even]" : "[odd]") + "caption " + n + "\nday" + n + " apple" + (n % 5 == 0 ? "\n<<{pic" + n + ".png}" : "") + (n == 12 ? " [[2025-01-15]]" : "");
				// Id -1 saves a new diary, with its edit time at noon of its own day.
				Assert.True(Db(win).SaveDiary(new Diary(-1, new DateTime(2025, 1, n), new DateTime(2025, 1, n, 12, 0, 0), text)));
			}
			Db(win).SaveDiary(new Diary(DateTime.Today) { CONTENT = "today" });
			// F6 reloads the page, so the diaries saved above are listed.
			Shows(win, () => TestEnv.Call(Browser(win), "OnKeyDownFromJavaScript", "false-false-false-F6"));	// F6
			return win;
		}

		/// <summary>
		/// D(5) gives "2025-01-05".
		/// </summary>
		static string D(int day) => "2025-01-" + day.ToString("00");

		[Fact]
		public void FirstStartMakesUserFolderAndShowsFirstDiary()
		{
			var win = TestEnv.StartMain("start");
			string user = PrefTool.path_dir_user;
			Assert.True(File.Exists(Path.Combine(user, "define.XML")));
			Assert.True(File.Exists(Path.Combine(user, "data", "VALMELIN.DB")));
			Assert.Contains("pn1", File.ReadAllText(Path.Combine(user, "temp.html")));
			win.Close();
			// VALMELIN.XML exists only after the window closes.
			Assert.True(File.Exists(Path.Combine(user, "VALMELIN.XML")));
		}

		[Fact]
		public void SecondStartRestoresWindowToolbarAndSettings()
		{
			var win = TestEnv.StartMain("restart");
			win.Location = new System.Drawing.Point(123, 45);
			win.Size = new System.Drawing.Size(700, 500);
			// Moving the toolbar into the bottom panel stands for dragging it down.
			TestEnv.Get<ToolStripContainer>(win, "TSC").BottomToolStripPanel.Controls.Add(TestEnv.Get<ToolStrip>(win, "CommandBar"));	// dragged down
			PrefTool.main_browser_max_normal = 3;
			PrefTool.startat_display = 0;	// start with the page shown at exit
			SearchBox(win).Text = "ようこそ";
			// This search is the page in view at exit, which startat_display 0 shows again.
			Shows(win, () => Key(SearchBox(win), '\r'));
			win.Close();

			// Overwritten before reading, so the assertions pass only if the values come from the
			// saved file.
			PrefTool.main_win_pos = System.Drawing.Point.Empty;
			PrefTool.main_browser_max_normal = 7;
			// "/" plus the user folder's name selects that folder, as a command-line argument
			// would.
			PrefTool.SetupPrefPath(new[] { "/" + Path.GetFileName(PrefTool.path_dir_user) });
			Assert.True(PrefTool.Setup(out _));
			// Set before the window is made, so async continuations posted through the context run
			// on the UI thread.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			win = new MainWindow(new Database());
			win.Show();
			TestEnv.Pump(() => Browser(win).Source != null && !Browser(win).browser_busy);
			Assert.Equal(new System.Drawing.Point(123, 45), win.Location);
			Assert.Equal(new System.Drawing.Size(700, 500), win.Size);
			Assert.Equal(3, PrefTool.main_browser_max_normal);
			Assert.Same(TestEnv.Get<ToolStripContainer>(win, "TSC").BottomToolStripPanel, TestEnv.Get<ToolStrip>(win, "CommandBar").Parent);
			// The restored search finds only the 2026-01-01 diary.
			Assert.Equal(new[] { "2026-01-01" }, Shown(win));
			Assert.Equal("ようこそ", History(win).NowData.keyword);
			Assert.Equal("ようこそ", SearchBox(win).Text);
			win.Close();
		}

		[Fact]
		public void PageThroughDiaries()
		{
			var win = StartWithDiaries("paging");
			string today = Constants.ConvDateSql(DateTime.Today);
			// Seven diaries to a page, newest first: today, 2026-01-01, then 01-20 down to 01-16.
			Assert.Equal(new[] { today, "2026-01-01", D(20), D(19), D(18), D(17), D(16) }, Shown(win));
			Click(win, CommandType.FirstPage);
			// The first page holds the oldest seven, still listed newest first.
			Assert.Equal(new[] { D(7), D(6), D(5), D(4), D(3), D(2), D(1) }, Shown(win));
			Click(win, CommandType.NextPage);
			// The next page is the seven days after: 01-14 down to 01-08.
			Assert.Equal(D(14), Shown(win)[0]);
			Click(win, CommandType.PrevPage);
			Assert.Equal(D(7), Shown(win)[0]);
			Click(win, CommandType.LastPage);
			Assert.Equal(today, Shown(win)[0]);

			// date typed into the toolbar date box, then picked in the calendar
			var picker = TestEnv.Get<ToolStripDatePickerEx>(win, "DatePicker").DatePickerEx;
			TestEnv.Get<TextBox>(picker, "TY").Text = "2025";
			TestEnv.Get<TextBox>(picker, "TM").Text = "1";
			TestEnv.Get<TextBox>(picker, "TD").Text = "10";
			// Enter in the day box shows the page that ends at 2025-01-10.
			Shows(win, () => Key(TestEnv.Get<TextBox>(picker, "TD"), '\r'));
			Assert.Equal(new[] { D(10), D(9), D(8), D(7), D(6), D(5), D(4) }, Shown(win));
			var cal = TestEnv.Get<Form>(picker, "mWin");
			TestEnv.Call(cal, "SetCalendar", new DateTime(2025, 1, 1));
			// Day cells sit one level down in the calendar; each Tag is a cell index that GetDate
			// turns into its date.
			var day12 = cal.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>())
				.First(l => l.Tag is int i && (DateTime)TestEnv.Call(cal, "GetDate", i) == new DateTime(2025, 1, 12));
			Shows(win, () => TestEnv.Call(day12, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)));
			Assert.Equal(D(12), Shown(win)[0]);
			// that day only: a date link of the page
			Link(win, "to=" + D(15));
			Assert.Equal(new[] { D(15) }, Shown(win));

			// back, forward and the history drop-down
			Click(win, CommandType.GoBack);
			Assert.Equal(D(12), Shown(win)[0]);
			Click(win, CommandType.GoForward);
			Assert.Equal(new[] { D(15) }, Shown(win));
			var hb = TestEnv.Get<ToolStripDropDownButton>(win, "HistoryButton");
			hb.ShowDropDown();
			// The last item is the oldest entry, the first page.
			Shows(win, () => hb.DropDownItems.Cast<ToolStripItem>().Last().PerformClick());	// the oldest: first page
			Assert.Equal(D(7), Shown(win)[0]);
			hb.DropDown.Close();

			// today, and F6 shows a diary written meanwhile
			Click(win, CommandType.FirstPage);
			// PerformButtonClick presses the button part, not the drop-down.
			Shows(win, () => ((ToolStripSplitButton)Tool(win, CommandType.FromToday)).PerformButtonClick());
			Assert.Equal(today, Shown(win)[0]);
			Db(win).SaveDiary(new Diary(DateTime.Today.AddDays(-1)) { CONTENT = "yesterday" });
			Shows(win, () => TestEnv.Call(Browser(win), "OnKeyDownFromJavaScript", "false-false-false-F6"));
			// Yesterday's new diary comes right after today's.
			Assert.Equal(Constants.ConvDateSql(DateTime.Today.AddDays(-1)), Shown(win)[1]);
			win.Close();
		}

		[Fact]
		public void SearchFromSearchBox()
		{
			var win = StartWithDiaries("search");
			var box = SearchBox(win);
			box.Text = "DAY1";
			Shows(win, () => Key(box, '\r'));
			// day1 and day10 to day19 make 11 hits.
			Assert.Equal("11 件", Status(win, "Hit"));
			Assert.Equal("DAY1", PrefTool.search_keywords[0]);

			// the context menu puts @r before the text: a regular expression
			box.Text = @"day1\d";
			box.SelectionStart = box.Text.Length;
			// Although the caret is at the end, the item puts @r at the start.
			Item(box.ContextMenuStrip.Items, CommandType.InsertOption_r).PerformClick();
			Assert.Equal(@"@r day1\d", box.Text);
			Shows(win, () => Key(box, '\r'));
			// day1\d needs a digit after day1, so day1 alone drops out: 10 hits, of which the
			// newest seven are shown.
			Assert.Equal("10 件", Status(win, "Hit"));
			Assert.Equal(new[] { D(19), D(18), D(17), D(16), D(15), D(14), D(13) }, Shown(win));

			// pick the first text again from the history
			Shows(win, () => box.SelectedIndex = 1);
			Assert.Equal("11 件", Status(win, "Hit"));
			Assert.Equal(new[] { "DAY1", @"@r day1\d" }, PrefTool.search_keywords.Take(2));

			// remove it from the history
			box.SelectedIndex = 0;
			// DAY1 is now index 0, so it is the entry removed.
			Item(box.ContextMenuStrip.Items, CommandType.RemoveSearchText).PerformClick();
			Assert.Equal(new[] { @"@r day1\d" }, PrefTool.search_keywords);
			Assert.Equal(1, box.Items.Count);
			win.Close();
		}

		[Fact]
		public void TagCaptionMediaHistoryAndQueryPages()
		{
			var win = StartWithDiaries("pages");
			Link(win, "tag=even&date=2025-01-20");
			// Seven of the ten days tagged [even], counting back from 01-20.
			Assert.Equal(new[] { D(20), D(18), D(16), D(14), D(12), D(10), D(8) }, Shown(win));
			Assert.Equal("10 件", Status(win, "Hit"));
			Shows(win, () => Browser(win).CoreWebView2.Navigate("http://valmelin/?caption=odd&date=2025-01-19"));	// right-click on a tag link
			// The caption page lists all ten odd days at once.
			Assert.Equal(10, Shown(win).Length);
			Assert.Contains("caption 19", File.ReadAllText(PrefTool.path_file_html));
			Click(win, CommandType.MediaPage);
			// Only the days with a picture line: every fifth.
			Assert.Equal(new[] { D(20), D(15), D(10), D(5) }, Shown(win));
			var d3 = Db(win).ListupDiary("where date = '" + D(3) + "'").Single();
			// An edit time one minute ahead makes the 3rd the newest edit, first on the history
			// page.
			Db(win).SaveDiary(new Diary(d3.ID, d3.DATE, DateTime.Now.AddMinutes(1), "edited"));
			Click(win, CommandType.HistoryPage);
			Assert.Equal(DispMode.履歴, History(win).NowData.mode);
			Assert.Equal(D(3), Shown(win)[0]);

			// the one diary a search finds is deleted: the page turns to a query of the diaries before it
			var box = SearchBox(win);
			box.Text = "day13 ";
			Shows(win, () => Key(box, '\r'));
			Assert.Equal(new[] { D(13) }, Shown(win));
			TestEnv.Answer<AskWindow>(f => f.DialogResult = DialogResult.Yes);
			// del=0 deletes the first shown diary, here the only one.
			Link(win, "del=0");
			Assert.Equal("where date < '" + D(13) + "' order by date desc", History(win).NowData.query);
			Assert.Equal(D(12), Shown(win)[0]);
			win.Close();
		}

		[Fact]
		public void ReplaceTextInAllDiaries()
		{
			var win = StartWithDiaries("replace");
			var box = SearchBox(win);
			box.Text = "replace apple with pear";
			TestEnv.Answer<AskWindow>(f => f.DialogResult = DialogResult.Yes);
			Shows(win, () => Key(box, '\r'));
			// 20 diaries held "apple"; today's and 2026-01-01's did not.
			Assert.Equal("20日分の日記について文字列置換を実行しました", Status(win, "Message"));
			Assert.False(Db(win).Exists("where content like '%apple%'"));
			Assert.Equal(20, Db(win).GetCount("where content like '%pear%'"));
			Assert.Equal(D(20), Shown(win)[0]);
			win.Close();
		}
	
		[Fact]
		public void PagingStopsAtFirstAndLastPage()
		{
			var win = StartWithDiaries("edges");
			Click(win, CommandType.FirstPage);
			Assert.False(Tool(win, CommandType.PrevPage).Enabled);
			Assert.True(Tool(win, CommandType.NextPage).Enabled);
			// The first page offers no previous-page link.
			Assert.DoesNotContain("?go=prev", File.ReadAllText(PrefTool.path_file_html));
			Click(win, CommandType.LastPage);
			Assert.True(Tool(win, CommandType.PrevPage).Enabled);
			Assert.False(Tool(win, CommandType.NextPage).Enabled);
			Assert.DoesNotContain("?go=next", File.ReadAllText(PrefTool.path_file_html));

			// a search pages only through its hits: 7 newest, then the 3 older ones
			Link(win, "tag=odd&date=2025-01-19");
			// The newest seven hits are shown first, so there is nothing later.
			Assert.False(Tool(win, CommandType.NextPage).Enabled);
			Link(win, "go=prev");
			Assert.Equal(new[] { D(5), D(3), D(1) }, Shown(win));
			Assert.False(Tool(win, CommandType.PrevPage).Enabled);
			Assert.True(Tool(win, CommandType.NextPage).Enabled);
			Link(win, "go=next");
			Assert.Equal(new[] { D(19), D(17), D(15), D(13), D(11), D(9), D(7) }, Shown(win));
			win.Close();
		}

		[Fact]
		public void HistoryGoesBackAndForward()
		{
			// Both limits are set here so the test does not depend on stored settings.
			PrefTool.main_ts_history_max = 30;
			PrefTool.main_ts_history_overlap_gap = 3;
			var h = new DisplayHistory(new ToolStripDropDownButton());
			// Going back raises Pop, and the handler pushes that page again, as the browser does
			// when it shows it.
			h.Pop += d => h.Push(d);	// the page shown again comes back from the browser
			h.DispMessage += s => { };
			Func<string, DispMode, DisplayData> page = (q, m) => new DisplayData { query = q, mode = m };
			var first = page("order by date asc", DispMode.通常);
			h.Push(first);
			h.Push(page("order by edit desc", DispMode.履歴));
			h.Push(page("where date <= '2025-01-10' order by date desc", DispMode.通常));
			Assert.True(h.CanGoBack);
			Assert.False(h.CanGoForward);
			h.GoBack();
			h.GoBack();
			Assert.Same(first, h.NowData);
			Assert.False(h.CanGoBack);
			Assert.True(h.CanGoForward);

			// a page near 01-10 replaces that one and the pages after the one being viewed
			var near = page("where date <= '2025-01-12' order by date desc", DispMode.通常);
			// The 01-10 page is replaced and the history-mode page after first is dropped, so
			// forward is gone.
			h.Push(near);
			Assert.Same(near, h.NowData);
			Assert.False(h.CanGoForward);
			h.GoBack();
			Assert.Same(first, h.NowData);
			h.GoForward();
			Assert.Same(near, h.NowData);

			// a page viewed before moves to the newest place
			h.Push(page("order by date asc", DispMode.通常));
			h.GoBack();
			Assert.Same(near, h.NowData);
			Assert.False(h.CanGoBack);
		}

		[Fact]
		public void SearchOptions()
		{
			TestEnv.Setup("options");
			PrefTool.search_implicit = "";
			Assert.True(RegexTool.CreateRegex("a.c").IsMatch("xa.c"));
			Assert.False(RegexTool.CreateRegex("a.c").IsMatch("abc"));		// literal without @r
			Assert.True(RegexTool.CreateRegex("@r a.c").IsMatch("abc"));
			Assert.False(RegexTool.CreateRegex("ABC").IsMatch("abc"));
			Assert.True(RegexTool.CreateRegex("@i ABC").IsMatch("abc"));
			// @w makes * a wildcard, so a*c matches abbc; without it, a*c is literal.
			Assert.True(RegexTool.CreateRegex("@w a*c").IsMatch("abbc"));
			Assert.False(RegexTool.CreateRegex("a*c").IsMatch("abbc"));
			Assert.True(RegexTool.CreateRegex("@ri A.C").IsMatch("abc"));
			// A broken pattern gives null rather than throwing.
			Assert.Null(RegexTool.CreateRegex("@r a(c"));

			var data = new DisplayData { mode = DispMode.検索, keyword = "@q \"big apple\" pie" };
			Assert.True(RegexTool.ParseSearchText(data));
			// A quoted phrase becomes one term with its space escaped.
			Assert.Equal(new[] { "big\\ apple", "pie" }, data.regexps.Select(r => r.ToString()));
			data = new DisplayData { mode = DispMode.検索, keyword = "@a big apple" };
			Assert.True(RegexTool.ParseSearchText(data));
			Assert.Equal(2, data.regexps.Count);
			RegexTool.CreateQuery(data);
			// Two words give two regexps, and the query applies the regexps SQL function to
			// content.
			Assert.Equal("where regexps(content) order by date asc", data.query);
			Assert.False(RegexTool.ParseSearchText(new DisplayData { mode = DispMode.検索, keyword = "@r a(c" }));
			// An option with no text after it does not parse.
			Assert.False(RegexTool.ParseSearchText(new DisplayData { mode = DispMode.検索, keyword = "@i " }));

			// the implicit options go before the text's own
			PrefTool.search_implicit = "r";
			Assert.True(RegexTool.CreateRegex("a.c", PrefTool.search_implicit).IsMatch("abc"));
			// @n in the text turns the implicit r off.
			Assert.False(RegexTool.CreateRegex("@n a.c", PrefTool.search_implicit).IsMatch("abc"));
		}

		[Fact]
		public void HolidayRules()
		{
			TestEnv.Setup("holiday");
			HolidayTool.Load(PrefTool.GetDefaultPath("holidays.TXT"));
			Func<int, int, int, string> name = (y, m, d) => HolidayTool.IsHoliday(new DateTime(y, m, d), out string n) ? n : null;
			Assert.Equal("建国記念の日", name(2025, 2, 11));
			Assert.Null(name(2025, 2, 12));
			// 2025-01-13 is January's second Monday; 01-06 is the first.
			Assert.Equal("成人の日", name(2025, 1, 13));		// second Monday
			Assert.Null(name(2025, 1, 6));
			// In 1999 this holiday still fell on January 15.
			Assert.Equal("成人の日", name(1999, 1, 15));
			Assert.Equal("春分の日", name(2025, 3, 20));
			Assert.Equal("春分の日", name(2023, 3, 21));
			Assert.Equal("秋分の日", name(2025, 9, 23));
			Assert.Equal("振替休日", name(2025, 2, 24));		// 02-23 is a Sunday
			// 05-04 and 05-05 are holidays too, so the substitute falls on 05-06.
			Assert.Equal("振替休日", name(2020, 5, 6));		// 05-03 is a Sunday
			Assert.Equal("振替休日", name(1973, 4, 30));		// the first one
			// 1973-02-11 was a Sunday, but it came before the first substitute holiday.
			Assert.Null(name(1973, 2, 12));
		}

		[Fact]
		public void SettingsAreWrittenAndReadBack()
		{
			string user = Path.GetFileName(TestEnv.Setup("prefs"));
			PrefTool.main_win_pos = new System.Drawing.Point(10, 20);
			PrefTool.main_win_size = new System.Drawing.Size(640, 480);
			PrefTool.main_ts_dock = "B";
			PrefTool.main_browser_max_normal = 5;
			PrefTool.search_implicit = "iw";
			PrefTool.startat_display = 0;
			// The keyword holds < and >, which must survive the settings file.
			PrefTool.startat_data = new DisplayData { mode = DispMode.検索, keyword = "@r <x>", query = "where regexps(content) order by date desc" };
			PrefTool.Save();

			PrefTool.main_win_pos = System.Drawing.Point.Empty;
			PrefTool.main_ts_dock = "T";
			PrefTool.main_browser_max_normal = 7;
			PrefTool.search_implicit = "";
			PrefTool.SetupPrefPath(new[] { "/" + user });
			Assert.True(PrefTool.Setup(out _));
			Assert.Equal(new System.Drawing.Point(10, 20), PrefTool.main_win_pos);
			Assert.Equal(new System.Drawing.Size(640, 480), PrefTool.main_win_size);
			Assert.Equal("B", PrefTool.main_ts_dock);
			Assert.Equal(5, PrefTool.main_browser_max_normal);
			Assert.Equal("iw", PrefTool.search_implicit);
			Assert.Equal(0, PrefTool.startat_display);
			Assert.Equal(DispMode.検索, PrefTool.startat_data.mode);
			Assert.Equal("@r <x>", PrefTool.startat_data.keyword);
			Assert.Equal("where regexps(content) order by date desc", PrefTool.startat_data.query);

			// an old settings file asks for the define file to be replaced: the next start keeps it as .BAK and makes it again
			File.WriteAllText(PrefTool.path_file_define, "old");
			// Puts a Config element with replace="define" before StartAt, as an old settings file
			// carries.
			File.WriteAllText(PrefTool.path_file_pref, File.ReadAllText(PrefTool.path_file_pref).Replace("<StartAt", "<Config replace=\"define\" /><StartAt"));
			PrefTool.path_file_define = null;		// a new process
			PrefTool.SetupPrefPath(new[] { "/" + user });
			Assert.True(PrefTool.Setup(out _));
			Assert.Equal("old", File.ReadAllText(Path.ChangeExtension(PrefTool.path_file_define, ".BAK")));
			Assert.NotEqual("old", File.ReadAllText(PrefTool.path_file_define));
		}
}
}
