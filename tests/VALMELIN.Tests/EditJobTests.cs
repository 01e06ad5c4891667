/*
 * End-to-end tests of the edit window as the main window opens it. Each test starts a main window
 * with TestEnv.StartMain, opens an editor through a toolbar item or a page link, and drives it
 * only through its own toolbar, context menu, key handling and drop handling. Text is changed
 * through the editor's Document, with Replace and SetSelection. Results are then checked in the
 * editor text, the status line, the Database rows and the saved files. Every test ends with Quit,
 * so the next test starts with no editor or main window left open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Sgry.Azuki.WinForms;
using Xunit;

namespace VALMELIN.Tests
{
	/// <summary>JOBS.md 6, 7, 9: the edit window as MainWindow opens it, driven by its own toolbar and menu items.</summary>
	public class EditJobTests
	{
		static List<EditWindow> Editors(MainWindow win) => TestEnv.Get<List<EditWindow>>(win, "edwins");

		/// <summary>Follows a link of the shown page (the browser turns it into the program's command).</summary>
		static void Link(MainWindow win, string query) => TestEnv.Get<BrowserClass>(win, "Browser").StartNavigate("http://valmelin/?" + query);

		/// <summary>
		/// Pumps messages until the first editor in the window's list exists and is shown, then
		/// returns it; tests assume only one editor is open at a time.
		/// </summary>
		static EditWindow WaitEditor(MainWindow win)
		{
			TestEnv.Pump(() => Editors(win).Count > 0 && Editors(win)[0].Visible);
			return Editors(win)[0];
		}

		static AzukiControl Editor(EditWindow ed) => TestEnv.Get<AzukiControl>(ed, "Editor");

		/// <summary>
		/// Depth-first search through items and the drop-down items of each drop-down item; the
		/// first match in that order wins, and null means no match anywhere.
		/// </summary>
		static ToolStripItem Find(IEnumerable items, Func<ToolStripItem, bool> match)
		{
			foreach (ToolStripItem i in items)
			{
				if (match(i)) return i;
				var sub = i is ToolStripDropDownItem dd ? Find(dd.DropDownItems, match) : null;
				if (sub != null) return sub;
			}
			return null;
		}

		/// <summary>Clicks the window's toolbar item (or else its editor menu item) that carries the command.</summary>
		static void Click(EditWindow ed, object tag)
		{
			// Toolbar items come before the context menu items in the search, so a command present
			// in both is clicked on the toolbar.
			var bars = TestEnv.Get<ToolStrip[]>(ed, "ToolBars").SelectMany(b => b.Items.Cast<ToolStripItem>());
			var item = Find(bars.Concat(Editor(ed).ContextMenuStrip.Items.Cast<ToolStripItem>()), i => tag.Equals(i.Tag));
			Assert.True(item.Enabled, tag + " is disabled");
			// PerformButtonClick runs the button half of a split button, not its drop-down.
			if (item is ToolStripSplitButton split) split.PerformButtonClick();
			else item.PerformClick();
		}

		/// <summary>
		/// Replaces the current selection, or inserts at the caret when it is empty.
		/// Document.Replace takes an undo snapshot, leaves the caret after the new text and raises
		/// the change events, as a user edit would.
		/// </summary>
		static void Type(EditWindow ed, string text)
		{
			var doc = Editor(ed).Document;
			doc.GetSelection(out int b, out int e);
			doc.Replace(text, b, e);
		}

		static void Select(EditWindow ed, int begin, int end) => Editor(ed).Document.SetSelection(begin, end);

		/// <summary>A key pressed in the editor (its key binds and menu shortcuts).</summary>
		static void Key(EditWindow ed, Keys keys)
		{
			var box = Editor(ed).Controls[0];
			TestEnv.Call(box, "ProcessCmdKey", Message.Create(box.Handle, 0x100, IntPtr.Zero, IntPtr.Zero), keys);	// WM_KEYDOWN
		}

		static string Page(MainWindow win)
		{
			// Waits until the browser is no longer busy before the page file in the user directory
			// is read, so the check sees the page built after the last command.
			TestEnv.Pump(() => !TestEnv.Get<BrowserClass>(win, "Browser").browser_busy);
			return File.ReadAllText(Path.Combine(PrefTool.path_dir_user, "temp.html"));
		}

		/// <summary>Closes the edit windows (discarding their edits) and the main window.</summary>
		static void Quit(MainWindow win, bool discard = false)
		{
			// Iterates over a copy, so the loop still works if closing an editor takes it out of
			// the list.
			foreach (var ed in Editors(win).ToArray())
			{
				// An Answer is set before each close so that an AskWindow shown for an edited
				// editor is answered Yes.
				if (discard) TestEnv.Answer<AskWindow>(f => f.DialogResult = DialogResult.Yes);
				ed.Close();
			}
			win.Close();
		}

		[Fact]
		public void WriteTodayWithAndWithoutAutoTemplate()
		{
			var win = TestEnv.StartMain("today");
			// The template's first line becomes the current year followed by " report", and
			// {{caret}} leaves the caret on the empty second line, where Type then appends its
			// text.
			PrefTool.templates.Add(new Template("## daily", "{{now:yyyy}} report\n{{caret}}"));
			TestEnv.Call(win, "OnEnableControls");
			var today = TestEnv.Get<ToolStripSplitButton>(win, "TodayButton").DropDown.Items;

			// The empty variant must ignore the registered template and open a blank editor.
			Find(today, i => CommandType.EditTodayEmpty.Equals(i.Tag)).PerformClick();
			var ed = WaitEditor(win);
			Assert.Equal("", Editor(ed).Text);
			ed.Close();

			Find(today, i => CommandType.EditToday.Equals(i.Tag)).PerformClick();
			ed = WaitEditor(win);
			Assert.Equal(DateTime.Now.Year + " report\n", Editor(ed).Text);
			Type(ed, "went to the sea");
			Click(ed, CommandType.Save);
			// Saving closes the editor, so its list is empty before the database row and page are
			// checked.
			Assert.Empty(Editors(win));
			var saved = TestEnv.Get<Database>(win, "db").ListupDiary("where date = '" + Constants.ConvDateSql(DateTime.Now) + "'");
			Assert.Equal(DateTime.Now.Year + " report\nwent to the sea", saved.Single().CONTENT);
			Assert.Contains("went to the sea", Page(win));
			Quit(win);
		}

		[Fact]
		public void EditExistingDiaryFromItsEditLink()
		{
			var win = TestEnv.StartMain("editlink");
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			Assert.StartsWith("[はじめに]", Editor(ed).Text);
			// Selecting the whole length makes Type replace the full text.
			Select(ed, 0, Editor(ed).Document.Length);
			Type(ed, "rewritten");
			Click(ed, CommandType.Save);
			Assert.Equal("rewritten", TestEnv.Get<Database>(win, "db").ListupDiary("where date = '2026-01-01'").Single().CONTENT);
			Assert.Contains("rewritten", Page(win));
			Quit(win);
		}

		[Fact]
		public void DeleteDiaryAfterYesRemovesItsMedia()
		{
			var win = TestEnv.StartMain("delete");
			string media = PrefTool.GetImagePath("2026-01-01-1.png");
			Directory.CreateDirectory(Path.GetDirectoryName(media));
			File.WriteAllText(media, "png");
			// The Yes answer is set before the link, because the delete link asks for
			// confirmation.
			TestEnv.Answer<AskWindow>(f => f.DialogResult = DialogResult.Yes);
			Link(win, "del=0");
			// Pumps until the media file is gone, which shows that deleting the diary also removed
			// its media.
			TestEnv.Pump(() => !File.Exists(media));
			Assert.Empty(TestEnv.Get<Database>(win, "db").ListupDiary("where date = '2026-01-01'"));
			Quit(win);
		}

		[Fact]
		public void FindNextPreviousClearAndReplace()
		{
			var win = TestEnv.StartMain("find");
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			// The matches of "cat" start at 0, 8 and 16. Find selects the one at 0, two FindNext
			// steps reach 16, and FindPrev goes back to 8.
			Editor(ed).Text = "cat dog cat dog cat";
			Select(ed, 0, 0);
			Click(ed, CommandType.ResetFind);	// a clear highlight before any find
			var find = TestEnv.Get<ToolStripComboBoxEx>(ed, "FindText").ComboBox;
			find.Text = "cat";
			Click(ed, CommandType.Find);
			Assert.Equal("cat", Editor(ed).GetSelectedText());
			Click(ed, CommandType.FindNext);
			Click(ed, CommandType.FindNext);
			Editor(ed).Document.GetSelection(out int b, out _);
			Assert.Equal(16, b);
			Click(ed, CommandType.FindPrev);
			Editor(ed).Document.GetSelection(out b, out _);
			Assert.Equal(8, b);
			Assert.Equal("cat", PrefTool.find_keywords[0]);

			TestEnv.Get<ToolStripComboBoxEx>(ed, "ReplaceText").ComboBox.Text = "cow";
			// The expected text shows that the match at 16 is replaced, not the one at 8 that
			// FindPrev selected.
			Click(ed, CommandType.ReplaceFind);
			Assert.Equal("cat dog cat dog cow", Editor(ed).Text);
			// The leading "@r " makes the pattern a regex, so $1 keeps the captured "d" and "dog"
			// becomes "dig" at both places.
			find.Text = "@r (d)og";
			TestEnv.Get<ToolStripComboBoxEx>(ed, "ReplaceText").ComboBox.Text = "$1ig";
			Click(ed, CommandType.ReplaceAll);
			Assert.Equal("cat dig cat dig cow", Editor(ed).Text);
			Quit(win, true);
		}

		[Fact]
		public void InsertTemplatesTagsLinksMediaDecorationsAndFont()
		{
			var win = TestEnv.StartMain("insert");
			PrefTool.templates.Add(new Template("greet", "Hello {{caret:you}}!"));
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			Editor(ed).Text = "";
			// The template's {{caret:you}} leaves "you" selected, and SetBold then wraps it in
			// triple quotes.
			Key(ed, Keys.Control | Keys.NumPad0);	// the first template
			Assert.Equal("you", Editor(ed).GetSelectedText());
			Click(ed, CommandType.SetBold);
			// The caret goes to the end before each insertion, so each piece is appended after the
			// last.
			Select(ed, Editor(ed).Document.Length, Editor(ed).Document.Length);
			Find(TestEnv.Get<ToolStripDropDownButton>(ed, "TemplateButton").DropDownItems, i => i.Text == "greet").PerformClick();
			Assert.Equal("Hello '''you'''!Hello you!", Editor(ed).Text);

			Editor(ed).Text = "";
			var tags = TestEnv.Get<ToolStripDropDownButton>(ed, "TagButton");
			tags.ShowDropDown();
			Find(tags.DropDownItems, i => i.Tag is TagData t && t.name == "はじめに").PerformClick();
			tags.HideDropDown();
			Click(ed, CommandType.SetOuterLink);
			Select(ed, Editor(ed).Document.Length, Editor(ed).Document.Length);
			Click(ed, CommandType.SetInnerLink);
			Select(ed, Editor(ed).Document.Length, Editor(ed).Document.Length);
			Click(ed, CommandType.SetWebMediaWith);
			Select(ed, Editor(ed).Document.Length, Editor(ed).Document.Length);
			Click(ed, CommandType.SetIframeWithout);
			string date = Constants.ConvDateSql(DateTime.Now);
			// The expected pattern checks the pieces in order: the tag, the outer link, the inner
			// link to today's date, the web media and the iframe.
			Assert.Matches(@"^\[はじめに\]\[名称未設定\|https://\]\[\[名称未設定\|\+" + date + @"\]\]<<<\{https://.*\}>>\{https://.*\}$", Editor(ed).Text);

			Editor(ed).Text = "a b";
			Select(ed, 0, 3);
			// The answer checks CB4, enters 150% in T2 and clicks GB1 in the FontWindow. The
			// expected result is the selection wrapped as &font(@h=150%){...}.
			TestEnv.Answer<FontWindow>(f => { f.CB4.Checked = true; f.T2.Text = "150%"; TestEnv.Get<Button>(f, "GB1").PerformClick(); });
			Click(ed, CommandType.SetFont);
			Assert.Equal("&font(@h=150%){a b}", Editor(ed).Text);
			Quit(win, true);
		}

		[Fact]
		public void OutlineJumpsByKeysAndMenuWithStatusLine()
		{
			var win = TestEnv.StartMain("outline");
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			var caret = TestEnv.Get<ToolStripStatusLabel>(ed, "CaretPosition");
			int len = Editor(ed).Document.Length;
			// The status line shows the caret as (line, column).
			Select(ed, len, len);
			Key(ed, Keys.Control | Keys.Shift | Keys.Down);	// from the end it wraps to the first heading
			Assert.Equal("(1, 1)", caret.Text);
			Key(ed, Keys.Control | Keys.Shift | Keys.Down);
			Assert.Equal("(2, 1)", caret.Text);
			Key(ed, Keys.Control | Keys.Shift | Keys.Up);
			Key(ed, Keys.Control | Keys.Shift | Keys.Up);	// from the first it wraps to the last
			Assert.Equal("(7, 1)", caret.Text);
			Assert.Equal("!!!書き方の例", Editor(ed).GetSelectedText().TrimEnd());

			var menu = Editor(ed).ContextMenuStrip;
			menu.Show(Editor(ed), new System.Drawing.Point(5, 5));
			// The outline submenu lists the same three headings as the outline button.
			Assert.Equal(3, TestEnv.Get<ToolStripMenuItem>(ed, "OutlineMenu").DropDownItems.Count);
			menu.Close();
			var button = TestEnv.Get<ToolStripDropDownButton>(ed, "OutlineButton");
			button.ShowDropDown();
			Assert.Equal(new[] { "[はじめに]", "!!!!VALMELIN へようこそ", "!!!書き方の例" }, button.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
			button.DropDownItems[1].PerformClick();
			button.HideDropDown();
			Assert.Equal("(2, 1)", caret.Text);
			Key(ed, Keys.Alt | Keys.B);
			Assert.StartsWith("[はじめに]\n'''!!!!VALMELIN", Editor(ed).Text.Replace("\r", ""));
			Quit(win, true);
		}

		[Fact]
		public void WordWrapUndoRedoCutCopyPasteSelectAll()
		{
			var win = TestEnv.StartMain("clip");
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			bool wrap = Editor(ed).ViewType == Sgry.Azuki.ViewType.WrappedProportional;
			Click(ed, CommandType.WordWrap);
			Assert.NotEqual(wrap, Editor(ed).ViewType == Sgry.Azuki.ViewType.WrappedProportional);

			string text = Editor(ed).Text;
			Click(ed, CommandType.SelectAll);
			Click(ed, CommandType.Copy);
			Click(ed, CommandType.Cut);
			Assert.Equal("", Editor(ed).Text);
			Click(ed, CommandType.Paste);
			Click(ed, CommandType.Paste);
			// Two pastes double the text, and one Undo removes only the second paste.
			Assert.Equal(text + text, Editor(ed).Text);
			Click(ed, CommandType.Undo);
			Assert.Equal(text, Editor(ed).Text);
			Click(ed, CommandType.Redo);
			Assert.Equal(text + text, Editor(ed).Text);
			Quit(win, true);
		}

		[Fact]
		public void DropFilesLinksAndText()
		{
			var win = TestEnv.StartMain("drop");
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			var editor = Editor(ed);
			editor.Text = "";
			var at = editor.PointToScreen(new System.Drawing.Point(1, 1));
			// OnDragDrop is called directly with a drop point one pixel inside the editor, given
			// in screen coordinates.
			Action<IDataObject> drop = d => TestEnv.Call(editor, "OnDragDrop", new DragEventArgs(d, 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.Copy));

			// Brackets in dropped text are escaped: [ becomes ((lb)) and ] becomes ((rb)).
			drop(new DataObject(DataFormats.UnicodeText, "x[y]"));
			Assert.Equal("x((lb))y((rb))", editor.Text);
			editor.Text = "";
			// The URL format is a UTF-16 stream holding the URL, a newline and the title. An
			// outside URL becomes [title|url].
			Action<string> dropUrl = s => { var url = new DataObject(); url.SetData("text/x-moz-url", new MemoryStream(Encoding.Unicode.GetBytes(s))); drop(url); };
			dropUrl("https://example.com/\nExample");
			Assert.Equal("[Example|https://example.com/]", editor.Text);
			editor.Text = "";
			// Links that point into the program's own page become inner date links of the form
			// [[title|+date]]. A paragraph suffix ".2" is kept as "#p2".
			dropUrl("http://valmelin/?page=0\nNew Year");	// the page's own date link
			Assert.Equal("[[New Year|+2026-01-01]]", editor.Text);
			editor.Text = "";
			int id = TestEnv.Get<Database>(win, "db").ListupDiary("where date = '2026-01-01'").Single().ID;
			dropUrl("https://valmelin.base/temp.html#pn" + id + "\nNew Year");	// the page's day link
			Assert.Equal("[[New Year|+2026-01-01]]", editor.Text);
			editor.Text = "";
			dropUrl("https://valmelin.base/temp.html#p2026-01-01.2\nPara");	// a paragraph link
			Assert.Equal("[[Para|+2026-01-01#p2]]", editor.Text);
			editor.Text = "";
			string file = Path.Combine(PrefTool.path_dir_user, "photo.jpg");
			File.WriteAllText(file, "jpg");
			var files = new DataObject();
			files.SetData(DataFormats.FileDrop, new[] { file });
			drop(files);
			// A dropped file is first inserted as a copy: placeholder holding its path.
			Assert.StartsWith("<<{copy:" + file, editor.Text);

			Click(ed, CommandType.Save);
			// On saving, the file is copied to the image folder under the diary's date with "-1"
			// added, and the stored content refers to that name instead of the path.
			string copied = Constants.ConvDateSql(new DateTime(2026, 1, 1)) + "-1.jpg";
			Assert.True(File.Exists(PrefTool.GetImagePath(copied)));
			Assert.StartsWith("<<{" + copied, TestEnv.Get<Database>(win, "db").ListupDiary("where date = '2026-01-01'").Single().CONTENT);
			Quit(win);
		}

		// ---- the rules the jobs rest on ----

		[Fact]
		public void TemplateKeywordsAreReplaced()
		{
			var win = TestEnv.StartMain("keywords");
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			// Puts the given text in the editor, selects all of it and runs InsertTemplateText, so
			// {{select}} stands for that text.
			Func<string, string, string> insert = (selected, template) => {
				Editor(ed).Text = selected;
				Select(ed, 0, selected.Length);
				TestEnv.Call(ed, "InsertTemplateText", template);
				return Editor(ed).Text;
			};
			Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd") + "|" + DateTime.Now.ToShortDateString(), insert("", "{{NOW:yyyy-MM-dd}}|{{now:date}}"));
			// With "banana" selected, "@r [ab]/n" replaces every a and b with n, giving "nnnnnn".
			// The plain "an/AN" gives "bANANa".
			Assert.Equal("<b>banana</b> nnnnnn bANANa", insert("banana", "<b>{{select}}</b> {{select:@r [ab]/n}} {{select:an/AN}}"));
			Assert.Equal("x{{select}}y", insert("", "x{{select}}y"));
			// A select keyword with an argument that has no slash yields FMTERR in place of the
			// text.
			Assert.Equal(Constants.FMTERR, insert("abc", "{{select:a}}"));
			// The selection is a lone LF, so LF is the line end in the text, and {{eol:2}} gives
			// two of them.
			Assert.Equal("a   b\t\tc" + "\n\n" + "d", insert("\n", "a{{spc:3}}b{{tab:2}}c{{eol:2}}d"));
			// The C# string holds backslash escapes, so "\}}" and "\/" turn into a literal "}}"
			// and "/", and that caret text is left selected.
			Assert.Equal("to: }}/ here", insert("", "to: {{caret:\\}}\\/}} here"));
			Assert.Equal("}}/", Editor(ed).GetSelectedText());
			Quit(win, true);
		}

		[Fact]
		public void DecorateUndecorateAndEscapeSelection()
		{
			var win = TestEnv.StartMain("deco");
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			Editor(ed).Text = "say hi now";
			Select(ed, 4, 6);
			foreach (var c in new[] { CommandType.SetItalic, CommandType.SetUnderline, CommandType.SetSupScript })
			{
				Click(ed, c);
				// The selection is widened to cover the new marks each time. After italic, "say
				// ;;;hi;;; now" has length 16, so 4 to 12 selects ";;;hi;;;" for the next command.
				Select(ed, 4, Editor(ed).Document.Length - 4);
			}
			Assert.Equal("say ^^__;;;hi;;;__^^ now", Editor(ed).Text);
			Click(ed, CommandType.Undecorate);
			Assert.Equal("say hi now", Editor(ed).Text);
			// Undecorate strips all three layers of marks and leaves the bare word selected.
			Assert.Equal("hi", Editor(ed).GetSelectedText());

			Editor(ed).Text = "''a'' and &font(@c=#ff0000){b} and ``c``";
			Select(ed, 0, Editor(ed).Document.Length);
			Click(ed, CommandType.Undecorate);
			Assert.Equal("a and b and c", Editor(ed).Text);

			Editor(ed).Text = "[tag] ((x)) a|b";
			Select(ed, 0, Editor(ed).Document.Length);
			Click(ed, CommandType.EscapeSpecialCharacter);
			// Each special sequence is escaped on its own: [ and ] become ((lb)) and ((rb)), ((
			// and )) become ((ll)) and ((rr)), and | becomes ((vl)).
			Assert.Equal("((lb))tag((rb)) ((ll))x((rr)) a((vl))b", Editor(ed).Text);
			Quit(win, true);
		}

		[Fact]
		public void OutlineSkipsExcludedBlocksAndAppliesReplaces()
		{
			var win = TestEnv.StartMain("outlinerule");
			Link(win, "edit=0");
			var ed = WaitEditor(win);
			// The replace rule turns the leading exclamation marks of a heading into "> ".
			TestEnv.Get<EditorSet>(ed, "edit_set").outline_replaces.Add((new System.Text.RegularExpressions.Regex(@"^!+\s*"), "> "));
			// The expected list shows that indented headings count, that lines between 8< and >8
			// are skipped and that a "!" in the middle of a line is not a heading.
			Editor(ed).Text = "text\n  ! one\n8<\n! quoted\n>8\n# two\n[tag] three\nno ! heading";
			var button = TestEnv.Get<ToolStripDropDownButton>(ed, "OutlineButton");
			button.ShowDropDown();
			Assert.Equal(new[] { "> one", "# two", "[tag] three" }, button.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
			button.HideDropDown();
			Quit(win, true);
		}
	}
}
