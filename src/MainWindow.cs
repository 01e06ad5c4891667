using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Web;

using static VALMELIN.PrefTool;
using Sgry.Azuki.WinForms;
using Microsoft.Web.WebView2.Core;

namespace VALMELIN
{
	/// <summary>
	/// メインウィンドウ
	/// </summary>
	public class MainWindow : Form
	{
		/// <summary>draggable tool strip</summary>
		private ToolStrip CommandBar;
		/// <summary>[history] button</summary>
		private ToolStripDropDownButton HistoryButton;
		/// <summary>[calendar] button</summary>
		private ToolStripDatePickerEx DatePicker;
		/// <summary>[bookmark] button</summary>
		private ToolStripDropDownButton BookmarkButton;
		/// <summary>[today] button</summary>
		private ToolStripSplitButton TodayButton;
		/// <summary>[window] button</summary>
		private ToolStripDropDownButton SelectWindowButton;
		/// <summary>[option] button</summary>
		private ToolStripSplitButton OptionButton;
		/// <summary>[search text] box</summary>
		private ToolStripComboBoxEx SearchBox;
		/// <summary>delegate method of OnCommandClick for creating buttons</summary>
		private EventHandler xEvent;
		/// <summary>saving historical item on NativeContextMenuStrip requesting</summary>
		private ToolStripItem sourceItem;
		/// <summary>stack for move in history</summary>
		private DisplayHistory history;
		/// <summary>class for DOM manipulation</summary>
		private HtmlTool html;
		/// <summary>class for accessing diary database</summary>
		private Database db;
		/// <summary>list of edit windows</summary>
		private List<EditWindow> edwins;
		/// <summary>daily diaries displaying now</summary>
		private Diary[] diaries;
		/// <summary>regex of valmelin-cgi</summary>
		private Regex rex_cgi;
		/// <summary>regex of http-url</summary>
		private Regex rex_url;
		/// <summary>regex of replace text</summary>
		private Regex rex_rplc;
		/// <summary>blocking status msg by process at timer</summary>
		private bool block_msg;
		/// <summary>preventing exec on OnSearchBoxSelectedIndexChangedEx when keywords changed</summary>
		private bool block_search;
		/// <summary>timer controlling for disp status msg (length of displaying, delay of starting)</summary>
		private System.Threading.Timer msg_timer;
		/// <summary>container of controls</summary>
		private System.ComponentModel.IContainer components;
		/// <summary>system need</summary>
		private ToolStripContainer TSC;
		/// <summary>images list of tool strip buttons</summary>
		private ImageList IconList;
		/// <summary>status line for reply messages</summary>
		private StatusStrip CommandStatus;
		/// <summary>supplies showing message from command</summary>
		private ToolStripStatusLabel Message;
		/// <summary>a web browser for displaying diaries</summary>
		private BrowserClass Browser;
		/// <summary>count days of diaries writing</summary>
		private ToolStripStatusLabel Total;
		/// <summary>[styler] button</summary>
		private ToolStripDropDownButton Styler;
		/// <summary>count days of keyword match</summary>
		private ToolStripStatusLabel Hit;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public MainWindow(Database inDB)
		{
			// デザイナ
			InitializeComponent();
			// for debug of ToolStrip
			ToolStripManager.VisualStylesEnabled = PrefTool.main_ts_vstyle;

			//=======================================================================
			// ツールバー
			xEvent = OnCommandClick;
			// The ToolStripTool Add calls below take no target, so each one appends to whatever
			// strip or context menu was last opened with NewToolStrip or NewContextMenuStrip,
			// until the matching Clear call; the icon list must be set before any button is
			// created.
			ToolStripTool.SetIconList(IconList);
			CommandBar = ToolStripTool.NewToolStrip();
			CommandBar.Stretch = true;
			{
				ToolStripTool.AddButton(CommandType.GoBack, IconType.Back, xEvent);
				ToolStripTool.AddButton(CommandType.GoForward, IconType.Forward, xEvent);
				// [history] button
				HistoryButton = ToolStripTool.AddDropDownButton(CommandType.DisplayHistory);

				ToolStripTool.AddButton(CommandType.RefreshStop, IconType.Stop, xEvent);

				ToolStripTool.AddSeparator();

				{
					// [bookmark] button
					BookmarkButton = ToolStripTool.AddDropDownButton("ブックマーク", IconType.Bookmark, null);
					// Builds the bookmark dropdown from the PrefTool bookmarks list; this relies
					// on xEvent having been assigned above.
					SetupBookmarkMenu();

					ToolStripTool.AddToolStripControlHost(DatePicker = new ToolStripDatePickerEx(), CommandType.FromTheDay);
					{
						// A date picked in the calendar arrives as a DateTime, so DoCommand takes
						// its DateTime branch and lists that day and every earlier one.
						DatePicker.DatePickerEx.ValueChanged += () => { DoCommand(CommandType.FromTheDay, DatePicker.Value); };
						DatePicker.DatePickerEx.GetLocation += () =>
						{
							// Converts the picker's position, which is relative to CommandBar,
							// into screen coordinates for the calendar's popup.
							return CommandBar.PointToScreen(DatePicker.DatePickerEx.Location);
						};
						// The calendar only receives diaries while a diary page is shown;
						// GetDisplayedDiaries returns null in Web mode.
						DatePicker.DatePickerEx.GetDisplayedDiaries += new RetDiariesEventHandler(GetDisplayedDiaries);
						DatePicker.DatePickerEx.OpenEditWindow += new DiaryEventHandler(OpenEditWindow);
						DatePicker.DatePickerEx.OpenNewEditWindow += new CommandAndDateTimeEventHandler(OpenEditWindow);
					}

					ToolStripTool.AddSeparator();
					ToolStripTool.AddButton(CommandType.FirstPage, IconType.First, xEvent);
					ToolStripTool.AddButton(CommandType.PrevPage, IconType.Prev, xEvent);
					{
						// [today] button
						ContextMenuStrip cm = ToolStripTool.NewContextMenuStrip();
						// The item order matters: index 0 is FromToday, 1 a separator, 2
						// EditToday. OnEnableControls rewrites the text of items[2] and adds or
						// removes an optional EditTodayEmpty item at index 3.
						ToolStripTool.AddMenuItem(CommandType.FromToday, xEvent);
						ToolStripTool.AddMenuSeparator();
						ToolStripTool.AddMenuItem(CommandType.EditToday, xEvent);
						TodayButton = ToolStripTool.AddSplitButton(CommandType.FromToday, IconType.Today, xEvent, cm);
						ToolStripTool.ClearContextMenuStrip();
					}
					ToolStripTool.AddButton(CommandType.NextPage, IconType.Next, xEvent);
					ToolStripTool.AddButton(CommandType.LastPage, IconType.Last, xEvent);

					ToolStripTool.AddButton(CommandType.HistoryPage, IconType.History, xEvent);
					ToolStripTool.AddButton(CommandType.MediaPage, IconType.Image, xEvent);

					ToolStripTool.AddSeparator();
					// The search box is hosted with the SearchPage tag, so OnEnableControls
					// enables it like any other command.
					ToolStripTool.AddToolStripControlHost(SearchBox = new ToolStripComboBoxEx(), CommandType.SearchPage);
					{
						// [search text] box
						SearchBox.ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
						SearchBox.ComboBox.MaxDropDownItems = 25;
						SearchBox.MaxWidth = search_width1;
						SearchBox.ComboBox.DropDownWidth = search_width2;
						// search_keywords and the combo Items are kept parallel, so index i in one
						// refers to the same keyword in the other; UpdateSearchBox and
						// RemoveSelectedText depend on this.
						SearchBox.ComboBox.Items.AddRange(search_keywords.ToArray());
						// The newest keyword is selected before the two handlers below are
						// attached, so building the box never starts a search.
						if (search_keywords.Count > 0) SearchBox.ComboBox.SelectedIndex = 0;
						SearchBox.KeyPressEx += new KeyPressEventHandler(OnSearchBoxKeyPressEx);
						SearchBox.SelectedIndexChangedEx += new EventHandler(OnSearchBoxSelectedIndexChangedEx);
						SearchBox.ComboBox.ContextMenuStrip = ToolStripTool.NewContextMenuStrip();
						{
							// Context menu of the search box: it removes the selected keyword, and
							// the Alt shortcuts insert search options through
							// RegexTool.InsertOption.
							ToolStripTool.AddMenuItem(CommandType.RemoveSearchText, IconType.Null, Keys.None, xEvent);
							ToolStripTool.AddMenuSeparator();
							ToolStripTool.AddMenuItem(CommandType.InsertOption_r, IconType.Null, Keys.R | Keys.Alt, xEvent);
							ToolStripTool.AddMenuItem(CommandType.InsertOption_n, IconType.Null, Keys.N | Keys.Alt, xEvent);
							ToolStripTool.AddMenuItem(CommandType.InsertOption_w, IconType.Null, Keys.W | Keys.Alt, xEvent);
							ToolStripTool.AddMenuItem(CommandType.InsertOption_q, IconType.Null, Keys.Q | Keys.Alt, xEvent);
							ToolStripTool.AddMenuItem(CommandType.InsertOption_i, IconType.Null, Keys.I | Keys.Alt, xEvent);
							ToolStripTool.AddMenuItem(CommandType.InsertOption_s, IconType.Null, Keys.S | Keys.Alt, xEvent);
							ToolStripTool.AddMenuItem(CommandType.InsertOption_m, IconType.Null, Keys.M | Keys.Alt, xEvent);
							ToolStripTool.AddMenuItem(CommandType.InsertOption_b, IconType.Null, Keys.B | Keys.Alt, xEvent);
							ToolStripTool.AddMenuItem(CommandType.InsertOption_a, IconType.Null, Keys.A | Keys.Alt, xEvent);
							ToolStripTool.ClearContextMenuStrip();
						}
					}
					ToolStripTool.AddSeparator();

					{
						// [window] button
						SelectWindowButton = ToolStripTool.AddDropDownButton(CommandType.SelectWindow, IconType.Window, null);
						// The window list is rebuilt each time it opens, so it always matches the
						// current edwins.
						SelectWindowButton.DropDownOpening += new EventHandler(OnSelectWindowButtonDropDownOpening);
					}

					{
						// [option] button
						ContextMenuStrip cm = ToolStripTool.NewContextMenuStrip();
						{
							ToolStripTool.AddMenuItem(CommandType.Option, xEvent);
							ToolStripTool.AddMenuItem(CommandType.EditDefineFile, xEvent);

							ToolStripTool.AddMenuSeparator();
							ToolStripTool.AddMenuItem(CommandType.Import, xEvent);
							ToolStripTool.AddMenuItem(CommandType.Export, xEvent);

							ToolStripTool.AddMenuSeparator();
							ToolStripTool.AddMenuItem(CommandType.ChangePW, xEvent);
							ToolStripTool.AddMenuItem(CommandType.OptimizeDB, xEvent);
						}
						// Clicking the main part of the split button runs Option; the dropdown
						// offers the other maintenance commands.
						OptionButton = ToolStripTool.AddSplitButton(CommandType.Option, IconType.Option, xEvent, cm);
						ToolStripTool.ClearContextMenuStrip();
					}
				}
				ToolStripTool.ClearToolStrip();
			}
			// 一般
			{
				rex_cgi = new Regex(@"http://valmelin/\?(\w+)=(.+)$", RegexOptions.IgnoreCase);
				rex_url = new Regex(@"^((h?t?tps?|ftp|file)://|[a-z]:\\)", RegexOptions.IgnoreCase);
				// The lazy first group splits at the first " with ", so "replace a with b with c"
				// gives "a" and "b with c".
				rex_rplc = new Regex(@"^replace\s+(.+?)\s+with\s+(.+)", RegexOptions.IgnoreCase);
				Browser.Setup();
				// Browser events are routed back here: link clicks, commands, title, status text,
				// URL, hit count, tooltip and control enabling.
				Browser.CommandClick += new StringEventHandler(OnCommandClick);
				Browser.DoCommand += new CommandEventHandler(DoCommand);
				Browser.DispWindowTitle += new StringEventHandler(DispWindowTitle);
				Browser.DispBrowserStat += new StringEventHandler(OnDispBrowserStat);
				Browser.DispURL += new StringEventHandler(OnDispURL);
				Browser.ViewSource += (url, source) => { OpenEditWindow(url, source); };
				Browser.DispHit += new DisplayDataEventHandler(OnDispHit);
				Browser.SetTooltip += new StringEventHandler(OnSetTooltip);
				Browser.EnableControls += new NoArgEventHandler(OnEnableControls);
				Browser.EnableMenuItems += new EnableControlsEventHandler(OnEnableControls);
				Browser.BrowserMouseDown += new NoArgEventHandler(OnBrowserMouseDown);
				// Tagging the status label with CopyQuery lets a click run through OnCommandClick:
				// it copies the SQL held in the label's tooltip, or opens the batch window when
				// Ctrl is held.
				Message.Tag = CommandType.CopyQuery;
				Message.Click += xEvent;
				Styler.DropDownOpening += new EventHandler(OnStylerOpening);
				Styler.Text = main_browser_style_path;
				db = inDB;
				// DatePicker.Setup needs the database, so it runs after db is assigned.
				DatePicker.Setup(db);
				edwins = new List<EditWindow>();
				// history fills HistoryButton's dropdown and calls PopHistory when the user moves
				// to another entry; Browser is handed the same instance.
				history = new DisplayHistory(HistoryButton);
				history.Pop += new DisplayDataEventHandler(PopHistory);
				history.DispMessage += new StringEventHandler(OnDispMessage);
				Browser.history = history;
				// html must exist before DefineAndStyle, which calls html.SetStyle.
				html = new HtmlTool(db);
				html.EnableNaviPrev += new EnableNaviEventHandler(EnableNaviPrev);
				html.EnableNaviNext += new EnableNaviEventHandler(EnableNaviNext);
				DefTool.Setup();
				DefineAndStyle();
				// FileTool
				FileTool.Setup(this);
				FileTool.DispError += new StringEventHandler(OnDispError);
				// regist StyleName for FindReplace
				Sgry.Azuki.Marking.Register(new Sgry.Azuki.MarkingInfo(Constants.FIND_MARK, "検索強調"));

				block_msg = block_search = false;
				// close_all_windows is set by OnClosing to chain closing the edit windows; it
				// starts cleared.
				close_all_windows = false;
			}
		}

