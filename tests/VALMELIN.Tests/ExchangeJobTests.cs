/*
 * Drives import, export, HTML export, batch conversion and the database password through the real
 * main window, mostly by answering the modal dialogs these features open. A dialog's ShowDialog
 * blocks the test, so each answer is registered first with When or Answer, and the menu item or
 * link that opens the dialog is clicked only afterwards. These helpers poll from a WinForms timer,
 * which the dialog's own message loop keeps ticking. Private controls are reached by name through
 * TestEnv.Get, and a Ctrl-click is faked by writing Mono's X11 key state table. Results are read
 * back from the database, the status label and the written files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VALMELIN.Tests
{
	/// <summary>Jobs 15-19: import, export, HTML export, batch conversion, the database password.</summary>
	public class ExchangeJobTests
	{
		/// <summary>
		/// Test input folder beside the test assembly; each import names a subfolder such as "txt"
		/// or "db".
		/// </summary>
		static readonly string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

		static Database Db(MainWindow w) => TestEnv.Get<Database>(w, "db");
		static string[] Dates(Database db) => db.ListupDiary("order by date").Select(d => d.DATE_SQL).ToArray();
		static string Content(Database db, string date) => db.ListupDiary("where date='" + date + "'")[0].CONTENT;
		static string Status(MainWindow w) => TestEnv.Get<ToolStripStatusLabel>(w, "Message").Text;
		/// <summary>
		/// A fresh, uniquely named folder under the user folder, so one export run never sees
		/// another's files.
		/// </summary>
		static string NewDir() => Directory.CreateDirectory(Path.Combine(PrefTool.path_dir_user, Guid.NewGuid().ToString("N"))).FullName;
		/// <summary>
		/// A plain SQLite file starts with the ASCII header "SQLite format 3", so any other first
		/// 15 bytes count as encrypted.
		/// </summary>
		static bool Encrypted() => !Encoding.ASCII.GetString(File.ReadAllBytes(PrefTool.path_file_db), 0, 15).StartsWith("SQLite format 3");

		/// <summary>An item of the option button's menu, clicked.</summary>
		static void Option(MainWindow w, CommandType c) =>
			TestEnv.Get<ToolStripSplitButton>(w, "OptionButton").DropDownItems.Cast<ToolStripItem>().First(i => c.Equals(i.Tag)).PerformClick();

		/// <summary>Ctrl held down, as Mono's X11 keyboard state keeps it (Control.ModifierKeys reads it).</summary>
		static void Ctrl(bool down) =>
			TestEnv.Get<byte[]>(TestEnv.Get<object>(Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms"), "Keyboard"), "key_state_table")[0x11] = (byte)(down ? 0x80 : 0);

		/// <summary>Once the condition holds, runs the action (from the message loop a modal dialog runs);
		/// a dialog the action leaves open for 60 s is hidden so that the test fails instead of hanging.</summary>
		static void When<T>(Func<T, bool> match, Action<T> act) where T : Form
		{
			T form = null;
			var end = DateTime.MaxValue;
			// A WinForms timer ticks on whatever message loop is running, including a modal
			// dialog's nested one, so the action runs while ShowDialog blocks.
			var t = new Timer { Interval = 100 };
			t.Tick += (s, e) => {
				if (form == null)
				{
					// Only the first visible matching form is taken, and act runs once for it.
					form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && match(f));
					// The 60 s deadline counts from when the form is found, not from when the
					// timer starts.
					if (form != null) { end = DateTime.Now.AddSeconds(60); act(form); }
				}
				else if (!form.Visible) t.Stop();
				else if (DateTime.Now > end) { t.Stop(); form.Hide(); }
			};
			t.Start();
		}
		/// <summary>
		/// Any visible form of type T matches, so the answer must be registered before anything
		/// else shows a T.
		/// </summary>
		static void Answer<T>(Action<T> act) where T : Form => When(f => true, act);

		/// <summary>Mono's open/save file dialog, answered with a path; gives the file name it offered.</summary>
		static void AnswerFile(string path, Action<string> offered = null) => When<Form>(f => f.GetType().Name == "DialogForm", f => {
			// The field owner leads from Mono's dialog form to the file dialog object, which holds
			// the file name combo box.
			var name = TestEnv.Get<ComboBox>(TestEnv.Get<object>(f, "owner"), "fileNameComboBox");
			// Read before it is overwritten, so a test can check the name the program proposed.
			offered?.Invoke(name.Text);
			name.Text = path;
			((Button)f.AcceptButton).PerformClick();
		});

		/// <summary>A day picked in a date picker: the picker keeps its time of day, as when a user picks it.</summary>
		static void Pick(Form w, string name, DateTime day)
		{
			// Example: a picker showing 14:30, given 2024-01-03, becomes 2024-01-03 14:30, so the
			// code under test must compare days alone.
			var dtp = TestEnv.Get<DateTimePicker>(w, name);
			dtp.Value = day.Add(dtp.Value.TimeOfDay);
		}
		static void SetRange(Form w, DateTime start, DateTime finish)
		{
			TestEnv.Get<CheckBox>(w, "Range").Checked = true;
			Pick(w, "DTP1", start);
			Pick(w, "DTP2", finish);
		}

		/// <summary>Option menu "インポート": the import dialog filled in and run.</summary>
		static void Import(MainWindow win, ImportMode mode, string folder, string pw = "", DateTime? day = null)
		{
			// Registered before the menu click, because the click opens the dialog modally and
			// returns only once it closes.
			Answer<ImportWindow>(w => {
				// The enum value is used as the combo index, so the items must stand in
				// ImportMode's order.
				TestEnv.Get<ComboBox>(w, "Mode").SelectedIndex = (int)mode;
				TestEnv.Get<TextBox>(w, "FolderPath").Text = Path.Combine(data, folder);
				TestEnv.Get<TextBox>(w, "PW").Text = pw;
				if (day != null) SetRange(w, day.Value, day.Value);
				TestEnv.Get<Button>(w, "GoButton1").PerformClick();
			});
			Option(win, CommandType.Import);
		}

		/// <summary>Option menu "エクスポート": the export dialog filled in and run.</summary>
		static string Export(MainWindow win, DateTime? start = null, DateTime? finish = null)
		{
			string dir = NewDir();
			Answer<ExportWindow>(w => {
				TestEnv.Get<TextBox>(w, "FolderPath").Text = dir;
				// finish is read only when start is given; callers pass both or neither.
				if (start != null) SetRange(w, start.Value, finish.Value);
				TestEnv.Get<Button>(w, "GoButton1").PerformClick();
			});
			Option(win, CommandType.Export);
			return dir;
		}

		static void ChangePassword(MainWindow win, string pw)
		{
			Answer<PasswordWindow>(w => { w.PW.Text = pw; w.AcceptButton.PerformClick(); });
			Option(win, CommandType.ChangePW);
		}

		// 15
		[Fact]
		public void ImportFromFoldersInTheFourFormats()
		{
			var win = TestEnv.StartMain("import");
			Import(win, ImportMode.VALMELIN_txt, "txt");
			Import(win, ImportMode.wDiary, "wdiary");
			Import(win, ImportMode.Osciroi, "osciroi");
			Import(win, ImportMode.VALMELIN_db, "db", "pass");
			Assert.Equal("インポート成功", Status(win));
			// 2026-01-01 is the diary a new user folder starts with; the other eight come from the
			// four folders.
			Assert.Equal(new[] { "2024-01-01", "2024-01-03", "2024-01-05", "2024-01-06", "2024-01-10", "2024-01-11", "2024-01-20", "2024-01-21", "2026-01-01" }, Dates(Db(win)));
			// Each imported picture is renamed after its diary's date plus a number.
			Assert.Equal(new[] { "2024-01-05-1.gif", "2024-01-10-1.gif", "2024-01-20-1.gif" }, Directory.GetFiles(PrefTool.path_dir_images).Select(Path.GetFileName).OrderBy(s => s));
			win.Close();
		}

		// 16
		[Fact]
		public void ExportAllAndADateRange()
		{
			var win = TestEnv.StartMain("export");
			Import(win, ImportMode.VALMELIN_txt, "txt");
			string all = Export(win);
			Assert.Equal(new[] { "20240101.txt", "20240103.txt", "20260101.txt" }, Directory.GetFiles(all).Select(Path.GetFileName).OrderBy(s => s));
			Assert.Equal("元日。[初詣]に行った。\r\n", File.ReadAllText(Path.Combine(all, "20240101.txt")));
			// The exported file keeps the source file's modified time, compared to the second
			// through the "s" format.
			Assert.Equal(File.GetLastWriteTime(Path.Combine(data, "txt", "20240101.txt")).ToString("s"), File.GetLastWriteTime(Path.Combine(all, "20240101.txt")).ToString("s"));
			string range = Export(win, new DateTime(2024, 1, 3), new DateTime(2024, 1, 3));
			Assert.Equal(new[] { "20240103.txt" }, Directory.GetFiles(range).Select(Path.GetFileName));
			Assert.Equal("エクスポート成功", Status(win));
			win.Close();
		}

		// 17
		[Fact]
		public void ExportOneDiaryAsHtmlByCtrlClickOnItsPageLink()
		{
			var win = TestEnv.StartMain("html");
			var browser = TestEnv.Get<BrowserClass>(win, "Browser");
			// The first "///" line gives the title, the second the offered file name (spaces
			// trimmed); the rest covers headings, a heading holding ">" and a plotted data block.
			Db(win).SaveDiary(new Diary(DateTime.Today) { CONTENT = "///冬の日記\n/// winter.html \n!!!!雪\n寒い\n<<<<<A > B>>>>>\np<\n1,2\n2,4\n>p" });
			// F6 reloads the page so that it lists the new diary first, before its page link is
			// clicked.
			TestEnv.Call(browser, "OnKeyDownFromJavaScript", "false-false-false-F6");		// F6: the page shows it first
			TestEnv.Pump(() => !browser.browser_busy && TestEnv.Get<Diary[]>(win, "diaries")[0].DATE == DateTime.Today);
			string output = Path.Combine(NewDir(), "out.html"), title = null, name = null;
			// Ctrl is released as soon as the dialog shows, so the held key does not reach later
			// steps; the appended "！" proves the edited title is the one exported.
			Answer<PasswordWindow>(w => { Ctrl(false); title = w.PW.Text; w.PW.Text += "！"; w.AcceptButton.PerformClick(); });
			AnswerFile(output, n => name = n);
			// Ctrl is pressed only after both answers are set, so the navigation below counts as a
			// Ctrl-click on the page link.
			Ctrl(true);
			browser.CoreWebView2.Navigate("http://valmelin/?page=0");
			TestEnv.Pump(() => File.Exists(output));
			Assert.Equal(("冬の日記", "winter.html"), (title, name));		// the diary's first two "///" lines
			string html = File.ReadAllText(output);
			Assert.Contains("<h2 class=\"date\">冬の日記！</h2>", html);
			Assert.Contains(">雪</h1>", html);
			Assert.Contains(">A > B</h5>", html);
			Assert.Contains("mode:'lines+markers'", html);
			Assert.DoesNotContain("index.html", html);		// the first template, export.html
			Assert.Contains("HTMLエクスポート", Status(win));
			win.Close();
		}

		// 18
		[Fact]
		public void BatchConversionFromAJobFileByCtrlClickOnTheStatusMessage()
		{
			var win = TestEnv.StartMain("batch");
			string dir = NewDir(), job = Path.Combine(dir, "#Convert.JOB"), result = null;
			// Header, output folder and input folder, then one block per page after a "-" line:
			// title, HTML name, text name; none.txt has no input file.
			File.WriteAllText(job, "VALMELIN JOB DATA Ver.1.02\r\n" + Path.Combine(dir, "out") + "\r\n" + Path.Combine(data, "batch") +
				"\r\n-\r\n目次\r\nindex.html\r\nindex.txt\r\n-\r\nページ1\r\npage1.html\r\npage1.txt\r\n-\r\nなし\r\nnone.html\r\nnone.txt\r\n");
			// Posted with BeginInvoke, so this tick returns before GB1 opens the file dialog that
			// AnswerFile answers.
			Answer<BatchWindow>(w => { Ctrl(false); w.BeginInvoke(new Action(TestEnv.Get<Button>(w, "GB1").PerformClick)); });
			AnswerFile(job);
			// Matches only once RESULT shows the end marker, then closes the window so that the
			// status click returns.
			When<BatchWindow>(w => TestEnv.Get<TextBox>(w, "RESULT").Text.Contains("全終了"), w => { result = TestEnv.Get<TextBox>(w, "RESULT").Text; w.Close(); });
			Ctrl(true);
			// A Ctrl-click on the status message opens the batch window modally.
			TestEnv.Get<ToolStripStatusLabel>(win, "Message").PerformClick();
			// One line per page: converted pages end with the done mark, and a missing input
			// reports Not Found.
			Assert.Contains("index.txt → index.html ★ 完了 ★\r\npage1.txt → page1.html ★ 完了 ★\r\nnone.txt → none.html Not Found\r\n", result);
			Assert.Contains("<h1>目次</h1>", File.ReadAllText(Path.Combine(dir, "out", "index.html")));
			string page = File.ReadAllText(Path.Combine(dir, "out", "page1.html"));
			Assert.Contains("<title>ページ1</title>", page);
			Assert.Contains("<a href=\"index.html\">目次</a>", page);
			win.Close();
		}

		// 19
		[Fact]
		public void SetChangeAndRemoveThePasswordFromTheOptionMenu()
		{
			var win = TestEnv.StartMain("password");
			// The password holds an apostrophe and must still encrypt the database.
			ChangePassword(win, "a'b");
			Assert.True(Encrypted());
			Assert.Equal("パスワードを変更しました", Status(win));
			ChangePassword(win, "新しい");
			Assert.True(Encrypted());
			Assert.Equal(1, Db(win).RecordCount("diaries"));
			ChangePassword(win, "");
			Assert.False(Encrypted());
			Assert.Equal("パスワードを解除しました", Status(win));
			Assert.Equal(1, Db(win).RecordCount("diaries"));
			win.Close();
		}

		// 19
		[Fact]
		public void AnEncryptedDatabaseAsksForThePasswordAtStartAgainWhenWrong()
		{
			// No main window is started, so the Database constructor is what asks for the
			// password.
			TestEnv.Setup("login");
			var db = new Database();
			db.ChangePassword("pw");
			db.Close();
			PasswordWindow first = null, again = null;
			Answer<PasswordWindow>(w => { first = w; w.PW.Text = "wrong"; w.AcceptButton.PerformClick(); });
			// The first window is excluded, so this answers only the window shown after the wrong
			// password.
			When<PasswordWindow>(w => first != null && w != first, w => { again = w; w.PW.Text = "pw"; w.AcceptButton.PerformClick(); });
			db = new Database();
			Assert.NotNull(again);		// asked again after the wrong one
			Assert.Equal(1, db.RecordCount("diaries"));
			db.Close();
		}

		[Fact]
		public void ImportARangeTakesBothEndDaysOfTheDatePickers()
		{
			var win = TestEnv.StartMain("range");
			// Both ends of each range are the same day, so a diary is imported only if the
			// pickers' time of day is ignored.
			Import(win, ImportMode.VALMELIN_txt, "txt", day: new DateTime(2024, 1, 3));
			Import(win, ImportMode.wDiary, "wdiary", day: new DateTime(2024, 1, 10));
			Import(win, ImportMode.Osciroi, "osciroi", day: new DateTime(2024, 1, 20));
			Import(win, ImportMode.VALMELIN_db, "db", "pass", new DateTime(2024, 1, 6));
			Assert.Equal(new[] { "2024-01-03", "2024-01-06", "2024-01-10", "2024-01-20", "2026-01-01" }, Dates(Db(win)));
			// 2024-01-05 lies outside every range, so its picture is not copied.
			Assert.Equal(new[] { "2024-01-10-1.gif", "2024-01-20-1.gif" }, Directory.GetFiles(PrefTool.path_dir_images).Select(Path.GetFileName).OrderBy(s => s));
			win.Close();
		}

		[Fact]
		public void ImportedTextFollowsEachFormatsRules()
		{
			var win = TestEnv.StartMain("formats");
			var db = Db(win);
			Func<ImportMode, string, string, string> import = (mode, folder, pw) => {
				// Calls the import directly; an empty result means success, anything else is the
				// message shown.
				var task = db.ImportDiary(mode, Path.Combine(data, folder), false, DateTime.MinValue, DateTime.MaxValue, pw);
				TestEnv.Pump(() => task.IsCompleted);
				return task.Result;
			};
			Assert.Equal("", import(ImportMode.wDiary, "wdiary", ""));
			Assert.Equal("!!!!雪の日\n!!!見出し\n<<<{2024-01-10-1.gif,400} & ((lb))猫((rb))", Content(db, "2024-01-10").Replace("\r", ""));
			Assert.Equal("!!!!晴れ", Content(db, "2024-01-11"));
			Assert.Equal("", import(ImportMode.Osciroi, "osciroi", ""));
			Assert.Equal("!!!!冬\n分類タグ：[日常][天気]\n寒い & 雪\n<<<{2024-01-20-1.gif,400}", Content(db, "2024-01-20").Replace("\r", ""));
			Assert.Equal("晴れ", Content(db, "2024-01-21"));
			Assert.Equal("パスワードが間違っています", import(ImportMode.VALMELIN_db, "db", "wrong"));
			Assert.Equal("", import(ImportMode.VALMELIN_db, "db", "pass"));
			// the media file of the refused try keeps its name: the second copy is renamed, and the text with it
			Assert.Equal("写真 <<<{2024-01-05-2.gif,400}", Content(db, "2024-01-05"));
			// The imported diary keeps its edit time from the source database.
			Assert.Equal("2024-01-06 22:00:00", db.ListupDiary("where date='2024-01-06'")[0].EDIT_SQL);
			Assert.Equal("メディアファイルを読み込めません", import(ImportMode.wDiary, "txt", ""));
			// a text without a leading BOM keeps its first letter when a BOM stands inside it
			string dir = NewDir();
			// Written without a BOM, so the only BOM is the one inside the text.
			File.WriteAllText(Path.Combine(dir, "20240301.txt"), "春\uFEFF分", new UTF8Encoding(false));
			Assert.Equal("", import(ImportMode.VALMELIN_txt, dir, ""));
			Assert.Equal("春\uFEFF分", Content(db, "2024-03-01"));
			win.Close();
		}

		[Fact]
		public void BatchJobChecksItsHeaderAndSkipsOutputsNewerThanTheirInput()
		{
			var win = TestEnv.StartMain("batchrules");
			string dir = NewDir(), job = Path.Combine(dir, "job.txt");
			// Made without being shown; each run starts by calling GB2_Click, and batch_path is
			// set by reflection below instead of through a dialog.
			var batch = new BatchWindow(TestEnv.Get<HtmlTool>(win, "html"));
			Func<string, string> run = text => {
				File.WriteAllText(job, text);
				TestEnv.Get<TextBox>(batch, "RESULT").Clear();
				TestEnv.Call(batch, "GB2_Click", null, EventArgs.Empty);
				// Waits for the end marker after a blank line, or for the header error, which ends
				// a run early.
				TestEnv.Pump(() => TestEnv.Get<TextBox>(batch, "RESULT").Text.Contains("\r\n\r\n全終了") || TestEnv.Get<TextBox>(batch, "RESULT").Text.Contains("異なります"));
				return TestEnv.Get<TextBox>(batch, "RESULT").Text;
			};
			typeof(BatchWindow).GetField("batch_path", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(batch, job);
			Assert.Contains("ジョブデータのフォーマットが異なります", run("VALMELIN JOB DATA Ver.1.01\r\n"));
			string text = "VALMELIN JOB DATA Ver.1.02\r\n" + dir + "\r\n" + Path.Combine(data, "batch") + "\r\n-\r\nページ1\r\npage1.html\r\npage1.txt\r\n";
			Assert.Contains("page1.html ★ 完了 ★", run(text));
			// On the second run the output is newer than its input, so the line ends without the
			// done mark.
			Assert.Contains("page1.txt → page1.html \r\n", run(text));
			// With C1 checked, the up-to-date page is converted again.
			TestEnv.Get<CheckBox>(batch, "C1").Checked = true;
			TestEnv.Call(batch, "GB2_Click", null, EventArgs.Empty);
			Assert.False(TestEnv.Get<Button>(batch, "GB1").Enabled || TestEnv.Get<Button>(batch, "GB2").Enabled);	// no second run while one converts
			TestEnv.Pump(() => TestEnv.Get<Button>(batch, "GB2").Enabled);
			Assert.Contains("page1.html ★ 完了 ★", TestEnv.Get<TextBox>(batch, "RESULT").Text);
			// The output folder has no sub folder, so the save fails.
			Assert.Contains("page1.txt → sub/page1.html Not Saved", run(text.Replace("page1.html", "sub/page1.html")));	// no such folder
			batch.Dispose();
			win.Close();
		}
	}
}
