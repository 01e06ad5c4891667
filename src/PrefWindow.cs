/*
 * Shows the options dialog: it loads values from PrefTool into the controls, lets the user edit
 * templates, annual events and bookmarks in three list views, and writes the results back only
 * when OK is pressed. Each list row keeps its data object in Tag, and the edit fields below each
 * list read from and write to that object. SelectListItem fills the fields while the block flag is
 * set, so the change handlers that fire during the fill are ignored. OnEdited then pushes user
 * edits into the row's Tag object and column text, and sets the matching b_ flag. OnGoButtonClick
 * replaces a PrefTool list only when its flag is set, and records each changed group in
 * PrefTool.save_other.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Sgry.Azuki;
using Sgry.Azuki.WinForms;


namespace VALMELIN {
	#region Documentation

	/// <summary>
	///  環境設定ダイアログの画面
	/// </summary>
	#endregion
	public class PrefWindow : Form {
		#region Public directives

		/// <summary>
		///  起動直後の操作を表す列挙体
		/// </summary>
		public enum FirstAction {
			/// <summary>
			///  直後の操作なし（デフォルト）
			/// </summary>
			None,

			/// <summary>
			///  定型文の新規作成
			/// </summary>
			NewTemplate,

			/// <summary>
			///  ブックマークの編集
			/// </summary>
			EditBookmark
		}

		#endregion


		#region Private vars

		/// <summary>
		///  リストをクリックした回数
		/// </summary>
		private int clicks;

		/// <summary>
		///  データ変更通信の無効フラグ
		/// </summary>
		private bool block;

		/// <summary>
		///  定型文の変更の有無
		/// </summary>
		public bool b_template;

		/// <summary>
		///  「起動時に定型文を挿入」の変更の有無
		/// </summary>
		public bool b_auto;

		/// <summary>
		///  年中行事の変更の有無
		/// </summary>
		public bool b_annual;

		/// <summary>
		///  ブックマークの変更の有無
		/// </summary>
		public bool b_bookmark;

		/// <summary>
		///  メインブラウザの行数の変更の有無
		/// </summary>
		public bool b_main_browser_max;

		/// <summary>
		///  曜日（行事の管理で使用）
		/// </summary>
		private string[] dayOfWeek = { "日", "月", "火", "水", "木", "金", "土" };

		/// <summary>
		///  変更前の「起動時に定型文を挿入」
		/// </summary>
		private bool prev_auto;

		/// <summary>
		///  コンポーネントのコンテナ
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		///  フォーム上のコントロール
		/// </summary>
		private GroupBox G1;
		private Button B01;
		private CheckBox C02;
		private CheckBox C01;
		private Label T01;
		private Label L01;
		private NumericUpDown N02;
		private ComboBox M01;
		private Label L02;
		private NumericUpDown N01;
		private Button B02;
		private Label L03;
		private GroupBox G2;
		private CheckBox C06;
		private CheckBox C04;
		private CheckBox C05;
		private CheckBox C03;
		private Button GB1;
		private Button GB2;
		private TabControl TC;
		private TabPage TP1;
		private TabPage TP2;
		private TextBox E01;
		private Label L05;
		private TextBox E02;
		private Label L06;
		private TabPage TP0;
		private GroupBox G3;
		private CheckBox C11;
		private ListViewEx LV1;
		private ColumnHeader CH11;
		private ColumnHeader CH12;
		private ComboBox M23;
		private ComboBox M22;
		private ComboBox M21;
		private Button B22;
		private TextBox E21;
		private Button B23;
		private Button B21;
		private ListViewEx LV2;
		private ColumnHeader CH21;
		private ColumnHeader CH22;
		private ColumnHeader CH23;
		private TabPage TP3;
		private TextBox E33;
		private TextBox E32;
		private CheckBox C31;
		private ListViewEx LV3;
		private ColumnHeader CH31;
		private ColumnHeader CH32;
		private Button B31;
		private Button B32;
		private Button B33;
		private TextBox E31;
		private Button B34;
		private Button B35;
		private AzukiControl E12;
		private Button B11;
		private ColumnHeader CH33;
		private Button B12;
		private Button B13;
		private TextBox E11;
		private Button B14;
		private Button B15;
		private Label T31;
		private CheckBox C12;
		private CheckBox C07;

		#endregion


		#region Public events

		/// <summary>
		///  ブラウジングデータをすべてクリアするとき発生するイベント
		/// </summary>
		public event RetTaskEventHandler ClearAllBrowserDataAsync;

		#endregion


		#region Constructor

		/// <summary>
		///  PrefWindow クラスの新しいインスタンスを初期化します
		/// </summary>
		public PrefWindow(object firstAction) {
			InitializeComponent();

			// The diary editor set styles the template body editor. If no set is found, ErrorExit
			// is called, and the lines below use set directly.
			EditorSet set = DefTool.editor_sets.Find(s => s.editContent == EditContent.Diary);
			if (set == null) {
				PrefTool.ErrorExit("定型文・入力欄のスタイルが見つかりません");
			}
			AzukiTool.SetStyle(E12, set);
			C12.Checked = set.sw_wrap;
			// The body editor is set to 10 points, and the three lists and the template name box
			// then take that font, so rows and edit fields look the same.
			E12.Font = new Font(E12.Font.FontFamily, 10.0f);
			LV1.Font = LV2.Font = LV3.Font = E11.Font = E12.Font;
			E11.ForeColor = E12.ColorScheme.ForeColor;
			E11.BackColor = E12.ColorScheme.BackColor;
			T01.Font = E01.Font = E02.Font = E21.Font = E31.Font = E32.Font = E33.Font = T31.Font = new Font("ＭＳ ゴシック", 10.0f);

			b_template = b_auto = b_annual = b_bookmark = false;

			M01.SelectedIndex = PrefTool.startat_display;
			N01.Value = PrefTool.main_browser_max_normal;
			N02.Value = PrefTool.main_browser_max_caption;
			C01.Checked = PrefTool.main_browser_popup;
			C02.Checked = PrefTool.main_browser_clear;
			// The designer text of C02 holds a {0} placeholder, which is filled here with the
			// clear interval.
			C02.Text = string.Format(C02.Text, PrefTool.main_browser_clear_span);
			// T01 shows only the file name. The full path stays in T01.Tag, and both the browse
			// button and OnGoButtonClick read it from there.
			SetPathAndName(T01, PrefTool.extra_browser_path);

			C03.Checked = PrefTool.edit_open_immediate;
			C04.Checked = PrefTool.edit_initial_imemode;
			C05.Checked = PrefTool.edit_highlight;
			C06.Checked = PrefTool.edit_new_lineIndex;
			C07.Checked = PrefTool.edit_send_extra_browser;

			E01.Text = PrefTool.search_implicit;
			E02.Text = PrefTool.search_internet_url;

			// The starting value is kept so that OnGoButtonClick can tell whether the auto-insert
			// option was changed.
			prev_auto = C11.Checked = PrefTool.auto_template;
			LV1.BeginUpdate();
			foreach (Template template in PrefTool.templates) {
				// Each row's Tag holds the object returned by Copy(). The PrefTool lists are
				// touched again only in OnGoButtonClick.
				AddItem(template.Copy());
			}
			LV1.EndUpdate();
			LV2.BeginUpdate();
			foreach (Annual annual in PrefTool.annuals) {
				AddItem(annual.Copy(), false);
			}
			LV2.EndUpdate();
			// Assigning the comparer sorts LV2 by event date order. The same comparer is used
			// again by SortVisible after each date edit.
			LV2.ListViewItemSorter = new ListViewItemComparer();
			LV3.BeginUpdate();
			foreach (DisplayData bookmark in PrefTool.bookmarks) {
				AddItem(bookmark.Copy());
			}
			LV3.EndUpdate();

			C31.Checked = PrefTool.bookmarks_advanced;
			// The query and keyword fields are editable only while a bookmark is selected and
			// advanced mode is on; this matches the rule in SelectListItem.
			C31.CheckedChanged += delegate {
				E32.Enabled = E33.Enabled = LV3.SelectedItems.Count > 0 && C31.Checked;
			};

			// Tag carries the start request to OnWindowLoad, which accepts an int index, a
			// DisplayData to add, or a FirstAction value.
			Tag = firstAction;
		}
		#endregion


		#region Event handler (flow control)

		/// <summary>
		///  ウィンドウがロードされたとき呼び出される
		/// </summary>
		private void OnWindowLoad(object sender, EventArgs e) {

			// 定型文・ブックマークの番号が指定されたときの処理
			Type t = Tag.GetType();
			// A non-negative int selects that template on the template tab. A negative int selects
			// bookmark -actNo-1 on the bookmark tab, so -1 gives row 0 and -3 gives row 2.
			if (t == typeof(int)) {
				int actNo = (int)Tag;
				if (actNo >= 0) {
					TC.SelectedIndex = 1;
					SelectListItem(LV1, actNo);
					// The other lists get their first row selected so that their edit fields are
					// filled and enabled in the same way.
					SelectListItem(LV2, 0);
					SelectListItem(LV3, 0);
				} else {
					TC.SelectedIndex = 3;
					SelectListItem(LV1, 0);
					SelectListItem(LV2, 0);
					SelectListItem(LV3, -actNo - 1);
					Debug.WriteLine(-actNo - 1);
				}
				return;
			}

			// 行事ブックマークから呼び出されたときの処理
			if (t == typeof(DisplayData)) {
				TC.SelectedIndex = 3;
				SelectListItem(LV1, 0);
				SelectListItem(LV2, 0);
				// LV3 has no selection yet, so SelectedListIndex returns Items.Count and the
				// passed bookmark is added at the end.
				InsertItem((DisplayData)Tag);
				SelectFocus(E31);
				// The flag is set here so that pressing OK saves the added bookmark even if the
				// user edits nothing.
				b_bookmark = true;
				return;
			}

			// その他の起動時の処理
			switch ((FirstAction)Tag) {
				case FirstAction.NewTemplate:
					TC.SelectedIndex = 1;
					// The New button handler is reused, so the new template is inserted, selected
					// and focused as if B11 had been clicked.
					OnButtonClick(B11, EventArgs.Empty);
					SelectListItem(LV2, 0);
					SelectListItem(LV3, 0);
					break;

				case FirstAction.EditBookmark:
					TC.SelectedIndex = 3;
					SelectListItem(LV1, 0);
					SelectListItem(LV2, 0);
					SelectListItem(LV3, 0);
					break;

				default:
					SelectListItem(LV1, 0);
					SelectListItem(LV2, 0);
					SelectListItem(LV3, 0);
					break;
			}
		}

		/// <summary>
		///  ウィンドウを閉じるとき呼び出される（ブラウジングデータが
		///  クリアされていない場合は閉じない）
		/// </summary>
		private void OnWindowClosing(object sender, FormClosingEventArgs e) {
			// B01 is disabled only while ClearAllBrowserDataAsync is being awaited, so the dialog
			// cannot close until the clear has finished.
			if (!B01.Enabled) {
				e.Cancel = true;
			}
		}

		/// <summary>
		///  選択されているべきコントロールにフォーカスを移す
		/// </summary>
		private void OnTCSelectedIndexChanged(object sender, EventArgs e) {
			// The indices follow the order in which TP0 to TP3 were added to TC.
			switch (TC.SelectedIndex) {
				case 0:	// 表示＆編集
					M01.Focus();
					break;
				case 1:	// 定型文
					LV1.Focus();
					break;
				case 2: // 記念日
					LV2.Focus();
					break;
				case 3: // ブックマーク
					LV3.Focus();
					break;
				default:
					break;
			}
		}

		/// <summary>
		///  リスト項目がクリックされたときクリック回数を記憶
		/// </summary>
		private void OnListMouseDown(object sender, MouseEventArgs e) {
			// The click count is kept so that MouseUp refreshes the details only for a single
			// click.
			clicks = e.Clicks;
		}

		/// <summary>
		///  リスト項目がクリックされたとき明細を表示する
		/// </summary>
		private void OnListMouseUp(object sender, MouseEventArgs e) {
			if (clicks == 1) {
				SelectListItem((ListView)sender);
			}
		}

		/// <summary>
		///  リスト項目が選択されたとき明細を表示する
		/// </summary>
		private void OnListKeyUp(object sender, KeyEventArgs e) {
			// These keys move the selection, so the details are reloaded once the key is released.
			switch (e.KeyCode) {
				case Keys.PageUp:
				case Keys.PageDown:
				case Keys.End:
				case Keys.Home:
				case Keys.Up:
				case Keys.Down:
					SelectListItem((ListView)sender);
					break;

				default:
					break;
			}
		}

		/// <summary>
		///  リスト内で指定されたインデックスの項目を選択する
		/// </summary>
		private void SelectListItem(ListView lv, int index) {
			// An index outside the list, including any index on an empty list, clears and disables
			// the edit fields instead of selecting a row.
			if (index >= 0 && index < lv.Items.Count) {
				ListViewItem item = lv.Items[index];
				item.Selected = true;
				item.EnsureVisible();
				SelectListItem(lv.Name, item);
			} else {
				SelectListItem(lv.Name, null);
			}
		}

		/// <summary>
		///  [ListViewItem] 選択されている [ListViewItem] を参照する
		/// </summary>
		private void SelectListItem(ListView lv) {
			// The first selected row is treated as the current one when several are selected.
			SelectListItem(lv.Name, lv.SelectedItems.Count > 0 ? lv.SelectedItems[0] : null);
		}

		/// <summary>
		///  リストコントロールの情報を編集スペースにコピーする
		/// </summary>
		private void SelectListItem(string name, ListViewItem item) {
			// Filling the fields raises TextChanged and SelectedIndexChanged events. With block
			// set, OnEdited and OnButtonClick return at once, so nothing is written back into the
			// row.
			block = true;
			bool hasItem = item != null;
			switch (name) {
				case "LV1":
					if (hasItem) {
						Template template = (Template)item.Tag;
						E11.Text = template.name;
						E12.Text = template.content;
					} else {
						E11.Text = E12.Text = Constants.NLSPC;
					}
					// The undo history is cleared so that undo cannot bring back the previous
					// template's text.
					E12.ClearHistory();
					E11.Enabled = E12.Enabled = B12.Enabled =
						B13.Enabled = B14.Enabled = B15.Enabled = hasItem;
					break;

				case "LV2":
					if (hasItem) {
						Annual annual = (Annual)item.Tag;
						// Ann2CB turns stored values into combo indices. For example, month 3 and
						// day 14 give kind 0, x index 2 and y index 13.
						int[] combo = Ann2CB(annual);
						SetAnnualComboBox(combo[0], combo[1], combo[2]);
						E21.Text = annual.title;
					} else {
						SetAnnualComboBox(0, 0, 0);
						E21.Text = Constants.NLSPC;
					}
					M21.Enabled = M23.Enabled = E21.Enabled = B22.Enabled = B23.Enabled = hasItem;
					// Kinds 1 and 3 put a single entry in M22, so the month or week box stays
					// disabled for them.
					M22.Enabled = hasItem && M22.Items.Count > 1;
					break;

				case "LV3":
					if (hasItem) {
						DisplayData data = (DisplayData)item.Tag;
						E31.Text = data.title;
						E32.Text = data.query;
						E33.Text = data.keyword;
						T31.Text = $"mode={data.mode}, scroll={data.scroll}, pos={data.scr_y}";
					} else {
						E31.Text = E32.Text = E33.Text = T31.Text = Constants.NLSPC;
					}
					E31.Enabled = B32.Enabled = B33.Enabled = B34.Enabled = B35.Enabled = hasItem;
					E32.Enabled = E33.Enabled = hasItem && C31.Checked;
					break;
			}
			block = false;
		}

		/// <summary>
		///  コントロールの キーダウン イベントハンドラ
		/// </summary>
		private void OnNumKeyDown(object sender, KeyEventArgs e) {
			// Suppressing the key press keeps Return from reaching the NumericUpDown as a
			// character.
			if (e.KeyCode == Keys.Return) {
				e.SuppressKeyPress = true;
			}
		}

		/// <summary>
		///  リスト内の複数の項目を削除する
		/// </summary>
		private void RemoveItems(ListView lv) {
			// At least one row must be selected here; the delete buttons are enabled only when
			// SelectListItem has a row. The first selected index is then reused, so the row that
			// slides into that slot becomes selected. If the removed rows were the last ones, the
			// index is past the end and the fields are cleared.
			int index = lv.SelectedItems[0].Index;
			lv.BeginUpdate();
			foreach (ListViewItem item in lv.SelectedItems)
				item.Remove();
			lv.EndUpdate();
			SelectListItem(lv, index);
			lv.Focus();
		}

		/// <summary>
		///  リスト内の複数の項目を移動する
		/// </summary>
		private void MoveListItems(ListView lv, int direction) {
			//項目入替操作がギクシャクしないように選択肢を反転して取得する。
			int[] selNos = new int[lv.SelectedIndices.Count];
			// SelectedIndices comes back in ascending order. For a downward move the order is
			// reversed so the lowest selected row moves first. For example, rows 2 and 3 moved
			// down swap 3↔4 and then 2↔3; without the reversal, row 2 would be pushed down twice.
			lv.SelectedIndices.CopyTo(selNos, 0);
			//移動方向が下方向ならば選択した順番を昇順→降順に反転させる。
			if (direction > 0)
				Array.Reverse(selNos);
			// selTop is the first row processed, and the view scrolls to follow it. maxNo is the
			// last valid index.
			int dstNo, selTop = selNos[0], maxNo = lv.Items.Count - 1;
			lv.BeginUpdate();
			foreach (int srcNo in selNos) {
				// Once a destination falls outside the list, the loop stops. When the edge row is
				// processed first, no row moves at all.
				dstNo = srcNo + direction;
				//移動させる項目が対象範囲内かどうかをチェクする
				if (dstNo < 0 || dstNo > maxNo) //範囲外
					break;
				//項目交換処理
				ListViewItem temp = (ListViewItem)lv.Items[srcNo].Clone();
				// The two rows trade places through clones, because a ListViewItem cannot sit in
				// the list twice.
				lv.Items[srcNo] = (ListViewItem)lv.Items[dstNo].Clone();
				lv.Items[dstNo] = temp;
				//追加された方の項目を選択状態にしておく
				lv.Items[dstNo].Selected = true;
				//ビューの先頭項目が設定対象項目ならばビューを更新する
				if (srcNo == selTop) {
					lv.Items[dstNo].EnsureVisible();
				}
			}
			lv.EndUpdate();
			lv.Focus();
		}

		/// <summary>
		///  リスト内で現在選択されている項目のインデックス番号+1を返す
		///  （未選択ならリスト件数を返す）
		/// </summary>
		private int SelectedListIndex(ListView lv) {
			// The new row goes directly after the selection. For example, with row 2 selected it
			// is inserted at 3; with nothing selected it goes to the end.
			return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Index + 1 : lv.Items.Count;
		}

		/// <summary>
		///  ボタンがクリックされたとき呼び出される
		/// </summary>
		private async void OnButtonClick(object sender, EventArgs e) {
			// Clicks that arrive while the fields are being filled are ignored.
			if (block) {
				return;
			}

			// The dispatch uses control names, so each case label must match a Name set in
			// InitializeComponent.
			switch (((Control)sender).Name) {

				// 今すぐクリア
				case "B01":
					// OK, Cancel and the clear button are disabled during the await.
					// OnWindowClosing relies on B01 being disabled to refuse closing.
					GB1.Enabled = GB2.Enabled = B01.Enabled = false;
					await ClearAllBrowserDataAsync();
					GB1.Enabled = GB2.Enabled = B01.Enabled = true;
					break;

				// 参照ボタン
				case "B02":
					// T01.Tag can be empty. In that case the empty string is passed as the
					// starting folder; otherwise the directory of the current executable is
					// passed.
					string path = (string)T01.Tag;
					if (path.Length > 0) {
						path = Path.GetDirectoryName(path);
					}
					path = FileTool.MyOpenFileDialog("実行ファイル|*.exe", path);
					// A null result from the dialog leaves the stored path unchanged.
					if (path == null) {
						break;
					}
					SetPathAndName(T01, path);
					break;

				// [定型文] 新規ボタン
				case "B11":
					InsertItem(new Template());
					SelectFocus(E11);
					b_template = true;
					break;

				// [定型文] 複製ボタン
				case "B12":
					// A template whose trimmed name is ">>" or "-" keeps its name when duplicated.
					// Any other name is trimmed and Constants.COPIED is appended.
					Template templateCopy = ((Template)LV1.SelectedItems[0].Tag).Copy();
					string trimmedName = templateCopy.name.Trim();
					if (trimmedName != ">>" && trimmedName != "-") {
						templateCopy.name = trimmedName + Constants.COPIED;
					}
					InsertItem(templateCopy);
					SelectFocus(E11);
					b_template = true;
					break;

				// [定型文] 削除ボタン
				case "B13":
					RemoveItems(LV1);
					b_template = true;
					break;

				// [定型文] 上矩印ボタン
				case "B14":
					MoveListItems(LV1, -1);
					b_template = true;
					break;

				// [定型文] 下矩印ボタン
				case "B15":
					MoveListItems(LV1, 1);
					b_template = true;
					break;

				// [行事] 新規ボタン
				case "B21":
					// A new event is added at the end of LV2 and selected, rather than inserted
					// after the current row.
					AddItem(new Annual(), true);
					SelectFocus(E21);
					b_annual = true;
					break;

				// [行事] 複製ボタン
				case "B22":
					Annual annualCopy = ((Annual)LV2.SelectedItems[0].Tag).Copy();
					// Event copies get Constants.COPIED as a prefix, while template and bookmark
					// copies get it as a suffix.
					annualCopy.title = Constants.COPIED + annualCopy.title;
					AddItem(annualCopy, true);
					SelectFocus(E21);
					b_annual = true;
					break;

				// [行事] 削除ボタン
				case "B23":
					RemoveItems(LV2);
					b_annual = true;
					break;

				// [ブックマーク] 新規ボタン
				case "B31":
					InsertItem(new DisplayData());
					SelectFocus(E31);
					b_bookmark = true;
					break;

				// [ブックマーク] 複製ボタン
				case "B32":
					DisplayData bookmarkCopy = ((DisplayData)LV3.SelectedItems[0].Tag).Copy();
					string trimmedTitle = bookmarkCopy.title.Trim();
					if (trimmedTitle != ">>" && trimmedTitle != "-") {
						bookmarkCopy.title = trimmedTitle + Constants.COPIED;
					}
					InsertItem(bookmarkCopy);
					SelectFocus(E31);
					b_bookmark = true;
					break;

				// [ブックマーク] 削除ボタン
				case "B33":
					RemoveItems(LV3);
					b_bookmark = true;
					break;

				// [ブックマーク] 上矩印ボタン
				case "B34":
					MoveListItems(LV3, -1);
					b_bookmark = true;
					break;

				// [ブックマーク] 下矩印ボタン
				case "B35":
					MoveListItems(LV3, 1);
					b_bookmark = true;
					break;

				default:
					break;
			}
		}

		/// <summary>
		///  テキストコントロールの情報が変更されたとき呼び出される
		/// </summary>
		private void OnEdited(object sender, EventArgs e) {
			if (block) {
				return;
			}
			Template template;
			Annual annual;
			DisplayData data;

			// The dispatch uses the sender's name, so each case must match a Name set in
			// InitializeComponent.
			switch (((Control)sender).Name) {

				// [定型文] タイトル
				case "E11":
					if (LV1.SelectedItems.Count > 0) {
						ListViewItem item11 = LV1.SelectedItems[0];
						template = (Template)item11.Tag;
						// The chained assignment updates both the row's Tag object and its visible
						// column.
						item11.SubItems[0].Text = template.name = E11.Text;
						b_template = true;
					}
					break;

				// [定型文] 本文
				case "E12":
					if (LV1.SelectedItems.Count > 0) {
						ListViewItem item12 = LV1.SelectedItems[0];
						template = (Template)item12.Tag;
						item12.SubItems[1].Text = template.content = E12.Text;
						b_template = true;
					}
					break;

				// [行事] 起点
				case "M21":
					if (LV2.SelectedItems.Count > 0) {
						// Changing the kind rebuilds M22 and M23 with their first entries
						// selected. block stops that rebuild from running this handler again, and
						// the case then falls through to store the new date. For example,
						// switching to kind 2 stores month -1 and day 0.
						block = true;
						SetAnnualComboBox(M21.SelectedIndex, 0, 0);
						M22.Enabled = M22.Items.Count > 1;
						block = false;
					} else break;
					goto case "M22";

				// [行事] 月
				case "M22":
				// [行事] 日
				case "M23":
					if (LV2.SelectedItems.Count > 0) {
						ListViewItem item23 = LV2.SelectedItems[0];
						annual = (Annual)item23.Tag;
						// CB2Ann turns the three combo indices back into the stored month and day
						// values.
						int[] nos = CB2Ann(M21.SelectedIndex, M22.SelectedIndex, M23.SelectedIndex);
						annual.month = nos[0];
						annual.day = nos[1];
						item23.SubItems[0].Text = M22.Text;
						item23.SubItems[1].Text = M23.Text;
						// The date has changed, so LV2 is sorted again and the edited row is
						// scrolled into view.
						SortVisible();
						b_annual = true;
					}
					break;

				// [行事] 名前
				case "E21":
					if (LV2.SelectedItems.Count > 0) {
						ListViewItem item21 = LV2.SelectedItems[0];
						annual = (Annual)item21.Tag;
						item21.SubItems[2].Text = annual.title = E21.Text;
						b_annual = true;
					}
					break;

				// [ブックマーク] タイトル
				case "E31":
					if (LV3.SelectedItems.Count > 0) {
						ListViewItem item31 = LV3.SelectedItems[0];
						data = (DisplayData)item31.Tag;
						item31.SubItems[0].Text = data.title = E31.Text;
						b_bookmark = true;
					}
					break;

				// [ブックマーク] クエリー
				case "E32":
					if (LV3.SelectedItems.Count > 0) {
						ListViewItem item32 = LV3.SelectedItems[0];
						data = (DisplayData)item32.Tag;
						item32.SubItems[1].Text = data.query = E32.Text;
						b_bookmark = true;
					}
					break;

				// [ブックマーク] 検索式
				case "E33":
					if (LV3.SelectedItems.Count > 0) {
						ListViewItem item33 = LV3.SelectedItems[0];
						data = (DisplayData)item33.Tag;
						item33.SubItems[2].Text = data.keyword = E33.Text;
						b_bookmark = true;
					}
					break;

				default:
					break;
			}
		}

		/// <summary>
		///  チェックされたとき呼び出される
		/// </summary>
		private void OnCheckedChanged(object sender, EventArgs e) {
			CheckBox cb = (CheckBox)sender;
			if (cb.Name == "C12") {
				// The wrap toggle changes only the editor's display; it is not stored in PrefTool.
				AzukiTool.ChangeWordWrap(E12, cb.Checked);
			}
		}

		#endregion


		#region Private methods

		/// <summary>
		///  記念日のタブにあるコンボボックスの内容を更新する ※block は操作側で行う
		/// </summary>
		private void SetAnnualComboBox(int kind, int xIndex, int yIndex) {
			// Kind 0 adds 12 months and then 31 days. Kind 1 adds "毎月" and then the days. Kind 2
			// adds five week ordinals and then the weekdays. Kind 3 adds "毎週" and then the
			// weekdays. xIndex and yIndex must fall within the rebuilt lists. Setting the indices
			// raises SelectedIndexChanged, so callers must set block first.
			M22.Items.Clear();
			M23.Items.Clear();
			M22.BeginUpdate();
			M23.BeginUpdate();
			switch (kind) {
				case 0: // X 月 Y 日
					for (int i = 1; i <= 12; i++) {
						M22.Items.Add($"{i} 月");
					}
					goto case 4;
				case 1: // 毎月  Y 日
					M22.Items.Add("毎月");
					goto case 4;
				case 2: // 第 X  Y 曜日
					for (int i = 1; i <= 5; i++) {
						M22.Items.Add($"第 {i}");
					}
					goto case 5;
				case 3: // 毎週  Y 曜日
					M22.Items.Add("毎週");
					goto case 5;
				case 4: // Y 日
					for (int i = 1; i <= 31; i++) {
						M23.Items.Add($"{i} 日");
					}
					break;
				case 5: // Y 曜日
					foreach (string day in dayOfWeek) {
						M23.Items.Add(day + "曜日");
					}
					break;
			}
			M21.SelectedIndex = kind;
			M22.SelectedIndex = xIndex;
			M23.SelectedIndex = yIndex;
			M22.EndUpdate();
			M23.EndUpdate();
		}

		/// <summary>
		///  行事をコンボボックス用インデックスに変換する
		/// </summary>
		public static int[] Ann2CB(Annual inAnn) {
			// The encoding works as follows: month>0 is a fixed date; month 0 with day>0 is a
			// monthly day; month 0 with day≤0 is weekly on weekday -day, where 0 is Sunday;
			// month<0 is week -month on weekday -day. For example, month -2 and day -3 give kind
			// 2, x 1 and y 3. The method is static so that the comparer can call it.
			int[] outCB = new int[3];

			if (inAnn.month == 0) {
				outCB[1] = 0;
				if (inAnn.day > 0) {
					outCB[0] = 1;
					outCB[2] = inAnn.day - 1;
				} else {
					outCB[0] = 3;
					outCB[2] = -inAnn.day;
				}
			} else if (inAnn.month > 0) {
				outCB[0] = 0;
				outCB[1] = inAnn.month - 1;
				outCB[2] = inAnn.day - 1;
			} else {
				outCB[0] = 2;
				outCB[1] = -inAnn.month - 1;
				outCB[2] = -inAnn.day;
			}

			return outCB;
		}

		/// <summary>
		///  コンボボックス用インデックスを行事に変換する
		/// </summary>
		private int[] CB2Ann(int kind, int xIndex, int yIndex) {
			// This is the inverse of Ann2CB. For example, kind 3 with y 5 gives month 0 and day
			// -5. A kind outside 0–3 leaves both values at 0.
			int[] outAnn = new int[2];

			switch (kind) {
				case 0:
					outAnn[0] = xIndex + 1;
					outAnn[1] = yIndex + 1;
					break;
				case 1:
					outAnn[0] = 0;
					outAnn[1] = yIndex + 1;
					break;
				case 2:
					outAnn[0] = -xIndex - 1;
					outAnn[1] = -yIndex;
					break;
				case 3:
					outAnn[0] = 0;
					outAnn[1] = -yIndex;
					break;
			}

			return outAnn;
		}

		private void AddItem(Template inTemplate) {
			LV1.Items.Add(NewItem(inTemplate));
		}

		/// <summary>
		/// Turning MultiSelect off for a moment makes selecting the new row replace the old
		/// selection instead of adding to it.
		/// </summary>
		private void InsertItem(Template inTemplate) {
			ListViewItem item = LV1.Items.Insert(SelectedListIndex(LV1), NewItem(inTemplate));
			LV1.MultiSelect = false;
			SelectListItem(LV1, item.Index);
			LV1.MultiSelect = true;
		}

		private ListViewItem NewItem(Template inTemplate) {
			// The columns are name and body, in the same order as CH11 and CH12. OnEdited writes
			// to SubItems[0] and SubItems[1] on that basis.
			return new ListViewItem(new string[] { inTemplate.name, inTemplate.content }) { Tag = inTemplate };
		}

		private void AddItem(Annual inAnn, bool select) {
			// The row text follows the same encoding as Ann2CB. For the weekday cases, -day must
			// lie between 0 and 6 to index dayOfWeek.
			string xText, yText;
			if (inAnn.month == 0) {
				if (inAnn.day > 0) {
					xText = "毎月";
					yText = $"{inAnn.day} 日";
				} else {
					xText = "毎週";
					yText = dayOfWeek[-inAnn.day] + "曜日";
				}
			} else if (inAnn.month > 0) {
				xText = $"{inAnn.month} 月";
				yText = $"{inAnn.day} 日";
			} else {
				xText = $"第 {-inAnn.month}";
				yText = dayOfWeek[-inAnn.day] + "曜日";
			}
			ListViewItem item = new ListViewItem(new string[] { xText, yText, inAnn.title }) { Tag = inAnn };
			LV2.Items.Add(item);
			// Only the New and Duplicate buttons select the added row; the rows loaded at startup
			// are added without selecting them.
			if (select) {
				LV2.MultiSelect = false;
				SelectListItem(LV2, item.Index);
				LV2.MultiSelect = true;
			}
		}

		private void AddItem(DisplayData inData) {
			LV3.Items.Add(NewItem(inData));
		}

		private void InsertItem(DisplayData inData) {
			ListViewItem item = LV3.Items.Insert(SelectedListIndex(LV3), NewItem(inData));
			LV3.MultiSelect = false;
			SelectListItem(LV3, item.Index);
			LV3.MultiSelect = true;
		}

		private ListViewItem NewItem(DisplayData inData) {
			// The columns are title, query and keyword, matching SubItems 0 to 2 in OnEdited.
			return new ListViewItem(new string[] { inData.title, inData.query, inData.keyword }) { Tag = inData };
		}

		/// <summary>
		///  テキストボックスに新規文字列が挿入されたとき、文字列をすべて選択
		///  しフォーカスを移す
		/// </summary>
		private void SelectFocus(TextBox tb) {
			// Selecting the whole text lets the user type over a new or copied name at once.
			if (tb.TextLength > 0) {
				tb.SelectionStart = 0;
				tb.SelectionLength = tb.TextLength;
			}
			tb.Focus();
		}

		/// <summary>
		///  記念日のタブにあるリストコントロールをソートし選択している項目
		///  を可視的にスクロールさせる
		/// </summary>
		private void SortVisible() {
			LV2.Sort();
			if (LV2.SelectedItems.Count > 0) {
				LV2.SelectedItems[0].EnsureVisible();
			}
		}

		/// <summary>
		///  指定されたパスの表示と保持をする
		/// </summary>
		private void SetPathAndName(Label inLabel, string inPath) {
			// An empty path shows Constants.NLSPC in the label, while Tag still holds the empty
			// path.
			inLabel.Text = inPath.Length > 0 ? Path.GetFileName(inPath) : Constants.NLSPC;
			inLabel.Tag = inPath;
		}

		/// <summary>
		///  [OK] ボタンがクリックされたらオプションに情報を登録する
		/// </summary>
		private void OnGoButtonClick(object sender, EventArgs e) {

			// This comparison is made before the PrefTool values are overwritten, so it compares
			// the old and new row limits.
			b_main_browser_max = PrefTool.main_browser_max_normal != (int)N01.Value
				|| PrefTool.main_browser_max_caption != (int)N02.Value;

			PrefTool.startat_display = M01.SelectedIndex;
			PrefTool.main_browser_max_normal = (int)N01.Value;
			PrefTool.main_browser_max_caption = (int)N02.Value;
			PrefTool.main_browser_popup = C01.Checked;
			PrefTool.main_browser_clear = C02.Checked;
			PrefTool.extra_browser_path = (string)T01.Tag;

			PrefTool.edit_open_immediate = C03.Checked;
			PrefTool.edit_initial_imemode = C04.Checked;
			PrefTool.edit_highlight = C05.Checked;
			PrefTool.edit_new_lineIndex = C06.Checked;
			PrefTool.edit_send_extra_browser = C07.Checked;

			PrefTool.search_implicit = E01.Text;
			PrefTool.search_internet_url = E02.Text;

			// The template list is rebuilt from the rows in their current order, but only when
			// templates were changed.
			if (b_template) {
				PrefTool.templates.Clear();
				foreach (ListViewItem item1 in LV1.Items) {
					PrefTool.templates.Add((Template)item1.Tag);
				}
				PrefTool.save_other |= SaveOther.template;
			}

			// b_auto is set only here, by comparing against the value saved in the constructor.
			if (prev_auto != C11.Checked) {
				PrefTool.auto_template = C11.Checked;
				b_auto = true;
				PrefTool.save_other |= SaveOther.autotemp;
			}

			if (b_annual) {
				PrefTool.annuals.Clear();
				foreach (ListViewItem item2 in LV2.Items) {
					PrefTool.annuals.Add((Annual)item2.Tag);
				}
				PrefTool.save_other |= SaveOther.annual;
			}

			if (b_bookmark) {
				PrefTool.bookmarks.Clear();
				foreach (ListViewItem item3 in LV3.Items) {
					PrefTool.bookmarks.Add((DisplayData)item3.Tag);
				}
				PrefTool.save_other |= SaveOther.bookmark;
			}

			// Advanced mode is compared directly with PrefTool, so no flag is needed for it.
			if (C31.Checked != PrefTool.bookmarks_advanced) {
				PrefTool.bookmarks_advanced = C31.Checked;
				PrefTool.save_other |= SaveOther.advbook;
			}

			// Setting DialogResult tells the caller that the changes were accepted; Cancel leaves
			// PrefTool untouched.
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		///  ListViewItem に対する ListViewItemComparer
		/// </summary>
		private class ListViewItemComparer : IComparer
		{
			public ListViewItemComparer() { }

			/// <summary>
			///  日記リストの並び順を行事ページの対象月日順にする
			/// </summary>
			int IComparer.Compare(object x, object y) {
				// Rows are ordered by kind, then by x index, then by y index. For example, 25
				// December (0,11,24) comes before the monthly 1st (1,0,0). Equal keys return 1.
				ListViewItem ax = (ListViewItem)x;
				ListViewItem ay = (ListViewItem)y;
				int[] nx = Ann2CB((Annual)ax.Tag);
				int[] ny = Ann2CB((Annual)ay.Tag);

				if (nx[0] < ny[0]) {
					return -1;
				} else if (nx[0] > ny[0]) {
					return 1;
				}
				if (nx[1] < ny[1]) {
					return -1;
				} else if (nx[1] > ny[1]) {
					return 1;
				}
				return nx[2] < ny[2] ? -1 : 1;
			}
		}

		#endregion


		#region Windows Form Designer generated code

		/// <summary>
		///  使用されているリソースをすべてクリーンアップする
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		///  デザイナサポートに必要なメソッドです。
		///  このメソッドの内容をコードエディタで変更しないでください
		/// </summary>
		private void InitializeComponent() {
			this.G1 = new GroupBox();
			this.B01 = new Button();
			this.C02 = new CheckBox();
			this.C01 = new CheckBox();
			this.T01 = new Label();
			this.L01 = new Label();
			this.N02 = new NumericUpDown();
			this.M01 = new ComboBox();
			this.L02 = new Label();
			this.N01 = new NumericUpDown();
			this.B02 = new Button();
			this.L03 = new Label();
			this.G2 = new GroupBox();
			this.C07 = new CheckBox();
			this.C06 = new CheckBox();
			this.C04 = new CheckBox();
			this.C05 = new CheckBox();
			this.C03 = new CheckBox();
			this.GB1 = new Button();
			this.GB2 = new Button();
			this.TC = new TabControl();
			this.TP0 = new TabPage();
			this.G3 = new GroupBox();
			this.E02 = new TextBox();
			this.L06 = new Label();
			this.E01 = new TextBox();
			this.L05 = new Label();
			this.TP1 = new TabPage();
			this.C12 = new CheckBox();
			this.C11 = new CheckBox();
			this.LV1 = new ListViewEx();
			this.CH11 = new ColumnHeader();
			this.CH12 = new ColumnHeader();
			this.E12 = new AzukiControl();
			this.B11 = new Button();
			this.B12 = new Button();
			this.B13 = new Button();
			this.E11 = new TextBox();
			this.B14 = new Button();
			this.B15 = new Button();
			this.TP2 = new TabPage();
			this.B22 = new Button();
			this.M23 = new ComboBox();
			this.M22 = new ComboBox();
			this.M21 = new ComboBox();
			this.E21 = new TextBox();
			this.B23 = new Button();
			this.B21 = new Button();
			this.LV2 = new ListViewEx();
			this.CH21 = new ColumnHeader();
			this.CH22 = new ColumnHeader();
			this.CH23 = new ColumnHeader();
			this.TP3 = new TabPage();
			this.T31 = new Label();
			this.C31 = new CheckBox();
			this.E33 = new TextBox();
			this.E32 = new TextBox();
			this.LV3 = new ListViewEx();
			this.CH31 = new ColumnHeader();
			this.CH32 = new ColumnHeader();
			this.CH33 = new ColumnHeader();
			this.B31 = new Button();
			this.B32 = new Button();
			this.B33 = new Button();
			this.E31 = new TextBox();
			this.B34 = new Button();
			this.B35 = new Button();
			this.G1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.N02)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.N01)).BeginInit();
			this.G2.SuspendLayout();
			this.TC.SuspendLayout();
			this.TP0.SuspendLayout();
			this.G3.SuspendLayout();
			this.TP1.SuspendLayout();
			this.TP2.SuspendLayout();
			this.TP3.SuspendLayout();
			this.SuspendLayout();

			// G1
			this.G1.Controls.Add(this.B01);
			this.G1.Controls.Add(this.C02);
			this.G1.Controls.Add(this.C01);
			this.G1.Controls.Add(this.T01);
			this.G1.Controls.Add(this.L01);
			this.G1.Controls.Add(this.N02);
			this.G1.Controls.Add(this.M01);
			this.G1.Controls.Add(this.L02);
			this.G1.Controls.Add(this.N01);
			this.G1.Controls.Add(this.B02);
			this.G1.Controls.Add(this.L03);
			this.G1.Location = new Point(19, 12);
			this.G1.Name = "G1";
			this.G1.Size = new Size(381, 160);
			this.G1.TabIndex = 0;
			this.G1.TabStop = false;
			this.G1.Text = "日記ブラウザ";

			// B01
			this.B01.Location = new Point(265, 96);
			this.B01.Name = "B01";
			this.B01.Size = new Size(70, 23);
			this.B01.TabIndex = 5;
			this.B01.Text = "すぐにクリア";
			this.B01.UseVisualStyleBackColor = true;
			this.B01.Click += new EventHandler(this.OnButtonClick);

			// C02
			this.C02.AutoSize = true;
			this.C02.FlatStyle = FlatStyle.System;
			this.C02.Location = new Point(13, 100);
			this.C02.Name = "C02";
			this.C02.Size = new Size(249, 17);
			this.C02.TabIndex = 4;
			this.C02.Text = "自動的に{0}日周期でブラウザデータをクリアする";
			this.C02.UseVisualStyleBackColor = true;

			// C01
			this.C01.AutoSize = true;
			this.C01.FlatStyle = FlatStyle.System;
			this.C01.Location = new Point(13, 77);
			this.C01.Name = "C01";
			this.C01.Size = new Size(249, 17);
			this.C01.TabIndex = 3;
			this.C01.Text = "すべてのポップアップウィンドウの表示を許可する";
			this.C01.UseVisualStyleBackColor = true;

			// T01
			this.T01.BackColor = Color.White;
			this.T01.BorderStyle = BorderStyle.Fixed3D;
			this.T01.Location = new Point(93, 128);
			this.T01.Name = "T01";
			this.T01.Size = new Size(243, 20);
			this.T01.TabIndex = 6;
			this.T01.TextAlign = ContentAlignment.MiddleLeft;

			// L01
			this.L01.AutoSize = true;
			this.L01.Location = new Point(9, 22);
			this.L01.Name = "L01";
			this.L01.Size = new Size(105, 12);
			this.L01.TabIndex = 10;
			this.L01.Text = "起動時の表示ページ";

			// N02
			this.N02.Location = new Point(313, 45);
			this.N02.Minimum = 1;
			this.N02.Name = "N02";
			this.N02.Size = new Size(47, 19);
			this.N02.TabIndex = 2;
			this.N02.Value = 1;
			this.N02.KeyDown += new KeyEventHandler(this.OnNumKeyDown);

			// M01
			this.M01.DropDownStyle = ComboBoxStyle.DropDownList;
			this.M01.FlatStyle = FlatStyle.System;
			this.M01.FormattingEnabled = true;
			this.M01.Items.AddRange(new object[] { "前回の表示を再現", "今日付近の日記から", "最新の日記から" });
			this.M01.Location = new Point(212, 17);
			this.M01.Name = "M01";
			this.M01.Size = new Size(151, 20);
			this.M01.TabIndex = 0;

			// L02
			this.L02.AutoSize = true;
			this.L02.Location = new Point(9, 48);
			this.L02.Name = "L02";
			this.L02.Size = new Size(140, 12);
			this.L02.TabIndex = 11;
			this.L02.Text = "１ページに表示できる最大数";

			// N01
			this.N01.Location = new Point(258, 45);
			this.N01.Minimum = 1;
			this.N01.Name = "N01";
			this.N01.Size = new Size(47, 19);
			this.N01.TabIndex = 1;
			this.N01.Value = 1;
			this.N01.KeyDown += new KeyEventHandler(this.OnNumKeyDown);

			// B02
			this.B02.FlatStyle = FlatStyle.System;
			this.B02.Font = new Font("MS UI Gothic", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.B02.Location = new Point(341, 127);
			this.B02.Name = "B02";
			this.B02.Size = new Size(23, 20);
			this.B02.TabIndex = 7;
			this.B02.Text = "...";
			this.B02.UseVisualStyleBackColor = true;
			this.B02.Click += new EventHandler(this.OnButtonClick);

			// L03
			this.L03.AutoSize = true;
			this.L03.Location = new Point(10, 131);
			this.L03.Name = "L03";
			this.L03.Size = new Size(65, 12);
			this.L03.TabIndex = 12;
			this.L03.Text = "外部ブラウザ";

			// G2
			this.G2.Controls.Add(this.C07);
			this.G2.Controls.Add(this.C06);
			this.G2.Controls.Add(this.C04);
			this.G2.Controls.Add(this.C05);
			this.G2.Controls.Add(this.C03);
			this.G2.Location = new Point(18, 178);
			this.G2.Name = "G2";
			this.G2.Size = new Size(381, 131);
			this.G2.TabIndex = 1;
			this.G2.TabStop = false;
			this.G2.Text = "編集ウィンドウ";

			// C07
			this.C07.AutoSize = true;
			this.C07.FlatStyle = FlatStyle.System;
			this.C07.Location = new Point(13, 106);
			this.C07.Name = "C07";
			this.C07.Size = new Size(223, 17);
			this.C07.TabIndex = 4;
			this.C07.Text = "クリッカブルURLを外部ブラウザに表示する";
			this.C07.UseVisualStyleBackColor = true;

			// C06
			this.C06.AutoSize = true;
			this.C06.FlatStyle = FlatStyle.System;
			this.C06.Location = new Point(13, 85);
			this.C06.Name = "C06";
			this.C06.Size = new Size(195, 17);
			this.C06.TabIndex = 3;
			this.C06.Text = "キャレット位置は論理行で表示する";
			this.C06.UseVisualStyleBackColor = true;

			// C04
			this.C04.AutoSize = true;
			this.C04.FlatStyle = FlatStyle.System;
			this.C04.Location = new Point(13, 43);
			this.C04.Name = "C04";
			this.C04.Size = new Size(311, 17);
			this.C04.TabIndex = 1;
			this.C04.Text = "編集ウィンドウを初めて開いたとき，ひらがな入力モードにする";
			this.C04.UseVisualStyleBackColor = true;

			// C05
			this.C05.AutoSize = true;
			this.C05.FlatStyle = FlatStyle.System;
			this.C05.Location = new Point(13, 64);
			this.C05.Name = "C05";
			this.C05.Size = new Size(186, 17);
			this.C05.TabIndex = 2;
			this.C05.Text = "シンタックスハイライトを有効にする";
			this.C05.UseVisualStyleBackColor = true;

			// C03
			this.C03.AutoSize = true;
			this.C03.FlatStyle = FlatStyle.System;
			this.C03.Location = new Point(13, 22);
			this.C03.Name = "C03";
			this.C03.Size = new Size(275, 17);
			this.C03.TabIndex = 0;
			this.C03.Text = "日記のない日付をクリックしたら，編集ウィンドウを開く";
			this.C03.UseVisualStyleBackColor = true;

			// GB1
			this.GB1.FlatStyle = FlatStyle.System;
			this.GB1.Font = new Font("MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
			this.GB1.Location = new Point(260, 437);
			this.GB1.Name = "GB1";
			this.GB1.Size = new Size(87, 23);
			this.GB1.TabIndex = 1;
			this.GB1.Text = "設定";
			this.GB1.UseVisualStyleBackColor = true;
			this.GB1.Click += new EventHandler(this.OnGoButtonClick);

			// GB2
			this.GB2.DialogResult = DialogResult.Cancel;
			this.GB2.FlatStyle = FlatStyle.System;
			this.GB2.Font = new Font("MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
			this.GB2.Location = new Point(348, 437);
			this.GB2.Name = "GB2";
			this.GB2.Size = new Size(87, 23);
			this.GB2.TabIndex = 2;
			this.GB2.Text = "中止";
			this.GB2.UseVisualStyleBackColor = true;

			// TC
			this.TC.Controls.Add(this.TP0);
			this.TC.Controls.Add(this.TP1);
			this.TC.Controls.Add(this.TP2);
			this.TC.Controls.Add(this.TP3);
			this.TC.ItemSize = new Size(100, 22);
			this.TC.Location = new Point(10, 5);
			this.TC.Name = "TC";
			this.TC.SelectedIndex = 0;
			this.TC.Size = new Size(428, 426);
			this.TC.SizeMode = TabSizeMode.Fixed;
			this.TC.TabIndex = 0;
			this.TC.SelectedIndexChanged += new EventHandler(this.OnTCSelectedIndexChanged);

			// TP0
			this.TP0.Controls.Add(this.G3);
			this.TP0.Controls.Add(this.G1);
			this.TP0.Controls.Add(this.G2);
			this.TP0.Location = new Point(4, 26);
			this.TP0.Name = "TP0";
			this.TP0.Size = new Size(420, 396);
			this.TP0.TabIndex = 2;
			this.TP0.Text = "表示＆編集";
			this.TP0.UseVisualStyleBackColor = true;

			// G3
			this.G3.Controls.Add(this.E02);
			this.G3.Controls.Add(this.L06);
			this.G3.Controls.Add(this.E01);
			this.G3.Controls.Add(this.L05);
			this.G3.Location = new Point(18, 315);
			this.G3.Name = "G3";
			this.G3.Size = new Size(381, 70);
			this.G3.TabIndex = 2;
			this.G3.TabStop = false;
			this.G3.Text = "検索";

			// E02
			this.E02.Location = new Point(84, 41);
			this.E02.Name = "E02";
			this.E02.Size = new Size(279, 19);
			this.E02.TabIndex = 1;

			// L06
			this.L06.AutoSize = true;
			this.L06.Location = new Point(10, 45);
			this.L06.Name = "L06";
			this.L06.Size = new Size(54, 12);
			this.L06.TabIndex = 3;
			this.L06.Text = "ウェブ検索";

			// E01
			this.E01.Location = new Point(142, 14);
			this.E01.Name = "E01";
			this.E01.Size = new Size(69, 19);
			this.E01.TabIndex = 0;

			// L05
			this.L05.AutoSize = true;
			this.L05.Location = new Point(10, 19);
			this.L05.Name = "L05";
			this.L05.Size = new Size(130, 12);
			this.L05.TabIndex = 2;
			this.L05.Text = "暗黙の検索オプション　　@";

			// TP1
			this.TP1.Controls.Add(this.C12);
			this.TP1.Controls.Add(this.C11);
			this.TP1.Controls.Add(this.LV1);
			this.TP1.Controls.Add(this.E12);
			this.TP1.Controls.Add(this.B11);
			this.TP1.Controls.Add(this.B12);
			this.TP1.Controls.Add(this.B13);
			this.TP1.Controls.Add(this.E11);
			this.TP1.Controls.Add(this.B14);
			this.TP1.Controls.Add(this.B15);
			this.TP1.Font = new Font("Meiryo UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.TP1.Location = new Point(4, 26);
			this.TP1.Name = "TP1";
			this.TP1.Padding = new Padding(3);
			this.TP1.Size = new Size(420, 396);
			this.TP1.TabIndex = 0;
			this.TP1.Text = "定型文";
			this.TP1.UseVisualStyleBackColor = true;

			// C12
			this.C12.Appearance = Appearance.Button;
			this.C12.AutoSize = true;
			this.C12.Location = new Point(351, 364);
			this.C12.Name = "C12";
			this.C12.Size = new Size(54, 24);
			this.C12.TabIndex = 9;
			this.C12.Text = "折り返し";
			this.C12.TextAlign = ContentAlignment.MiddleCenter;
			this.C12.UseVisualStyleBackColor = true;
			this.C12.CheckedChanged += new EventHandler(this.OnCheckedChanged);

			// C11
			this.C11.AutoSize = true;
			this.C11.Location = new Point(20, 371);
			this.C11.Name = "C11";
			this.C11.Size = new Size(285, 18);
			this.C11.TabIndex = 8;
			this.C11.Text = "名前が ## で始まる定型文を日記作成時に自動挿入する";
			this.C11.UseVisualStyleBackColor = true;
			this.C11.CheckedChanged += new EventHandler(this.OnEdited);

			// LV1
			this.LV1.Columns.AddRange(new ColumnHeader[] { this.CH11, this.CH12 });
			this.LV1.FullRowSelect = true;
			this.LV1.GridLines = true;
			this.LV1.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			this.LV1.HideSelection = false;
			this.LV1.Location = new Point(19, 11);
			this.LV1.Name = "LV1";
			this.LV1.ShowItemToolTips = true;
			this.LV1.Size = new Size(325, 199);
			this.LV1.TabIndex = 0;
			this.LV1.UseCompatibleStateImageBehavior = false;
			this.LV1.View = View.Details;
			this.LV1.KeyUp += new KeyEventHandler(this.OnListKeyUp);
			this.LV1.MouseDown += new MouseEventHandler(this.OnListMouseDown);
			this.LV1.MouseUp += new MouseEventHandler(this.OnListMouseUp);

			// CH11
			this.CH11.Text = "名前";
			this.CH11.Width = 150;

			// CH12
			this.CH12.Text = "定型文";
			this.CH12.Width = 400;

			// E12
			this.E12.BackColor = Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(250)))), ((int)(((byte)(240)))));
			this.E12.Cursor = Cursors.IBeam;
			this.E12.DrawingOption = DrawingOption.DrawsFullWidthSpace | DrawingOption.DrawsTab | DrawingOption.DrawsEol
				| DrawingOption.HighlightCurrentLine | DrawingOption.ShowsLineNumber | DrawingOption.UnWrappedLineNumber;
			this.E12.FirstVisibleLine = 0;
			this.E12.Font = new Font("MS UI Gothic", 9F);
			this.E12.FontInfo = new FontInfo("MS UI Gothic", 9, FontStyle.Regular);
			this.E12.ForeColor = Color.Black;
			this.E12.HighlightsMatchedBracket = false;
			this.E12.Location = new Point(19, 242);
			this.E12.Name = "E12";
			this.E12.ScrollPos = new Point(0, 0);
			this.E12.Size = new Size(384, 120);
			this.E12.TabIndex = 7;
			this.E12.ViewType = ViewType.WrappedProportional;
			this.E12.ViewWidth = 4129;
			this.E12.TextChanged += new EventHandler(this.OnEdited);

			// B11
			this.B11.FlatStyle = FlatStyle.System;
			this.B11.Location = new Point(348, 11);
			this.B11.Name = "B11";
			this.B11.Size = new Size(58, 23);
			this.B11.TabIndex = 1;
			this.B11.Text = "新規";
			this.B11.UseVisualStyleBackColor = true;
			this.B11.Click += new EventHandler(this.OnButtonClick);

			// B12
			this.B12.FlatStyle = FlatStyle.System;
			this.B12.Location = new Point(348, 35);
			this.B12.Name = "B12";
			this.B12.Size = new Size(58, 23);
			this.B12.TabIndex = 2;
			this.B12.Text = "複製";
			this.B12.UseVisualStyleBackColor = true;
			this.B12.Click += new EventHandler(this.OnButtonClick);

			// B13
			this.B13.FlatStyle = FlatStyle.System;
			this.B13.Location = new Point(348, 59);
			this.B13.Name = "B13";
			this.B13.Size = new Size(58, 23);
			this.B13.TabIndex = 3;
			this.B13.Text = "削除";
			this.B13.UseVisualStyleBackColor = true;
			this.B13.Click += new EventHandler(this.OnButtonClick);

			// E11
			this.E11.Location = new Point(19, 216);
			this.E11.MaxLength = 0;
			this.E11.Name = "E11";
			this.E11.Size = new Size(383, 21);
			this.E11.TabIndex = 6;
			this.E11.WordWrap = false;
			this.E11.TextChanged += new EventHandler(this.OnEdited);

			// B14
			this.B14.FlatStyle = FlatStyle.System;
			this.B14.Location = new Point(348, 83);
			this.B14.Name = "B14";
			this.B14.Size = new Size(28, 23);
			this.B14.TabIndex = 4;
			this.B14.Text = "▲";
			this.B14.UseVisualStyleBackColor = true;
			this.B14.Click += new EventHandler(this.OnButtonClick);

			// B15
			this.B15.FlatStyle = FlatStyle.System;
			this.B15.Location = new Point(379, 83);
			this.B15.Name = "B15";
			this.B15.Size = new Size(28, 23);
			this.B15.TabIndex = 5;
			this.B15.Text = "▼";
			this.B15.UseVisualStyleBackColor = true;
			this.B15.Click += new EventHandler(this.OnButtonClick);

			// TP2
			this.TP2.Controls.Add(this.B22);
			this.TP2.Controls.Add(this.M23);
			this.TP2.Controls.Add(this.M22);
			this.TP2.Controls.Add(this.M21);
			this.TP2.Controls.Add(this.E21);
			this.TP2.Controls.Add(this.B23);
			this.TP2.Controls.Add(this.B21);
			this.TP2.Controls.Add(this.LV2);
			this.TP2.Location = new Point(4, 26);
			this.TP2.Name = "TP2";
			this.TP2.Padding = new Padding(3);
			this.TP2.Size = new Size(420, 396);
			this.TP2.TabIndex = 1;
			this.TP2.Text = "記念日";
			this.TP2.UseVisualStyleBackColor = true;

			// B22
			this.B22.FlatStyle = FlatStyle.System;
			this.B22.Location = new Point(348, 35);
			this.B22.Name = "B22";
			this.B22.Size = new Size(58, 23);
			this.B22.TabIndex = 2;
			this.B22.Text = "複製";
			this.B22.UseVisualStyleBackColor = true;
			this.B22.Click += new EventHandler(this.OnButtonClick);

			// M23
			this.M23.DropDownStyle = ComboBoxStyle.DropDownList;
			this.M23.FormattingEnabled = true;
			this.M23.Location = new Point(261, 317);
			this.M23.MaxDropDownItems = 31;
			this.M23.Name = "M23";
			this.M23.Size = new Size(81, 20);
			this.M23.TabIndex = 6;
			this.M23.SelectedIndexChanged += new EventHandler(this.OnEdited);

			// M22
			this.M22.DropDownStyle = ComboBoxStyle.DropDownList;
			this.M22.FormattingEnabled = true;
			this.M22.Location = new Point(172, 317);
			this.M22.Name = "M22";
			this.M22.Size = new Size(81, 20);
			this.M22.TabIndex = 5;
			this.M22.SelectedIndexChanged += new EventHandler(this.OnEdited);

			// M21
			this.M21.DropDownStyle = ComboBoxStyle.DropDownList;
			this.M21.FormattingEnabled = true;
			this.M21.Items.AddRange(new object[] { "X 月 Y 日", "毎月 Y 日", "第 X  Y 曜日", "毎週  Y 曜日" });
			this.M21.Location = new Point(19, 317);
			this.M21.Name = "M21";
			this.M21.Size = new Size(116, 20);
			this.M21.TabIndex = 4;
			this.M21.SelectedIndexChanged += new EventHandler(this.OnEdited);

			// E21
			this.E21.Location = new Point(19, 350);
			this.E21.Name = "E21";
			this.E21.Size = new Size(325, 19);
			this.E21.TabIndex = 7;
			this.E21.TextChanged += new EventHandler(this.OnEdited);

			// B23
			this.B23.FlatStyle = FlatStyle.System;
			this.B23.Location = new Point(348, 59);
			this.B23.Name = "B23";
			this.B23.Size = new Size(58, 23);
			this.B23.TabIndex = 3;
			this.B23.Text = "削除";
			this.B23.UseVisualStyleBackColor = true;
			this.B23.Click += new EventHandler(this.OnButtonClick);

			// B21
			this.B21.FlatStyle = FlatStyle.System;
			this.B21.Location = new Point(348, 11);
			this.B21.Name = "B21";
			this.B21.Size = new Size(58, 23);
			this.B21.TabIndex = 1;
			this.B21.Text = "新規";
			this.B21.UseVisualStyleBackColor = true;
			this.B21.Click += new EventHandler(this.OnButtonClick);

			// LV2
			this.LV2.AutoArrange = false;
			this.LV2.Columns.AddRange(new ColumnHeader[] { this.CH21, this.CH22, this.CH23 });
			this.LV2.FullRowSelect = true;
			this.LV2.GridLines = true;
			this.LV2.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			this.LV2.HideSelection = false;
			this.LV2.Location = new Point(19, 11);
			this.LV2.Name = "LV2";
			this.LV2.ShowItemToolTips = true;
			this.LV2.Size = new Size(325, 290);
			this.LV2.TabIndex = 0;
			this.LV2.UseCompatibleStateImageBehavior = false;
			this.LV2.View = View.Details;
			this.LV2.KeyUp += new KeyEventHandler(this.OnListKeyUp);
			this.LV2.MouseDown += new MouseEventHandler(this.OnListMouseDown);
			this.LV2.MouseUp += new MouseEventHandler(this.OnListMouseUp);

			// CH21
			this.CH21.Text = "X";

			// CH22
			this.CH22.Text = "Y";

			// CH23
			this.CH23.Text = "名前";
			this.CH23.Width = 400;

			// TP3
			this.TP3.Controls.Add(this.T31);
			this.TP3.Controls.Add(this.C31);
			this.TP3.Controls.Add(this.E33);
			this.TP3.Controls.Add(this.E32);
			this.TP3.Controls.Add(this.LV3);
			this.TP3.Controls.Add(this.B31);
			this.TP3.Controls.Add(this.B32);
			this.TP3.Controls.Add(this.B33);
			this.TP3.Controls.Add(this.E31);
			this.TP3.Controls.Add(this.B34);
			this.TP3.Controls.Add(this.B35);
			this.TP3.Location = new Point(4, 26);
			this.TP3.Name = "TP3";
			this.TP3.Size = new Size(420, 396);
			this.TP3.TabIndex = 3;
			this.TP3.Text = "ブックマーク";
			this.TP3.UseVisualStyleBackColor = true;

			// T31
			this.T31.BackColor = Color.Gainsboro;
			this.T31.BorderStyle = BorderStyle.Fixed3D;
			this.T31.Location = new Point(119, 366);
			this.T31.Name = "T31";
			this.T31.Size = new Size(283, 20);
			this.T31.TabIndex = 10;
			this.T31.TextAlign = ContentAlignment.MiddleLeft;

			// C31
			this.C31.AutoSize = true;
			this.C31.FlatStyle = FlatStyle.System;
			this.C31.Location = new Point(19, 367);
			this.C31.Name = "C31";
			this.C31.Size = new Size(94, 17);
			this.C31.TabIndex = 9;
			this.C31.Text = "上級者モード";
			this.C31.UseVisualStyleBackColor = true;

			// E33
			this.E33.Location = new Point(19, 301);
			this.E33.MaxLength = 0;
			this.E33.Multiline = true;
			this.E33.Name = "E33";
			this.E33.ScrollBars = ScrollBars.Vertical;
			this.E33.Size = new Size(383, 58);
			this.E33.TabIndex = 8;
			this.E33.TextChanged += new EventHandler(this.OnEdited);

			// E32
			this.E32.Location = new Point(19, 239);
			this.E32.MaxLength = 0;
			this.E32.Multiline = true;
			this.E32.Name = "E32";
			this.E32.ScrollBars = ScrollBars.Vertical;
			this.E32.Size = new Size(383, 58);
			this.E32.TabIndex = 7;
			this.E32.TextChanged += new EventHandler(this.OnEdited);

			// LV3
			this.LV3.Columns.AddRange(new ColumnHeader[] { this.CH31, this.CH32, this.CH33 });
			this.LV3.FullRowSelect = true;
			this.LV3.GridLines = true;
			this.LV3.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			this.LV3.HideSelection = false;
			this.LV3.Location = new Point(19, 11);
			this.LV3.Name = "LV3";
			this.LV3.ShowItemToolTips = true;
			this.LV3.Size = new Size(325, 199);
			this.LV3.TabIndex = 0;
			this.LV3.UseCompatibleStateImageBehavior = false;
			this.LV3.View = View.Details;
			this.LV3.KeyUp += new KeyEventHandler(this.OnListKeyUp);
			this.LV3.MouseDown += new MouseEventHandler(this.OnListMouseDown);
			this.LV3.MouseUp += new MouseEventHandler(this.OnListMouseUp);

			// CH31
			this.CH31.Text = "タイトル";
			this.CH31.Width = 150;

			// CH32
			this.CH32.Text = "クエリー";
			this.CH32.Width = 300;

			// CH33
			this.CH33.Text = "検索式";
			this.CH33.Width = 300;

			// B31
			this.B31.FlatStyle = FlatStyle.System;
			this.B31.Location = new Point(348, 11);
			this.B31.Name = "B31";
			this.B31.Size = new Size(58, 23);
			this.B31.TabIndex = 1;
			this.B31.Text = "新規";
			this.B31.UseVisualStyleBackColor = true;
			this.B31.Click += new EventHandler(this.OnButtonClick);

			// B32
			this.B32.FlatStyle = FlatStyle.System;
			this.B32.Location = new Point(348, 35);
			this.B32.Name = "B32";
			this.B32.Size = new Size(58, 23);
			this.B32.TabIndex = 2;
			this.B32.Text = "複製";
			this.B32.UseVisualStyleBackColor = true;
			this.B32.Click += new EventHandler(this.OnButtonClick);

			// B33
			this.B33.FlatStyle = FlatStyle.System;
			this.B33.Location = new Point(348, 59);
			this.B33.Name = "B33";
			this.B33.Size = new Size(58, 23);
			this.B33.TabIndex = 3;
			this.B33.Text = "削除";
			this.B33.UseVisualStyleBackColor = true;
			this.B33.Click += new EventHandler(this.OnButtonClick);

			// E31
			this.E31.Location = new Point(19, 216);
			this.E31.MaxLength = 0;
			this.E31.Name = "E31";
			this.E31.Size = new Size(383, 19);
			this.E31.TabIndex = 6;
			this.E31.WordWrap = false;
			this.E31.TextChanged += new EventHandler(this.OnEdited);

			// B34
			this.B34.FlatStyle = FlatStyle.System;
			this.B34.Location = new Point(348, 83);
			this.B34.Name = "B34";
			this.B34.Size = new Size(28, 23);
			this.B34.TabIndex = 4;
			this.B34.Text = "▲";
			this.B34.UseVisualStyleBackColor = true;
			this.B34.Click += new EventHandler(this.OnButtonClick);

			// B35
			this.B35.FlatStyle = FlatStyle.System;
			this.B35.Location = new Point(379, 83);
			this.B35.Name = "B35";
			this.B35.Size = new Size(28, 23);
			this.B35.TabIndex = 5;
			this.B35.Text = "▼";
			this.B35.UseVisualStyleBackColor = true;
			this.B35.Click += new EventHandler(this.OnButtonClick);

			// PrefWindow
			this.AutoScaleMode = AutoScaleMode.None;
			this.CancelButton = this.GB2;
			this.ClientSize = new Size(446, 469);
			this.Controls.Add(this.TC);
			this.Controls.Add(this.GB2);
			this.Controls.Add(this.GB1);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PrefWindow";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "オプション設定";
			this.FormClosing += new FormClosingEventHandler(this.OnWindowClosing);
			this.Load += new EventHandler(this.OnWindowLoad);
			this.G1.ResumeLayout(false);
			this.G1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.N02)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.N01)).EndInit();
			this.G2.ResumeLayout(false);
			this.G2.PerformLayout();
			this.TC.ResumeLayout(false);
			this.TP0.ResumeLayout(false);
			this.G3.ResumeLayout(false);
			this.G3.PerformLayout();
			this.TP1.ResumeLayout(false);
			this.TP1.PerformLayout();
			this.TP2.ResumeLayout(false);
			this.TP2.PerformLayout();
			this.TP3.ResumeLayout(false);
			this.TP3.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