		/// <summary>
		/// 定義ファイルの読込とスタイル適用
		/// </summary>
		private void DefineAndStyle()
		{
			// The definition file is loaded first so the style and the calendar appearance applied
			// next reflect it; the RefreshStop command and a style change run this same sequence.
			DefTool.Load();
			html.SetStyle(main_browser_style_path);
			DatePicker.DatePickerEx.SetupAppearance();
		}

		/// <summary>
		/// ロード時初期化
		/// </summary>
		private async void OnLoad(object sender, EventArgs e)
		{
			// 自身のウィンドウハンドルをプロパティに記録
			// 二重起動防止および脚注ポップアップからの戻りで使用
			Win32api.SetProp(this.Handle, path_file_pref, (int)this.Handle);

			// 表示位置とサイズ
			Location = main_win_pos;
			// Restores the saved bounds; OnClosing only saves them while the window is in Normal
			// state.
			Size = main_win_size;

			// ツールバーのドッキング位置
			switch (main_ts_dock)
			{
			// The letters match the Tags given to the four panels in InitializeComponent; adding
			// the bar fires OnToolBarAdded, which writes the same letter back. Any other value
			// leaves the bar in no panel.
			case "T": TSC.TopToolStripPanel.Controls.Add(CommandBar); break;
			case "B": TSC.BottomToolStripPanel.Controls.Add(CommandBar); break;
			case "L": TSC.LeftToolStripPanel.Controls.Add(CommandBar); break;
			case "R": TSC.RightToolStripPanel.Controls.Add(CommandBar); break;
			}
			// Set after docking, because the location is relative to the panel the bar was added
			// to.
			CommandBar.Location = main_ts_location; // 記憶済みの場所

			// WebView2 must be call before exiting Load method.
			this.OnDispMessage("WebView2の初期化を実行中");
			// The first display below waits for WebView2 to be ready.
			await Browser.InitializeWebView2Async();

			// ブラウザデータ削除
			if (main_browser_clear &&
				DateTime.Now - main_browser_clear_last > TimeSpan.FromDays(main_browser_clear_span))
			{
				// Clears browser data only when the option is on and more than
				// main_browser_clear_span days have passed since the last clear; e.g. a span of 7
				// with the last clear 10 days ago clears.
				await Browser.ClearAllBrowserDataAsync();
			}

			// パラメータの整理
			string title;
			// 0 restores the saved view, 1 starts from today, and anything else starts from the
			// newest diary.
			switch (startat_display)
			{
			// （履歴データファイルを継承して）前回の表示を再現
			// - 前回終了時の履歴が保存されている場合
			// - 起動direct時にURLから作成する場合
			case 0:
				// 検索条件を正規化
				bool valid = true;
				// A saved view is restored only when it exists and, for the search-like modes, its
				// search text still parses; otherwise control falls to default.
				if (startat_data != null)
				{
					switch (startat_data.mode)
					{
						case DispMode.検索:
						case DispMode.タグ:
						case DispMode.見出し:
						case DispMode.メディア:
							valid = RegexTool.ParseSearchText(startat_data);
							break;
					}
					if (valid)
					{
						title = "前回の表示を再現";
						break;
					}
				}
				// Reached when there is no saved data or its search text is invalid.
				goto default;

			// 今日付近の日記から表示
			case 1:
				startat_data = new DisplayData();
				// Lists today and every earlier date, newest first.
				startat_data.query = "where date <= '" + Constants.ConvDateSql(DateTime.Now) + "' order by date desc";
				title = "今日付近の日記から表示";
				break;

			// 最新の日記から表示
			default:
				// Normalizes any other value to 2, which is then saved with the settings.
				startat_display = 2; // 更新
				startat_data = new DisplayData();
				startat_data.query = "order by date desc";
				title = "最新の日記から表示";
				break;
			}

			// 日記
			{
				// A saved Web view has no diary list; DispDiaries shows its URL instead.
				Diary[] dd = (startat_data.mode == DispMode.Web) ? null : db.ListupDiary(startat_data);
				// Only a fresh start scrolls to the first diary; a restored view keeps its saved
				// scroll position.
				if (startat_display != 0 && dd != null && dd.Length > 0)
				{
					// 先頭の日記にスクロール
					startat_data.scroll = ScrollMode.Id;
					startat_data.scr_y = dd[0].ID;
				}
				DispDiaries(dd, startat_data);
			}
			OnDispTotal();
			OnDispMessage(title + "しました");
		}

