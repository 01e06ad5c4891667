/*
 * A WinForms editing window built on an Azuki editor control, in one of three modes set by
 * EditContent: a diary entry, the definition file, or HTML source that can only be copied,
 * searched and saved to a file. The constructor and Setup build the toolbars and the context menu
 * for the mode, and every command item carries a CommandType Tag that OnCommandClick sends to
 * DoCommand. Diary mode adds template expansion with {{...}} placeholders, decoration markup, link
 * and media tags, and a heading list that is rebuilt only after the text changes. Find and replace
 * use regexes with a timeout from preferences, and search and recent-text history live in shared
 * PrefTool lists. Saving a diary rewrites copy:/move: media paths into stored file names, then
 * raises WriteDB and closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using Sgry.Azuki;
using Sgry.Azuki.WinForms;


namespace VALMELIN
{
    /**<summary>
     * 編集ウィンドウ。
     * </summary>
     */
    public partial class EditWindow : Form
    {
        #region プロパティ


        /**<summary>編集するコンテンツ。</summary>*/
        public EditContent editContent;
        /**<summary>エディタのフォント、配色、行番号、ルーラー、右端折り返しなどの設定</summary>*/
        private EditorSet edit_set;
        /**<summary>ツールストリップの配列（index=0: トップ、1: ボトム）。</summary>*/
        private ToolStrip[] ToolBars;
        /**<summary>プロパティ：編集している日記。</summary>*/
        private Diary mDiary;
        /**<summary>プロパティ：VALMELIN.EditWindowからアクセスするデータベースコネクタ。</summary>*/
        private Database mDB;


        // 置き換えに対する正規表現群。
        /**<summary>環境に対する正規表現（日付、時刻、カーソル位置の選択テキスト、クリップボードのテキスト）。</summary>*/
        private Regex rex_env1;
        /**<summary>環境に対する正規表現（カレット記号）。</summary>*/
        private Regex rex_env2;
        /**<summary>環境に対する正規表現（置換対象元／置き換え文字箇所の区切り：スラッシュ）。</summary>*/
        private Regex rex_env3;
        /**<summary>環境に対する正規表現（エスケープされた文字）。</summary>*/
        private Regex rex_env4;
        /**<summary>定型文に対する正規表現（修飾記号で括られたテキスト）。</summary>*/
        private Regex rex_deco1;
        /**<summary>サブルーチンに対する正規表現（名称・引数を取得）。</summary>*/
        private Regex rex_deco2;

        /**<summary>プロパティ：ツールバー上のボタンとコンテキストメニュー上の項目。</summary>*/
        private ToolStripButton WordWrapButton;
        /// <summary>
        /// Paired with WordWrapButton; the WordWrapState setter keeps both check marks the same.
        /// </summary>
        private ToolStripMenuItem WordWrapMenu;
        /// <summary>
        /// Its dropdown is cleared and refilled from the database each time it opens.
        /// </summary>
        private ToolStripDropDownButton TagButton;
        private ToolStripMenuItem TagMenu;
        /// <summary>
        /// Created only for Diary content; its items are rebuilt from outline_parameters whenever
        /// the dropdown opens.
        /// </summary>
        private ToolStripDropDownButton OutlineButton;
        private ToolStripMenuItem OutlineMenu;
        /// <summary>
        /// Created empty in Setup; SetupTemplateMenu fills its dropdown and refills it after a
        /// template is removed.
        /// </summary>
        private ToolStripDropDownButton TemplateButton;
        private ToolStripMenuItem TemplateMenu;
        /// <summary>
        /// The template menu item last right-clicked, as reported by
        /// NativeContextMenuStrip.SendSourceItem; SubEdit and SubRemove read it to find the
        /// Template in its Tag.
        /// </summary>
        private ToolStripItem sourceItem;
        /// <summary>
        /// FindText holds the search pattern. Its text is what DoCommand passes to
        /// RegexTool.CreateRegex and to the main window's searches.
        /// </summary>
        private ToolStripComboBoxEx FindText;
        /// <summary>
        /// Hidden for Source content; its text is the replacement string given to Replace.
        /// </summary>
        private ToolStripComboBoxEx ReplaceText;
        /**<summary>プロパティ：ドロップされたURLのデータ形式。</summary>*/
        private const string x_moz_url = "text/x-moz-url";


        /**<summary>プロパティ：ステータスラベルを格納するツールストリップ。</summary>*/
        private StatusStrip CommandStatus;
        /**<summary>プロパティ：トップ・ボトムのツールストリップをドッキングするパネル。</summary>*/
        private ToolStripContainer TSC;
        /**<summary>プロパティ：エディタ本体。</summary>*/
        private AzukiControl Editor;
        /**<summary>プロパティ：メッセージラベル。</summary>*/
        private ToolStripStatusLabel Message;
        /**<summary>プロパティ：キャレット位置ラベル。</summary>*/
        private ToolStripStatusLabel CaretPosition;
        /**<summary>プロパティ：IMEステータス。</summary>*/
        private ToolStripStatusLabel StatIme;
        /**<summary>プロパティ：挿入／上書きステータス。</summary>*/
        private ToolStripStatusLabel StatIns;
        /**<summary>プロパティ：CapsLockステータス。</summary>*/
        private ToolStripStatusLabel StatCaps;
        /**<summary>プロパティ：NumLockステータス。</summary>*/
        private ToolStripStatusLabel StatNum;


        /*--------
         * フラグ
         *---------*/
        /**<summary>IMEモードのフラグ。</summary>*/
        private ImeMode prev_ime;
        /**<summary>挿入／上書きモードのフラグ。</summary>*/
        private bool prev_ins;
        /// <summary>
        /// Evaluated once per process. Under Mono, OnLoad keeps Owner set and UpdateKeyboardStat
        /// always reports the Insert key as not locked.
        /// </summary>
        private static readonly bool on_mono = Type.GetType("Mono.Runtime") != null;   // Monoでは一部のWindowsの操作ができない
        /**<summary>CapsLockのフラグ。</summary>*/
        private bool prev_caps;
        /**<summary>NumLockのフラグ。</summary>*/
        private bool prev_num;
        /**<summary>検索・置き換えボックスでEnterキーが押されたかのフラグ。</summary>*/
        private bool enter_key;
        /**<summary>フォーカスを失って再取得したかのフラグ。</summary>*/
        private bool deactivated;
        /// <summary>
        /// The character counted as a line break by DispCaretPosition. OnLoad picks it once: '\r'
        /// if the text holds any CR, otherwise '\n', so CRLF text is counted by its CRs.
        /// </summary>
        private char cEol;
        /// <summary>
        /// Caret index at the last incremental line count. Together with prevLineIndex it lets
        /// DispCaretPosition scan only the text between the old and new caret.
        /// </summary>
        private int prevCaretIndex;
        /// <summary>
        /// Zero-based logical line of prevCaretIndex; ResetPrevCaretIndex sets both back to 0.
        /// </summary>
        private int prevLineIndex;

        /// <summary>
        /// Headings as (text, start index, end index), sorted by start. The list is null until the
        /// first UpdateOutlineParameters call, and that call replaces it only when update_outline
        /// is set.
        /// </summary>
        private List<(string, int, int)> outline_parameters;
        /// <summary>
        /// Set in Setup and on every content change; UpdateOutlineParameters clears it after a
        /// rebuild, so an unchanged text is not scanned again.
        /// </summary>
        private bool update_outline;


        /*----------
         * イベント
         *-----------*/
        /**<summary>書き込み通知イベント。</summary>*/
        public event DiaryEventHandler WriteDB;
        /**<summary>ウィンドウを閉じる通知イベント。</summary>*/
        public event EditWindowEventHandler CloseWindow;
        /// <summary>
        /// These events are invoked without a null check, so the owner must subscribe before the
        /// commands that raise them can be used.
        /// </summary>
        public event NoArgEventHandler FocusMainWindow;
        /// <summary>
        /// Used for "page" links: it maps a page index to the date string that InsertInnerLink puts
        /// in the tag.
        /// </summary>
        public event GetDateFromIndexEventHandler GetDateFromIndex;
        /// <summary>
        /// Used for TEMP.HTML# links whose fragment parses as an integer id; it returns the date
        /// string for that id.
        /// </summary>
        public event GetDateFromIndexEventHandler GetDateFromId;
        /// <summary>
        /// Receives the diary and internet searches, and RefreshStop after the definition file is
        /// saved.
        /// </summary>
        public event CommandEventHandler DoMainWindowCommand;
        /// <summary>
        /// Gets either PrefWindow.FirstAction.NewTemplate or an int index into PrefTool.templates.
        /// </summary>
        public event ObjectEventHandler OpenPrefWindow;
        /// <summary>
        /// Gets a marked URI on double-click when preferences do not send it to the external
        /// browser.
        /// </summary>
        public event StringEventHandler BrowserNavigate;
        /// <summary>
        /// The one click handler that every command button and menu item shares. Setup creates it
        /// first because every AddButton and AddMenuItem call takes it.
        /// </summary>
        private EventHandler xEvent;


        /**<summary>
         * プロパティ VALMELIN.EditWindow.Diary の実装部。
         * </summary>
         */
        public Diary Diary {
            get {
                return mDiary;
            }
        }
        /// <summary>
        /// The button's check state is what counts; the setter writes the same state to the
        /// context-menu item as well, so both must exist before it is used.
        /// </summary>
        private bool WordWrapState {
            get {
                return WordWrapButton.CheckState == CheckState.Checked;
            }
            set {
                WordWrapMenu.CheckState =
                WordWrapButton.CheckState = value ? CheckState.Checked : CheckState.Unchecked;
            }
        }


        #endregion


        #region コンストラクタ


        /// <summary>
        /// Diary editing. Only this constructor sets mDiary, mDB and the regex fields. The other
        /// constructor leaves them null, and the items and load path that use them are created only
        /// for Diary content.
        /// </summary>
        public EditWindow(Diary inDiary, Database inDB)
        {
            InitializeComponent();
            editContent = EditContent.Diary;
            mDiary = inDiary;
            mDB = inDB;


            // 日記エディター
            rex_env1 = new Regex(@"\{\{((?<key>now|select|clip)(:(?<val>.+?))?|(?<key>spc|spcw|tab|eol)(:(?<val>\d+))?)(?<!\\)\}\}", RegexOptions.IgnoreCase);
            // Matches {{caret}} or {{caret:text}}, with group 2 holding the text to select after
            // insertion. A "}}" preceded by a backslash does not close it.
            rex_env2 = new Regex(@"\{\{caret(:(.+?))?(?<!\\)\}\}", RegexOptions.IgnoreCase);
            // Splits at a slash not preceded by a backslash, so "a\/b/c" becomes "a\/b" and "c".
            rex_env3 = new Regex(@"(?<!\\)/");
            // Unescapes "\/" and "\}" to "/" and "}" once a value has been split off.
            rex_env4 = new Regex(@"\\(/|\})");
            // Matches text wrapped in one of the decoration markers that Decorate inserts, with
            // the same marker closing it (backreference \2), or an &font(...){...} wrapper. In
            // each case the inner text goes to group x, so "'''bold'''" yields x = "bold".
            rex_deco1 = new Regex(@"((``|'{2,3}|;;;|==|__|\^\^|~~)(?<x>[^\2]+?)\2|&font\(.+?\)\{(?<x>.+?)\})", RegexOptions.IgnoreCase);
            // Captures the inner text of &font(options){text}. SetFont uses it to strip an
            // existing wrapper so that applying a font again does not nest wrappers.
            rex_deco2 = new Regex(@"&font\(.+?\)\{(.+?)\}", RegexOptions.IgnoreCase);

            // Runs after InitializeComponent because Setup attaches menus, key bindings and events
            // to Editor.
            Setup();
        }
        /// <summary>
        /// Definition-file and HTML-source windows; the diary, database and regex fields stay null.
        /// </summary>
        public EditWindow(EditContent inEC)
        {
            InitializeComponent();
            editContent = inEC;

            Setup();
        }
        /// <summary>
        /// Builds top strip 0 (file, edit, insert and wrap buttons), bottom strip 1 (find/replace
        /// boxes and buttons) and the editor's context menu. Items vary by content: Source drops
        /// undo, redo, cut, paste and replace, and Diary adds outline, template, tag, media, link
        /// and decoration items. The ToolStripTool Add calls take no target, so each group sits
        /// between a New... call and the matching Clear... call.
        /// </summary>
        private void Setup()
        {
            this.xEvent = new EventHandler(this.OnCommandClick);

            // ToolStripManager.VisualStylesEnabled is static, so this preference applies to every
            // tool strip in the process, not just this window's.
            ToolStripManager.VisualStylesEnabled = PrefTool.edit_tb_vstyle;

            this.ToolBars = new ToolStrip[2];

            
            
            ToolBars[0] = ToolStripTool.NewToolStrip();
            // The Tag keeps the array index. OnClosing casts it back to int to find this strip's
            // entry in PrefTool.edit_tbdocks, and OnLoad reads the entries by the same index.
            ToolBars[0].Tag = 0;

            ToolStripTool.AddButton(CommandType.Save, IconType.Save, xEvent);
            ToolStripTool.AddSeparator();
            if (this.editContent != EditContent.Source) {
                ToolStripTool.AddButton(CommandType.Undo, IconType.Undo, xEvent);
                ToolStripTool.AddButton(CommandType.Redo, IconType.Redo, xEvent);
                ToolStripTool.AddSeparator();
            }
            ToolStripTool.AddButton(CommandType.Copy, IconType.Copy, xEvent);
            if (this.editContent != EditContent.Source) {
                ToolStripTool.AddButton(CommandType.Cut, IconType.Cut, xEvent);
                ToolStripTool.AddButton(CommandType.Paste, IconType.Paste, xEvent);
            }
            if (this.editContent == EditContent.Diary) {
                ToolStripTool.AddSeparator();
                // Created with no items; OnOutlineButtonDropDownOpening fills it each time it
                // opens.
                OutlineButton = ToolStripTool.AddDropDownButton("見出し行に移動", IconType.Outline, null);
                OutlineButton.DropDownOpening += OnOutlineButtonDropDownOpening;
                ToolStripTool.AddSeparator();
                TemplateButton = ToolStripTool.AddDropDownButton("定型文を挿入", IconType.Template, null);
                TagButton = ToolStripTool.AddDropDownButton("分類タグを挿入", IconType.Tag, null);
                TagButton.DropDownOpening += OnTagButtonDropDownOpening;
                // The toolbar and the context menu each get their own instances because a
                // ToolStripItem belongs to one owner at a time. Passing false strips the shortcut
                // keys from the toolbar copies.
                ToolStripTool.AddDropDownButton("メディアを挿入", IconType.Image, CreateMediaMenu(false));
                ToolStripTool.AddDropDownButton("リンクを挿入", IconType.Link, CreateLinkMenu(false));
                ToolStripTool.AddDropDownButton("テキスト装飾", IconType.Deco, CreateDecoMenu(false));
                ToolStripTool.AddButton(CommandType.EscapeSpecialCharacter, IconType.SpChar, xEvent);
            }
            ToolStripTool.AddSeparator();
            ToolStripTool.AddButton(CommandType.FocusMainWindow, IconType.Window, xEvent);
            ToolStripTool.AddSeparator();
            // Kept as a field because WordWrapState reads its check state.
            WordWrapButton = ToolStripTool.AddButton(CommandType.WordWrap, IconType.WordWrap, xEvent);
            
            ToolStripTool.ClearToolStrip();



            ToolBars[1] = ToolStripTool.NewToolStrip();
            ToolBars[1].Tag = 1;
            // Stretch lets the find/replace strip take the whole width of its panel.
            ToolBars[1].Stretch = true;

            ToolStripTool.AddToolStripControlHost(FindText = new ToolStripComboBoxEx(), CommandType.FindText);
            FindText.ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
            FindText.ComboBox.MaxDropDownItems = 25;
            // The second width preference is applied only when positive; otherwise the combo keeps
            // its default dropdown width.
            FindText.MaxWidth = PrefTool.edit_find_width1;
            if (PrefTool.edit_find_width2 > 0) {
                FindText.ComboBox.DropDownWidth = PrefTool.edit_find_width2;
            }
            FindText.ComboBox.DropDown += OnFindTextComboBoxDropDown;
            // Enter is caught in KeyPress, which can suppress the character, and acted on in
            // KeyUp, so the command runs once when the key is released.
            FindText.KeyPress += OnComboBoxKeyPress;
            FindText.KeyUp += OnComboBoxKeyUp;
            //検索テキスト履歴
            if (PrefTool.find_keywords.Count > 0) {
                // Shows the most recent keyword, because UpdateTextList always inserts at index 0.
                FindText.ComboBox.Text = PrefTool.find_keywords[0];
            }
            //検索コンボボックスのサブメニュー
            FindText.ComboBox.ContextMenuStrip = ToolStripTool.NewContextMenuStrip();
                // Right-click menu of the search box: remove the current text from history, or
                // insert a search option with Alt+letter through RegexTool.InsertOption.
                ToolStripTool.AddMenuItem(CommandType.RemoveSearchText, IconType.Null, Keys.None, xEvent);ToolStripTool.AddMenuSeparator();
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
            //検索ボタンのサブメニュー
            ContextMenuStrip findMenu = ToolStripTool.NewContextMenuStrip();
                ToolStripTool.AddMenuItem(CommandType.Find, xEvent);ToolStripTool.AddMenuSeparator();
                ToolStripTool.AddMenuItem(CommandType.SearchDiariesByFindTextBox, xEvent);
                ToolStripTool.AddMenuItem(CommandType.SearchInternetByFindTextBox, xEvent);
                // The split button's main part runs Find; its menu adds the diary and internet
                // searches for the box text.
                ToolStripTool.AddSplitButton(CommandType.Find, IconType.Find, xEvent, findMenu);
            ToolStripTool.AddButton(CommandType.FindNext, IconType.FindNext, xEvent);
            ToolStripTool.AddButton(CommandType.FindPrev, IconType.FindPrev, xEvent);
            ToolStripTool.AddToolStripControlHost(ReplaceText = new ToolStripComboBoxEx(), CommandType.ReplaceText);
            ReplaceText.ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
            ReplaceText.ComboBox.MaxDropDownItems = 25;
            ReplaceText.MaxWidth = PrefTool.edit_find_width1;
            if (PrefTool.edit_find_width2 > 0) {
                ReplaceText.ComboBox.DropDownWidth = PrefTool.edit_find_width2;
            }
            ReplaceText.ComboBox.DropDown += OnReplaceTextComboBoxDropDown;
            ReplaceText.KeyPress += OnComboBoxKeyPress;
            ReplaceText.KeyUp += OnComboBoxKeyUp;
            //置き換えテキスト履歴
            if (PrefTool.replace_keywords.Count > 0) {
                ReplaceText.ComboBox.Text = PrefTool.replace_keywords[0];
            }
            //置き換えコンボボックスのサブメニュー
            ReplaceText.ComboBox.ContextMenuStrip = ToolStripTool.NewContextMenuStrip();
                ToolStripTool.AddMenuItem(CommandType.RemoveReplaceText, IconType.Null, Keys.None, xEvent);
            ToolStripTool.ClearContextMenuStrip();
            //ソース表示では置き換えを非表示
            if (this.editContent == EditContent.Source) {
                // With the replace box and buttons hidden, Source windows have no replace command
                // on the toolbar, and the context menu leaves out F4 below.
                ReplaceText.Visible = false;
            }
            ToolStripButton b = ToolStripTool.AddButton(CommandType.ReplaceAll, IconType.ReplaceAll, xEvent);
            if (this.editContent == EditContent.Source) {
                b.Visible = false;
            }
            b = ToolStripTool.AddButton(CommandType.ReplaceFind, IconType.ReplaceFind, xEvent);
            if (this.editContent == EditContent.Source) {
                b.Visible = false;
            }

            ToolStripTool.ClearToolStrip();



            /*--------------------------
             * コンテキストメニュー
             *---------------------------*/
            Editor.ContextMenuStrip = ToolStripTool.NewContextMenuStrip();
            // Opening rebuilds the tag and heading submenus for Diary content so they show current
            // data.
            Editor.ContextMenuStrip.Opening += OnMenuOpening;
            ToolStripTool.AddMenuItem(CommandType.Save, IconType.Save, Keys.S | Keys.Control, xEvent);
            ToolStripTool.AddMenuSeparator();
            if (editContent != EditContent.Source) {
                ToolStripTool.AddMenuItem(CommandType.Undo, IconType.Undo, Keys.Z | Keys.Control, xEvent);
                ToolStripTool.AddMenuItem(CommandType.Redo, IconType.Redo, Keys.Y | Keys.Control, xEvent);
                ToolStripTool.AddMenuSeparator();
            }
            ToolStripTool.AddMenuItem(CommandType.Copy, IconType.Copy, Keys.C | Keys.Control, xEvent);
            if (editContent != EditContent.Source) {
                ToolStripTool.AddMenuItem(CommandType.Cut, IconType.Cut, Keys.X | Keys.Control, xEvent);
                ToolStripTool.AddMenuItem(CommandType.Paste, IconType.Paste, Keys.V | Keys.Control, xEvent);
            }
            ToolStripTool.AddMenuItem(CommandType.SelectAll, IconType.Null, Keys.A | Keys.Control, xEvent);
            ToolStripTool.AddMenuSeparator();
            if (this.editContent == EditContent.Diary) {
                // Takes its text from OutlineButton, so the toolbar must be built before the
                // context menu in this method.
                OutlineMenu = ToolStripTool.AddMenuItem(OutlineButton.ToolTipText, IconType.Outline);
                OutlineMenu.DropDownOpening += OnOutlineButtonDropDownOpening;
                ToolStripTool.AddMenuSeparator();
                TemplateMenu = ToolStripTool.AddMenuItem(TemplateButton.ToolTipText, IconType.Template);
                TagMenu = ToolStripTool.AddMenuItem(TagButton.ToolTipText, IconType.Tag);
                ToolStripTool.AddMenuItem("メディアを挿入", IconType.Image).DropDownItems.AddRange(CreateMediaMenu(true));
                ToolStripTool.AddMenuItem("リンクを挿入", IconType.Link).DropDownItems.AddRange(CreateLinkMenu(true));
                ToolStripTool.AddMenuItem("テキスト装飾", IconType.Deco).DropDownItems.AddRange(CreateDecoMenu(true));
                ToolStripTool.AddMenuItem(CommandType.EscapeSpecialCharacter, IconType.SpChar, Keys.E | Keys.Control, xEvent);
                ToolStripTool.AddMenuSeparator();
            }
            WordWrapMenu = ToolStripTool.AddMenuItem(CommandType.WordWrap, IconType.WordWrap, Keys.W | Keys.Control, xEvent);
            ToolStripTool.AddMenuSeparator();
            ToolStripTool.AddMenuItem(CommandType.FindSelectedText, IconType.Find, Keys.F | Keys.Control, xEvent);
            ToolStripTool.AddMenuItem(CommandType.FindNext, IconType.FindNext, Keys.F3, xEvent);
            ToolStripTool.AddMenuItem(CommandType.FindPrev, IconType.FindPrev, Keys.F3 | Keys.Shift, xEvent);
            // Ctrl+F3 clears the search highlight that FindNext and FindPrev register.
            ToolStripTool.AddMenuItem(CommandType.ResetFind, IconType.Null, Keys.F3 | Keys.Control, xEvent);
            if (editContent != EditContent.Source) {
            ToolStripTool.AddMenuItem(CommandType.ReplaceFind, IconType.ReplaceFind, Keys.F4, xEvent);
            }
            ToolStripTool.AddMenuSeparator();
            ToolStripTool.AddMenuItem(CommandType.SearchDiariesBySelectedText, IconType.Null, Keys.F | Keys.Control | Keys.Alt, xEvent);
            ToolStripTool.AddMenuItem(CommandType.SearchInternetBySelectedText, IconType.Null, Keys.F | Keys.Shift | Keys.Control, xEvent);
            ToolStripTool.ClearContextMenuStrip();
            if (this.editContent == EditContent.Diary) {
                // Called after both TemplateButton and TemplateMenu exist, because
                // SetupTemplateMenu fills both.
                SetupTemplateMenu();
            }



            //マウスイベントの登録
            Editor.DoubleClick += OnEditorDoubleClick;
            // DragEnter decides whether a drop is accepted; DragDrop turns files, browser URLs or
            // text into markup at the drop point.
            Editor.DragEnter += OnEditorDragEnter;
            Editor.DragDrop += OnEditorDragDrop;
            Editor.Resize += OnEditorResize;
            //ドキュメントのイベントの登録
            Editor.Document.SelectionChanged += OnEditorDocumentSelectionChanged;
            // Content changes only mark the outline stale; the heading scan runs lazily when the
            // outline is next needed.
            Editor.Document.ContentChanged += OnEditorDocumentContentChanged;
            //エディタのキーマップに追加
            Editor.SetKeyBind(
                Keys.Down | Keys.Shift | Keys.Control,
                (IUserInterface ui) => {
                    // Ctrl+Shift+Down jumps to the next heading. With headings at 10 and 50, a
                    // caret at 20 goes to 50. A caret at 50 finds none whose start is greater,
                    // gets the default tuple with null text, and wraps to the first heading at 10.
                    UpdateOutlineParameters();
                    if (outline_parameters.Count > 0) {
                        int caret = ui.Document.CaretIndex;
                        (string text, int start, int end) = outline_parameters.Find(q => q.Item2 > caret);
                        if (text == null || text.Length == 0) {
                            (text, start, end) = outline_parameters.Find(q => q.Item2 >= 0);
                        }
                        // The anchor is the heading's end and the caret its start, so the heading
                        // is selected and its first line scrolls to the top.
                        ScrollToSelection(end, start);
                    }
                }
            );
            Editor.SetKeyBind(
                Keys.Up | Keys.Shift | Keys.Control,
                (IUserInterface ui) => {
                    // Ctrl+Shift+Up jumps to the previous heading. With headings at 10 and 50, a
                    // caret at 10 finds none before it, so the caret is set to the document length
                    // and the search wraps to 50.
                    UpdateOutlineParameters();
                    if (outline_parameters.Count > 0) {
                        int caret = ui.Document.CaretIndex;
                        (string text, int start, int end) = outline_parameters.FindLast(q => q.Item2 < caret);
                        if (text == null || text.Length == 0) {
                            caret = ui.Document.Length;
                            (text, start, end) = outline_parameters.FindLast(q => q.Item2 < caret);
                        }
                        ScrollToSelection(end, start);
                    }
                }
            );




            //レイアウトをいじった後にエディタの設定値を読んでも再描画でないのでこっち
            edit_set = DefTool.editor_sets.Find(s => s.editContent == this.editContent);
            // Every content type needs a matching editor style in the definitions; without one the
            // program exits here.
            if (edit_set == null) {
                PrefTool.ErrorExit("編集ウィンドウのスタイルが見つかりません");
            }
            // Applies font, colours and other display settings from the definition set. The text
            // is not loaded yet; OnLoad does that.
            AzukiTool.SetStyle(Editor, edit_set);
            // The starting wrap state. OnClosing compares against it to decide whether the
            // definitions must be saved.
            this.WordWrapState = edit_set.sw_wrap;


            //エディタのローカル設定
            prev_ime = ImeMode.NoControl;   //Undefined値だけどLooseでないので、他に値を割り当てて未定義で無いようにする
            // The definition file always starts with IME off. Other windows use the last mode
            // recorded in PrefTool.imemode, or, while that is NoControl, choose On or Off from the
            // initial-mode preference.
            if (this.editContent != EditContent.Define) {
                Editor.ImeMode =
                      PrefTool.imemode == ImeMode.NoControl
                    ? PrefTool.edit_initial_imemode ? ImeMode.On : ImeMode.Off
                    : PrefTool.imemode;
            }
            else {
                Editor.ImeMode = ImeMode.Off;
            }


            // init = true writes every status label once; later idle calls change only the labels
            // whose state changed.
            UpdateKeyboardStat(true);
            deactivated = enter_key = false;
            // The outline must be built the first time it is needed.
            update_outline = true;
        }
        /// <summary>
        /// Loads the source text for a Source window; OnLoad leaves Source text as it is. Clearing
        /// history keeps the load itself out of undo.
        /// </summary>
        public void ViewSource(string url, string html)
        {
            this.Text = PrefTool.CreateWindowTitle("HTMLソース：" + url);
            Editor.Text = html;
            Editor.ClearHistory();
        }
        #endregion


        /*===============================
         * イベント契機メソッド等
         *================================*/
        /**<summary>
         * 読込時に呼ばれる。
         * </summary>*/
        protected override void OnLoad(EventArgs e)
        {
            // Owner must be set before the window loads because it is read here. The window opens
            // offset from the owner by the stored offset.
            Point loc = this.Owner.Location;
            loc.Offset(PrefTool.edit_win_off);
            this.Location = loc;
            this.Size = PrefTool.edit_win_size;

            TSC.TopToolStripPanel.SuspendLayout();
            TSC.BottomToolStripPanel.SuspendLayout();
            {
                ToolBarDock dock;
                ToolStrip ts;
                // Each stored dock entry places the strip with the same index, so edit_tbdocks
                // should have no more entries than ToolBars. A dock value other than 0 (top) or 1
                // (bottom) leaves that strip unplaced.
                for (int i = 0; i < PrefTool.edit_tbdocks.Length; i++) {
                    ts = this.ToolBars[i];
                    dock = PrefTool.edit_tbdocks[i];
                    ts.Location = dock.position;
                    switch (dock.dock) {
                    case 0: TSC.TopToolStripPanel.Controls.Add(ts);break;
                    case 1: TSC.BottomToolStripPanel.Controls.Add(ts);break;
                    }
                }
            }
            TSC.TopToolStripPanel.ResumeLayout();
            TSC.BottomToolStripPanel.ResumeLayout();

            switch (editContent) {
            case EditContent.Diary:
                // The title date gets the holiday name and the annual-day name appended when
                // either applies.
                string dateText = DefTool.ConvDateStandard(mDiary.DATE);
                string dayName;
                if (HolidayTool.IsHoliday(mDiary.DATE, out dayName))
                    dateText += Constants.SPC + dayName;
                if (mDB.IsAnnualDay(mDiary.DATE, out dayName))
                    dateText += Constants.SPC + dayName;
                // An ID of -1 marks a diary entry not yet saved.
                Text = PrefTool.CreateWindowTitle("[" + (mDiary.ID == -1 ? "新規作成" : "編集") + "] " + dateText);
                // A new entry with preset content is expanded as a template, so placeholders such
                // as {{now}} or {{caret}} take effect; existing entries load verbatim.
                if (mDiary.ID == -1 && mDiary.CONTENT.Length > 0) {
                    InsertTemplateText(mDiary.CONTENT);
                }
                else {
                    Editor.Text = mDiary.CONTENT;
                }
                // With history cleared, CanUndo starts false. Save enabling and the discard prompt
                // need both IsDirty and CanUndo, so an unedited window does not count as changed.
                Editor.ClearHistory();
                break;
            case EditContent.Define:
                Text = PrefTool.CreateWindowTitle("定義ファイル");
                Editor.Text = FileTool.LoadFile(PrefTool.path_file_define);
                Editor.ClearHistory();
                break;
            case EditContent.Source:
                break;
            }

            // Uses the text just loaded, so ViewSource text for Source windows must already be set
            // for this choice to reflect it.
            cEol = Editor.Text.Contains("\r") ? '\r' : '\n';
            // Sets the first enabled state of the toolbar and menu items, then draws the first
            // caret position from a zero line cache.
            OnEnableControls();
            ResetPrevCaretIndex();
            DispCaretPosition();
            // The keyboard status labels are polled whenever the application goes idle.
            Application.Idle += OnApplicationIdle;
            if (!on_mono) Owner = null;     // Monoでは隠れた親ウィンドウの下に移され、表示されなくなる
        }


        /**<summary>
         * ウィンドウ終了時に呼ばれる。
         * </summary>*/
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The prompt appears only for editable content that is dirty and can still be undone.
            // A saved window has its history cleared before Close, so it closes without asking.
            if (editContent != EditContent.Source && Editor.Document.IsDirty && Editor.CanUndo) {
                // A minimized window is restored and focused first so the question is shown over
                // it.
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                Focus();
                if (!PrefTool.SayYesOrNo(this, "編集内容を破棄しますか？")) {
                    e.Cancel = true;
                    // Cancelling also clears the app-wide close-all flag so a multi-window close
                    // stops here.
                    PrefTool.close_all_windows = false;
                    return;
                }
            }


            // ドッキング位置を保存（トップパネル上、ボトムパネル上のいずれか）
            int i;
            // Records, for each strip, which panel now holds it and its location, using the index
            // kept in its Tag.
            foreach (ToolStrip tools in TSC.TopToolStripPanel.Controls) {
                i = (int)tools.Tag;
                ToolBarDock tb = PrefTool.edit_tbdocks[i];
                tb.dock = 0;
                tb.position = tools.Location;
            }
            foreach (ToolStrip tools in TSC.BottomToolStripPanel.Controls) {
                i = (int)tools.Tag;
                ToolBarDock tb = PrefTool.edit_tbdocks[i];
                tb.dock = 1;
                tb.position = tools.Location;
            }


            // ウィンドウサイズの保存
            if (WindowState == FormWindowState.Normal) {
                // Size is stored only in the Normal state so that maximized or minimized bounds
                // are not kept as the default.
                PrefTool.edit_win_size = Size;
            }


            // 右端折り返しの変更を反映
            if (WordWrapState != edit_set.sw_wrap) {
                // Writes the toggled wrap state back to the shared editor set and marks the
                // definitions as edited so it is saved.
                edit_set.sw_wrap = WordWrapState;
                DefTool.edited = true;
            }


            // 閉じるイベント
            CloseWindow(this);
        }


        /**<summary>
         * フォーカス獲得時に呼ばれる。
         * </summary>*/
        protected override void OnActivated(EventArgs e)
        {
            // フォーカスを失って返ってきた時はIMEのON/OFFテクを貼る
            if (deactivated) {
                // Switching Off and then back to the last mode recorded by UpdateKeyboardStat
                // makes the IME take that mode again after the window regains focus.
                Editor.ImeMode = ImeMode.Off;
                Editor.ImeMode = prev_ime;
                deactivated = false;
            }
        }
        /**<summary>
         * フォーカスを失った時に呼ばれる。
         * </summary>*/
        protected override void OnDeactivate(EventArgs e)
        {
            // Only sets the flag; OnActivated reapplies the IME mode on the next activation.
            deactivated = true;
        }


        /**<summary>
         * アプリケーションのアイドル時（アイドル状態になるたびに）呼ばれる。
         * </summary>*/
        private void OnApplicationIdle(object sender, EventArgs e)
        {
            // Polling on idle catches lock-key and IME changes that raise no editor event.
            UpdateKeyboardStat(false);
        }


        /**<summary>
         * 「見出し行に移動」ボタンのドロップダウンリストが開かれる時に呼ばれる。
         * </summary>*/
        private void OnOutlineButtonDropDownOpening(object sender, EventArgs e)
        {
            // Rebuilds the heading cache only if the text changed since the last build.
            UpdateOutlineParameters();

            // Each item carries its (text, start, end) tuple in Tag; clicking selects that heading
            // from end back to start and scrolls it to the top. This local handler takes the
            // field's name inside the method.
            EventHandler xEvent = (ss, ee) => {
                (string text, int offset, int end) = (ValueTuple<string, int, int>)((ToolStripItem)ss).Tag;
                ScrollToSelection(end, offset);
            };

            // Labels longer than 40 characters are cut: a 45-character heading shows its first 40
            // characters plus "…".
            Func<string, string> GetText = (s) => {
                return
                    s.Length > 40
                    ? s.Substring(0, 40) + "…"
                    : s;
            };

            // The toolbar dropdown and the context submenu are always rebuilt together, each with
            // its own item instances, since an item can have only one owner.
            OutlineButton.DropDownItems.Clear();
            OutlineMenu.DropDownItems.Clear();
            string label;
            foreach ((string text, int offset, int end) in outline_parameters)
            {
                label = GetText.Invoke(text);
                OutlineButton.DropDownItems.Add(
                    ToolStripTool.NewToolStripMenuItem(
                        label,
                        (text, offset, end),
                        xEvent
                    )
                );
                OutlineMenu.DropDownItems.Add(
                    ToolStripTool.NewToolStripMenuItem(
                        label,
                        (text, offset, end),
                        xEvent
                    )
                );
            }
        }

        /**<summary>
         * 「分類タグを挿入」ボタンのドロップダウンリストが開かれる時に呼ばれる。
         * </summary>*/
        private void OnTagButtonDropDownOpening(object sender, EventArgs e)
        {
            // The tag list is queried afresh on every opening, so tags added by saved entries
            // appear without reopening the window.
            TagButton.DropDownItems.Clear();
            TagButton.DropDownItems.AddRange(CreateTagsMenu(mDB.GetTagClouds(0), false));
        }
        /**<summary>
         * テキストエリアのコンテキストメニューが開かれる時に呼ばれる。
         * </summary>*/
        private void OnMenuOpening(object sender, CancelEventArgs e)
        {
            if (this.editContent == EditContent.Diary) {
                // Only Diary windows have these submenus. The context copy is built with shortcut
                // = true, so its empty-tag item shows Ctrl+[.
                TagMenu.DropDownItems.Clear();
                TagMenu.DropDownItems.AddRange(CreateTagsMenu(mDB.GetTagClouds(0), true));
                OnOutlineButtonDropDownOpening(sender, e);     // 項目が無いと見出しのサブメニューが開かれない
            }
        }


        /**<summary>
         * 「検索テキストボックス」及び「置き換えテキストボックス」でのキー押下時に呼ばれる。
         * </summary>*/
        private void OnComboBoxKeyPress(object sender, KeyPressEventArgs e)
        {
            // '\r' (13) equals Keys.Return and '\n' (10) equals Keys.LineFeed. Marking the key
            // handled keeps the character out of the box, and the flag hands the action to KeyUp.
            int code = e.KeyChar;
            if (code == (int)Keys.Return || code == (int)Keys.LineFeed)
            {
                e.Handled = true;
                enter_key = true;
            }
        }
        private void OnComboBoxKeyUp(object sender, KeyEventArgs e)
        {
            // Acts only if KeyPress saw Enter, so a KeyUp of Return with no matching press does
            // nothing.
            if (enter_key)
            {
                var owner = (ToolStripComboBoxEx)sender;
                if (owner == FindText)
                {
                    if (e.KeyCode == Keys.Return)
                    {
                        // The Control bit is masked off, so Ctrl+Enter acts like Enter.
                        // Shift+Enter searches the internet and Alt+Enter searches the diaries;
                        // other combinations do nothing but still clear the flag.
                        switch (e.Modifiers & ~Keys.Control)
                        {
                        case Keys.None:
                            DoCommand(CommandType.Find, Constants.NLSPC);
                            break;
                        case Keys.Shift:
                            DoCommand(CommandType.SearchInternetByFindTextBox, Constants.NLSPC);
                            break;
                        case Keys.Alt:
                            DoCommand(CommandType.SearchDiariesByFindTextBox, Constants.NLSPC);
                            break;
                        }
                        enter_key = false;
                    }
                }
                else if (owner == ReplaceText)
                {
                    if (e.KeyCode == Keys.Return)
                    {
                        // Enter in the replace box replaces every match of the find pattern.
                        DoCommand(CommandType.ReplaceAll, Constants.NLSPC);
                        enter_key = false;
                    }
                }
            }
        }


        /**<summary>
         * 検索用テキストにドロップダウンリストが開かれた時に呼ばれる。
         * </summary>*/
        private void OnFindTextComboBoxDropDown(object sender, EventArgs e)
        {
            // The list is refilled from the shared history on each opening, so it shows changes
            // made by UpdateTextList or by removing entries since it was last opened.
            ComboBox cb = FindText.ComboBox;
            cb.BeginUpdate();
            cb.Items.Clear();
            foreach (string keyword in PrefTool.find_keywords) {
                cb.Items.Add(keyword);
            }
            cb.EndUpdate();
        }
        /**<summary>
         * 置き換え用テキストにドロップダウンリストが開かれた時に呼ばれる。
         * </summary>*/
        private void OnReplaceTextComboBoxDropDown(object sender, EventArgs e)
        {
            ComboBox cb = ReplaceText.ComboBox;
            cb.BeginUpdate();
            cb.Items.Clear();
            foreach (string keyword in PrefTool.replace_keywords) {
                cb.Items.Add(keyword);
            }
            cb.EndUpdate();
        }


        /**<summary>
         * Undo・Redoなどが可能かどうかによって、ツールストリップのボタンをDisabling・Enablingする。
         * </summary>*/
        private void OnEnableControls()
        {
            // Flag slots: 0 can undo, 1 can redo, 2 can save, 3 selection not empty, 4 text not
            // empty. Save needs a dirty, undoable document, except in Source windows, where it is
            // always on so the text can be written to a file.
            int begin, end;
            Editor.Document.GetSelection(out begin, out end);
            var enables = new bool[]{
                Editor.CanUndo,
                Editor.CanRedo,
                (Editor.Document.IsDirty && Editor.CanUndo) || this.editContent == EditContent.Source,
                begin != end,
                Editor.TextLength > 0
            };
            // Covers both toolbars and the whole context menu, recursing into dropdowns.
            for (int i = 0; i < ToolBars.Length; i++) {
                foreach (ToolStripItem item in ToolBars[i].Items) {
                    OnEnableControls(item, enables);
                }
            }
            foreach (ToolStripItem item in Editor.ContextMenuStrip.Items) {
                OnEnableControls(item, enables);
            }
        }
        private void OnEnableControls(ToolStripItem inItem, bool[] enables)
        {
            // Types are compared exactly, so a derived type such as ToolStripSplitButton is not
            // opened up but handled by the Tag check as a leaf.
            if (inItem.GetType() == typeof(ToolStripDropDownButton)) {
                foreach (ToolStripItem s in ((ToolStripDropDownButton)inItem).DropDownItems) {
                    OnEnableControls(s, enables);
                }
            }
            else if (inItem.GetType() == typeof(ToolStripMenuItem) && ((ToolStripMenuItem)inItem).HasDropDownItems) {
                foreach (ToolStripItem s in ((ToolStripMenuItem)inItem).DropDownItems) {
                    OnEnableControls(s, enables);
                }
            }
            else if (inItem.Tag != null && inItem.Tag.GetType() == typeof(CommandType)) {
                // Commands not listed, such as Find or WordWrap, keep whatever Enabled state they
                // have.
                switch ((CommandType)inItem.Tag) {
                case CommandType.Save:
                    inItem.Enabled = enables[2]; break;
                case CommandType.Undo:
                    inItem.Enabled = enables[0]; break;
                case CommandType.Redo:
                    inItem.Enabled = enables[1]; break;
                case CommandType.Copy:
                case CommandType.Cut:
                case CommandType.Undecorate:
                case CommandType.SearchDiariesBySelectedText:
                case CommandType.SearchInternetBySelectedText:
                case CommandType.SetTT:
                case CommandType.SetBold:
                case CommandType.SetMarker:
                case CommandType.SetItalic:
                case CommandType.SetStrike:
                case CommandType.SetUnderline:
                case CommandType.SetSupScript:
                case CommandType.SetSubScript:
                case CommandType.SetFont:
                case CommandType.EscapeSpecialCharacter:
                case CommandType.FindSelectedText:
                    inItem.Enabled = enables[3]; break;
                }
            }
        }



        /**<summary>
         * ボタン・メニュー項目のクリック時に呼ばれる。
         * </summary>*/
        private void OnCommandClick(object sender, EventArgs e)
        {
            // The Tag type chooses the action: a CommandType goes to DoCommand with the item's
            // text, a TagData inserts tag markup, and a Template is expanded. Items with no Tag,
            // such as submenu parents, do nothing.
            ToolStripItem item = (ToolStripItem)sender;
            if (item.Tag != null) {
                Type t = item.Tag.GetType();
                if (t == typeof(CommandType)) {
                    CommandType type = (CommandType)item.Tag;       // 項目に登録されているコマンドを取得
                    OnDispMessage(Constants.GetTitle(type));        // ステータスバーへメッセージ
                    DoCommand(type, item.Text);                         // コマンドを実行
                }
                else if (t == typeof(TagData)) {
                    OnDispMessage("分類タグを挿入");
                    InsertText(Constants.TagTag(((TagData)item.Tag).name));
                }
                else if (t == typeof(Template)) {
                    OnDispMessage("定型文を挿入");
                    InsertTemplateText(((Template)item.Tag).content);
                }
            }
        }
        /**<summary>
         * ステータスバーにメッセージをセットする。
         * </summary>*/
        private void OnDispMessage(string inText)
        {
            Message.Text = inText;
        }
        /**<summary>
         * エラーメッセージをセットしてシステム音を鳴らす。
         * </summary>*/
        private void OnDispError(string inText)
        {
            // Plays the error sound, then shows the text in the same status label as ordinary
            // messages.
            Win32api.SoundError();
            OnDispMessage(inText);
        }


        /**<summary>
         * ダブルクリック時に呼ばれる。
         * </summary>*/
        private void OnEditorDoubleClick(object sender, EventArgs e)
        {
            // Azuki passes its own mouse arguments. A click past the last character gives an index
            // equal to the length, which the check excludes. A URI mark under the click opens
            // either in the external browser or through BrowserNavigate.
            var evt = (IMouseEventArgs)e;
            if (evt.Index < Editor.Document.Length && Editor.Document.IsMarked(evt.Index, Marking.Uri)) {
                string uri = Editor.Document.GetMarkedText(evt.Index, Marking.Uri);
                if (PrefTool.edit_send_extra_browser) {
                    Win32api.DispExtraBrowser(uri);
                }
                else {
                    BrowserNavigate(uri);
                }
            }
        }


        /// <summary>
        /// The drop is accepted for files, Mozilla URL data or Unicode text; anything else shows
        /// the no-drop cursor.
        /// </summary>
        private void OnEditorDragEnter(object sender, DragEventArgs e)
        {
            e.Effect =
                  e.Data.GetDataPresent(DataFormats.FileDrop)
                  || e.Data.GetDataPresent(x_moz_url)
                  || e.Data.GetDataPresent(DataFormats.UnicodeText)
                ? e.AllowedEffect
                : DragDropEffects.None;
        }
        private void OnEditorDragDrop(object sender, DragEventArgs e)
        {
            Focus();
            // Ctrl held while dropping selects the media option set with options; Alt held makes
            // dropped files move rather than copy when the entry is saved.
            bool embed = PrefTool.ContainsModifierKey(Keys.Control);
            // The drop point is turned into a character index, and the caret is placed there
            // before inserting.
            int caret = Editor.GetIndexFromPosition(Editor.PointToClient(new Point(e.X, e.Y)));

            // Only files that match a media definition are kept. If none match, nothing is
            // inserted and the other formats are not tried.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop, true);
                var list = new List<string>();
                foreach (string path in paths) {
                    if (IsMedia(path)) {
                        list.Add(path);
                    }
                }
                if (list.Count > 0) {
                    string embedOpt = PrefTool.ContainsModifierKey(Keys.Alt) ? "move" : "copy";
                    Editor.SetSelection(caret, caret);
                    // Files go in one after another with a space between, and only the last
                    // inserted tag gets its URL selected. Two files give tag, space, tag.
                    for (int i = 0; i < list.Count; i++) {
                        InsertMedia(Constants.NLSPC, embedOpt + ":" + list[i], embed, i == list.Count - 1);
                        if (i != list.Count - 1) {
                            InsertText(" ");
                        }
                    }
                    return;
                }
            }
            else if (e.Data.GetDataPresent(x_moz_url)) {
                // This format is UTF-16 text with the URL and the title on separate lines. After
                // dropping empty pieces, data[0] is the URL and data[1] the title; with fewer than
                // two pieces nothing is inserted.
                using (MemoryStream mem = (MemoryStream)e.Data.GetData(x_moz_url)) {
                    byte[] buffer = new byte[mem.Length];
                    mem.Read(buffer, 0, buffer.Length);
                    string[] data = Encoding.Unicode.GetString(buffer).Split("\n\r\0".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (data.Length > 1) {
                        Editor.SetSelection(caret, caret);
                        // A URL that matches a media definition becomes a media tag; any other
                        // becomes a link.
                        if (IsMedia(data[0])) {
                            InsertMedia(data[1], data[0], embed, true);
                        }
                        else {
                            InsertAnchor(data[1], data[0]);
                        }
                        return;
                    }
                }
            }
            else if (e.Data.GetDataPresent(DataFormats.UnicodeText)) {
                // Dropped text has its markup characters escaped and is selected after insertion,
                // starting at the index InsertText returns.
                string str = EscapeSpecialCharacter((string)e.Data.GetData(DataFormats.UnicodeText));
                Editor.SetSelection(caret, caret);
                SelectText(InsertText(str), str.Length);
                return;
            }
        }


        private void OnEditorResize(object sender, EventArgs e)
        {
            // Keeps the editor's view width equal to its client width whenever the control
            // resizes.
            Editor.ViewWidth = Editor.ClientSize.Width;
        }


        private void OnEditorDocumentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Moving the selection changes which items apply (Copy, Cut, decorations) and the
            // caret position shown.
            OnEnableControls();
            DispCaretPosition();
        }
        private void OnEditorDocumentContentChanged(object sender, ContentChangedEventArgs e)
        {
            OnEnableControls();
            // Edits can change undo and save state as well as the headings.
            update_outline = true;
        }
        private void DispCaretPosition()
        {
            int line, column;
            if (PrefTool.edit_new_lineIndex && WordWrapState) {
                if (Editor.CaretIndex > Editor.Document.Length) {
                    // A caret beyond the end is shown as line -1 (that is, -2 + 1).
                    line = -2;
                }
                else {
                    if (Editor.CaretIndex == prevCaretIndex) {
                        // An unchanged caret index leaves the label as it is, column included.
                        return;
                    }
                    if (prevCaretIndex > Editor.Document.Length) {
                        // A cached index past the end, for example after text was deleted,
                        // restarts counting from the top.
                        prevCaretIndex = prevLineIndex = 0;
                    }
                    int crCount = 0;
                    if (Editor.CaretIndex > prevCaretIndex) {
                        for (int i = prevCaretIndex; i < Editor.CaretIndex; i++) {
                            if (Editor.Document[i] == cEol) {
                                crCount++;
                            }
                        }
                        line = prevLineIndex + crCount;
                    }
                    else {
                        for (int i = Editor.CaretIndex; i < prevCaretIndex; i++) {
                            if (Editor.Document[i] == cEol) {
                                crCount++;
                            }
                        }
                        line = prevLineIndex - crCount;
                    }
                    prevCaretIndex = Editor.CaretIndex;
                    prevLineIndex = line;
                }
            }
            else {
                line = Editor.GetLineIndexFromCharIndex(Editor.CaretIndex);
            }
            // The column is the caret's virtual X divided by the ruler unit width, so it counts
            // ruler units rather than characters.
            column = Editor.View.GetVirPosFromIndex(Editor.CaretIndex).X / Editor.View.HRulerUnitWidth;
            CaretPosition.Text = string.Format("({0}, {1})", (line + 1), (column + 1));
        }
        private void ResetPrevCaretIndex()
        {
            // Called at load and when wrap is turned off, because the incremental count is valid
            // only while it runs continuously.
            prevCaretIndex = prevLineIndex = 0;
        }


        /// <summary>
        /// Holds the right-click menus created by CreateSubMenu; SetupTemplateMenu disposes them
        /// before building new ones.
        /// </summary>
        private List<ContextMenuStrip> templateSubMenus = new List<ContextMenuStrip>();   //作り直すときに古いものを破棄する
        /// <summary>
        /// Rebuilds both template dropdowns, toolbar and context menu, from PrefTool.templates.
        /// Only the context copy gets shortcut keys.
        /// </summary>
        public void SetupTemplateMenu() {
            templateSubMenus.ForEach(m => m.Dispose());
            templateSubMenus.Clear();
            SetupTemplateMenu(TemplateButton.DropDown, PrefTool.templates, false);
            SetupTemplateMenu(TemplateMenu.DropDown, PrefTool.templates, true);
        }
        /// <summary>
        /// Turns the flat template list into nested menus. "-" adds a separator, "&lt;&lt;Name"
        /// opens a submenu, "&gt;&gt;" closes it, and "##Name" marks an auto-template. For example,
        /// [A, &lt;&lt;G, B, &gt;&gt;, -, ##C] gives A, G ▸ B, a separator, then C. The count
        /// covers leaf templates at every depth.
        /// </summary>
        private void SetupTemplateMenu(ToolStripDropDown dropdown, List<Template> templates, bool shortcut)
        {
            // The 2 matches the two fixed items added at the top of this dropdown, New template
            // and its separator; nested submenus pass 0 because they have none.
            this.CreateSubMenu(dropdown, 2);

            int count = 0;
            bool markAutoTemplate = PrefTool.auto_template;
            string name;
            var stack = new Stack<ToolStripItemCollection>();
            ToolStripItemCollection col = dropdown.Items;
            col.Clear();
            col.Add(ToolStripTool.NewToolStripMenuItem(CommandType.NewTemplate, IconType.Null, shortcut ? Keys.Control | Keys.T : Keys.None, xEvent));
            col.Add(new ToolStripSeparator());
            ToolStripMenuItem item;
            foreach (Template template in templates) {
                name = template.name.Trim();
                if (name == "-") {
                    col.Add(new ToolStripSeparator());
                }
                else if (name.StartsWith("<<")) {
                    stack.Push(col);
                    col.Add(item = new ToolStripMenuItem(name.Substring(2).Trim()));
                    this.CreateSubMenu(item.DropDown, 0);
                    col = item.DropDownItems;
                }
                else if (name == ">>") {
                    if (stack.Count <= 0) {
                        // An unmatched ">>" ends the build there, and later templates are not
                        // added.
                        return;
                    }
                    col = stack.Pop();
                }
                else {
                    item = ToolStripTool.NewToolStripMenuItem(name, template, xEvent);
                    if (shortcut && count < 10) {
                        // The first ten leaf templates get Ctrl+NumPad0 to Ctrl+NumPad9, in list
                        // order.
                        item.ShortcutKeys = Keys.Control | GetNumericKeys(count);
                    }
                    // The "##" prefix is dropped from the shown text. Only the first such item is
                    // coloured, because the flag is cleared after use.
                    if (name.StartsWith("##")) {
                        item.Text = name.Substring(2).Trim();
                        if (markAutoTemplate) {
                            item.ForeColor = PrefTool.auto_template_color;
                            markAutoTemplate = false;
                        }
                    }
                    col.Add(item);
                    count++;
                }
            }
        }
        /// <summary>
        /// Gives each template dropdown an edit/remove/cancel right-click menu.
        /// NativeContextMenuStrip is attached to the dropdown's window handle, which may not exist
        /// yet, so attaching waits for HandleCreated when needed. SendSourceItem stores the
        /// right-clicked item in sourceItem for SubEdit and SubRemove.
        /// </summary>
        private void CreateSubMenu(ToolStripDropDown dropdown, int skip) {

            ContextMenuStrip subMenu = ToolStripTool.NewContextMenuStrip();
            ToolStripTool.AddMenuItem(CommandType.SubEdit, xEvent);
            ToolStripTool.AddMenuItem(CommandType.SubRemove, xEvent);ToolStripTool.AddMenuSeparator();
            subMenu.Items.Add(ToolStripTool.NewCancelMenuItem());
            ToolStripTool.ClearContextMenuStrip();
            templateSubMenus.Add(subMenu);

            NativeContextMenuStrip nativeMenu = new NativeContextMenuStrip(skip);
            EventHandler attach = (s, e) => {
                nativeMenu.AssignHandle(dropdown.Handle);
                nativeMenu.ShowContextMenu += (NativeContextMenuStrip.ShowContextMenuEventArgs ev) => {
                    ev.ContextMenuToShow = subMenu;
                };
            };
            // Monoではドロップダウンのハンドルが既に生成されている
            if (dropdown.IsHandleCreated) {
                attach(dropdown, EventArgs.Empty);
            }
            else {
                dropdown.HandleCreated += attach;
            }
            nativeMenu.SendSourceItem += (item) => {
                sourceItem = item;
            };
        }



        /**<summary>
         * VALMELIN.Databaseから取得した分類タグ群を取得するtoolStrip項目の配列を用意する。
         * </summary>*/
        private ToolStripItem[] CreateTagsMenu(List<TagData> inTags, bool shortcut)
        {
            // Builds the empty-tag command, a separator, then one item per tag with its display
            // name converted. Each item keeps the TagData in Tag, which OnCommandClick turns into
            // tag markup, and shows the tag's count as its tooltip.
            ToolStripMenuItem item;
            List<ToolStripItem> items = new List<ToolStripItem>();

            item = ToolStripTool.NewToolStripMenuItem(CommandType.SetEmptyTag, IconType.Null, Keys.None, xEvent);
            if (shortcut) {
                item.ShortcutKeys = Keys.Control | Keys.OemOpenBrackets;
                item.ShortcutKeyDisplayString = "Ctrl+[";
            }
            items.Add(item);
            items.Add(new ToolStripSeparator());

            //分類タグ名を表示用変換し、表示
            foreach (TagData tag in inTags)
            {
                item = ToolStripTool.NewToolStripMenuItem(
                        DefTool.ConvertLetter(tag.name),
                        tag,
                        xEvent);
                item.ToolTipText = tag.count.ToString();
                items.Add(item);
            }
            return items.ToArray();
        }
        /// <summary>
        /// Ctrl+H gives an outer link and Ctrl+Shift+H an inner link; the toolbar copy loses these
        /// shortcuts.
        /// </summary>
        private ToolStripItem[] CreateLinkMenu(bool shortcut) {
            ToolStripItem[] items = new ToolStripItem[] {
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetOuterLink, IconType.Null, Keys.Control | Keys.H, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetInnerLink, IconType.Null, Keys.Control | Keys.Shift | Keys.H, xEvent)
            };
            if (!shortcut) {
                this.ResetShortcutKeys(items);
            }
            return items;
        }

        /// <summary>
        /// Three groups, web media, local media and inline frame, each with a with-options and a
        /// without-options command.
        /// </summary>
        private ToolStripItem[] CreateMediaMenu(bool shortcut) {
            ToolStripItem[] items = new ToolStripItem[] {
                new ToolStripMenuItem("ウェブメディア"),
                new ToolStripMenuItem("ローカルメディア"),
                new ToolStripMenuItem("インラインフレーム")
            };
            ((ToolStripMenuItem)items[0]).DropDownItems.Add(ToolStripTool.NewToolStripMenuItem(CommandType.SetWebMediaWithout, IconType.Null, Keys.Control | Keys.M, xEvent));
            ((ToolStripMenuItem)items[0]).DropDownItems.Add(ToolStripTool.NewToolStripMenuItem(CommandType.SetWebMediaWith, IconType.Null, Keys.Control | Keys.Shift | Keys.M, xEvent));
            ((ToolStripMenuItem)items[1]).DropDownItems.Add(ToolStripTool.NewToolStripMenuItem(CommandType.SetLocalMediaWithout, IconType.Null, Keys.Control | Keys.J, xEvent));
            ((ToolStripMenuItem)items[1]).DropDownItems.Add(ToolStripTool.NewToolStripMenuItem(CommandType.SetLocalMediaWith, IconType.Null, Keys.Control | Keys.Shift | Keys.J, xEvent));
            ((ToolStripMenuItem)items[2]).DropDownItems.Add(ToolStripTool.NewToolStripMenuItem(CommandType.SetIframeWithout, IconType.Null, Keys.Control | Keys.I, xEvent));
            ((ToolStripMenuItem)items[2]).DropDownItems.Add(ToolStripTool.NewToolStripMenuItem(CommandType.SetIframeWith, IconType.Null, Keys.Control | Keys.Shift | Keys.I, xEvent));
            if (!shortcut) {
                this.ResetShortcutKeys(items);
            }
            return items;
        }
        private ToolStripItem[] CreateDecoMenu(bool shortcut) {
            ToolStripItem[] items = new ToolStripItem[] {
                    ToolStripTool.NewToolStripMenuItem(CommandType.Undecorate, IconType.Null, Keys.Alt | Keys.R, xEvent),
                    new ToolStripSeparator(),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetTT, IconType.Null, Keys.Alt | Keys.T, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetBold, IconType.Null, Keys.Alt | Keys.B, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetMarker, IconType.Null, Keys.Alt | Keys.M, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetItalic, IconType.Null, Keys.Alt | Keys.I, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetStrike, IconType.Null, Keys.Alt | Keys.S, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetUnderline, IconType.Null, Keys.Alt | Keys.U, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetSupScript, IconType.Null, Keys.Control | Keys.U, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetSubScript, IconType.Null, Keys.Control | Keys.L, xEvent),
                    ToolStripTool.NewToolStripMenuItem(CommandType.SetFont, IconType.Null, Keys.Alt | Keys.F, xEvent)
            };
            if (!shortcut) {
                this.ResetShortcutKeys(items);
            }
            return items;
        }
        /// <summary>
        /// Builds the enum name, so 3 gives Keys.NumPad3; names exist only for 0 to 9, which is why
        /// the caller stops at ten.
        /// </summary>
        private Keys GetNumericKeys(int num) {
            return (Keys)Enum.Parse(typeof(Keys), "NumPad" + num.ToString());
        }
        /// <summary>
        /// Tagged items are command items and lose their shortcut. Untagged parents with dropdowns
        /// are walked recursively, and separators are skipped.
        /// </summary>
        private void ResetShortcutKeys(ToolStripItem[] items) {
            foreach (var item in items) {
                if (item.Tag != null) {
                    ((ToolStripMenuItem)item).ShortcutKeys = Keys.None;
                }
                else if (item is ToolStripMenuItem withSub && withSub.HasDropDownItems) {
                    foreach (ToolStripMenuItem sub in withSub.DropDownItems) {
                        this.ResetShortcutKeys(new ToolStripItem[]{ sub });
                    }
                }
            }
        }




        /**<summary>
         * コマンドを実行する。
         * </summary>
         * <param name="inType">クリックされたボタンなどに登録されているコマンド。</param>
         */
        private void DoCommand(CommandType inType, string inText)
        {
            //編集用テキストエリアのコマンド
            switch (inType) {
            // A diary is saved with its media paths rewritten by CopyMediaFiles and trimmed unless
            // Ctrl is held. The definition file is written and, if the write succeeds, the main
            // window is told to refresh. Source text goes to a file picked in a dialog, and the
            // window stays open either way.
            case CommandType.Save:
                switch (this.editContent) {
                case EditContent.Diary:
                    //記事ハッシュに編集内容をしまう
                    mDiary.CONTENT = CopyMediaFiles(
                        PrefTool.ContainsModifierKey(Keys.Control)
                        ? Editor.Text       // 連続投稿
                        : Editor.Text.Trim()
                    );
                    this.TagButton = null;
                    //書き込みイベント
                    WriteDB(mDiary);
                    break;
                case EditContent.Define:
                    if (!FileTool.SaveFile(PrefTool.path_file_define, Editor.Text.Trim()))
                        return;
                    DoMainWindowCommand(CommandType.RefreshStop, null);
                    break;
                case EditContent.Source:
                    int index = 1;
                    string path = FileTool.MySaveFileDialog("source.HTML", string.Empty, "HTMLファイル|*.HTML|全てのファイル|*.*", ref index);
                    if (path != null) {
                        FileTool.SaveFile(path, Editor.Text.Trim());
                    }
                    return;
                }
                // Clearing history makes CanUndo false, so the discard prompt in OnClosing is
                // skipped for the Close that follows.
                Editor.ClearHistory();
                this.Close();                
                break;
            case CommandType.Undo:
                Editor.Undo();
                break;
            case CommandType.Redo:
                Editor.Redo();
                break;
            case CommandType.Copy:
                Editor.Copy();
                break;
            case CommandType.Cut:
                Editor.Cut();
                break;
            case CommandType.Paste:
                Editor.Paste();                
                break;
            case CommandType.WordWrap:
                // Toggles the state and applies it. Turning wrap off drops the line cache, since
                // incremental counting is used only with wrap on.
                AzukiTool.ChangeWordWrap(Editor, WordWrapState = !WordWrapState);
                ScrollToCaret();
                if (!WordWrapState) {
                    ResetPrevCaretIndex();
                }
                DispCaretPosition();
                break;



            //----関連テンプレートの編集。
            case CommandType.NewTemplate:
                OpenPrefWindow(PrefWindow.FirstAction.NewTemplate);
                break;
            case CommandType.SubEdit: {
                // The right-clicked item's Template is looked up in the shared list; an item whose
                // template is no longer there opens nothing.
                int index = PrefTool.templates.IndexOf((Template)sourceItem.Tag);
                if (index >= 0) {
                    OpenPrefWindow(index);
                }
                break;
            }
            case CommandType.SubRemove:
                // The item is removed from whichever menu or dropdown owns it, the template is
                // dropped from preferences and flagged for saving, and both menus are rebuilt so
                // the shortcuts renumber.
                ToolStripItem owner = sourceItem.OwnerItem;
                (owner.GetType() == typeof(ToolStripMenuItem)
                    ? ((ToolStripMenuItem)owner).DropDownItems
                    : ((ToolStripDropDownButton)owner).DropDownItems).Remove(sourceItem);
                PrefTool.save_other |= SaveOther.template;
                PrefTool.templates.Remove((Template)sourceItem.Tag);
                SetupTemplateMenu();
                break;



            //----分類タグ。
            case CommandType.SetEmptyTag: {
                // The new tag is inserted and the caret is placed one character past its start,
                // inside the tag.
                int caret = InsertText(Constants.TagTag(Constants.NLSPC));
                SelectText(caret + 1, 0);
                break;
            }



            //----メディア
            case CommandType.SetWebMediaWithout:
            case CommandType.SetWebMediaWith:
                InsertMedia(Constants.NLSPC, "https://", inType == CommandType.SetWebMediaWith, true);
                break;
            case CommandType.SetLocalMediaWithout:
            case CommandType.SetLocalMediaWith: {
                // A cancelled dialog returns null and inserts nothing. The "copy:" prefix makes
                // CopyMediaFiles copy the file on save.
                string path = FileTool.MyOpenFileDialog("すべてのファイル|*.*");
                if (path != null) {
                    InsertMedia(Constants.NLSPC, "copy:" + path, inType == CommandType.SetLocalMediaWith, true);
                }
                break;
            }
            case CommandType.SetIframeWith:
                // Inline frames use the ">>>" or ">>" symbol with the iframe option sets, where
                // media use "<<<" or "<<".
                InsertMedia(">>>", Constants.NLSPC, "https://", DefTool.edit_options_iframe_with, true);
                break;
            case CommandType.SetIframeWithout:
                InsertMedia(">>", Constants.NLSPC, "https://", DefTool.edit_options_iframe_without, true);
                break;



            //----リンク。
            case CommandType.SetOuterLink:
                InsertOuterLink(Constants.UNTITLED, "https://");
                break;
            case CommandType.SetInnerLink:
                // Inserts an inner link to today's date with the "+" method.
                InsertInnerLink(Constants.UNTITLED, "+", Constants.ConvDateSql(DateTime.Now));
                break;



            //----テキスト装飾。
            case CommandType.Undecorate:
                // Removes every decoration found in the selection, including nested ones.
                Undecorate();
                break;
            case CommandType.SetTT:
                // Each marker here is one of the pairs rex_deco1 recognizes, so Undecorate can
                // remove what these commands add.
                Decorate("``");
                break;
            case CommandType.SetBold:
                Decorate("'''");
                break;
            case CommandType.SetMarker:
                Decorate("''");
                break;
            case CommandType.SetItalic:
                Decorate(";;;");
                break;
            case CommandType.SetStrike:
                Decorate("==");
                break;
            case CommandType.SetUnderline:
                Decorate("__");
                break;
            case CommandType.SetSupScript:
                Decorate("^^");
                break;
            case CommandType.SetSubScript:
                Decorate("~~");
                break;
            case CommandType.SetFont:
                SetFont();
                break;



            case CommandType.EscapeSpecialCharacter:
                EscapeSpecialCharacterOfSelectedText();
                break;
            case CommandType.FocusMainWindow:
                FocusMainWindow();
                break;
            case CommandType.SelectAll:
                Editor.SelectAll();
                break;


            //----検索と置き換え
            case CommandType.RemoveSearchText:
                // All equal entries are removed. If any were, the box shows the new most recent
                // entry or becomes empty, and the history is flagged for saving.
                if (PrefTool.find_keywords.RemoveAll(s => s == FindText.ComboBox.Text) > 0) {
                    if (PrefTool.find_keywords.Count > 0) {
                        FindText.ComboBox.Text = PrefTool.find_keywords[0];
                    }
                    else {
                        FindText.ComboBox.Text = string.Empty;
                    }
                    PrefTool.save_other |= SaveOther.find;
                }
                break;
            case CommandType.InsertOption_r:
            case CommandType.InsertOption_n:
            case CommandType.InsertOption_w:
            case CommandType.InsertOption_q:
            case CommandType.InsertOption_i:
            case CommandType.InsertOption_s:
            case CommandType.InsertOption_m:
            case CommandType.InsertOption_b:
            case CommandType.InsertOption_a:
                if (!RegexTool.InsertOption(FindText.ComboBox, inType)) {
                    this.OnDispError("検索オプションをセットできません");
                }
                break;
            case CommandType.RemoveReplaceText:
                if (PrefTool.replace_keywords.RemoveAll(s => s == ReplaceText.ComboBox.Text) > 0) {
                    if (PrefTool.replace_keywords.Count > 0) {
                        ReplaceText.ComboBox.Text = PrefTool.replace_keywords[0];
                    }
                    else {
                        ReplaceText.ComboBox.Text = string.Empty;
                    }
                    PrefTool.save_other |= SaveOther.replace;
                }
                break;
            case CommandType.ResetFind:
                // Replaces the watch pattern that FindNext or FindPrev registered with an empty
                // regex, then repaints and refreshes the item states.
                Editor.Document.WatchPatterns.Get(Constants.FIND_MARK).Pattern = new Regex(string.Empty);
                Editor.Refresh();
                OnEnableControls();
                break;



            //その他。
            default: {
                // The result stays EmptyKeyword when the box is empty and the command does not
                // take its text from the selection.
                FindResult result = FindResult.EmptyKeyword;
                if ((FindText.ComboBox.Text != null && FindText.ComboBox.Text.Length > 0)
                    || inType == CommandType.SearchDiariesBySelectedText || inType == CommandType.SearchInternetBySelectedText || inType == CommandType.FindSelectedText)
                {
                    switch (inType) {
                    // Searches for box text go to the main window and return here, skipping the
                    // box colouring and history update below.
                    case CommandType.SearchDiariesByFindTextBox:
                        this.DoMainWindowCommand(CommandType.SearchDiariesBySelectedText, FindText.ComboBox.Text);
                        return;
                    case CommandType.SearchDiariesBySelectedText:
                        // The selected-text variants copy the selection into the box first, then
                        // continue as the box-text variant.
                        FindText.ComboBox.Text = Editor.GetSelectedText();
                        goto case CommandType.SearchDiariesByFindTextBox;
                    case CommandType.SearchInternetByFindTextBox:
                        this.DoMainWindowCommand(CommandType.SearchInternetBySelectedText, FindText.ComboBox.Text);
                        return;
                    case CommandType.SearchInternetBySelectedText:
                        FindText.ComboBox.Text = Editor.GetSelectedText();
                        goto case CommandType.SearchInternetByFindTextBox;
                    case CommandType.FindSelectedText:
                        FindText.ComboBox.Text = Editor.GetSelectedText();
                        inType = CommandType.Find;
                        break;
                    }

                    string keyword = FindText.ComboBox.Text;
                    // A null regex reaches the find and replace methods, which report it as
                    // RegexError.
                    Regex rex = RegexTool.CreateRegex(keyword, PrefTool.search_implicit);
                    switch (inType) {
                    case CommandType.Find:
                        result = this.Find(rex);
                        break;
                    case CommandType.FindNext:
                        result = this.FindNext(rex);
                        break;
                    case CommandType.FindPrev:
                        result = this.FindPrev(rex);
                        break;
                    case CommandType.ReplaceAll:
                    case CommandType.ReplaceFind:
                        // Whether the keyword is a regex decides whether $-substitutions in the
                        // replacement are expanded.
                        result = this.Replace(RegexTool.IsRegex(keyword), rex, ReplaceText.ComboBox.Text, inType);
                        break;
                    }
                }
                // Errors tint the find box and beep. A failed search resets the box colour to the
                // replace box's background and beeps. Replacements store the replace text in
                // history, then fall through to store the find text.
                switch (result) {
                case FindResult.EmptyKeyword:
                    FindText.ComboBox.BackColor = Color.Tomato;
                    this.OnDispError("検索テキストを入力してください");
                    break;
                case FindResult.RegexError:
                    FindText.ComboBox.BackColor = Color.Tomato;
                    this.OnDispError("正規表現の表記に誤りがあります");
                    break;
                case FindResult.Timeout:
                    FindText.ComboBox.BackColor = Color.Tomato;
                    this.OnDispError("正規表現エンジンがタイムアウトしました");
                    break;
                case FindResult.NoMatch:
                    FindText.ComboBox.BackColor = ReplaceText.ComboBox.BackColor;
                    this.OnDispError("なにも見つかりません");
                    break;
                case FindResult.SuccessReplaceAll:
                case FindResult.SuccessReplaceFind:
                    PrefTool.save_other |= SaveOther.replace;
                    UpdateTextList(PrefTool.replace_keywords, ReplaceText.ComboBox.Text);
                    goto case FindResult.SuccessFind;
                case FindResult.SuccessFind:
                    FindText.ComboBox.BackColor = ReplaceText.ComboBox.BackColor;
                    PrefTool.save_other |= SaveOther.find;
                    UpdateTextList(PrefTool.find_keywords, FindText.ComboBox.Text);
                    break;
                }
                break;
            }}
        }


        /**<summary>
         * 検索・置き換えリストに文字列を追加する。
         * </summary>*/
        private void UpdateTextList(List<string> inList, string newText)
        {
            // Moves the text to the front without duplicates and trims to the maximum. With [b, a,
            // c], adding "a" and a maximum of 2 gives [a, b].
            inList.RemoveAll(s => s == newText);
            inList.Insert(0, newText);
            while (inList.Count > PrefTool.search_max) {
                inList.RemoveAt(PrefTool.search_max);
            }
        }
        /**<summary>
         * エディタの選択範囲に文字列を挿入する。
         * </summary>*/
        private int InsertText(string inText) {
            // Replaces the selection and returns its lower bound, the start of the inserted text,
            // whichever way the selection ran; a selection from 10 back to 4 returns 4.
            int begin, end;
            Editor.Document.GetSelection(out begin, out end);
            Editor.Document.Replace(inText, begin, end);
            return Math.Min(begin, end);
        }
        /**<summary>
         * エディタのテキストを選択し、キャレット位置へ移動する。
         * </summary>*/
        private void SelectText(int start, int length) {
            // The length is counted from start, so callers pass the offset and length of the part
            // to select inside what they inserted.
            Editor.Document.SetSelection(start, start + length);
            ScrollToCaret();
        }


        /**<summary>
         * エディタ上で選択されているテキストについて、特定記号をエスケープする。
         * </summary>*/
        private void EscapeSpecialCharacterOfSelectedText()
        {
            string str = Editor.GetSelectedText();
            // An empty selection does nothing.
            if (str.Length > 0) {
                string replaced = EscapeSpecialCharacter(str);
                int begin, end;
                Editor.Document.GetSelection(out begin, out end);
                Editor.Document.Replace(replaced, begin, end);
                ScrollToCaret();
            }
        }
        private string EscapeSpecialCharacter(string input) {
            // Escapes each "[", "]", "((", "))" and "|" as a named (( )) code, so "a[b]|c" becomes
            // "a((lb))b((rb))((vl))c".
            var rex = new Regex(@"(\[|\]|\(\(|\)\)|\|)");
            return rex.Replace(input, (m) => {
                switch (m.Value) {
                case "[": return "((lb))";
                case "]": return "((rb))";
                case "((": return "((ll))";
                case "))": return "((rr))";
                case "|": return "((vl))";
                }
                return m.Value;
            });
        }
        /**<summary>
         * エディタに外部リンク及び内部リンクを挿入する。
         * </summary>*/
        private void InsertAnchor(string inTitle, string inURL)
        {
            // Recognizes internal links: "valmelin/?key=value" (groups 2 and 3), or "TEMP.HTML#"
            // with an optional "pn" or "p" (group 5 is the bare "p") followed by the rest (group
            // 6). Any other URL becomes an outer link.
            string title = EscapeSpecialCharacter(inTitle);
            var rex = new Regex(@"(valmelin/\?(\w+)=(.+?)(&date=.+?)?|TEMP\.HTML#(?:pn|(p))?(.+?))$", RegexOptions.IgnoreCase);
            Match m = rex.Match(inURL);
            if (m.Success) {
                string code;
                string val;
                int key;
                // A "#p" fragment must hold a dot after its first character: "X.3" becomes "X#p3".
                // With no such dot nothing is inserted.
                if (m.Groups[5].Success) {
                    code = "from";
                    val = m.Groups[6].Value;
                    int dot = val.IndexOf('.');
                    if (dot > 0) {
                        val = val.Substring(0, dot) + "#p" + val.Substring(dot + 1);
                    }
                    else {
                        return;
                    }
                }
                else if (m.Groups[6].Success) {
                    // Fragments with "pn" or no prefix must parse as an integer id, which
                    // GetDateFromId turns into a date; anything else inserts nothing.
                    code = "from";
                    if (int.TryParse(m.Groups[6].Value, out key)) {
                        val = GetDateFromId(key);
                    }
                    else {
                        return;
                    }
                }
                else {
                    // For valmelin URLs the key picks the kind: "from" links forward, "to"
                    // backward, "page" maps an index to a date, and "tag" inserts the URL-decoded
                    // tag with its name selected. Other keys insert nothing.
                    code = m.Groups[2].Value;
                    val = m.Groups[3].Value;
                }
                switch (code) {
                case "from":
                    InsertInnerLink(title, "+", val);
                    break;
                case "to":
                    InsertInnerLink(title, "-", val);
                    break;
                case "page":
                    if (int.TryParse(val, out key)) {
                        val = GetDateFromIndex(key);
                        InsertInnerLink(title, "+", val);
                    }
                    break;
                case "tag":
                    val = HttpUtility.UrlDecode(val);
                    int caret = InsertText(Constants.TagTag(val));
                    SelectText(caret + 1, val.Length);
                    break;
                }
            }
            else {
                InsertOuterLink(title, inURL);
            }
        }
        /// <summary>
        /// A title has its "|" escaped and a "|" separator appended; an empty title leaves just the
        /// URL. The selection start is offset by one more character than the title part, so it
        /// lands on the URL inside the tag.
        /// </summary>
        private void InsertOuterLink(string inTitle, string inURL) {
            string text = inTitle;
            if (text.Length > 0) {
                text = text.Replace("|", "\\|") + "|";
            }
            int caret = InsertText(Constants.TagTag(text + inURL));
            SelectText(caret + text.Length + 1, inURL.Length);
        }
        private void InsertInnerLink(string caption, string method, string inDate) {
            // Selects the tag minus two characters at each end, which leaves the inner part
            // selected.
            string tag = Constants.InnerLinkTag(caption, method, inDate);
            int caret = InsertText(tag);
            SelectText(caret + 2, tag.Length - 4);
        }
        private void InsertMedia(string inSymbol, string inTitle, string inURL, string inOpt, bool select) {
            var sb = new StringBuilder();
            sb.Append(inURL);
            inOpt = inOpt.Trim(Constants.DELIM1);
            if (inOpt.Length > 0) {
                sb.Append(",");
                sb.Append(inOpt);
            }
            if (inTitle.Length > 0) {
                sb.Append(",@n=" + inTitle.Replace(",", "\\,"));
            }
            int caret = InsertText(Constants.MediaTag(inSymbol, sb.ToString()));
            if (select) {
                SelectText(caret + inSymbol.Length + 1, inURL.Length);
            }
        }
        /// <summary>
        /// With options, the "&lt;&lt;&lt;" symbol and the media-with option set are used; without,
        /// "&lt;&lt;" and the media-without set.
        /// </summary>
        private void InsertMedia(string inTitle, string inURL, bool with, bool select) {
            if (with) {
                InsertMedia("<<<", inTitle, inURL, DefTool.edit_options_media_with, select);
            }
            else {
                InsertMedia("<<", inTitle, inURL, DefTool.edit_options_media_without, select);
            }
        }


        /**<summary>
         * 選択範囲のテキスト装飾を外す。
         * </summary>
         */
        private void Undecorate() {
            int begin, end;
            Editor.Document.GetSelection(out begin , out end);
            string segment = Editor.Document.GetTextInRange(begin, end);
            var undecorated = false;
            // Repeats until no marker pair is left, so nested decorations come off: "'''__x__'''"
            // becomes "__x__" on the first pass and "x" on the second. The selection is then set
            // to cover the new shorter text.
            while (this.rex_deco1.IsMatch(segment)) {
                segment = rex_deco1.Replace(segment, "${x}");
                undecorated = true;
            }
            if (undecorated) {
                Editor.Document.Replace(segment, begin, end);
                end = begin + segment.Length;
                Editor.Document.SetSelection(begin, end);
            }
        }
        /**<summary>
         * 選択範囲を装飾記号で括る。
         * </summary>
         */
        private void Decorate(string enclosure) {
            // Wraps the selection in the marker on both sides, so "abc" with "==" becomes
            // "==abc=="; an empty selection inserts the pair alone.
            Editor.Document.GetSelection(out int begin, out int end);
            Editor.Document.Replace(enclosure + Editor.GetSelectedText() + enclosure, begin, end);
        }


        /**<summary>
         * 「拡張書式 フォント設定」ウィンドウを開く。
         * </summary>
         */
        private void SetFont() {
            // Any existing &font wrapper is stripped from the selection first. Each checked option
            // adds "@key=value," and the last comma is dropped, giving for example
            // "&font(@c=...,@s=12pt){text}". Holding Ctrl when confirming leaves out the font
            // name. With nothing checked the text stays as it is.
            string text = rex_deco2.Replace(Editor.GetSelectedText(), "$1");
            FontWindow form = new FontWindow(text);
            form.Owner = this;
            if (form.ShowDialog() == DialogResult.OK) {
                var sb = new System.Text.StringBuilder();
                if (form.CB1.Checked) {
                    sb.Append("@c=" + PrefTool.ColorText(form.T1.ForeColor) + ",");
                }
                if (form.CB2.Checked) {
                    sb.Append("@b=" + PrefTool.ColorText(form.T1.BackColor) + ",");
                }
                if (form.CB3.Checked) {
                    sb.Append(string.Format("@s={0}pt,", form.T1.Font.Size));
                    if (!PrefTool.ContainsModifierKey(Keys.Control)) {
                        sb.Append("@n='" + form.T1.Font.FontFamily.Name + "',");
                    }
                }
                if (form.CB4.Checked) {
                    sb.Append("@h=" + form.T2.Text + ",");
                }
                if (sb.Length > 0) {
                    int begin, end;
                    Editor.Document.GetSelection(out begin, out end);
                    Editor.Document.Replace("&font(" + sb.ToString(0, sb.Length - 1) + "){" + text + "}", begin, end);
                }
            }
            // A form shown with ShowDialog is not disposed on close, so it is disposed here.
            form.Dispose();
        }


        /// <summary>
        /// Inside each media or iframe tag, whose closing brace is not escaped, every "copy:path"
        /// or "move:path" whose file exists is copied or moved into the image folder. The reference
        /// is replaced by the new name, the diary's SQL date plus "-N" plus the original extension.
        /// Paths to missing files stay as written.
        /// </summary>
        private string CopyMediaFiles(string inText)
        {
            int index = 0;
            string header = mDiary.DATE_SQL;
            var pathPairs = new List<string[]>();
            Regex rex1 = new Regex(@"(<{2,3}|>{2,3})\{(.+?)(?<!\\)\}");
            Regex rex2 = new Regex(@"(copy|move):([^,]+)", RegexOptions.IgnoreCase);
            string oldpath, newpath, destPath;
            string[] pair;
            return rex1.Replace(inText, (Match m1) => {
                string line = rex2.Replace(m1.Groups[2].Value, (Match m2) => {
                    oldpath = m2.Groups[2].Value;
                    // A path already handled in this save reuses its new name, so the same file
                    // repeated is copied or moved only once.
                    if ((pair = pathPairs.Find(q => q[0] == oldpath)) != null) {
                        newpath = pair[1];
                    }
                    else if (File.Exists(oldpath)) {
                        string ext = Path.GetExtension(oldpath);
                        do {
                            // The counter is shared across all tags and skips names already taken:
                            // if "-1.jpg" exists, "-2.jpg" is tried.
                            destPath = PrefTool.GetImagePath(newpath = $"{header}-{++index}{ext}");
                        } while (File.Exists(destPath));
                        pathPairs.Add(new string[] { oldpath, newpath });
                        if (m2.Groups[1].Value.ToLower() == "copy") {
                            File.Copy(oldpath, destPath);
                        }
                        else {
                            File.Move(oldpath, destPath);
                        }
                    }
                    else
                    {
                        return m2.Value;
                    }
                    return newpath;
                });
                return m1.Groups[1].Value + "{" + line + "}";
            });
        }


        /**<summary>
         * テンプレートの文字列を環境に応じて整形して挿入する。
         * </summary>
         */
        private void InsertTemplateText(string inText)
        {
            // Captured once so every {{now}} in one template gives the same time.
            var now = DateTime.Now;
            // Replaces each placeholder: now with a format, select and clip with an optional
            // "pattern/replacement", and spc, spcw, tab and eol with a repeat count. An empty
            // selection, a clipboard without text or any exception leaves the placeholder text in
            // place.
            string text = rex_env1.Replace(inText, (Match m) => {
                try {
                    Group g = m.Groups["key"];
                    if (g.Success) {
                        string key = g.Value.ToLower();
                        g = m.Groups["val"];
                        string val = g.Success ? g.Value : Constants.NLSPC;
                        string sel = Constants.NLSPC;
                        switch (key) {
                        case "now":
                            return DateTimeString(now, val);
                        case "select":
                            if ((sel = Editor.GetSelectedText()).Length > 0) {
                                return ReplaceEnvironment(sel, val);
                            }
                            break;
                        case "clip":
                            var data = Clipboard.GetDataObject();
                            if (data.GetDataPresent(DataFormats.Text)) {
                                sel = (string)data.GetData(DataFormats.Text);
                            }
                            if (sel.Length > 0) {
                                return ReplaceEnvironment(sel, val);
                            }
                            break;
                        case "spc":
                            return CharString(Constants.SPC, val);
                        case "spcw":
                            return CharString(Constants.SPCW, val);
                        case "tab":
                            return CharString(Constants.TAB, val);
                        case "eol":
                            return CharString(Editor.Document.EolCode, val);
                        }
                    }
                }
                catch {
                }
                return m.Value;
            });


            //編集エリアに入力し、キャレットを調整する。
            int index = -1;
            int select = 0;
            // Only the first caret marker counts: its index is recorded, and any text it holds is
            // unescaped and inserted for selection. Later markers are replaced as well. Earlier
            // text is not changed by this pass, so the recorded index stays valid in the result.
            text = rex_env2.Replace(text, (Match m) => {
                if (index == -1) {
                    index = m.Index;
                    if (m.Groups[2].Length > 0) {
                        string str = rex_env4.Replace(m.Groups[2].Value, "$1");
                        select = str.Length;
                        return str;
                    }
                }
                return Constants.NLSPC;
            });
            InsertText(text);
            if (index != -1) {
                int len = text.Length;
                Editor.Document.GetSelection(out int begin, out int end);
                // The inserted text ends at the selection end, so with length 20, a marker at 5
                // and the selection ending at 120, the new selection starts at 105 and runs for
                // the caret text's length.
                begin = end - len + index;
                end = begin + select;
                Editor.Document.SetSelection(begin, end);
                Editor.View.SetDesiredColumn();
            }
            ScrollToCaret();
        }
        /// <summary>
        /// Resets the desired column so Up and Down keep to the new caret column, scrolls to the
        /// caret and repaints.
        /// </summary>
        private void ScrollToCaret() {
            Editor.View.SetDesiredColumn();
            Editor.ScrollToCaret();
            Editor.Invalidate();
        }
        private void ScrollToSelection(int anchor, int caret) {
            Editor.Document.SetSelection(anchor, caret);
            // Puts the caret's line at the top of the view instead of scrolling just enough to
            // show it.
            Editor.FirstVisibleLine = Editor.GetLineIndexFromCharIndex(caret);
            Editor.Invalidate();
        }
        /// <summary>
        /// The argument must split at one unescaped slash into exactly two parts; anything else, or
        /// a pattern CreateRegex rejects, gives FMTERR. For example, "a/b" applied to the selection
        /// "banana" gives "bbnbnb". An empty argument returns the source unchanged.
        /// </summary>
        private string ReplaceEnvironment(string source, string arg) {
            if (arg.Length > 0) {
                string[] parts = rex_env3.Split(arg);
                if (parts.Length == 2) {
                    for (int i = 0; i < 2; i++) {
                        parts[i] = rex_env4.Replace(parts[i], "$1");
                    }
                    Regex r = RegexTool.CreateRegex(parts[0]);
                    if (r != null) {
                        return r.Replace(source, parts[1]);
                    }
                    else {
                        return Constants.FMTERR;
                    }
                }
                else {
                    return Constants.FMTERR;
                }
            }
            return source;
        }
        private string CharString(string unit, string countText) {
            int count = 1;
            if (countText.Length > 0) {
                // A missing count means 1. The placeholder regex allows only digits, and a number
                // too large for int fails TryParse, leaves 0 and gives an empty string. So
                // "{{spc:3}}" gives three spaces.
                int.TryParse(countText, out count);
            }
            return new StringBuilder().Insert(0, unit, count).ToString();
        }
        /// <summary>
        /// Empty gives the default DTFMT format, and "date" and "time" give the short forms. Any
        /// other text is a custom format, and an invalid one gives FMTERR.
        /// </summary>
        private string DateTimeString(DateTime dt, string format) {
            if (format.Length > 0) {
                switch (format.ToLower()) {
                case "date": return dt.ToShortDateString();
                case "time": return dt.ToShortTimeString();
                default:
                    try {
                        return dt.ToString(format);
                    } catch {
                        return Constants.FMTERR;
                    }
                }
            }
            return dt.ToString(Constants.DTFMT);
        }



        public FindResult Find(Regex inRex) {
            // Searches the whole text from the first character, ignoring the current selection.
            return FindNext(inRex, 0);
        }
        /**<summary>
         * 正規表現で検索する。
         * </summary>*/
        public FindResult FindNext(Regex inRex) {
            Editor.Document.GetSelection(out int start, out int end);
            // Starts at the selection's far end, so repeated calls move past the current match.
            return FindNext(inRex, Math.Max(start, end));
        }
        private FindResult FindNext(Regex inRex, int index)
        {
            if (inRex == null) {
                return FindResult.RegexError;
            }
            if (index >= 0 && index < Editor.Document.Length) {
                // Any RightToLeft flag is removed and the regex rebuilt with the preference
                // timeout. An index equal to the length returns NoMatch without searching.
                Regex rex = new Regex(inRex.ToString(), inRex.Options & ~RegexOptions.RightToLeft, System.TimeSpan.FromSeconds(PrefTool.regex_timeout));
                try {
                    SearchResult result = Editor.Document.FindNext(rex, index, Editor.Document.Length);
                    if (result != null) {    // 見つかったら
                        // On a match, the pattern is registered under FIND_MARK so the editor
                        // highlights it, the match is selected, and focus returns to the editor.
                        Editor.Document.WatchPatterns.Register(new WatchPattern(Constants.FIND_MARK, inRex));
                        Editor.Document.SetSelection(result.Begin, result.End);
                        ScrollToCaret();
                        Editor.Focus();
                        return FindResult.SuccessFind;
                    }
                }
                catch (RegexMatchTimeoutException) {
                    return FindResult.Timeout;
                }
            }
            return FindResult.NoMatch;
        }
        /**<summary>
         * 正規表現で逆方向に検索する。
         * </summary>*/
        public FindResult FindPrev(Regex inRex)
        {
            if (inRex == null) {
                return FindResult.RegexError;
            }
            Editor.Document.GetSelection(out int start, out int end);
            int index = Math.Min(start, end);
            if (index >= 0 && index <= Editor.Document.Length) {
                // Searches backward from the selection's near end. The match is selected from End
                // to Begin so the caret sits at its start, and the next FindPrev searches before
                // it.
                Regex rex = new Regex(inRex.ToString(), inRex.Options | RegexOptions.RightToLeft, System.TimeSpan.FromSeconds(PrefTool.regex_timeout));
                try {
                    SearchResult result = Editor.Document.FindPrev(rex, 0, index);
                    if (result != null) {    // 見つかったら
                        Editor.Document.WatchPatterns.Register(new WatchPattern(Constants.FIND_MARK, inRex));
                        Editor.Document.SetSelection(result.End, result.Begin);
                        ScrollToCaret();
                        Editor.Focus();
                        return FindResult.SuccessFind;
                    }
                }
                catch (RegexMatchTimeoutException) {
                    return FindResult.Timeout;
                }
            }
            return FindResult.NoMatch;
        }
        /// <summary>
        /// Rebuilds the regex without RightToLeft and with the timeout. Regex replacements expand
        /// $n, ${name}, $$ and $&amp; by hand. A missing numbered group keeps the literal text,
        /// while an unknown ${name} fails to parse as a number and ends with RegexError. For
        /// "(\w+)@(\w+)" with "$2 at $1", "me@host" becomes "host at me".
        /// </summary>
        public FindResult Replace(bool isRegex, Regex inRex, string inReplace, CommandType inType) {
            if (inRex == null) {
                return FindResult.RegexError;
            }
            int begin, end, count = 0, offset = 0;
            begin = end = offset = end = begin = count = 0;
            var regex = new Regex(inRex.ToString(), inRex.Options & ~RegexOptions.RightToLeft, System.TimeSpan.FromSeconds(PrefTool.regex_timeout));
            var rexSubstitution = new Regex(@"\$(\d+|\{(\w+?)\}|\$|&)", RegexOptions.None, System.TimeSpan.FromSeconds(PrefTool.regex_timeout));
            Func<Match, string> GetReplaceText = (Match m1) => {
                if (!isRegex) {
                    return inReplace;
                }
                else {
                    return rexSubstitution.Replace(inReplace, (Match m2) => {
                        Group g;
                        switch (m2.Groups[1].Value) {
                        case "$":
                            return "$";
                        case "&":
                            return m1.Value;
                        default:
                            if (m2.Groups[2].Success && (g = m1.Groups[m2.Groups[2].Value]).Success) {
                                return g.Value;
                            }
                            break;
                        }
                        if ((g = m1.Groups[int.Parse(m2.Groups[1].Value)]).Success) {
                            return g.Value;
                        }
                        return m2.Value;
                    });
                }
            };
            try {
                if (inType == CommandType.ReplaceAll) {
                    // Tracks where the last replacement lies in the new text. Replacing "X" with
                    // "YY" in "aXbX" gives begin 1, end 3, offset 1, then begin 4, end 6, so
                    // "aYYbYY" ends with 4..6 selected.
                    Editor.Text = regex.Replace(Editor.Text, (Match m1) => {
                        string replacement = GetReplaceText.Invoke(m1);
                        begin = m1.Index + offset;
                        int length;
                        end = begin + (length = replacement.Length);
                        offset += length - m1.Length;
                        count++;
                        return replacement;
                    });
                }
                else {
                    // Looks for the next match from the selection's far end, so a match that is
                    // already selected is not itself replaced. The replacement is then selected.
                    Editor.Document.GetSelection(out begin, out end);
                    int index = Math.Max(begin, end);
                    Match m1 = regex.Match(Editor.Text, index);
                    if (m1.Success) {
                        string replacement = GetReplaceText.Invoke(m1);
                        begin = m1.Index;
                        Editor.Document.Replace(replacement, begin, begin + m1.Length);
                        end = begin + replacement.Length;
                        count++;
                    }
                }
            }
            catch (RegexMatchTimeoutException) {
                return FindResult.Timeout;
            }
            catch {
                return FindResult.RegexError;
            }
            // With no replacement made, the selection is left unchanged and NoMatch is returned.
            if (count > 0) {
                Editor.Document.SetSelection(begin, end);
                ScrollToCaret();
                if (inType == CommandType.ReplaceAll) {
                    OnDispMessage(string.Format("テキスト置換を{0}回実行しました", count));
                    return FindResult.SuccessReplaceAll;
                }
                else {
                    OnDispMessage("テキスト置換成功");
                    return FindResult.SuccessReplaceFind;
                }
            }
            return FindResult.NoMatch;
        }


        /**<summary>
         * キーボードのステータスを更新する。
         * </summary>*/
        private void UpdateKeyboardStat(bool init) {
            // Shows a short symbol for each IME mode and the enum name for the rest. Except in the
            // definition window, the mode is saved to PrefTool.imemode so the next window starts
            // with it.
            if (init || prev_ime != Editor.ImeMode) {
                switch (this.prev_ime = Editor.ImeMode) {
                    case ImeMode.Hiragana:
                        StatIme.Text = "あ"; break;
                    case ImeMode.Katakana:
                        StatIme.Text = "ア"; break;
                    case ImeMode.AlphaFull:
                        StatIme.Text = "Ａ"; break;
                    case ImeMode.KatakanaHalf:
                        StatIme.Text = "_ｱ"; break;
                    case ImeMode.Alpha:
                        StatIme.Text = "_A"; break;
                    case ImeMode.Off:
                        StatIme.Text = "A"; break;
                    default:
                        StatIme.Text = prev_ime.ToString(); break;
                }
                if (this.editContent != EditContent.Define) {
                    PrefTool.imemode = this.prev_ime;
                }
            }
            bool ins = !on_mono && Form.IsKeyLocked(Keys.Insert);    // MonoはInsertキーの状態を取得できない
            // Insert, Caps Lock and Num Lock labels are updated only on a change or during
            // initialization. The Caps and Num labels are visible only while their lock is on.
            if (init || prev_ins != ins) {
                prev_ins = ins;
                StatIns.Text = prev_ins ? "上書" : "挿入";
            }
            if (init || prev_caps != Form.IsKeyLocked(Keys.CapsLock)) {
                prev_caps = Form.IsKeyLocked(Keys.CapsLock);
                StatCaps.Visible = prev_caps;
            }
            if (init || prev_num != Form.IsKeyLocked(Keys.NumLock)) {
                prev_num = Form.IsKeyLocked(Keys.NumLock);
                StatNum.Visible = prev_num;
            }
        }
        private bool IsMedia(string url) {
            // True when any browser media definition's pattern matches the path or URL.
            return DefTool.browser_media_defs.Exists(p => p.rex.IsMatch(url));
        }


        /// <summary>
        /// Lazily rebuilds the heading list. Matches of the exclusion patterns give ranges, and a
        /// heading is dropped when its start lies strictly inside one: with a range 100..200, a
        /// heading at 150 is dropped but one at 100 or 200 is kept. Each heading is trimmed and
        /// passed through the replace rules in order, then all are sorted by start, since separate
        /// search patterns produce separate runs.
        /// </summary>
        private void UpdateOutlineParameters()
        {
            if (!update_outline) {
                return;
            }
            outline_parameters = new List<(string, int, int)>();

            List<int[]> excludedRanges = new List<int[]>();

            //見出しから除外する記述の抽出。
            //見出し行で無いと言うだけのことだから、$0側は見出し行の候補から除外
            foreach (Regex r in edit_set.outline_excludes)
            {
                foreach (Match m in r.Matches(Editor.Text))
                {
                    if (m.Success)
                    {
                        excludedRanges.Add(new int[] { m.Index, m.Index + m.Length });
                    }
                }
            }

            //見出しを検索
            string heading;
            foreach (Regex r in edit_set.outline_searches) {
                Match m = r.Match(Editor.Text);
                while (m.Success) {
                    if (!excludedRanges.Exists(q => m.Index > q[0] && m.Index < q[1]))
                    {
                        heading = m.Value.Trim();
                        if (edit_set.outline_replaces.Count > 0)
                        {
                            foreach ((Regex, string) t in edit_set.outline_replaces)
                            {
                                heading = t.Item1.Replace(heading, t.Item2);
                            }
                        }
                        outline_parameters.Add((heading, m.Index, m.Index + m.Length));
                    }
                    m = m.NextMatch();
                }
            }

            if (outline_parameters.Count > 1)
            {
                // Sorting by start keeps the order that the heading jump key bindings and the
                // outline menus rely on.
                outline_parameters.Sort((x, y) => x.Item2.CompareTo(y.Item2));
            }

            update_outline = false;
        }
    }
}
