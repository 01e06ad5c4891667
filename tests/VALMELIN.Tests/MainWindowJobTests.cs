/*
 * Drives the main window through its jobs under xUnit. Each window test starts on a fresh user
 * folder with TestEnv.StartMain. It then acts through real controls, page links, posted web
 * messages or private methods called by reflection, and checks the clipboard, the PrefTool
 * statics, the database and the written page file. A modal dialog is answered by queuing
 * TestEnv.Answer before the click that opens it, because the click does not return while the
 * dialog is open. The later tests skip the window and rerun PrefTool setup and a Database open and
 * close, to check what one run leaves for the next; the last one launches the built program as a
 * separate process.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace VALMELIN.Tests
{
	/// <summary>JOBS.md 8, 13, 20-23 through the main window, then the rules they rest on.</summary>
	public class MainWindowJobTests
	{
		/// <summary>
		/// Queues an answer for the next PrefWindow: the optional edit runs on its controls, then
		/// GB1 is clicked. Call it before the action that opens the dialog, since the timer acts
		/// only once that dialog is visible in its modal loop.
		/// </summary>
		static void PrefOK(Action<PrefWindow> edit = null)
		{
			TestEnv.Answer<PrefWindow>(f => { edit?.Invoke(f); TestEnv.Get<Button>(f, "GB1").PerformClick(); });
		}

		static BrowserClass Browser(MainWindow w) => TestEnv.Get<BrowserClass>(w, "Browser");
		static Database Db(MainWindow w) => TestEnv.Get<Database>(w, "db");
		/// <summary>
		/// Reads the page file the program last wrote; tests poll it to see that the page was drawn
		/// again.
		/// </summary>
		static string Page() => File.ReadAllText(PrefTool.path_file_html);

		/// <summary>A link the shown page holds: the browser goes to it and the program takes it as its command.</summary>
		static void Link(MainWindow w, string query)
		{
			// First checks that the page offers this exact link, so the test fails if the page
			// stops writing it, rather than navigating to an address the page never held.
			Assert.Contains("\"http://valmelin/?" + query + "\"", Page());
			// Navigating to the program's own host is how the page's links reach the program; the
			// fixed 200 ms pump gives the navigation time to be handled before the caller's
			// asserts.
			Browser(w).CoreWebView2.Navigate("http://valmelin/?" + query);
			TestEnv.Pump(200);
		}

		/// <summary>A message the page's script posts to the program.</summary>
		static void WebMessage(MainWindow w, string message)
		{
			// The event args are built through a non-public constructor that takes the message
			// string, because the test needs an instance it can hand to the handler.
			var args = (CoreWebView2WebMessageReceivedEventArgs)Activator.CreateInstance(typeof(CoreWebView2WebMessageReceivedEventArgs),
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { message }, null);
			// Calls the browser's handler directly, with its own CoreWebView2 as sender; messages
			// are comma-separated strings such as scroll,30,40 or contextmenu,20,30.
			TestEnv.Call(Browser(w), "OnWebMessageReceived", Browser(w).CoreWebView2, args);
		}

		/// <summary>Right-click on a drop-down item, as the window system hands it to NativeContextMenuStrip; returns the menu it shows.</summary>
		static ContextMenuStrip RightClick(ToolStripItem item)
		{
			// The item's owner is its drop-down, whose window handle is the key in
			// NativeContextMenuStrip's static hooked map; the tests show the drop-down first,
			// because a handle with no entry makes the indexer throw KeyNotFoundException.
			var dropdown = (ToolStripDropDown)item.Owner;
			var native = TestEnv.Get<System.Collections.Generic.Dictionary<IntPtr, NativeContextMenuStrip>>(typeof(NativeContextMenuStrip), "hooked")[dropdown.Handle];
			// Centre of the item in drop-down coordinates: for Bounds (0, 44, 120, 22) this gives
			// (60, 55).
			var p = new Point(item.Bounds.X + item.Bounds.Width / 2, item.Bounds.Y + item.Bounds.Height / 2);
			// 0x0204 and 0x0205 are the Windows right-button down and up messages; lParam packs y
			// into the high 16 bits and x into the low 16, so (60, 55) becomes 55 << 16 | 60 =
			// 3604540.
			TestEnv.Call(native, "WndProc", Message.Create(dropdown.Handle, 0x0204, IntPtr.Zero, (IntPtr)((p.Y << 16) | p.X)));
			TestEnv.Call(native, "WndProc", Message.Create(dropdown.Handle, 0x0205, IntPtr.Zero, (IntPtr)((p.Y << 16) | p.X)));
			var args = new NativeContextMenuStrip.ShowContextMenuEventArgs();
			// The ShowContextMenu delegate is read by name and invoked by hand; the menu it leaves
			// in ContextMenuToShow is returned so the caller can click one of its items.
			TestEnv.Get<NativeContextMenuStrip.ShowContextMenuEventHandler>(native, "ShowContextMenu")(args);
			return args.ContextMenuToShow;
		}

		/// <summary>
		/// Matches the CommandType kept in each item's Tag; First throws if no item carries that
		/// command.
		/// </summary>
		static ToolStripItem ItemOf(ToolStripItemCollection items, CommandType c) => items.Cast<ToolStripItem>().First(i => c.Equals(i.Tag));

		[Fact]
		public void CopyInnerLinkOfDiary()
		{
			var win = TestEnv.StartMain("copy");
			// copy=0 copies the inner link of the page's first diary, which on a fresh user is
			// dated 2026-01-01, as the clipboard check shows.
			Link(win, "copy=0");
			Assert.Equal("[[2026-01-01]]", Clipboard.GetText());
			win.Close();
		}

		[Fact]
		public void BookmarkDiaryThenOpenEditAndRemoveIt()
		{
			var win = TestEnv.StartMain("bookmark");
			var menu = TestEnv.Get<ToolStripDropDownButton>(win, "BookmarkButton");
			// Queued before the link because bookmarking opens the options dialog modally; the
			// later edit step queues its answer the same way.
			PrefOK();
			Link(win, "bookmark=0");
			// The bookmark is stored once the dialog has closed, so the test waits for the list
			// instead of checking it at once.
			TestEnv.Pump(() => PrefTool.bookmarks.Count == 1);
			Assert.Equal("where date = '2026-01-01'", PrefTool.bookmarks[0].query);
			// Index 3 is the first bookmark: three fixed entries come before the bookmarks, as the
			// count of 3 after removal confirms.
			Assert.Equal("[通常] date = '2026-01-01'", menu.DropDownItems[3].Text);

			// open it
			menu.ShowDropDown();
			menu.DropDownItems[3].PerformClick();
			// Opening a bookmark is checked through the display history, whose current query
			// should become the bookmark's query.
			TestEnv.Pump(() => TestEnv.Get<DisplayHistory>(win, "history").NowData.query == "where date = '2026-01-01'");

			// edit it: right-click, 編集, the options dialog opens on it
			menu.ShowDropDown();
			TestEnv.Pump(100);
			// The answer for the dialog that 編集 opens is queued before the right-click; E31 is the
			// field whose text the bookmark's title should take.
			PrefOK(f => TestEnv.Get<TextBox>(f, "E31").Text = "元日");
			RightClick(menu.DropDownItems[3]).Items.Cast<ToolStripItem>().First(i => i.Text == "編集").PerformClick();
			// Editing rebuilds the menu, so the test waits until there are again four items and
			// the fourth shows the new title.
			TestEnv.Pump(() => menu.DropDownItems.Count == 4 && menu.DropDownItems[3].Text == "元日");
			Assert.Equal("元日", PrefTool.bookmarks[0].title);

			// remove it: right-click, 削除
			menu.ShowDropDown();
			TestEnv.Pump(100);
			// Removal opens no dialog, so the list and the menu are checked straight after the
			// click.
			RightClick(menu.DropDownItems[3]).Items.Cast<ToolStripItem>().First(i => i.Text == "削除").PerformClick();
			Assert.Empty(PrefTool.bookmarks);
			Assert.Equal(3, menu.DropDownItems.Count);
			menu.HideDropDown();
			win.Close();
		}

		[Fact]
		public void BookmarkThisPageOnceOnly()
		{
			var win = TestEnv.StartMain("bookpage");
			var menu = TestEnv.Get<ToolStripDropDownButton>(win, "BookmarkButton");
			PrefOK();
			// The first add opens the dialog answered above and stores one bookmark, titled from
			// the starting page.
			ItemOf(menu.DropDownItems, CommandType.AddBookmark).PerformClick();
			Assert.Equal("[通常] 最新のページ", PrefTool.bookmarks.Single().title);
			// the same page again is refused without the dialog
			ItemOf(menu.DropDownItems, CommandType.AddBookmark).PerformClick();
			Assert.Single(PrefTool.bookmarks);
			Assert.Equal("このページはすでにブックマーク済みです", TestEnv.Get<ToolStripStatusLabel>(win, "Message").Text);

			// another page, scrolled: the bookmark keeps its place
			Browser(win).CoreWebView2.Navigate("http://valmelin/?to=2026-01-01");
			// Waits until the new query is current and the browser is idle, so that the scroll
			// message and the bookmark apply to the new page.
			TestEnv.Pump(() => TestEnv.Get<DisplayHistory>(win, "history").NowData.query == "where date = '2026-01-01'" && !Browser(win).browser_busy);
			// Posts a scroll position of x 30 and y 40, which the next bookmark should keep along
			// with ScrollMode.Body.
			WebMessage(win, "scroll,30,40");
			PrefOK();
			ItemOf(menu.DropDownItems, CommandType.AddBookmark).PerformClick();
			Assert.Equal((ScrollMode.Body, 30, 40), (PrefTool.bookmarks[1].scroll, PrefTool.bookmarks[1].scr_x, PrefTool.bookmarks[1].scr_y));

			// a web page bookmark whose address cannot be opened tells so
			PrefTool.bookmarks.Add(new DisplayData { mode = DispMode.Web, query = "http://", title = "bad" });
			TestEnv.Call(win, "SetupBookmarkMenu");
			menu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "bad").PerformClick();
			// Opening it should put a message starting with [例外エラー] on the status label, and the
			// click should not throw.
			Assert.StartsWith("[例外エラー]", TestEnv.Get<ToolStripStatusLabel>(win, "Message").Text);
			win.Close();
		}

		[Fact]
		public void StylerListsStylesAndSwitches()
		{
			var win = TestEnv.StartMain("style");
			// A second style folder exists only for this test: it is copied from standard and
			// deleted in finally, so the drop-down should list just these two.
			string plain = PrefTool.GetStylesPath("plain-test");
			try
			{
				Directory.CreateDirectory(plain);
				foreach (var f in Directory.GetFiles(PrefTool.GetStylesPath("standard")))
					File.Copy(f, Path.Combine(plain, Path.GetFileName(f)));
				// Its main.html has {{outline}} changed to {{outline close}}, so a page drawn with
				// it can be told apart by the close_start class checked below.
				File.WriteAllText(Path.Combine(plain, "main.html"), File.ReadAllText(Path.Combine(plain, "main.html")).Replace("{{outline}}", "{{outline close}}"));
				var styler = TestEnv.Get<ToolStripDropDownButton>(win, "Styler");
				// The items are read after ShowDropDown; the current style, standard, must be the
				// checked one.
				styler.ShowDropDown();
				var items = styler.DropDownItems.Cast<ToolStripMenuItem>().ToList();
				Assert.Equal(new[] { "plain-test", "standard" }, items.Select(i => i.Text).OrderBy(s => s));
				Assert.True(items.Single(i => i.Text == "standard").Checked);
				items.Single(i => i.Text == "plain-test").PerformClick();
				// The switch shows once the rewritten page refers to files under
				// /styles/plain-test/.
				TestEnv.Pump(() => Page().Contains("/styles/plain-test/"));
				Assert.Equal("plain-test", styler.Text);
				Assert.Contains("outline outline_sidebar close_start", Page());
				win.Close();
				// Checked only after Close, which is the point where the test expects the settings
				// file to hold the chosen style.
				Assert.Contains("plain-test", File.ReadAllText(PrefTool.path_file_pref));
			}
			finally
			{
				Directory.Delete(plain, true);
			}
		}

		[Fact]
		public void OptimiseDatabaseAfterYes()
		{
			var win = TestEnv.StartMain("optimise");
			var db = Db(win);
			// 01-02 and 01-03 follow the starting 01-01 diary, and 01-02 is then deleted, which
			// leaves a gap in the ids and a tag with no diary.
			db.SaveDiary(new Diary(new DateTime(2026, 1, 2)) { CONTENT = "[gone] two" });
			db.SaveDiary(new Diary(new DateTime(2026, 1, 3)) { CONTENT = "[kept] three" });
			db.DeleteDiary(db.ListupDiary("where date = '2026-01-02'")[0]);
			bool redrawn = false;
			// The handler is attached before the click so that the redraw ending the optimisation
			// cannot be missed.
			Browser(win).CoreWebView2.NavigationCompleted += (s, e) => redrawn = true;
			// AskWindow is the confirmation; Yes lets the optimisation run.
			TestEnv.Answer<AskWindow>(f => f.DialogResult = DialogResult.Yes);
			ItemOf(TestEnv.Get<ToolStripSplitButton>(win, "OptionButton").DropDownItems, CommandType.OptimizeDB).PerformClick();
			TestEnv.Pump(() => redrawn);		// the page is shown again when it is done
			// Before optimising, the 01-03 diary followed 01-01 and 01-02 and so would be id 3;
			// finding it at id 2 shows the ids were renumbered to close the gap.
			var d = db.ListupDiary("where id = 2").Single();
			Assert.Equal(new DateTime(2026, 1, 3), d.DATE);
			Assert.Equal("[kept] three", d.CONTENT);
			// The tags left should be kept and はじめに; ordinal sorting puts the ASCII name first.
			Assert.Equal(new[] { "kept", "はじめに" }, db.GetTagClouds(0).Select(t => t.name).OrderBy(n => n, StringComparer.Ordinal));
			// GetInt32 is called by reflection to read the diary id linked to the kept tag, which
			// should follow the renumbering to 2.
			Assert.Equal(2, (int)TestEnv.Call(db, "GetInt32", "select d_id from relation natural inner join tags where name = 'kept'"));
			Assert.Equal(2, db.RecordCount("tags"));	// the tag of the deleted diary is gone
			win.Close();
		}

		[Fact]
		public void PageContextMenu()
		{
			var win = TestEnv.StartMain("context");
			var browser = Browser(win);
			var menu = TestEnv.Get<ContextMenuStrip>(browser, "menu");
			// contextmenu,20,30 asks for the page menu at that point; with nothing selected or
			// focused, the four selection-based commands must be disabled.
			WebMessage(win, "contextmenu,20,30");
			TestEnv.Pump(() => menu.Visible);
			// nothing is selected or focused in the page
			Assert.False(ItemOf(menu.Items, CommandType.CopyText).Enabled);
			Assert.False(ItemOf(menu.Items, CommandType.CopyParagraphLink).Enabled);
			Assert.False(ItemOf(menu.Items, CommandType.SearchDiariesBySelectedText).Enabled);
			Assert.False(ItemOf(menu.Items, CommandType.SearchInternetBySelectedText).Enabled);

			ItemOf(menu.Items, CommandType.CopyURL).PerformClick();
			TestEnv.Pump(100);
			// CopyURL should give the file URL of the page file in the user folder, while
			// CopyPageLink gives a titled link under the program's own base address.
			Assert.Equal(PrefTool.fileurl_dir_user + "/temp.html", Clipboard.GetText());
			ItemOf(menu.Items, CommandType.CopyPageLink).PerformClick();
			TestEnv.Pump(100);
			Assert.Equal("[[通常] 2026/01/01|https://valmelin.base/temp.html]", Clipboard.GetText());

			// the external browser gets the page with file URLs; there is none here, the program goes on
			ItemOf(menu.Items, CommandType.OpenURL).PerformClick();
			// OpenURL should write temp2.html with file URLs into the parts folder; the test
			// checks only that file, after a fixed wait.
			TestEnv.Pump(500);
			Assert.Contains(PrefTool.fileurl_dir_parts, File.ReadAllText(PrefTool.GetUserPath("temp2.html")));

			// what the menu does with a selected text (the page hands it over through the same event)
			var command = TestEnv.Get<CommandEventHandler>(browser, "DoCommand");
			command(CommandType.SearchDiariesBySelectedText, "ようこそ");
			TestEnv.Pump(() => TestEnv.Get<DisplayHistory>(win, "history").NowData.keyword == "ようこそ" && !browser.browser_busy);
			// Searching the diaries should also put the keyword first in the search history.
			Assert.Equal("ようこそ", PrefTool.search_keywords[0]);
			command(CommandType.SearchInternetBySelectedText, "日記 帳");
			// Waits until the browser has reached the search URL with %s removed; the text should
			// then appear percent-encoded as UTF-8 with + for the space, compared in lower case.
			TestEnv.Pump(() => browser.Source.AbsoluteUri.StartsWith(PrefTool.search_internet_url.Replace("%s", "")) && !browser.browser_busy);
			Assert.Contains("%e6%97%a5%e8%a8%98+%e5%b8%b3", browser.Source.AbsoluteUri.ToLower());
			win.Close();
		}

		[Fact]
		public void ExitKeepsSettingsDefineSearchHistoryAndBackup()
		{
			var win = TestEnv.StartMain("exit");
			string user = PrefTool.path_dir_user;
			var search = TestEnv.Get<ToolStripComboBoxEx>(win, "SearchBox").ComboBox;
			search.Text = "VALMELIN";
			// Enter in the search box is sent by calling its OnKeyPress with a carriage return,
			// which should run a search and record the keyword.
			TestEnv.Call(search, "OnKeyPress", new KeyPressEventArgs('\r'));
			TestEnv.Pump(() => PrefTool.search_keywords.Contains("VALMELIN"));
			DefTool.edited = true;		// as the define file editor leaves it after saving
			// The last backup date is set seven days back, old enough for the test to expect a
			// database backup at Close.
			TestEnv.Call(Db(win), "WriteSystemString", "backup", DateTime.Now.AddDays(-7).ToString(Constants.DTFMT));
			win.Location = new Point(33, 44);
			win.Close();

			// After Close the test expects a backup of the define file (marked edited above), a
			// backup of the database, and temp.html removed.
			Assert.True(File.Exists(Path.Combine(user, "define.BAK")));
			Assert.True(File.Exists(Path.Combine(user, "data", "VALMELIN.DB.BAK")));
			Assert.False(File.Exists(Path.Combine(user, "temp.html")));
			// the next start reads them back
			Reopen(user);
			// The window position comes back from PrefTool.Setup; the search history comes back
			// only once a Database has been opened and closed, so that check follows new
			// Database().Close().
			Assert.Equal(new Point(33, 44), PrefTool.main_win_pos);
			new Database().Close();
			Assert.Equal("VALMELIN", PrefTool.search_keywords[0]);
		}

		/// <summary>PrefTool set up again for an existing user folder, as the next start does.</summary>
		static void Reopen(string user)
		{
			// SetupPrefPath takes the /USER argument as the folder name, so the same folder is
			// found again under the $XDG_CONFIG_HOME set by TestEnv.Setup.
			PrefTool.SetupPrefPath(new[] { "/" + Path.GetFileName(user) });
			Assert.True(PrefTool.Setup(out var msg), msg);
			Assert.Equal(user, PrefTool.path_dir_user);
		}

		[Fact]
		public void DatabaseBackupOnlyOncePerCycle()
		{
			string user = TestEnv.Setup("backup");
			string bak = PrefTool.path_file_db + ".BAK";
			var db = new Database();
			db.Close();
			Assert.False(File.Exists(bak));		// a new database counts its cycle from now
			// Each tuple is the cycle in days, the age of the last backup in days, and whether
			// Close must make a backup: 7 at -7 makes one, 7 at -6 does not, 0 makes none even at
			// -30, and 1 at -1 makes one.
			foreach (var (cycle, days, made) in new[] { ("7", -7, true), ("7", -6, false), ("0", -30, false), ("1", -1, true) })
			{
				Reopen(user);		// each exit is one run of the program
				db = new Database();
				TestEnv.Call(db, "WriteSystemString", "cycle", cycle);
				// The extra minute keeps the age strictly over the day count, so the result does
				// not depend on the seconds that pass between writing the date and closing.
				TestEnv.Call(db, "WriteSystemString", "backup", DateTime.Now.AddDays(days).AddMinutes(-1).ToString(Constants.DTFMT));
				db.Close();
				Assert.True(made == File.Exists(bak), cycle + "/" + days);
				// The backup is deleted each round, so the next File.Exists sees only a backup
				// made in that round.
				File.Delete(bak);
				if (made)
				{
					// the backup date is now: no second backup at the next exit
					Reopen(user);
					new Database().Close();
					Assert.False(File.Exists(bak));
				}
			}
		}

		[Fact]
		public void BookmarksAndSearchHistoryKeptInTheDatabase()
		{
			string user = TestEnv.Setup("keep");
			var db = new Database();
			// The first bookmark has a title with a quote and brackets, plus a non-default mode,
			// scroll and keyword, so every field must survive the database; the second uses the
			// defaults.
			PrefTool.bookmarks.Add(new DisplayData { mode = DispMode.タグ, title = "[タグ][a] it's", query = "where x = 'y'", keyword = "a", scroll = ScrollMode.Id, scr_y = 7 });
			PrefTool.bookmarks.Add(new DisplayData { title = "plain", query = "order by date asc" });
			PrefTool.search_keywords.AddRange(new[] { "b", "a" });
			// These flags ask for the bookmarks and keywords to be kept when the database closes.
			PrefTool.save_other |= SaveOther.bookmark | SaveOther.keywords;
			db.Close();

			Reopen(user);
			new Database().Close();
			Assert.Equal(new[] { "b", "a" }, PrefTool.search_keywords);
			Assert.Equal(2, PrefTool.bookmarks.Count);
			var b = PrefTool.bookmarks[0];
			Assert.Equal((DispMode.タグ, "[タグ][a] it's", "where x = 'y'", "a", ScrollMode.Id, 7), (b.mode, b.title, b.query, b.keyword, b.scroll, b.scr_y));
			// A bookmark stored with defaults should read back as DispMode.通常 and ScrollMode.None.
			Assert.Equal((DispMode.通常, ScrollMode.None), (PrefTool.bookmarks[1].mode, PrefTool.bookmarks[1].scroll));
		}

		/// <summary>The program started again as a user starts it, for the same user folder.</summary>
		static System.Diagnostics.Process StartAgain(string user)
		{
			// Runs the built VALMELIN.exe under mono with /folder-name as the user argument;
			// XDG_CONFIG_HOME is copied so the child finds the same temporary config root.
			var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(Application.StartupPath, "VALMELIN.exe") + "\" /" + Path.GetFileName(user)) { UseShellExecute = false };
			psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
			return System.Diagnostics.Process.Start(psi);
		}

		[Fact]
		public void SecondStartWakesTheRunningOneInsteadOfOpening()
		{
			var win = TestEnv.StartMain("twice");
			string user = PrefTool.path_dir_user;
			using (var second = StartAgain(user))
			{
				// The second start should find the running window and exit with code 0 within 30
				// seconds; if it hangs it is killed, so no process outlives the test.
				bool ended = second.WaitForExit(30000);
				if (!ended) { second.Kill(); second.WaitForExit(); }
				Assert.True(ended && second.ExitCode == 0, "the second start did not find the running window");
			}
			win.Close();
			// with none open, the next start opens its own window and shows its page
			using (var next = StartAgain(user))
			{
				// Once the window is closed, a new start must run on its own; the page file
				// appearing shows that its window opened, and the process is killed either way.
				try { TestEnv.Pump(() => File.Exists(PrefTool.path_file_html), 30000); }
				finally { next.Kill(); next.WaitForExit(); }
			}
		}
	}
}