		/// <summary>
		/// 初期化完了
		/// </summary>
		private void OnShown(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// 終了時処理
		/// </summary>
		private void OnClosing(object sender, FormClosingEventArgs e)
		{
			// While edit windows are open, closing is cancelled and the first one is closed
			// instead; OnCloseEditWindow then closes this window again after a delay, which
			// repeats until edwins is empty.
			if (edwins.Count > 0)
			{
				e.Cancel = true;
				close_all_windows = true;
				edwins[0].Close();
			}
			else
			{
				// Records the scroll position before history.NowData is saved as startat_data, so
				// the next start can reproduce it.
				Browser.StoreScrollPosition();
				db.Close();
				DefTool.BackupAndSave();
				startat_data = history.NowData;
				// メインウィンドウの状態を保存し直す（ファイル書き出し前に）
				if (WindowState == FormWindowState.Normal)
				{
					// Bounds are only captured in Normal state, so minimized or maximized sizes
					// are never saved.
					main_win_pos = Location;
					main_win_size = Size;
				}
				main_ts_location = CommandBar.Location;
				PrefTool.Save();
				// Removes the temporary HTML files written for display.
				File.Delete(path_file_html);
				File.Delete(GetUserPath("temp2.html"));
				// Removes the window property set in OnLoad.
				Win32api.RemoveProp(this.Handle, path_file_pref);
			}
		}

		/// <summary>
		/// browserのクリック時処理
		/// </summary>
		private void OnBrowserMouseDown()
		{
			// open中popupを閉じる
			if (HistoryButton.DropDown.Visible) HistoryButton.DropDown.Close();
			// Closes every open toolbar dropdown when the browser reports a mouse press.
			if (BookmarkButton.DropDown.Visible) BookmarkButton.DropDown.Close();
			if (TodayButton.DropDown.Visible) TodayButton.DropDown.Close();
			if (SelectWindowButton.DropDown.Visible) SelectWindowButton.DropDown.Close();
			if (OptionButton.DropDown.Visible) OptionButton.DropDown.Close();
			if (Styler.DropDown.Visible) Styler.DropDown.Close();
		}

		/// <summary>
		/// ツールバーがドッキングを変更したら、保存
		/// </summary>
		private void OnToolBarAdded(object sender, ControlEventArgs e)
		{
			// sender is one of the four ToolStripContainer panels; the Tag check skips a panel
			// that has none.
			ToolStripPanel panel = (ToolStripPanel)sender;
			if (panel.Tag != null) main_ts_dock = (string)panel.Tag;
		}

		/// <summary>
		/// アクティブ状態の設定（選択なし）
		/// </summary>
		private void OnEnableControls()
		{
			// Uses the browser's current busy state with no text selection.
			OnEnableControls(CommandBar.Items, string.Empty, false, Browser.browser_busy);
		}

		/// <summary>
		/// アクティブ状態の設定（選択なし）
		/// </summary>
		/// <param name="busy">ブラウザビジー状態</param>
		private void OnEnableControls(bool busy)
		{
			// OptimizeDB passes true here to disable everything while it works.
			OnEnableControls(CommandBar.Items, string.Empty, false, busy);
		}

		/// <summary>
		/// アクティブ状態の設定
		/// </summary>
		/// <param name="inItems">コントロールの配列</param>
		/// <param name="activeUri">フォーカスコントロールのURI</param>
		/// <param name="selected">テキストが選択状態</param>
		/// <param name="busy">ブラウザビジー状態</param>
		private void OnEnableControls(ToolStripItemCollection inItems, string activeUri, bool selected, bool busy)
		{
			// 状態を計算
			bool[] ctrlFlag = new bool[15];
			// Flag table: 0 busy, 1 any diary exists, 2 diaries shown, 3 view is not Web, 4 newer
			// page exists, 5 older page exists, 6 text selected, 7 today's diary exists, 8 and 9
			// back and forward, 10 history menu, 11 edit windows open, 12 focus is a paragraph
			// anchor in temp.html. Every flag except 0 is false while busy.
			ctrlFlag[0] = busy;
			ctrlFlag[1] = !ctrlFlag[0] && db.HasRecords("diaries"); // 1件以上存在すれば
			ctrlFlag[2] = !ctrlFlag[0] && diaries != null && diaries.Length > 0; // 表示中
			ctrlFlag[3] = !ctrlFlag[0] && history.NowData != null && history.NowData.mode != DispMode.Web;
			// The assignment inside the condition first stores "diaries shown and not Web"; only
			// when that holds is the database asked, so EnableNaviNext never indexes an empty
			// array.
			if (ctrlFlag[4] = (ctrlFlag[2] && ctrlFlag[3]))
				ctrlFlag[4] = !ctrlFlag[0] && EnableNaviNext(diaries, history.NowData);
			if (ctrlFlag[5] = (ctrlFlag[2] && ctrlFlag[3]))
				ctrlFlag[5] = !ctrlFlag[0] && EnableNaviPrev(diaries, history.NowData);
			ctrlFlag[6] = !ctrlFlag[0] && selected;
			ctrlFlag[7] = !ctrlFlag[0] && db.Exists("where date = '" + Constants.ConvDateSql(DateTime.Now) + "'");
			ctrlFlag[8] = !ctrlFlag[0] && history.CanGoBack;
			ctrlFlag[9] = !ctrlFlag[0] && history.CanGoForward;
			ctrlFlag[10] = !ctrlFlag[0] && history.EnableHistoryMenu;
			ctrlFlag[11] = !ctrlFlag[0] && edwins.Count > 0;
			ctrlFlag[12] = !ctrlFlag[0] && activeUri.Contains("temp.html#p");
			// Applies the flags to the items.
			OnEnableControls(inItems, ctrlFlag);
		}

		/// <summary>
		/// 前ページあり判定
		/// </summary>
		/// <param name="inDiaries">表示中の日記</param>
		/// <param name="inData">表示内容のデータ</param>
		private bool EnableNaviPrev(Diary[] inDiaries, DisplayData inData)
		{
			// Modes not listed keep Constants.NLSPC as the query.
			string query = Constants.NLSPC;
			// diaries is ordered newest first, so the last element is the oldest shown and
			// "previous" means older than it.
			Diary d = inDiaries[inDiaries.Length - 1];
			switch (inData.mode)
			{
				case DispMode.通常:
					// Normal mode compares diary dates; history mode compares edit times instead.
					query = "where date < '" + d.DATE_SQL + "'"; break;
				case DispMode.履歴:
					query = "where edit < '" + d.EDIT_SQL + "'"; break;
				case DispMode.検索:
				case DispMode.タグ:
				case DispMode.見出し:
				case DispMode.メディア:
					// Search-like modes keep their base condition and add the date bound.
					query = "where " + inData.basic_query + " and date < '" + d.DATE_SQL + "'"; break;
			}
			return db.Exists(query, inData);
		}

		/// <summary>
		/// 後ページあり判定
		/// </summary>
		/// <param name="inDiaries">表示中の日記</param>
		/// <param name="inData">表示内容のデータ</param>
		private bool EnableNaviNext(Diary[] inDiaries, DisplayData inData)
		{
			string query = Constants.NLSPC;
			// The first element is the newest shown, so "next" means newer than it.
			Diary d = inDiaries[0];
			switch (inData.mode)
			{
				case DispMode.通常:
					query = "where date > '" + d.DATE_SQL + "'"; break;
				case DispMode.履歴:
					query = "where edit > '" + d.EDIT_SQL + "'"; break;
				case DispMode.検索:
				case DispMode.タグ:
				case DispMode.見出し:
				case DispMode.メディア:
					query = "where " + inData.basic_query + " and date > '" + d.DATE_SQL + "'"; break;
			}
			return db.Exists(query, inData);
		}

		/// <summary>
		/// アクティブ状態の設定
		/// </summary>
		/// <param name="inItems">コントロールの配列</param>
		/// <param name="b">状態のフラグ</param>
		private void OnEnableControls(ToolStripItemCollection inItems, bool[] b)
		{
			// 状態を反映
			foreach (ToolStripItem item in inItems)
			{
				// Items without a Tag, such as separators, are skipped.
				if (item.Tag != null)
				{
					switch ((CommandType)item.Tag)
					{
						// Only the split button gets its dropdown updated; a menu item with the
						// same tag goes straight to the FromTheDay rule.
						case CommandType.FromToday:
							// [today] button
							Type itemType = item.GetType();
							if (itemType == typeof(ToolStripSplitButton))
							{
								// b[7] = 今日の日記があるなら
								ToolStripItemCollection items = ((ToolStripSplitButton)item).DropDown.Items;
								bool hasTemplate = EnableAutoTemplate;
								string mode = "新規作成"; if (hasTemplate) mode += "（定型文あり）";
								// items[2] is the EditToday entry: its text says edit when today's
								// diary exists, otherwise new, noting when a template applies.
								items[2].Text = string.Format(Constants.GetTitle(CommandType.EditToday), b[7] ? "編集" : mode);
								// The fourth item is kept only while there is no diary for today
								// and a template is enabled; otherwise it is removed, and it is
								// added when those conditions hold and it is missing.
								if (items.Count == 4 &&
									(b[7] || !hasTemplate))
								{
									items.RemoveAt(3);
								}
								else if (!b[7] && items.Count < 4 && hasTemplate)
								{
									items.Add(ToolStripTool.NewToolStripMenuItem(CommandType.EditTodayEmpty, IconType.Null, Keys.None, xEvent));
								}
							}
							goto case CommandType.FromTheDay;
						case CommandType.RefreshStop:
							// The same command toggles between stop and refresh: the icon follows
							// the busy flag, and the label goes into the tooltip for a button or
							// the text for a menu item.
							item.ImageIndex = b[0] ? (int)IconType.Stop : (int)IconType.Refresh;
							itemType = item.GetType();
							string label = b[0] ? "中止" : "更新";
							if (itemType == typeof(ToolStripButton)) item.ToolTipText = label;
							else if (itemType == typeof(ToolStripMenuItem)) item.Text = label;
							break;
						case CommandType.GoBack: item.Enabled = b[8]; break;
						case CommandType.GoForward: item.Enabled = b[9]; break;
						case CommandType.FromTheDay:
						case CommandType.Option:
						case CommandType.ChangePW:
						case CommandType.ViewSource:
							item.Enabled = !b[0]; break;
						case CommandType.CopyText: item.Enabled = b[6]; break;
						case CommandType.CopyParagraphLink: item.Enabled = b[12]; break;
						case CommandType.SearchDiariesBySelectedText: item.Enabled = b[6]; break;
						case CommandType.SearchInternetBySelectedText: item.Enabled = b[6]; break;
						case CommandType.DisplayHistory: item.Enabled = b[10]; break;
						case CommandType.NextPage: item.Enabled = b[4]; break;
						case CommandType.PrevPage: item.Enabled = b[5]; break;
						case CommandType.SelectWindow: item.Enabled = b[11]; break;
						// Every other tagged command is enabled whenever at least one diary exists
						// and the browser is not busy.
						default: item.Enabled = b[1]; break;
					}
				}
			}
		}

		#region 各種イベントハンドラ

		/// <summary>
		/// ツールバーのクリック時処理
		/// </summary>
		/// <param name="sender">ToolStripItem</param>
		/// <param name="e">EventArgs</param>
		private void OnCommandClick(object sender, EventArgs e)
		{
			ToolStripItem item = (ToolStripItem)sender;
			// The Tag holds the CommandType given when the item was created.
			if (item.Tag != null) DoCommand((CommandType)item.Tag);
		}

		/// <summary>
		/// リンクのクリック時処理
		/// </summary>
		/// <param name="inURL">リンク</param>
		private void OnCommandClick(string inURL)
		{
			// valmelin-cgiの場合
			Match m;
			// A link that is not an internal URL goes to the external browser in the else branch.
			if ((m = rex_cgi.Match(inURL)).Success)
			{
				// parse query
				string value = m.Groups[2].Value;
				// Only the command name is lowercased; the value keeps its case.
				switch (m.Groups[1].Value.ToLower())
				{
					// [page]
					case "page":
						// The value is an index into the diaries array shown now.
						int index = int.Parse(value);
						Diary d = diaries[index];
						// Ctrl exports the diary as HTML, Shift shows only that day, and a plain
						// click shows from that day backwards. The export is deferred by a
						// one-shot 30 ms timer and marshalled back with Invoke, so its dialog
						// opens outside the browser's event.
						if (ContainsModifierKey(Keys.Control))
						{
							// HTMLエクスポートする
							new System.Threading.Timer(s => this.Invoke(new MethodInvoker(() =>
							{
								this.ExportHtml(d);
							})), null, 30, -1);
						}
						else if (ContainsModifierKey(Keys.Shift))
						{
							DoCommand(CommandType.ToTheDay, d.DATE);
						}
						else
						{
							DoCommand(CommandType.FromTheDay, d.DATE);
						}
						break;

					// [edit]
					case "edit":
						index = int.Parse(value);
						// Opens or brings forward the editor for that diary.
						OpenEditWindow(diaries[index]);
						break;

					// [delete]
					case "del":
						// Deletion only happens after the user confirms.
						index = int.Parse(value);
						// 削除の場合（確認画面）
						if (SayYesOrNo(this, diaries[index].DATE_STD + "の日記を削除しますか？"))
							DeleteDiary(index);
						break;

					// [copy]
					case "copy":
						index = int.Parse(value);
						d = diaries[index];
						// A plain click copies an internal link to the diary's date; with Ctrl,
						// the link also carries the browser's selected text, fetched
						// asynchronously on the UI thread after a 30 ms delay.
						OnDispMessage(d.DATE_STD + "への内部リンクをコピー");
						if (ContainsModifierKey(Keys.Control))
						{
							// 選択テキスト付きでコピー
							new System.Threading.Timer(s => this.Invoke(new MethodInvoker(async () =>
							{
								Clipboard.SetDataObject(Constants.InnerLinkTag(await Browser.GetSelectedTextAsync()
									, Constants.NLSPC, d.DATE));
							})), null, 30, -1);
						}
						else
						{
							// copyの場合
							Clipboard.SetDataObject(Constants.InnerLinkTag(Constants.ConvDateSql(d.DATE)));
						}
						break;

					// [bookmark]
					case "bookmark":
						index = int.Parse(value);
						d = diaries[index];
						// The bookmark points at that single date and scrolls to the diary's ID;
						// AddBookmark runs deferred like the export.
						DisplayData data = new DisplayData();
						data.query = "where date = '" + d.DATE_SQL + "'";
						data.scroll = ScrollMode.Id;
						data.scr_y = d.ID;
						new System.Threading.Timer(s => this.Invoke(new MethodInvoker(() =>
						{
							AddBookmark(data);
						})), null, 30, -1);
						break;

					// [prev|next|first|last] page
					case "go":
						// Accepts prev, next, first, last and today in any case; any other value
						// does nothing.
						string lower = value.ToLower();
						if (lower == "prev") DoCommand(CommandType.PrevPage);
						else if (lower == "next") DoCommand(CommandType.NextPage);
						else if (lower == "first") DoCommand(CommandType.FirstPage);
						else if (lower == "last") DoCommand(CommandType.LastPage);
						else if (lower == "today") DoCommand(CommandType.FromToday);
						break;

					// [jump] a diary in page
					case "jump":
						// Scrolls within the current page by changing the current history entry's
						// scroll target; nothing is listed again.
						history.NowData.scroll = ScrollMode.Id;
						history.NowData.scr_y = int.Parse(value);
						Browser.ScrollTo();
						break;

					// 指定日からの日記 [date sliner]
					case "from":
						// Shift swaps the meaning: from a date becomes only that date, and in the
						// "to" case below only that date becomes from that date.
						if (ContainsModifierKey(Keys.Shift))
							DoCommand(CommandType.ToTheDay, value);
						else
							DoCommand(CommandType.FromTheDay, value);
						break;

					// 指定日の日記
					case "to":
						if (ContainsModifierKey(Keys.Shift))
							DoCommand(CommandType.FromTheDay, value);
						else
							DoCommand(CommandType.ToTheDay, value);
						break;

					// タグ検索条件
					case "tag":
						// The value is URL-decoded; it may carry a date after Constants.TAGDATE,
						// which SplitTagAndDate separates.
						DoCommand(CommandType.TagsPage, HttpUtility.UrlDecode(value));
						break;

					// キャプション検索条件
					case "caption":
						DoCommand(CommandType.CaptionsPage, HttpUtility.UrlDecode(value));
						break;

					default:
						break; // 想定外なら何もしない
				}
			}
			else
			{
				// Opens any non-internal link in the external browser.
				Win32api.DispExtraBrowser(inURL); // sqdnじゃないならブラウザで直接開く
			}
		}

		/// <summary>
		/// HTMLエクスポート
		/// </summary>
		/// <param name="inDiary">出力する日記</param>
		private void ExportHtml(Diary inDiary)
		{
			PasswordWindow win = new PasswordWindow(PWinMode.Title, this.Bounds);
			Regex rex;
			Match m;
			{
				// remember defined password.
				rex = new Regex(@"^\s*///(.+)$", RegexOptions.Multiline);
				// Multiline makes ^ and $ match per line. The first "///" line presets the dialog
				// text, the second names the output file and the third chooses the template; e.g.
				// lines "/// A", "/// out.html", "/// plain.html" give "A", out.html and the
				// template whose path ends with plain.html.
				m = rex.Match(inDiary.CONTENT);
				if (m.Success) win.PW.Text = m.Groups[1].Value.Trim();
			}
			win.Owner = this;
			if (win.ShowDialog() == DialogResult.OK)
			{
				// setup list of templates to export
				List<string> templates = new List<string>();
				List<string> filters = new List<string>();
				// The template folder is resolved through the @@path_parts@@ placeholder, and the
				// files are sorted without regard to case so the filter order is stable.
				foreach (string path in Directory.GetFiles(html.ReplacePathUrlEnvironments(Path.Combine("@@path_parts@@", "templates")), "*.html").OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
				{
					// Any template path containing "export" is offered; templates and filters stay
					// parallel.
					if (path.Contains("export"))
					{
						templates.Add(path);
						filters.Add("エクスポート雛型：" + Path.GetFileNameWithoutExtension(path) + "|*.html");
					}
				}
				// One filter entry per template, so filter index n (1-based, as SaveFileDialog
				// counts) selects templates[n - 1].
				string filter = string.Join("|", filters);

				// parse following "///" lines
				// 1. file-name
				m = m.NextMatch();
				string fileName = m.Success ? m.Groups[1].Value.Trim() : inDiary.DATE_SQL + ".html";
				// 2. template name
				m = m.NextMatch();
				int filterIndex = 1;
				if (m.Success)
				{
					string caption = m.Groups[1].Value.Trim();
					// The caption is compared against the tail of the full path, so it must
					// include the extension; when nothing matches, the first template stays
					// selected.
					int index = templates.FindIndex(s => s.EndsWith(caption));
					if (index >= 0) filterIndex = index + 1;
				}
				// show saveFileDialog
				string savePath;
				// filterIndex comes back holding the filter the user picked; null means the dialog
				// was cancelled.
				if ((savePath = FileTool.MySaveFileDialog(fileName, string.Empty, filter, ref filterIndex)) != null)
				{
					if (FileTool.SaveFile(savePath, html.CreateHtml(inDiary.CONTENT, html.LoadStyle(templates[filterIndex - 1]), win.PW.Text)))
						this.OnDispMessage(inDiary.DATE_STD + "の日記をHTMLエクスポート");
				}
			}
			// The dialog is disposed whether or not the export ran.
			win.Dispose();
		}

		/// <summary>
		/// メッセージ表示
		/// </summary>
		private void OnDispMessage(string inText)
		{
			// Line breaks are removed so the message fits one status line.
			Message.Text = Constants.RemoveCRLF(inText);
			// While block_msg is set, OnDispBrowserStat cannot overwrite the message; the previous
			// timer is disposed so only the newest message's timer clears the flag, after
			// main_timer_block milliseconds on a pool thread.
			block_msg = true;
			if (msg_timer != null) msg_timer.Dispose();
			msg_timer = new System.Threading.Timer(s => { block_msg = false; }, null, main_timer_block, -1);
		}

		/// <summary>
		/// 成功音を出して、メッセージ表示
		/// </summary>
		private void OnDispSuccess(string inText)
		{
			Win32api.SoundSuccess();
			OnDispMessage(inText);
		}

		/// <summary>
		/// エラー音を出して、メッセージ表示
		/// </summary>
		private void OnDispError(string inText)
		{
			Win32api.SoundError();
			OnDispMessage(inText);
		}

		/// <summary>
		/// ブラウザのステータス表示
		/// </summary>
		private void OnDispBrowserStat(string inText)
		{
			// Browser status text is dropped while a command message is held; "&" is doubled
			// because ToolStrip labels treat a single "&" as a mnemonic prefix.
			if (block_msg) return;
			Message.Text = inText.Replace("&", "&&");
		}

		/// <summary>
		/// ヒット件数表示
		/// </summary>
		/// <param name="inData">表示内容のデータ</param>
		private void OnDispHit(DisplayData inData)
		{
			// The hit count is shown only when the setting is on and the view is a search-like
			// mode; it counts rows for the view's full query.
			if (main_ss_disp_hit && inData != null &&
				(inData.mode == DispMode.検索 ||
				inData.mode == DispMode.タグ ||
				inData.mode == DispMode.見出し ||
				inData.mode == DispMode.メディア))
			{
				Hit.Visible = true;
				Hit.Text = string.Format("{0} 件", db.GetCount(inData.query));
			}
			else
			{
				Hit.Visible = false;
			}
		}

		/// <summary>
		/// 日記の総日数表示
		/// </summary>
		private void OnDispTotal()
		{
			// Shows the number of diary records as days.
			Total.Text = string.Format("{0} 日", db.RecordCount("diaries"));
		}

		/// <summary>
		/// StyleNameの選択肢
		/// </summary>
		private void OnStylerOpening(object sender, EventArgs e)
		{
			// Choosing the style already checked does nothing. Otherwise the new path is stored,
			// definitions and style are reloaded, the scroll position is stored and the page is
			// redrawn in place.
			EventHandler handler = new EventHandler((ss, ee) =>
			{
				ToolStripMenuItem item = ss as ToolStripMenuItem;
				if (!item.Checked)
				{
					Styler.Text = main_browser_style_path = (string)item.Tag;
					this.DefineAndStyle();
					Browser.ChangePreferredColorScheme();
					Browser.StoreScrollPosition();
					DispDiaries(-1);
					OnDispMessage("表示スタイルを\"" + Styler.Text + "\"に変更しました");
				}
			});
			// Rebuilt on each opening so newly added styles appear; the current style is checked.
			Styler.DropDownItems.Clear();
			foreach (string alias in html.GetStyles())
			{
				Styler.DropDownItems.Add(ToolStripTool.NewToolStripMenuItem(alias, alias == main_browser_style_path, handler));
			}
		}

		/// <summary>
		/// ブラウザにURLを表示
		/// </summary>
		/// <param name="inURL">URL</param>
		private void OnDispURL(string inURL)
		{
			// Raised while the box text is changed from code so OnSearchBoxSelectedIndexChangedEx
			// does not start a search.
			block_search = true; // OnSearchBoxSelectedIndexChangedExの二重起動を防ぐ
			// A URL is shown unless the box already holds it ignoring case; null means a diary
			// view, so a URL left in the box is replaced by the newest keyword.
			if (inURL != null)
			{
				if (String.Compare(SearchBox.ComboBox.Text, inURL, true) != 0)
					SearchBox.ComboBox.Text = inURL;
			}
			else if (rex_url.IsMatch(SearchBox.ComboBox.Text))
			{
				SearchBox.ComboBox.Text =
					(search_keywords.Count > 0) ? search_keywords[0] : Constants.NLSPC;
			}
			block_search = false;
		}

		/// <summary>
		/// ToolTip応答
		/// </summary>
		/// <param name="inTip">表示文字列</param>
		private void OnSetTooltip(string inTip)
		{
			// CopyQuery copies this tooltip to the clipboard.
			Message.ToolTipText = inTip;
		}
		#endregion

		/// <summary>
		/// SearchBoxでのkeypress時処理
		/// </summary>
		/// <param name="sender">イベント起動オブジェクト</param>
		/// <param name="e">引数</param>
		private void OnSearchBoxKeyPressEx(object sender, KeyPressEventArgs e)
		{
			// 改行ならば、
			if ((int)e.KeyChar == 13 || (int)e.KeyChar == 10)
			{
				// Enter (carriage return or line feed) runs the search; Handled stops the key from
				// being processed further by the box.
				e.Handled = true;
				DoCommand(CommandType.SearchPage, SearchBox.ComboBox.Text);
			}
		}

		/// <summary>
		/// 検索窓のキー戻り値選択
		/// </summary>
		private void OnSearchBoxSelectedIndexChangedEx(object sender, EventArgs e)
		{
			// 二重起動を抑制するガード
			if (block_search) return;
			// shift押下または文字置換式である場合はSEARCHしない
			if (ContainsModifierKey(Keys.Shift)) return;
			// A replace expression picked from the list is not run; it only runs when Enter is
			// pressed.
			if (rex_rplc.IsMatch(SearchBox.ComboBox.Text)) return;
			DoCommand(CommandType.SearchPage, SearchBox.ComboBox.Text);
		}

		/// <summary>
		/// ダイアログ表示前イベント
		/// </summary>
		private void OnSelectWindowButtonDropDownOpening(object sender, EventArgs e)
		{
			// The Tag is the window's index in edwins when the menu was built; the main window is
			// raised first, then the edit window.
			EventHandler handler = new EventHandler((ss, ee) =>
			{
				// 対応するウィンドウを最前面に表示
				int i = (int)(ss as ToolStripMenuItem).Tag;
				if (i >= 0)
				{
					Win32api.WakeupWindow(this.Handle);
					Win32api.WakeupWindow(edwins[i].Handle);
				}
			});
			SelectWindowButton.DropDownItems.Clear();
			int index = 0;
			string text = null;
			ToolStripItemCollection items = SelectWindowButton.DropDownItems;
			foreach (EditWindow edwin in edwins)
			{
				switch (edwin.editContent)
				{
					case EditContent.Diary:
						text = edwin.Diary.DATE_STD;
						break;
					case EditContent.Define:
						text = "定義ファイル";
						break;
					default:
						text = "HTMLソース";
						break;
				}
				// Items are numbered in edwins order, which is why the menu is rebuilt on every
				// opening.
				items.Add(ToolStripTool.NewToolStripMenuItem(text, index++, handler));
			}
		}

		/// <summary>
		/// Commandオーバーロード
		/// </summary>
		/// <param name="inType">Commandの型</param>
		private void DoCommand(CommandType inType)
		{
			// Commands from the toolbar carry no argument.
			DoCommand(inType, null);
		}
		/// <summary>
		/// Command
		/// </summary>
		/// <param name="inType">Commandの型</param>
		/// <param name="inPar">引数</param>
		private void DoCommand(CommandType inType, object inPar)
		{
			// The command's title is shown first; later messages in this method overwrite it.
			OnDispMessage(Constants.GetTitle(inType));
			// theDate defaults to now; FromToday and EditToday rely on it and the not-yet-written
			// messages report it.
			DateTime theDate = DateTime.Now;
			DisplayData data = null;
			Diary theDiary;
			Diary[] dds;
			string sqlDate, keywords;
			int i, index;
			ToolStripItem item;
			Match m;

			// Cases that return do all their work themselves; cases that break leave a query in
			// data for the listing step at the end.
			switch (inType)
			{
				case CommandType.GoBack:
					history.GoBack();
					return;

				case CommandType.GoForward:
					history.GoForward();
					return;

				case CommandType.RefreshStop:
					// Stops loading when busy; otherwise reloads the definition file and style and
					// redraws the current page at its stored scroll position.
					if (Browser.browser_busy)
					{
						Browser.StopNavigate();
						return;
					}
					else
					{
						Browser.StoreScrollPosition();
						this.DefineAndStyle(); // 定義ファイル再読込
						Browser.ChangePreferredColorScheme();
						DispDiaries(-1);
					}
					return;

				case CommandType.OpenURL:
					Win32api.DispExtraBrowser((string)inPar);
					return;

				case CommandType.AddBookmark:
					AddBookmark(history.NowData);
					return;

				case CommandType.EditBookmark:
					OpenPrefWindow(PrefWindow.FirstAction.EditBookmark);
					return;

				case CommandType.SubEdit:
					// sourceItem is the bookmark right-clicked, recorded by the handler set in
					// CreateSubMenu; if its data is no longer in bookmarks nothing opens.
					i = bookmarks.IndexOf((DisplayData)sourceItem.Tag);
					if (i >= 0)
					{
						OpenPrefWindow(-(i + 1)); // -1,-2,-3,.. すると「お気に入り0,1,2,..」が開く
					}
					return;

				case CommandType.SubRemove:
					// The parent is either a bookmark submenu item or BookmarkButton itself; both
					// have DropDownItems.
					item = sourceItem.OwnerItem;
					// 親がメニュー項目かドロップダウンボタンかを区別する
					(item.GetType() == typeof(ToolStripMenuItem) ?
					 (item as ToolStripMenuItem).DropDownItems :
					 (item as ToolStripDropDownButton).DropDownItems).Remove(sourceItem);
					// Marks bookmarks for saving and rebuilds the menu from the updated list.
					save_other |= SaveOther.bookmark;
					bookmarks.Remove((DisplayData)sourceItem.Tag);
					SetupBookmarkMenu();
					return;

				case CommandType.Option:
					OpenPrefWindow(PrefWindow.FirstAction.None);
					return;

				case CommandType.EditDefineFile:
					OpenEditWindow();
					return;

				case CommandType.Import:
					Import();
					return;

				case CommandType.Export:
					Export();
					return;

				case CommandType.ChangePW:
					ChangePassword();
					return;

				case CommandType.OptimizeDB:
					OptimizeDB();
					return;

				case CommandType.CopyQuery:
					// Ctrl-click on the status message opens the batch conversion window modally;
					// a plain click copies the SQL from the tooltip when there is any.
					if (ContainsModifierKey(Keys.Control))
					{
						OnDispMessage("Wiki-HTML変換（バッチ処理）");
						BatchWindow subWin = new BatchWindow(html);
						subWin.Owner = this;
						subWin.ShowDialog();
						subWin.Owner = null; subWin.Dispose();
					}
					else
					{
						if (Message.ToolTipText.Length > 0)
						{
							// SQL文をコピー
							Clipboard.SetDataObject(Message.ToolTipText);
						}
					}
					return;

				case CommandType.RemoveSearchText:
					RemoveSelectedText();
					return;

				case CommandType.InsertOption_r:
				case CommandType.InsertOption_n:
				case CommandType.InsertOption_w:
				case CommandType.InsertOption_q:
				case CommandType.InsertOption_i:
				case CommandType.InsertOption_s:
				case CommandType.InsertOption_m:
				case CommandType.InsertOption_b:
				case CommandType.InsertOption_a:
					// InsertOption reports failure as false, which is shown as an error.
					if (!RegexTool.InsertOption(SearchBox.ComboBox, inType))
						OnDispError("検索オプションをセットできません");
					return;

				case CommandType.FromTheDay:
				case CommandType.ToTheDay:
					// queryを作成する
					data = new DisplayData();
					// A string argument comes from links as "date" or "date#pN"; e.g. "D#p2"
					// parses D as the date and scrolls to anchor "pD.2". A DateTime comes from the
					// calendar or a save, and any other type does nothing.
					if (inPar.GetType() == typeof(string))
					{
						string[] par = ((string)inPar).Split(new string[] { "#p" }, StringSplitOptions.RemoveEmptyEntries);

						// まず日付としてパースするが、不可能ならキャンセル
						if (!DateTime.TryParse(par[0], out theDate)) return;

						// キャプションのアンカー参照
						if (par.Length == 2)
						{
							data.scroll = ScrollMode.Pid;
							data.scr_p = "p" + par[0] + "." + par[1];
						}
					}
					else if (inPar.GetType() == typeof(DateTime))
					{
						theDate = (DateTime)inPar;
					}
					else
						return;

					sqlDate = Constants.ConvDateSql(theDate);
					// FromTheDay lists that date and earlier, newest first; ToTheDay lists exactly
					// that date.
					data.query = (inType == CommandType.FromTheDay) ?
						"where date <= '" + sqlDate + "' order by date desc" :
						"where date = '" + sqlDate + "'";
					break;

				case CommandType.FromToday:
					data = new DisplayData();
					data.query = "where date <= '" + Constants.ConvDateSql(theDate) + "' order by date desc";
					break;

				case CommandType.EditToday:
				case CommandType.EditTodayEmpty:
					data = new DisplayData();
					// Lists today's diary so the result step can open it, or start a new one when
					// none exists.
					data.query = "where date = '" + Constants.ConvDateSql(theDate) + "'";
					break;

				case CommandType.FirstPage:
					data = new DisplayData();
					// The oldest diaries come back ascending and DispDiaries reverses them;
					// LastPage below asks for the newest descending.
					data.query = "order by date asc";
					break;

				case CommandType.PrevPage:
					// Pages are keyed on the oldest shown diary; the current view is copied so its
					// history entry keeps its own query, and its mode and base condition carry
					// over.
					if (diaries.Length == 0) return;
					theDiary = diaries[diaries.Length - 1];
					data = history.NowData.Copy();
					switch (data.mode)
					{
						case DispMode.通常:
							data.query = "where date < '" + theDiary.DATE_SQL + "' order by date desc"; break;
						case DispMode.履歴:
							data.query = "where edit < '" + theDiary.EDIT_SQL + "' order by edit desc"; break;
						case DispMode.検索:
						case DispMode.タグ:
						case DispMode.見出し:
						case DispMode.メディア:
							data.query = "where " + data.basic_query + " and date < '" + theDiary.DATE_SQL + "' order by date desc"; break;
					}
					break;

				case CommandType.NextPage:
					if (diaries.Length == 0) return;
					theDiary = diaries[0];
					data = history.NowData.Copy();
					switch (data.mode)
					{
						case DispMode.通常:
							// Newer pages are listed ascending from the newest shown diary so the
							// nearest ones come first; DispDiaries reverses them for display.
							data.query = "where date > '" + theDiary.DATE_SQL + "' order by date asc"; break;
						case DispMode.履歴:
							data.query = "where edit > '" + theDiary.EDIT_SQL + "' order by edit asc"; break;
						case DispMode.検索:
						case DispMode.タグ:
						case DispMode.見出し:
						case DispMode.メディア:
							data.query = "where " + data.basic_query + " and date > '" + theDiary.DATE_SQL + "' order by date asc"; break;
					}
					break;

				case CommandType.LastPage:
					data = new DisplayData();
					data.query = "order by date desc";
					break;

				case CommandType.HistoryPage:
					data = new DisplayData();
					data.query = "order by edit desc";
					data.mode = DispMode.履歴;
					break;

				case CommandType.MediaPage:
					data = new DisplayData();
					data.mode = DispMode.メディア;
					// Media view needs no keyword but still goes through the parser; an invalid
					// result cancels. Shift reverses the order.
					if (!RegexTool.ParseSearchText(data))
						return;
					data.reverse = ContainsModifierKey(Keys.Shift);
					RegexTool.CreateQuery(data);
					break;

				case CommandType.QueryPage:
					// DisplayData作成
					data = new DisplayData();
					// The raw query comes from DeleteDiary.
					data.query = (string)inPar;
					break;

				case CommandType.SearchPage:
				case CommandType.SearchDiariesBySelectedText:
					// DisplayData作成
					data = new DisplayData();
					// The trimmed text is tried in order as a location to open, a replace
					// expression, and finally a search.
					data.keyword = ((string)inPar).Trim();
					// 検索文字列：URLならば
					if (rex_url.IsMatch(data.keyword))
					{
						Browser.StartNavigate(data.keyword);
						return;
					}
					// 検索文字列：置換文字列ならば
					if ((m = rex_rplc.Match(data.keyword)).Success)
					{
						if (SayYesOrNo(this, "本当に文字列置換しますか？"))
						{
							// A positive result is the number of diaries changed; the view then
							// moves to the date returned in theDate and the text is kept in the
							// search box unless Ctrl is held.
							switch (index = db.Replace(m.Groups[1].Value, m.Groups[2].Value, out theDate))
							{
								case -3: // CANCEL
									break;
								case -2: // FALSE
									OnDispError("文字列検索式がひとつではありません");
									break;
								case -1: // FALSE
									OnDispError("検索テキストの表記に誤りがあります");
									break;
								case 0:
									OnDispError("文字列置換できる日記がひとつもありません");
									break;
								default: // TRUE
									DoCommand(CommandType.FromTheDay, theDate);
									// SearchBoxを更新
									if (!ContainsModifierKey(Keys.Control)) UpdateSearchBox();
									OnDispMessage(string.Format("{0}日分の日記について文字列置換を実行しました", index));
									break;
							}
							return;
						}
						else return;
					}
					// 検索文字列：mode
					data.mode = DispMode.検索;
					if (RegexTool.ParseSearchText(data))
					{
						// |= keeps a reverse order set by the parser and adds Shift on top.
						data.reverse |= ContainsModifierKey(Keys.Shift);
						RegexTool.CreateQuery(data);
					}
					else
					{
						OnDispError("検索テキストの表記に誤りがあります");
						return;
					}
					break;

				case CommandType.SearchInternetBySelectedText:
					// The selected text is UTF-8 URL-encoded into the %s slot of
					// search_internet_url (e.g. "a b" becomes "a+b"); a result that matches
					// rex_url is then opened by the SearchPage case.
					inPar = search_internet_url.Replace("%s", HttpUtility.UrlEncode(Encoding.UTF8.GetBytes((string)inPar)));
					goto case CommandType.SearchPage;

				case CommandType.TagsPage:
				case CommandType.CaptionsPage:
					data = new DisplayData();
					data.mode = (inType == CommandType.TagsPage) ? DispMode.タグ : DispMode.見出し;
					// The tag or caption is split from an optional date bound, which CreateQuery
					// appends to the query.
					SplitTagAndDate((string)inPar, out data.keyword, out sqlDate);
					if (!RegexTool.ParseSearchText(data))
						return;
					data.reverse = ContainsModifierKey(Keys.Shift);
					RegexTool.CreateQuery(data, sqlDate);
					break;

				case CommandType.DisplayHistory:
					break;

				case CommandType.SelectWindow:
					break;

				case CommandType.CopyText:
					break;

				case CommandType.CopyURL:
					break;

				case CommandType.CopyParagraphLink:
					break;

				case CommandType.CopyPageLink:
					break;

				case CommandType.SearchDiariesByFindTextBox:
					break;

				case CommandType.SearchInternetByFindTextBox:
					break;

				case CommandType.ViewSource:
					break;

				case CommandType.RemoveReplaceText:
					break;
			}

			// 表示
			dds = db.ListupDiary(data);
			if (dds.Length > 0)
			{
				switch (inType)
				{
					case CommandType.FromToday:
					case CommandType.FromTheDay:
						// The first result is the newest on or before the requested date; if it is
						// not that date, the day has no diary, so a new editor opens or an error
						// is shown, and the list is not displayed.
						if (!Constants.IsSameDate(dds[0].DATE, theDate))
						{
							// 当日の日記がまだ存在しない場合
							if (edit_open_immediate)
							{
								OpenEditWindow(inType, theDate);
							}
							else OnDispError(DefTool.ConvDateStandard(theDate) + "の日記は未作成です");
							return;
						}
						goto default;

					// [today]
					case CommandType.EditToday:
						// データが存在すれば無条件に引用する
						OpenEditWindow(dds[0]);
						break;

					case CommandType.SearchPage:
						// 日記を表示できた場合は、テキストをキープ
						if (!ContainsModifierKey(Keys.Control)) UpdateSearchBox();
						goto default;

					case CommandType.SearchDiariesBySelectedText:
						// The selected text is put into the search box before the search is
						// recorded and displayed.
						keywords = (string)inPar;
						index = SearchBox.ComboBox.Items.IndexOf(keywords);
						SearchBox.ComboBox.Text = keywords;
						if (index > 0) break;
						goto case CommandType.SearchPage;

					default:
						// スクロール位置の指定がなければ先頭の日記に合わせる
						if (data.scroll == ScrollMode.None)
						{
							data.scroll = ScrollMode.Id;
							data.scr_y = dds[0].ID;
						}
						DispDiaries(dds, data);
						break;
				}
			}
			else
			{
				// Nothing was found: edit commands start a new diary, date commands do the same
				// when edit_open_immediate is set, and everything else reports an empty list.
				switch (inType)
				{
					// [today] 当日の記事が未起稿のとき
					case CommandType.EditToday:
					case CommandType.EditTodayEmpty:
						// データ新規作成に入る
						OpenEditWindow(inType, theDate);
						break;

					case CommandType.FromToday:
					case CommandType.FromTheDay:
					case CommandType.ToTheDay:
						// The jump opens a new editor with the original command type, so the
						// automatic template still applies.
						if (edit_open_immediate) goto case CommandType.EditToday;
						else OnDispError(DefTool.ConvDateStandard(theDate) + "の日記は未作成です");
						break;

					default:
						OnDispError("リストアップできる日記が存在しません");
						break;
				}
			}
		}

		/// <summary>
		/// 指定IDの日記をスクロール位置を固定して表示する
		/// </summary>
		/// <param name="inID">固定するID</param>
		private void DispDiaries(int inID)
		{
			// Redraws the current view; -1 keeps the stored scroll position, any other ID becomes
			// the scroll target. The current history entry is changed in place, not copied.
			DisplayData dispData = (history.NowData != null) ? history.NowData : new DisplayData();
			if (dispData.mode == DispMode.Web)
			{
				DispDiaries(null, dispData);
			}
			else
			{
				if (inID != -1)
				{
					dispData.scroll = ScrollMode.Id;
					dispData.scr_y = inID;
				}
				DispDiaries(db.ListupDiary(dispData), dispData);
			}
		}

		/// <summary>
		/// 日記を書き出す
		/// </summary>
		/// <param name="inData">日記のリストを取得するデータ</param>
		/// <returns>表示事実</returns>
		private bool DispDiaries(DisplayData inData)
		{
			// Search-like views are parsed again before listing; invalid text returns false and
			// nothing is shown.
			switch (inData.mode)
			{
				case DispMode.検索:
				case DispMode.タグ:
				case DispMode.見出し:
				case DispMode.メディア:
					// 検索TEXTの解析（不正なら終了）
					if (!RegexTool.ParseSearchText(inData)) return false;
					break;
			}

			// クエリの作成
			Diary[] dds = (inData.mode == DispMode.Web) ? null : db.ListupDiary(inData);

			// 表示
			DispDiaries(dds, inData);
			return true;
		}

		/// <summary>
		/// 日記を書き出す
		/// </summary>
		/// <param name="inDiaries">日記リスト</param>
		/// <param name="inData">表示情報</param>
		private void DispDiaries(Diary[] inDiaries, DisplayData inData)
		{
			// 行リスト取得済みならばDiariesを更新し表示する
			diaries = inDiaries;
			if (inData.mode == DispMode.Web)
			{
				Browser.ShowURL(inData);
			}
			else if (diaries != null)
			{
				if (diaries.Length > 0)
				{
					// 日記が表示できる場合は、日付を保存しておく
					if (inData.query.IndexOf(" asc", 0, StringComparison.CurrentCultureIgnoreCase) > 0)
						Array.Reverse(diaries);
					DatePicker.Value = diaries[0].DATE;
				}
				else
				{
					// 日記が書いてなければ、履歴消去
					if (!db.HasRecords("diaries")) history.Reset();
				}
				// ブラウザに表示させてイベント待ち
				Browser.ShowHTML(html.CreateHtml(diaries, inData), inData);
			}
		}

		/// <summary>
		/// 表示中の日記を返します。（カレンダーコントロール用）
		/// </summary>
		/// <returns>表示中の日記</returns>
		private Diary[] GetDisplayedDiaries()
		{
			// 現在の表示中のものしか返さない
			return (history.NowData != null && history.NowData.mode != DispMode.Web) ? diaries : null;
		}

		/// <summary>
		/// 履歴の現在位置を変更して、表示させる
		/// </summary>
		private void PopHistory(DisplayData inData)
		{
			// Web entries show their URL; other entries are listed again from their query.
			if (inData != null)
				DispDiaries((inData.mode != DispMode.Web) ? db.ListupDiary(inData) : null, inData);
		}

		/// <summary>
		/// ウィンドウタイトルバーへの表示
		/// </summary>
		/// <param name="inTitle">表示タイトル</param>
		private void DispWindowTitle(string inTitle)
		{
			// The title text is built by PrefTool.
			this.Text = PrefTool.CreateWindowTitle(inTitle);
		}

		/// <summary>
		/// タグと基準日の分離
		/// </summary>
		/// <param name="inPar">タグと基準日が連結された文字列</param>
		/// <param name="tag">タグ</param>
		/// <param name="dateCondition">基準日SQL文字列</param>
		private void SplitTagAndDate(string inPar, out string tag, out string dateCondition)
		{
			int i;
			// The separator must come after at least one character of tag; the date starts six
			// characters after the separator's position and its quotes are doubled for the SQL
			// literal. Without a separator the whole text is the tag and the date condition is
			// Constants.NLSPC.
			if ((i = inPar.IndexOf(Constants.TAGDATE)) > 0)
			{
				tag = inPar.Substring(0, i);
				dateCondition = " and date <= '" + inPar.Substring(i + 6).Replace("'", "''") + "'";
			}
			else
			{
				tag = inPar;
				dateCondition = Constants.NLSPC;
			}
		}

		/// <summary>
		/// SearchBoxの更新
		/// </summary>
		private void UpdateSearchBox()
		{
			// Suppresses the search that changing the selection would otherwise start.
			block_search = true; // OnSearchBoxSelectedIndexChangedExの二重起動を防ぐ

			SearchBox.ComboBox.BeginUpdate(); // ComboBoxの更新を止める
			string keyword = SearchBox.ComboBox.Text;
			// 既に記録されたキーワードを消す（大文字小文字を区別しない）
			for (int i = 0; i < search_keywords.Count;)
			{
				// Duplicates are removed ignoring case from both lists at the same index; e.g.
				// [abc, x] with "ABC" typed becomes [ABC, x] once the new text is inserted at the
				// top.
				if (String.Compare(keyword, search_keywords[i], true) == 0)
				{
					search_keywords.RemoveAt(i);
					SearchBox.ComboBox.Items.RemoveAt(i);
				}
				else i++;
			}
			// 今回のキーワードを先頭に挿入（保存対象にする）
			search_keywords.Insert(0, keyword);
			SearchBox.ComboBox.Items.Insert(0, keyword);
			// Marks the keyword list for saving.
			save_other |= SaveOther.keywords;
			// 検索履歴の最大記録数を超えた分を削除
			while (search_keywords.Count > search_max)
			{
				// Trims both lists to search_max entries, dropping the oldest.
				search_keywords.RemoveAt(search_max);
				SearchBox.ComboBox.Items.RemoveAt(search_max);
			}
			// Selecting the top entry fires no search, because block_search is still set.
			SearchBox.ComboBox.SelectedIndex = 0; // Topが選択状態になる
			SearchBox.ComboBox.EndUpdate(); // ComboBoxの更新を元に戻す

			block_search = false;
		}

		/// <summary>
		/// 選択された検索テキストを削除
		/// </summary>
		private void RemoveSelectedText()
		{
			block_search = true; // OnSearchBoxSelectedIndexChangedExの二重起動を防ぐ

			int index;
			// SelectedIndex is -1 when the text was typed rather than picked, and then nothing is
			// removed.
			if ((index = SearchBox.ComboBox.SelectedIndex) >= 0)
			{
				search_keywords.RemoveAt(index);
				SearchBox.ComboBox.Items.RemoveAt(index);
				save_other |= SaveOther.keywords;
				if (SearchBox.ComboBox.Items.Count > 0)
				{
					// Keeps the selection at the same position or the new last one; e.g. removing
					// index 2 of 3 selects index 1.
					SearchBox.ComboBox.SelectedIndex = Math.Min(index, SearchBox.ComboBox.Items.Count - 1);
				}
				else
				{
					SearchBox.ComboBox.Text = Constants.NLSPC;
				}
			}

			block_search = false;
		}

		/// <summary>
		/// ブックマークメニューの作成
		/// </summary>
		private void SetupBookmarkMenu()
		{
			// The skip of 3 matches the three fixed entries added below: add, edit and the
			// separator.
			CreateSubMenu(BookmarkButton.DropDown, 3);

			Stack<ToolStripItemCollection> stack = new Stack<ToolStripItemCollection>();
			ToolStripItemCollection items = BookmarkButton.DropDownItems;
			items.Clear();
			items.Add(ToolStripTool.NewToolStripMenuItem(CommandType.AddBookmark, IconType.Null, Keys.None, xEvent));
			items.Add(ToolStripTool.NewToolStripMenuItem(CommandType.EditBookmark, IconType.Null, Keys.None, xEvent));
			items.Add(new ToolStripSeparator());
			ToolStripMenuItem item;

			EventHandler handler = new EventHandler((ss, ea) =>
			{
				DisplayData data = (DisplayData)(ss as ToolStripItem).Tag;
				DispDiaries(data.Copy());
			});

			// Title markers shape the menu: "-" adds a separator, "<<name" opens a submenu and
			// ">>" returns to the parent; e.g. "<< Work", "A", ">>", "B" puts A in Work and B at
			// the top. A ">>" with no open submenu stops the build.
			foreach (DisplayData data in bookmarks)
			{
				string title = data.title.Trim();
				if (title == "-") items.Add(new ToolStripSeparator()); // 区切り線
				else if (title.StartsWith("<<"))
				{
					stack.Push(items);
					items.Add(item = new ToolStripMenuItem(title.Substring(2).Trim()));
					CreateSubMenu(item.DropDown, 0);
					items = item.DropDownItems;
				}
				else if (title == ">>")
				{
					if (stack.Count <= 0) return;
					items = stack.Pop();
				}
				else
				{
					item = ToolStripTool.NewToolStripMenuItem(data, handler);
					items.Add(item);
				}
			}
		}

		/// <summary>
		/// ブックマークのサブメニュー作成
		/// </summary>
		/// <param name="dropdown">targetになるDropDown</param>
		/// <param name="skip">NativeContextMenuStripの起動スキップ数</param>
		private void CreateSubMenu(ToolStripDropDown dropdown, int skip)
		{
			ContextMenuStrip subMenu = ToolStripTool.NewContextMenuStrip();
			{
				ToolStripTool.AddMenuItem(CommandType.SubEdit, xEvent);
				ToolStripTool.AddMenuItem(CommandType.SubRemove, xEvent);
				ToolStripTool.AddMenuSeparator();
				subMenu.Items.Add(ToolStripTool.NewCancelMenuItem());
			}
			ToolStripTool.ClearContextMenuStrip();

			NativeContextMenuStrip nativeMenu = new NativeContextMenuStrip(skip);
			// The native handle can only be assigned once the dropdown's window exists, so attach
			// runs now or when the handle is created.
			EventHandler attach = new EventHandler((s, e) =>
			{
				nativeMenu.AssignHandle(dropdown.Handle);
				nativeMenu.ShowContextMenu += f => { f.ContextMenuToShow = subMenu; };
			});
			// Monoではドロップダウンのハンドルが既に生成されている
			if (dropdown.IsHandleCreated) attach(dropdown, EventArgs.Empty);
			else dropdown.HandleCreated += attach;
			// Records the item the context menu was opened on, for SubEdit and SubRemove.
			nativeMenu.SendSourceItem += f => { sourceItem = f; };
		}

		/// <summary>
		/// お気に入りに追加
		/// </summary>
		/// <param name="inData">データ</param>
		private void AddBookmark(DisplayData inData)
		{
			if (inData != null)
			{
				// A view that is already bookmarked is refused.
				if (db.ExistsBookmark(inData))
				{
					OnDispError("このページはすでにブックマーク済みです");
					return;
				}
				Browser.StoreScrollPosition();
				DisplayData data = inData.Copy();
				// ブックマークのタイトルを作成する
				const string ptn = @"[{0}] {1}"; string label = Constants.NLSPC, detail = Constants.NLSPC;
				switch (data.mode)
				{
					case DispMode.検索:
					case DispMode.タグ:
					case DispMode.見出し:
						label = data.mode + "][" + data.keyword;
						goto case DispMode.Null;
					case DispMode.メディア: label = "メディア"; goto case DispMode.Null;
					case DispMode.通常:
					case DispMode.履歴:
						label = data.mode.ToString();
						// Known first and last queries get their command titles as detail; any
						// other query falls through to extract a date or edit condition.
						if (data.query == "order by date asc") detail = Constants.GetTitle(CommandType.FirstPage);
						else if (data.query == "order by date desc" ||
							data.query == "order by edit desc") detail = Constants.GetTitle(CommandType.LastPage);
						else goto case DispMode.Null;
						break;
					case DispMode.Null:
						// The first date or edit comparison in the query becomes the detail, or
						// nothing when there is none.
						Match mm = Regex.Match(data.query, @"(date|edit) *(<|>|<=|>=|=) *'(.+?)'", RegexOptions.IgnoreCase);
						detail = mm.Success ? mm.Value : Constants.NLSPC;
						break;
					case DispMode.Web:
						// A Web view is passed on without a generated title.
						OpenPrefWindow(data);
						return;
				}
				data.title = string.Format(ptn, label, detail).Trim();
				OpenPrefWindow(data);
			}
		}

		/// <summary>
		/// ソースビューワーをオープンする
		/// </summary>
		/// <param name="url">表示中のURL</param>
		/// <param name="html">表示中のHTMLソース</param>
		private void OpenEditWindow(string url, string html)
		{
			// 開いているダイアログがあったら再利用する
			EditWindow subWin = edwins.Find(w => w.editContent == EditContent.Source);
			if (subWin == null)
			{
				subWin = new EditWindow(EditContent.Source);
				subWin.CloseWindow += new EditWindowEventHandler(OnCloseEditWindow);
				subWin.FocusMainWindow += new NoArgEventHandler(OnFocusMainWindow);
				// Edit windows can run main-window commands, which first bring this window
				// forward.
				subWin.DoMainWindowCommand += (CommandType c, string o) => { OnFocusMainWindow(); DoCommand(c, o); };
				subWin.BrowserNavigate += new StringEventHandler(u => { Browser.StartNavigate(u); });
				subWin.Owner = this;
				subWin.Show();
				edwins.Add(subWin);
				// Refreshes the toolbar so the window list button reflects the new editor.
				OnEnableControls();
			}
			// Dialog内容の切替はここで
			subWin.ViewSource(url, html);
			// 既存なら前面に持っていく（TopMost指定なし限定）
			Win32api.WakeupWindow(subWin.Handle);
		}

		/// <summary>
		/// 定義ファイルエディタをオープンする（重複NG）
		/// </summary>
		private void OpenEditWindow()
		{
			// 開いているダイアログがあったら再利用する
			EditWindow subWin = edwins.Find(w => w.editContent == EditContent.Define);
			// The definition file is backed up before the first editor opens; only one such editor
			// exists.
			if (subWin == null)
			{
				// 編集前のファイルをコピー
				DefTool.BackupAndSave();
				// 生成と表示
				subWin = new EditWindow(EditContent.Define);
				subWin.CloseWindow += new EditWindowEventHandler(OnCloseEditWindow);
				subWin.FocusMainWindow += new NoArgEventHandler(OnFocusMainWindow);
				subWin.DoMainWindowCommand += (CommandType c, string o) => { OnFocusMainWindow(); DoCommand(c, o); };
				subWin.BrowserNavigate += new StringEventHandler(u => { Browser.StartNavigate(u); });
				subWin.Owner = this;
				subWin.Show();
				edwins.Add(subWin);
				OnEnableControls();
			}
			// 既存なら前面に持っていく（TopMost指定なし限定）
			Win32api.WakeupWindow(subWin.Handle);
		}

		/// <summary>
		/// 日記編集ダイアログをオープンする
		/// </summary>
		/// <param name="inDiary">編集する日記</param>
		private void OpenEditWindow(Diary inDiary)
		{
			// 開いているダイアログがあったら再利用する
			EditWindow subWin = edwins.Find(w => w.editContent == EditContent.Diary && Constants.IsSameDate(w.Diary.DATE, inDiary.DATE));
			if (subWin == null)
			{
				// ID -1 marks a diary not yet saved.
				OnDispMessage(inDiary.DATE_STD + "の日記を" + ((inDiary.ID == -1) ? "新規作成" : "編集"));
				// 生成と表示
				subWin = new EditWindow(inDiary, db);
				subWin.WriteDB += new DiaryEventHandler(OnWriteDatabase);
				subWin.CloseWindow += new EditWindowEventHandler(OnCloseEditWindow);
				subWin.FocusMainWindow += new NoArgEventHandler(OnFocusMainWindow);
				// Edit windows resolve a page index or a diary ID to the SQL date of a diary shown
				// now.
				subWin.GetDateFromIndex += new GetDateFromIndexEventHandler(n => { return diaries[n].DATE_SQL; });
				subWin.GetDateFromId += new GetDateFromIndexEventHandler(n => { return Array.Find(diaries, d => d.ID == n).DATE_SQL; });
				subWin.DoMainWindowCommand += (CommandType c, string o) => { OnFocusMainWindow(); DoCommand(c, o); };
				subWin.OpenPrefWindow += new ObjectEventHandler(OpenPrefWindow);
				subWin.BrowserNavigate += new StringEventHandler(u => { Browser.StartNavigate(u); });
				subWin.Owner = this;
				subWin.Show();
				edwins.Add(subWin);
				OnEnableControls();
			}
			// 既存なら前面に持っていく（TopMost指定なし限定）
			Win32api.WakeupWindow(subWin.Handle);
		}

		/// <summary>
		/// 日記編集ダイアログをオープンする
		/// </summary>
		/// <param name="inType">Commandの型</param>
		/// <param name="inDate">DateTimePicker.Value</param>
		private void OpenEditWindow(CommandType inType, DateTime inDate)
		{
			// 日記未作成ならば新規作成後に表示する
			Diary dia = new Diary(inDate);
			// The template whose name starts with "##" is applied unless an empty diary was asked
			// for; with no such template the content is empty.
			if ((inType != CommandType.EditTodayEmpty) && (inType != CommandType.NewEditQueryWO) && EnableAutoTemplate)
			{
				Template tpl = templates.Find(x => x.name.StartsWith("##"));
				dia.CONTENT = (tpl != null) ? tpl.content : string.Empty;
			}
			OpenEditWindow(dia);
		}

		/// <summary>
		/// 日記をデータベースに書き込む
		/// </summary>
		/// <param name="inDiary">日記</param>
		private void OnWriteDatabase(Diary inDiary)
		{
			// A new diary, one not on the current page, or a save during a Web view moves to its
			// date and refreshes the total; otherwise the page is redrawn scrolled to that diary.
			if (db.SaveDiary(inDiary))
			{
				// 表示中なら置換えて、表示リストは更新するが、履歴は残さない
				if (inDiary.ID == -1 ||
					!ExistsDiary(inDiary.ID) ||
					history.NowData == null ||
					history.NowData.mode == DispMode.Web)
				{
					DoCommand(CommandType.FromTheDay, inDiary.DATE);
					OnDispTotal();
				}
				else DispDiaries(inDiary.ID);
				OnDispMessage(inDiary.DATE_STD + "の日記を保存しました");
			}
		}

		/// <summary>
		/// 編集ダイアログ終了時処理
		/// </summary>
		/// <param name="inWin">該当EditWindow</param>
		private void OnCloseEditWindow(EditWindow inWin)
		{
			// 自分を消す
			edwins.RemoveAll(w => w == inWin);
			// With the last editor gone, the main window is brought forward.
			if (edwins.Count == 0)
			{
				OnFocusMainWindow(); // 裏返ったまま戻っても嫌なので。
			}
			OnEnableControls();
			// While closing everything, the main window closes again after main_timer_close
			// milliseconds, which closes the next editor or finishes the shutdown.
			if (close_all_windows) new System.Threading.Timer(s =>
				this.Invoke(new MethodInvoker(() =>
				{
					this.Close();
				})), null, main_timer_close, -1);
		}

		/// <summary>
		/// メインウィンドウを前面に持っていく（TopMost指定なし限定）
		/// </summary>
		private void OnFocusMainWindow()
		{
			// A minimized window is restored before it takes focus.
			if (this.WindowState == FormWindowState.Minimized)
				this.WindowState = FormWindowState.Normal;
			this.Focus();
		}

		/// <summary>
		/// 日記データを削除する
		/// </summary>
		private void DeleteDiary(int index)
		{
			// diaries still holds the deleted diary afterwards, so it serves as the anchor for
			// choosing what to show next.
			if (db.DeleteDiary(diaries[index]))
			{
				// 削除メッセージ
				string msg = diaries[index].DATE_STD + "の日記を削除しました";
				// 現在表示中の情報によって、ページ遷移を決定する
				// 表示中に他の記事があるか？
				if (diaries.Length > 1)
				{
					// 他の記事を表示する（後方優先）
					DispDiaries(diaries[(index != diaries.Length - 1) ? ++index : --index].ID);
				}
				// 前ページに遷移する
				else if (EnableNaviPrev(diaries, history.NowData))
				{
					DoCommand(CommandType.PrevPage, Constants.NLSPC);
				}
				// 次ページに遷移する
				else if (EnableNaviNext(diaries, history.NowData))
				{
					DoCommand(CommandType.NextPage, Constants.NLSPC);
				}
				// もしかしてレコードが残っている
				else if (db.HasRecords("diaries"))
				{
					// まず前ページを探す
					string query;
					// Fallback when paging finds nothing but records remain: show diaries older
					// than the deleted date, or else newer ones.
					if (db.Exists((query = "where date < '" + diaries[index].DATE_SQL + "'") + " limit 1"))
						DoCommand(CommandType.QueryPage, query + " order by date desc"); // 前ページ発見
					else // 後ページを探す
						DoCommand(CommandType.QueryPage, "where date > '" + diaries[index].DATE_SQL + "'" + " order by date asc");
				}
				// もうデータは残っていない
				else
				{
					// No diaries remain, so the empty page is redrawn.
					DispDiaries(-1);
				}

				// 削除メッセージを上書き
				OnDispMessage(msg);
				OnDispTotal();
			}
		}

		/// <summary>
		/// 指定した日記が表示中かどうか。
		/// </summary>
		/// <param name="inID">日記の一意ID</param>
		/// <returns>存在判定</returns>
		private bool ExistsDiary(int inID)
		{
			// True only when the ID is on the page currently shown.
			return diaries != null && diaries.Length > 0 &&
				Array.Exists(diaries, inDiary => inDiary.ID == inID);
		}

		/// <summary>
		/// 設定ウィンドウを開く
		/// </summary>
		/// <param name="firstAction">最初に選択するタブ</param>
		private void OpenPrefWindow(object firstAction)
		{
			// firstAction may be a FirstAction value, a negative bookmark index or a DisplayData
			// to bookmark.
			PrefWindow win = new PrefWindow(firstAction);
			win.ClearAllBrowserDataAsync += async () => { await Browser.ClearAllBrowserDataAsync(); };
			win.Owner = this;
			if (win.ShowDialog() == DialogResult.OK)
			{
				// The page is redrawn only when display-related settings changed and a diary view
				// is shown.
				if (history.NowData == null || history.NowData.mode != DispMode.Web)
				{
					if (win.b_main_browser_max || win.b_annual)
					{
						// 再表示に備えてスクロール位置を記録
						Browser.StoreScrollPosition();
						DispDiaries(-1);
					}
				}
				// 定型文が変更されたらEditWindowごとのメニューを更新
				if (win.b_template)
				{
					foreach (EditWindow w in edwins.FindAll(x => x.editContent == EditContent.Diary)) w.SetupTemplateMenu();
				}
				// 追加修正・並び替えが行われたらメインウィンドウのお気に入りを更新
				if (win.b_bookmark)
				{
					this.SetupBookmarkMenu();
				}
				if (win.b_auto)
				{
					this.OnEnableControls();
				}
			}
			win.Dispose();
		}

		/// <summary>
		/// インポート
		/// </summary>
		private void Import()
		{
			// The window calls back with its choices and keeps running while the callback returns
			// false; on success the page is redrawn in place and the total refreshed.
			new ImportWindow(async (mode, path, range, start, finish, pw) =>
			{
				string error = await db.ImportDiary(mode, path, range, start, finish, pw);
				if (error.Length == 0)
				{
					DispDiaries(-1);
					OnDispTotal();
					OnDispSuccess(Constants.GetTitle(CommandType.Import) + "成功");
					return true;
				}
				else
				{
					OnDispError(error);
					return false;
				}
			}) { Owner = this }.ShowDialog();
		}

		/// <summary>
		/// エクスポート
		/// </summary>
		private void Export()
		{
			// Same pattern as Import, without a redraw because the data does not change.
			new ExportWindow(async (path, range, start, finish) =>
			{
				string error = await db.ExportDiary(path, range, start, finish);
				if (error.Length == 0)
				{
					OnDispSuccess(Constants.GetTitle(CommandType.Export) + "成功");
					return true;
				}
				else
				{
					OnDispError(error);
					return false;
				}
			}) { Owner = this }.ShowDialog();
		}

		/// <summary>
		/// パスワードの変更
		/// </summary>
		private void ChangePassword()
		{
			PasswordWindow win = new PasswordWindow(PWinMode.Pass, this.Bounds);
			win.Owner = this;
			if (win.ShowDialog() == DialogResult.OK)
			{
				// An empty password removes protection, so pw_exists follows the entered length.
				if (db.ChangePassword(win.PW.Text))
				{
					pw_exists = (win.PW.TextLength > 0);
					OnDispSuccess("パスワードを" + (pw_exists ? "変更" : "解除") + "しました");
				}
			}
			win.Dispose();
		}

		/// <summary>
		/// DBの最適化
		/// </summary>
		private async void OptimizeDB()
		{
			// Refused while edit windows are open.
			if (edwins.Count > 0)
			{
				OnDispError("編集ダイアログを閉じてください");
			}
			else
			{
				if (SayYesOrNo(this, "データベースの最適化を行いますか？"))
				{
					// Controls stay disabled during the work, which runs on a pool thread: tag
					// relations are rebuilt only when tags exist, IDs are renumbered when there
					// are diaries or tags, and vacuum always runs.
					this.OnEnableControls(true);
					bool hasDiaries = db.HasRecords("diaries");
					bool hasTags = db.HasRecords("tags");
					if (hasDiaries) this.Browser.StoreScrollPosition();
					await Task.Run(() =>
					{
						if (hasTags) db.ReconstructTagRelations();
						if (hasDiaries || hasTags) db.RenumberID();
						db.VacuumDatabase();
					});
					// Redrawing re-enables the controls; with no diaries they are re-enabled
					// directly.
					if (hasDiaries) this.DispDiaries(-1);
					else this.OnEnableControls(false);
					Win32api.SoundSuccess();
				}
			}
		}

		#region Windows フォーム デザイナで生成されたコード 

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
		protected override void Dispose(bool disposing)
		{
			// components owns the image list created in InitializeComponent.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
            this.TSC = new System.Windows.Forms.ToolStripContainer();
            this.Browser = new BrowserClass();
            this.IconList = new System.Windows.Forms.ImageList(this.components);
            this.CommandStatus = new System.Windows.Forms.StatusStrip();
            this.Message = new System.Windows.Forms.ToolStripStatusLabel();
            this.Hit = new System.Windows.Forms.ToolStripStatusLabel();
            this.Total = new System.Windows.Forms.ToolStripStatusLabel();
            this.Styler = new System.Windows.Forms.ToolStripDropDownButton();
            this.TSC.ContentPanel.SuspendLayout();
            this.TSC.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Browser)).BeginInit();
            this.CommandStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // TSC
            // 
            // 
            // TSC.BottomToolStripPanel
            // 
            this.TSC.BottomToolStripPanel.Tag = "B";
            this.TSC.BottomToolStripPanel.ControlAdded += new System.Windows.Forms.ControlEventHandler(this.OnToolBarAdded);
            // 
            // TSC.ContentPanel
            // 
            this.TSC.ContentPanel.Controls.Add(this.Browser);
            this.TSC.ContentPanel.Size = new System.Drawing.Size(331, 213);
            this.TSC.Dock = System.Windows.Forms.DockStyle.Fill;
            // 
            // TSC.LeftToolStripPanel
            // 
            this.TSC.LeftToolStripPanel.Tag = "L";
            this.TSC.LeftToolStripPanel.ControlAdded += new System.Windows.Forms.ControlEventHandler(this.OnToolBarAdded);
            this.TSC.LeftToolStripPanelVisible = false;
            this.TSC.Location = new System.Drawing.Point(0, 0);
            this.TSC.Name = "TSC";
            // 
            // TSC.RightToolStripPanel
            // 
            this.TSC.RightToolStripPanel.Tag = "R";
            this.TSC.RightToolStripPanel.ControlAdded += new System.Windows.Forms.ControlEventHandler(this.OnToolBarAdded);
            this.TSC.RightToolStripPanelVisible = false;
            this.TSC.Size = new System.Drawing.Size(331, 238);
            this.TSC.TabIndex = 0;
            // 
            // TSC.TopToolStripPanel
            // 
            this.TSC.TopToolStripPanel.Tag = "T";
            this.TSC.TopToolStripPanel.ControlAdded += new System.Windows.Forms.ControlEventHandler(this.OnToolBarAdded);
            // 
            // Browser
            // 
            this.Browser.AllowExternalDrop = true;
            this.Browser.CreationProperties = null;
            this.Browser.DefaultBackgroundColor = System.Drawing.Color.White;
            this.Browser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Browser.Location = new System.Drawing.Point(0, 0);
            this.Browser.MinimumSize = new System.Drawing.Size(23, 20);
            this.Browser.Name = "Browser";
            this.Browser.Size = new System.Drawing.Size(331, 213);
            this.Browser.TabIndex = 0;
            this.Browser.ZoomFactor = 1D;
            // 
            // IconList
            // 
            this.IconList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("IconList.ImageStream")));
            this.IconList.TransparentColor = System.Drawing.Color.Transparent;
            this.IconList.Images.SetKeyName(0, "GoBack.png");
            this.IconList.Images.SetKeyName(1, "GoForward.png");
            this.IconList.Images.SetKeyName(2, "Stop.png");
            this.IconList.Images.SetKeyName(3, "Refresh.png");
            this.IconList.Images.SetKeyName(4, "Bookmark.png");
            this.IconList.Images.SetKeyName(5, "First.png");
            this.IconList.Images.SetKeyName(6, "Prev.png");
            this.IconList.Images.SetKeyName(7, "Today.png");
            this.IconList.Images.SetKeyName(8, "Next.png");
            this.IconList.Images.SetKeyName(9, "Last.png");
            this.IconList.Images.SetKeyName(10, "History.png");
            this.IconList.Images.SetKeyName(11, "Window.png");
            this.IconList.Images.SetKeyName(12, "Option.png");
            this.IconList.Images.SetKeyName(13, "Save.png");
            this.IconList.Images.SetKeyName(14, "Copy.png");
            this.IconList.Images.SetKeyName(15, "Cut.png");
            this.IconList.Images.SetKeyName(16, "Paste.png");
            this.IconList.Images.SetKeyName(17, "Undo.png");
            this.IconList.Images.SetKeyName(18, "Redo.png");
            this.IconList.Images.SetKeyName(19, "WordWrap.png");
            this.IconList.Images.SetKeyName(20, "Outline.png");
            this.IconList.Images.SetKeyName(21, "Template.png");
            this.IconList.Images.SetKeyName(22, "Tag.png");
            this.IconList.Images.SetKeyName(23, "Image.png");
            this.IconList.Images.SetKeyName(24, "Link.png");
            this.IconList.Images.SetKeyName(25, "Deco.png");
            this.IconList.Images.SetKeyName(26, "SpChar.png");
            this.IconList.Images.SetKeyName(27, "Find.png");
            this.IconList.Images.SetKeyName(28, "FindNext.png");
            this.IconList.Images.SetKeyName(29, "FindPrev.png");
            this.IconList.Images.SetKeyName(30, "ReplaceAll.png");
            this.IconList.Images.SetKeyName(31, "ReplaceFind.png");
            // 
            // CommandStatus
            // 
            this.CommandStatus.AutoSize = false;
            this.CommandStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.Message,
            this.Hit,
            this.Total,
            this.Styler});
            this.CommandStatus.Location = new System.Drawing.Point(0, 238);
            this.CommandStatus.Name = "CommandStatus";
            this.CommandStatus.Padding = new System.Windows.Forms.Padding(1, 0, 16, 0);
            this.CommandStatus.ShowItemToolTips = true;
            this.CommandStatus.Size = new System.Drawing.Size(331, 24);
            this.CommandStatus.TabIndex = 1;
            // 
            // Message
            // 
            this.Message.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.Message.Name = "Message";
            this.Message.Size = new System.Drawing.Size(293, 19);
            this.Message.Spring = true;
            this.Message.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Hit
            // 
            this.Hit.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.Hit.Name = "Hit";
            this.Hit.Size = new System.Drawing.Size(4, 19);
            this.Hit.ToolTipText = "検索一致した件数";
            // 
            // Total
            // 
            this.Total.BorderSides = ((System.Windows.Forms.ToolStripStatusLabelBorderSides)((System.Windows.Forms.ToolStripStatusLabelBorderSides.Left | System.Windows.Forms.ToolStripStatusLabelBorderSides.Right)));
            this.Total.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.Total.Name = "Total";
            this.Total.Size = new System.Drawing.Size(4, 19);
            this.Total.ToolTipText = "日記を書いた日数";
            // 
            // Styler
            // 
            this.Styler.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.Styler.Image = ((System.Drawing.Image)(resources.GetObject("Styler.Image")));
            this.Styler.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.Styler.Name = "Styler";
            this.Styler.Size = new System.Drawing.Size(13, 22);
            this.Styler.ToolTipText = "表示スタイル変更";
            // 
            // MainWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(331, 262);
            this.Controls.Add(this.TSC);
            this.Controls.Add(this.CommandStatus);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);
            this.Load += new System.EventHandler(this.OnLoad);
            this.Shown += new System.EventHandler(this.OnShown);
            this.TSC.ContentPanel.ResumeLayout(false);
            this.TSC.ResumeLayout(false);
            this.TSC.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Browser)).EndInit();
            this.CommandStatus.ResumeLayout(false);
            this.CommandStatus.PerformLayout();
            this.ResumeLayout(false);

        }
		#endregion

	}
}
