/*
 * Starts the application and supplies the UI and platform helpers it uses. Main sets the
 * preference path, then looks for a window of another process that carries a window property named
 * by that path; if one exists it is brought forward and this process exits, otherwise setup runs
 * and the main window opens on a new Database. ToolStripTool keeps the toolbar and context menu it
 * last created in static fields, so its Add methods only work after the matching New call.
 * TooltipEx measures its contents, sizes and places itself inside PrefTool.VSCREEN, then paints
 * the contents itself. UserHighlighter turns user pattern lines into Azuki highlight rules,
 * sharing character classes between rules with equal colors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using static System.IO.Directory;
using static System.IO.File;

namespace VALMELIN
{
	internal static class Program {
		/// <summary>
		/// SetupPrefPath must run before FindProcess, because the window-property name that
		/// FindProcess tests is PrefTool.path_file_pref.
		/// </summary>
		[STAThread]
		private static void Main(string[] args) {
			PrefTool.SetupPrefPath(args);
			IntPtr winPtr;
			// With check set to true, only a window carrying that property counts, so a second
			// launch restores and focuses the first window and opens nothing itself.
			if((winPtr = Win32api.FindProcess(true)) != IntPtr.Zero) {
				Win32api.WakeupWindow(winPtr);
				return;
			}
			// When Setup returns false, missingPath holds the path it could not find, and the
			// warning names that path.
			if(PrefTool.Setup(out var missingPath)) {
				Application.EnableVisualStyles();
				Application.DoEvents();
				// Run blocks until the main window closes, so Main ends together with the UI.
				Application.Run(new MainWindow(new Database()));
			} else {
				ShowMessageBox($"{missingPath}が見つかりません", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// Every message box uses Constants.prefID as its caption.
		/// </summary>
		public static DialogResult ShowMessageBox(string msg, MessageBoxButtons btns, MessageBoxIcon icon) {
			return MessageBox.Show(msg, Constants.prefID, btns, icon);
		}
	}
	/// <summary>
	/// A named piece of text; the parameterless constructor fills it from Constants.UNTITLED and
	/// Constants.NLSPC. Copy gives a separate object, so editing the copy's fields leaves the
	/// source unchanged.
	/// </summary>
	public class Template
	{
		public string name;
		public string content;
		public Template() {
			name = Constants.UNTITLED;
			content = Constants.NLSPC;
		}
		public Template(string n, string c) {
			name = n;
			content = c;
		}
		public Template Copy() {
			return new Template(name, content);
		}
	}
	public class ToolBarDock
	{
		public int dock;
		public System.Drawing.Point position;
		public ToolBarDock() {
			position = new System.Drawing.Point();
		}
	}
	/// <summary>
	/// Hosts a ComboBox whose width fills the toolbar space the other items leave free. It
	/// re-raises KeyPress and SelectedIndexChanged with this item as sender, and it ignores the
	/// mouse wheel.
	/// </summary>
	public class ToolStripComboBoxEx : ToolStripControlHost
	{
		private int maxWidth;
		public event KeyPressEventHandler KeyPressEx;
		public event EventHandler SelectedIndexChangedEx;
		public ToolStripComboBoxEx() : base(new ComboBox()) {
			ComboBox.Font = new System.Drawing.Font(PrefTool.default_font_name, 10);
			ComboBox.MouseWheel += OnMouseWheelEx;
			AutoSize = true;
		}
		public System.Windows.Forms.ComboBox ComboBox {
			get {
				return (System.Windows.Forms.ComboBox)Control;
			}
		}
		public int MaxWidth {
			set {
				maxWidth = value;
			}
		}
		/// <summary>
		/// On the overflow menu or on a vertical strip the default size is used. Otherwise,
		/// example: display width 600, overflow hidden, one button 23 wide with margin 2, and this
		/// plus one other auto-sized combo with margin 2 each gives 600-25-2-2 = 571, then 571/2 =
		/// 285 each, capped to maxWidth when it is above zero.
		/// </summary>
		public override System.Drawing.Size GetPreferredSize(System.Drawing.Size constrainingSize) {
			if(IsOnOverflow || Owner.Orientation == Orientation.Vertical) {
				return DefaultSize;
			}
			int width = Owner.DisplayRectangle.Width;
			if(Owner.OverflowButton.Visible) {
				width -= Owner.OverflowButton.Width + Owner.OverflowButton.Margin.Horizontal;
			}
			int combos = 0;
			foreach(ToolStripItem item in Owner.Items) {
				if(!item.IsOnOverflow) {
					// Auto-sized combos, this one included, give up only their margins, because
					// they share what is left. A combo with AutoSize off is subtracted like any
					// fixed item.
					if(item is ToolStripComboBoxEx && item.AutoSize) {
						combos++;
						width -= item.Margin.Horizontal;
					} else {
						width -= item.Width + item.Margin.Horizontal;
					}
				}
			}
			if(combos > 1) {
				width /= combos;
			}
			if(maxWidth > 0) {
				width = Math.Min(width, maxWidth);
			}
			// Only the width is replaced; the height stays the one the base class computes.
			System.Drawing.Size size = base.GetPreferredSize(constrainingSize);
			size.Width = width;
			return size;
		}
		/// <summary>
		/// The host calls this when it attaches the combo, and OnUnsubscribeControlEvents when it
		/// detaches it, so the forwarding handlers are always added and removed in pairs.
		/// </summary>
		protected override void OnSubscribeControlEvents(Control control) {
			base.OnSubscribeControlEvents(control);
			ComboBox a = (ComboBox)control;
			a.KeyPress += OnKeyPressEx;
			a.SelectedIndexChanged += OnSelectedIndexChangedEx;
		}
		protected override void OnUnsubscribeControlEvents(Control control) {
			base.OnUnsubscribeControlEvents(control);
			ComboBox a = (ComboBox)control;
			a.KeyPress -= OnKeyPressEx;
			a.SelectedIndexChanged -= OnSelectedIndexChangedEx;
		}
		/// <summary>
		/// Handlers receive the ToolStripItem rather than the inner ComboBox, so they can read the
		/// item's own properties.
		/// </summary>
		private void OnKeyPressEx(object sender, KeyPressEventArgs e) {
			if(KeyPressEx != null) {
				KeyPressEx(this, e);
			}
		}
		private void OnSelectedIndexChangedEx(object sender, EventArgs e) {
			if(SelectedIndexChangedEx != null) {
				SelectedIndexChangedEx(this, e);
			}
		}
		/// <summary>
		/// Marking the wheel event handled keeps a scroll over the toolbar from changing the
		/// selected entry.
		/// </summary>
		private void OnMouseWheelEx(object sender, MouseEventArgs e) {
			((HandledMouseEventArgs)e).Handled = true;
		}
	}
	public class ToolStripDatePickerEx : ToolStripControlHost
	{
		/// <summary>
		/// Hosts a DatePickerEx. Setup passes the database to it, and Value reads and writes its
		/// SelectedDate.
		/// </summary>
		public ToolStripDatePickerEx() : base(new DatePickerEx()) {}
		public void Setup(Database inDB) {
			DatePickerEx.Setup(inDB);
		}
		public DatePickerEx DatePickerEx {
			get {
				return (DatePickerEx)Control;
			}
		}
		public System.DateTime Value {
			get {
				return DatePickerEx.SelectedDate;
			}
			set {
				DatePickerEx.SelectedDate = value;
			}
		}
	}
	/// <summary>
	/// Builds toolbar and menu items for commands. SetIconList must come first, because GetImage
	/// and both New methods read IconList. Add methods write to the strip from the last
	/// NewToolStrip or NewContextMenuStrip call; after a Clear call they fail on the null field.
	/// </summary>
	internal class ToolStripTool
	{
		private static ImageList IconList;
		private static ToolStrip mToolbar;
		private static ContextMenuStrip mMenu;
		public static void SetIconList(ImageList inList) {
			IconList = inList;
		}
		public static System.Drawing.Image GetImage(IconType inIcon) {
			// An IconType value is used directly as an index into the image list.
			return IconList.Images[(int)inIcon];
		}
		public static ToolStrip NewToolStrip() {
			mToolbar = new ToolStrip();
			mToolbar.ImageScalingSize = IconList.ImageSize;
			mToolbar.ImageList = IconList;
			return mToolbar;
		}
		public static ContextMenuStrip NewContextMenuStrip() {
			mMenu = new ContextMenuStrip();
			// Menu images are fixed at 16x16, while the toolbar takes the image list's own size.
			mMenu.ImageScalingSize = new System.Drawing.Size(16, 16);
			mMenu.ImageList = IconList;
			return mMenu;
		}
		public static void ClearToolStrip() {
			mToolbar = null;
		}
		public static void ClearContextMenuStrip() {
			mMenu = null;
		}
		public static ToolStripButton AddButton(CommandType inType, IconType inIcon, EventHandler inEvent) {
			ToolStripButton a;
			mToolbar.Items.Add(a = NewToolStripButton(inType, inIcon, inEvent));
			return a;
		}
		public static ToolStripDropDownButton AddDropDownButton(string inText, IconType inIcon, ToolStripItem[] inItems) {
			ToolStripDropDownButton a;
			mToolbar.Items.Add(a = NewToolStripDropDownButton(inText, inIcon, inItems));
			return a;
		}
		public static ToolStripDropDownButton AddDropDownButton(CommandType inType, IconType inIcon, ToolStripItem[] inItems) {
			ToolStripDropDownButton a;
			mToolbar.Items.Add(a = NewToolStripDropDownButton(inType, inIcon, inItems));
			return a;
		}
		public static ToolStripDropDownButton AddDropDownButton(CommandType inType) {
			ToolStripDropDownButton a;
			mToolbar.Items.Add(a = NewToolStripDropDownButton(inType));
			return a;
		}
		public static ToolStripSplitButton AddSplitButton(CommandType inType, IconType inIcon, EventHandler inEvent, ContextMenuStrip inMenu) {
			ToolStripSplitButton a;
			mToolbar.Items.Add(a = NewToolStripSplitButton(inType, inIcon, inEvent, inMenu));
			return a;
		}
		public static void AddSeparator() {
			mToolbar.Items.Add(new ToolStripSeparator());
		}
		/// <summary>
		/// Hosted controls get the same Tag and tooltip as buttons, so handlers can find the
		/// command through Tag.
		/// </summary>
		public static void AddToolStripControlHost(ToolStripControlHost inCont, CommandType inType) {
			mToolbar.Items.Add(inCont);
			inCont.Tag = inType;
			inCont.ToolTipText = Constants.GetTitle(inType);
		}
		public static ToolStripMenuItem AddMenuItem(CommandType inType, IconType inIcon, Keys inKeys, EventHandler inEvent) {
			ToolStripMenuItem a;
			mMenu.Items.Add(a = NewToolStripMenuItem(inType, inIcon, inKeys, inEvent));
			return a;
		}
		/// <summary>
		/// The display string only changes the shortcut text shown; the real shortcut is still
		/// inKeys.
		/// </summary>
		public static ToolStripMenuItem AddMenuItem(CommandType inType, IconType inIcon, Keys inKeys, string inKeyString, EventHandler inEvent) {
			ToolStripMenuItem a = AddMenuItem(inType, inIcon, inKeys, inEvent);
			a.ShortcutKeyDisplayString = inKeyString;
			return a;
		}
		public static ToolStripMenuItem AddMenuItem(CommandType inType, EventHandler inEvent) {
			return AddMenuItem(inType, IconType.Null, Keys.None, inEvent);
		}
		public static ToolStripMenuItem AddMenuItem(string inText, IconType inIcon) {
			ToolStripMenuItem a;
			mMenu.Items.Add(a = NewToolStripMenuItem(inText, inIcon));
			return a;
		}
		public static void AddMenuSeparator() {
			mMenu.Items.Add(new ToolStripSeparator());
		}
		private static ToolStripButton NewToolStripButton(CommandType inType, IconType inIcon, EventHandler inEvent) {
			ToolStripButton a = new ToolStripButton() {
				AutoToolTip = false,
				DisplayStyle = ToolStripItemDisplayStyle.Image,
				ToolTipText = Constants.GetTitle(inType),
			};
			// IconType.Null becomes index -1, which shows no image.
			a.ImageIndex = (inIcon != IconType.Null ? (int)inIcon : -1);
			a.Tag = inType;
			a.Click += inEvent;
			return a;
		}
		private static ToolStripDropDownButton NewToolStripDropDownButton(string inText, IconType inIcon, ToolStripItem[] inItems) {
			ToolStripDropDownButton a = new ToolStripDropDownButton();
			a.AutoToolTip = false;
			a.DisplayStyle = ToolStripItemDisplayStyle.Image;
			a.ToolTipText = inText;
			a.ImageIndex = (inIcon != IconType.Null ? (int)inIcon : -1);
			if(inItems != null) {
				a.DropDownItems.AddRange(inItems);
			}
			return a;
		}
		private static ToolStripDropDownButton NewToolStripDropDownButton(CommandType inType, IconType inIcon, ToolStripItem[] inItems) {
			ToolStripDropDownButton a = new ToolStripDropDownButton();
			a.AutoToolTip = false;
			a.DisplayStyle = ToolStripItemDisplayStyle.Image;
			a.Tag = inType;
			a.ToolTipText = Constants.GetTitle(inType);
			a.ImageIndex = (inIcon != IconType.Null ? (int)inIcon : -1);
			if(inItems != null) {
				a.DropDownItems.AddRange(inItems);
			}
			return a;
		}
		/// <summary>
		/// With DisplayStyle None this button shows neither image nor text; it carries only its Tag
		/// and tooltip.
		/// </summary>
		private static ToolStripDropDownButton NewToolStripDropDownButton(CommandType inType) {
			return new ToolStripDropDownButton() {
				AutoToolTip = false,
				DisplayStyle = ToolStripItemDisplayStyle.None,
				Tag = inType,
				ToolTipText = Constants.GetTitle(inType),
			};
		}
		private static ToolStripSplitButton NewToolStripSplitButton(CommandType inType, IconType inIcon, EventHandler inEvent, ContextMenuStrip inMenu) {
			ToolStripSplitButton a = new ToolStripSplitButton() {
				AutoToolTip = false,
				DisplayStyle = ToolStripItemDisplayStyle.Image,
				ToolTipText = Constants.GetTitle(inType),
			};
			a.ImageIndex = (inIcon != IconType.Null ? (int)inIcon : -1);
			a.Tag = inType;
			a.ButtonClick += inEvent;
			// ButtonClick fires only for the main part; the arrow part opens inMenu.
			a.DropDown = inMenu;
			return a;
		}
		public static ToolStripMenuItem NewToolStripMenuItem(CommandType inType, IconType inIcon, Keys inKeys, EventHandler inEvent) {
			ToolStripMenuItem a = new ToolStripMenuItem() {
				Text = Constants.GetTitle(inType),
			};
			a.ImageIndex = (inIcon != IconType.Null ? (int)inIcon : -1);
			a.ShortcutKeys = inKeys;
			a.Tag = inType;
			a.Click += inEvent;
			return a;
		}
		public static ToolStripMenuItem NewToolStripMenuItem(string inText, IconType inIcon) {
			// Reuses the command builder for the shared setup, then replaces the text and clears
			// the Tag, so this item is tied to no command. Adding a null handler has no effect.
			ToolStripMenuItem a = NewToolStripMenuItem(CommandType.Option, inIcon, Keys.None, null);
			a.Text = Escape(inText);
			a.Tag = null;
			return a;
		}
		// index
		public static ToolStripMenuItem NewToolStripMenuItem(string inText, int index, EventHandler inEvent) {
			// Each overload below stores a different kind of value in Tag (an int index, the raw
			// text, DisplayData, TagData, Template or an outline tuple), so a click handler must
			// cast Tag to the type its builder used.
			ToolStripMenuItem a = new ToolStripMenuItem() {
				Text = Escape(inText),
				Tag = index,
			};
			a.Click += inEvent;
			return a;
		}
		/// <summary>
		/// Tag keeps the text before escaping and trimming, so handlers get the original value.
		/// </summary>
		public static ToolStripMenuItem NewToolStripMenuItem(string inText, bool selected, EventHandler inEvent) {
			ToolStripMenuItem a = new ToolStripMenuItem();
			a.Text = Escape(inText);
			a.Tag = inText;
			if(selected) {
				a.Checked = true;
			}
			a.Click += inEvent;
			return a;
		}
		public static ToolStripMenuItem NewToolStripMenuItem(DisplayData inData, EventHandler inEvent) {
			ToolStripMenuItem a = new ToolStripMenuItem() {
				Text = Escape(inData.title),
				Tag = inData,
			};
			a.Click += inEvent;
			return a;
		}
		// TagData style
		public static ToolStripMenuItem NewToolStripMenuItem(string inText, TagData inData, EventHandler inEvent) {
			ToolStripMenuItem a = new ToolStripMenuItem() {
				Text = Escape(inText),
				Tag = inData,
			};
			a.Click += inEvent;
			return a;
		}
		// Template
		public static ToolStripMenuItem NewToolStripMenuItem(string inText, Template inTemp, EventHandler inEvent) {
			ToolStripMenuItem a = new ToolStripMenuItem() {
				Text = Escape(inText),
				Tag = inTemp,
			};
			a.Click += inEvent;
			return a;
		}
		// outline
		public static ToolStripMenuItem NewToolStripMenuItem(string inText, (string text, int id, int level) inOutline, EventHandler inEvent) {
			// The tuple is boxed into Tag and has to be unboxed with the same element types.
			ToolStripMenuItem a = new ToolStripMenuItem() {
				Text = Escape(inText),
				Tag = inOutline,
			};
			a.Click += inEvent;
			return a;
		}
		public static ToolStripMenuItem NewCancelMenuItem() {
			// A "中止" entry with no icon, no command tag and no click handler.
			return NewToolStripMenuItem("中止", IconType.Null);
		}
		/// <summary>
		/// Also trims the text. A null text throws.
		/// </summary>
		private static string Escape(string inText) {
			// '&' marks a mnemonic in menu text, so it has to be doubled to show as is.
			return inText.Trim().Replace("&", "&&");
		}
		/// <summary>
		/// Example: "abcdef ghi" with length 7 cuts to "abcdef ", trims it to "abcdef" and adds
		/// "…". A text no longer than length comes back unchanged, and a cut result can be up to
		/// length+1 characters.
		/// </summary>
		public static string Reduce(string inText, int length) {
			return (inText.Length <= length) ? inText : inText.Substring(0, length).TrimEnd() + "…";
		}
	}
	/// <summary>
	/// One block of tooltip text. Text entries are trimmed and later drawn dim gray; Title entries
	/// keep their text as given and are drawn bold in their own color. rect is filled in by
	/// TooltipEx.Prepare.
	/// </summary>
	public class TooltipExContent
	{
		public TooltipExContentType type;
		public string text;
		public System.Drawing.Color color;
		public System.Drawing.Rectangle rect;
		//
		public TooltipExContent(string inText) {
			type = TooltipExContentType.Text;
			text = inText.Trim();
		}
		public TooltipExContent(string inText, System.Drawing.Color inColor) {
			type = TooltipExContentType.Title;
			text = inText;
			color = inColor;
		}
	}
	/// <summary>
	/// An owner-drawn tooltip. Prepare stores the contents and computes winSize; Popup applies that
	/// size; Draw paints each block into its computed rect. SetupFont must run before the first
	/// show, because measuring and drawing use nFont and bFont.
	/// </summary>
	public class TooltipEx : ToolTip
	{
		private System.Windows.Forms.Control mother;
		private System.Windows.Forms.Label target;
		private System.Drawing.StringFormat format;
		private System.Drawing.Font nFont;
		private System.Drawing.Font bFont;
		private System.Drawing.Size winSize;
		private TooltipExContent[] contents;
		//
		private const int MARGIN = 6;
		private const int SPACE = 3;
		private const int OFFX = 10;
		private const int OFFY = 10;
		//
		public TooltipEx(System.Windows.Forms.Control inCont)
		{
			// Coordinates, client-to-screen conversion and CreateGraphics all refer to this
			// control.
			mother = inCont;
			//
			format = new System.Drawing.StringFormat();
			format.Alignment = System.Drawing.StringAlignment.Near;
			format.LineAlignment = System.Drawing.StringAlignment.Near;
			format.Trimming = System.Drawing.StringTrimming.None;
			//
			OwnerDraw = true;
			// OwnerDraw must be on for the Draw handler to be called.
			Popup += OnPopup;
			Draw += OnDraw;
		}
		public void SetupFont()
		{
			// The old fonts are disposed before new ones are made, so calling this again after a
			// font setting changes leaks no GDI handles.
			nFont?.Dispose(); bFont?.Dispose();
			nFont = new System.Drawing.Font(DefTool.calendar_font_name, 9.0f);
			bFont = new System.Drawing.Font(nFont, System.Drawing.FontStyle.Bold);
		}
		private void OnPopup(object sender, PopupEventArgs e)
		{
			e.ToolTipSize = winSize;
		}
		private void OnDraw(object sender, DrawToolTipEventArgs e)
		{
			e.DrawBackground();
			e.DrawBorder();
			//
			if(contents != null)
			{
				System.Drawing.Color color;
				System.Drawing.Font font;
				foreach(TooltipExContent tec in contents)
				{
					// Empty texts are skipped here and in Prepare, so they take no space and their
					// rect is never set.
					if(tec.text.Length > 0)
					{
						if(tec.type == TooltipExContentType.Title) 	{ font = bFont; color = tec.color; }
						else 										{ font = nFont; color = System.Drawing.Color.DimGray; }
						using(System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(color))
						{
							e.Graphics.DrawString(tec.text, font, brush, tec.rect, format);
						}
					}
				}
			}
		}
		private void Prepare(System.Drawing.Point inP, TooltipExContent[] inContents)
		{
			contents = inContents;
			//
			int height = MARGIN, width = 0, y;
			using(System.Drawing.Graphics g = mother.CreateGraphics())
			{
				System.Drawing.SizeF size;
				bool bold;
				foreach(TooltipExContent tec in contents)
				{
					if(tec.text.Length > 0)
					{
						bold = (tec.type != TooltipExContentType.Text);
						size = g.MeasureString(tec.text, (bold ? bFont : nFont), DefTool.calendar_tt_width, format);
						// Adding 1 makes up for cutting the float size down to an int. Example:
						// sizes 100x15 and 80x13 give rects 101x16 at y=6 and 81x14 at y=22; the
						// final size is 113x42.
						tec.rect = new System.Drawing.Rectangle(MARGIN, height, 1 + (int)size.Width, 1 + (int)size.Height);
						if(tec.rect.Width > width)
						{
							width = tec.rect.Width;
						}
						height += tec.rect.Height;
					}
				}
				//
				height += MARGIN;
				// The widest block plus MARGIN on both sides gives the width; MARGIN was already
				// added at the top and bottom of height.
				width += MARGIN * 2;
				winSize = new System.Drawing.Size(width, height);
			}
			//
			int x = inP.X + OFFX;
			// The tooltip opens 10 px to the right of the point, and either above or below it
			// depending on DefTool.calendar_tt_upper.
			if(DefTool.calendar_tt_upper)
			{
				// When placed above, only the top edge is checked; if it is above VSCREEN.Top, the
				// tooltip moves down by the difference.
				y = inP.Y - OFFY - height;
				System.Drawing.Point cp = mother.PointToScreen(new System.Drawing.Point(x + width, y));
				if(cp.Y < PrefTool.VSCREEN.Top)
				{
					y += PrefTool.VSCREEN.Top - cp.Y;
				}
			}
			else
			{
				// When placed below, only the bottom edge is checked; if it is past
				// VSCREEN.Bottom, the tooltip moves up by the difference.
				y = inP.Y + OFFY;
				System.Drawing.Point cp = mother.PointToScreen(new System.Drawing.Point(x + width, y + height));
				if(cp.Y > PrefTool.VSCREEN.Bottom)
				{
					y -= cp.Y - PrefTool.VSCREEN.Bottom;
				}
			}
			// Only the right edge is kept inside the virtual screen; the left edge is not checked.
			System.Drawing.Point ep = mother.PointToScreen(new System.Drawing.Point(x + width, 0));
			if(ep.X > PrefTool.VSCREEN.Right)
			{
				x -= ep.X - PrefTool.VSCREEN.Right;
			}
			//
			Show("X", mother, x, y);
		}
		/// <summary>
		/// Does nothing unless the owning form is the active form. Null contents hide the tooltip;
		/// otherwise it records which label it is showing for, which Target returns.
		/// </summary>
		public void ShowToolTip(System.Windows.Forms.Label inTarget, System.Drawing.Point inP, TooltipExContent[] inContents)
		{
			if(mother.TopLevelControl != System.Windows.Forms.Form.ActiveForm)
			{
				return;
			}
			if(inContents == null)
			{
				HideToolTip();
			}
			else
			{
				target = inTarget;
				Prepare(inP, inContents);
			}
		}
		/// <summary>
		/// Hiding and clearing target happen only while the ToolTip's Active property is true.
		/// </summary>
		public void HideToolTip()
		{
			if(Active)
			{
				Hide(mother);
				target = null;
			}
		}
		public System.Windows.Forms.Label Target {
			get {
				return target;
			}
		}
	}
	/// <summary>
	/// Builds Azuki highlight rules from user patterns. Each pattern may start with "#keyword",
	/// "#enclosure", "#line", "#regex" or "#number" (case ignored, with an optional comma); without
	/// a prefix it is a regex. "#number" has no case below, so such lines add nothing.
	/// </summary>
	public class UserHighlighter : Sgry.Azuki.Highlighter.KeywordHighlighter
	{
		const byte base_klass = 32;
		//
		public UserHighlighter(System.Collections.Generic.List<HighlightParameter> inPars, Sgry.Azuki.ColorScheme inCS) {
			// The match covers the optional comma, so the remainder is only the pattern itself.
			// Example: "#line,x" gives kind "line" and pattern "x".
			System.Text.RegularExpressions.Regex preg = new System.Text.RegularExpressions.Regex(@"^#(keyword|enclosure|line|regex|number),?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			System.Text.RegularExpressions.Regex flagRegex = new System.Text.RegularExpressions.Regex("^[mi]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			System.Text.RegularExpressions.Match gmat;
			byte index = base_klass;
			Sgry.Azuki.CharClass klass;
			System.Collections.Generic.List<Sgry.Azuki.CharClass> cklasses = new System.Collections.Generic.List<Sgry.Azuki.CharClass>();
			string kind, pattern;
			string flags, escape;
			string[] ar;
			bool multiLine, icase;
			System.Text.RegularExpressions.Regex regex;
			//
			foreach(HighlightParameter hp in inPars) {
				// Every parameter, even one with an empty pattern, gets its bg and fg set to the
				// scheme's colors.
				hp.bg = inCS.BackColor;
				hp.fg = inCS.ForeColor;
				if(hp.pattern.Length == 0) {
					continue;
				}
				//
				gmat = preg.Match(hp.pattern);
				if(gmat.Success) {
					kind = gmat.Groups[1].Value.ToLower();
					pattern = hp.pattern.Substring(gmat.Length);
				}
				else {
					kind = "regex";
					pattern = hp.pattern;
				}
				//
				switch(kind) {
				case "keyword":
					if(pattern.Length > 0) {
						ar = pattern.Split(Constants.DELIM1);
						klass = SetColor(inCS, ref index, hp.ForeColor, hp.BackColor);
						// Only the first field becomes a keyword; a second field equal to "i"
						// (case ignored) makes the match ignore case.
						base.AddKeywordSet(new string [] { ar[0] }, klass, ((ar.Length <= 1) ? false : ar[1].ToLower() == "i"));
					}
					break;
				// Fields 0 and 1 are the opening and closing strings. Each later field made only
				// of m and i letters sets the flags, and any other field sets the escape string;
				// when several fields qualify, the last one wins.
				case "enclosure":
					ar = pattern.Split(Constants.DELIM1);
					if(ar.Length > 1) {
						klass = SetColor(inCS, ref index, hp.ForeColor, hp.BackColor);
						flags = escape = Constants.NLSPC;
						for(int i = 2; i < ar.Length; i++) {
							ar[i] = ar[i].Trim();
							if(flagRegex.IsMatch(ar[i])) {
								flags = ar[i];
							}
							else {
								escape = ar[i];
							}
						}
						multiLine = (flags.ToLower().Contains("m"));
						// "i" only has an effect together with an escape character, since the
						// overload without an escape takes no case flag. Only the escape string's
						// first character is used.
						if(escape.Length > 0) {
							icase = (flags.ToLower().Contains("i"));
							base.AddEnclosure(ar[0], ar[1], klass, multiLine, escape[0], icase);
						}
						else {
							base.AddEnclosure(ar[0], ar[1], klass, multiLine);
						}
					}
					break;
				case "line":
					if(pattern.Length > 0) {
						ar = pattern.Split(Constants.DELIM1);
						klass = SetColor(inCS, ref index, hp.ForeColor, hp.BackColor);
						// The first field starts a line highlight, and a second field "i" makes it
						// ignore case.
						base.AddLineHighlight(ar[0], klass, ((ar.Length <= 1)? false : ar[1].ToLower() == "i"));
					}
					break;
				case "regex":
					if(pattern.Length > 0) {
						// A pattern that fails to build is passed to PrefTool.RegexErrorExit.
						regex = RegexTool.CreateRegex(pattern, "ri");
						if(regex != null) {
							// The whole match gets a class only when group 0 has a foreground or
							// background color set.
							if((hp.fgs[0] != System.Drawing.Color.Empty) || (hp.bgs[0] != System.Drawing.Color.Empty)) {
								base.AddRegex(regex, SetColor(inCS, ref index, hp.ForeColor, hp.BackColor));
							}
							// When the regex has more groups, it is added a second time with one
							// class for each group from 1 up.
							if(hp.GroupCount > 1) {
								cklasses.Clear();
								for(int j = 1; j < hp.GroupCount; j++) {
									cklasses.Add(SetColor(inCS, ref index, hp.GroupForeColor(j), hp.GroupBackColor(j)));
								}
								base.AddRegex(regex, cklasses.ToArray());
							}
						}
						else {
							PrefTool.RegexErrorExit(pattern);
						}
					}
					break;
				}
			}
			// Numeric literals are not highlighted.
			base.HighlightsNumericLiterals = false;
		}
		//
		private Sgry.Azuki.CharClass SetColor(Sgry.Azuki.ColorScheme inCS, ref byte index, System.Drawing.Color inFG, System.Drawing.Color inBG) {
			// Reuses an existing class whose scheme colors equal the wanted pair; only otherwise
			// does it take the next class number. Example: the first call with index 32 skips the
			// loop, sets class 33 and leaves index at 33; a later call with the same colors finds
			// 33 and returns it with index unchanged.
			Sgry.Azuki.CharClass sc;
			System.Drawing.Color fg, bg;
			// The search runs from the newest class down to base_klass+1, so classes at or below
			// base_klass are never reused or overwritten.
			for(byte b = index; b > base_klass; b--) {
				sc = (Sgry.Azuki.CharClass)b;
				//
				inCS.GetColor(sc, out fg, out bg);
				if((fg == inFG) && (bg == inBG)) {
					return sc;
				}
			}
			sc = (Sgry.Azuki.CharClass)(++index);
			inCS.SetColor(sc, inFG, inBG);
			return sc;
		}
	}
	/// <summary>
	/// Windows API imports and small platform helpers. GetProp, SetProp and RemoveProp handle the
	/// window property that FindProcess looks for.
	/// </summary>
	public class Win32api
	{
		[DllImport("user32", EntryPoint = "GetProp", CharSet = CharSet.Auto)] public static extern int GetProp(IntPtr hwnd, string lpString);
		[DllImport("user32", EntryPoint = "SetProp", CharSet = CharSet.Auto)] public static extern bool SetProp(IntPtr hwnd, string lpString, int hData);
		[DllImport("user32", EntryPoint = "RemoveProp", CharSet = CharSet.Auto)] public static extern int RemoveProp(IntPtr hwnd, string lpString);
		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] private static extern bool SetForegroundWindow(IntPtr hWnd);
		[DllImport("user32.dll", EntryPoint = "ShowWindowAsync")] private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
		[DllImport("user32.dll", EntryPoint = "IsIconic")] private static extern bool IsIconic(IntPtr hWnd);
		[DllImport("user32.dll", EntryPoint = "EnumWindows")] private static extern int EnumWindows(EnumWindowsDelegate lpEnumFunc, int lParam);
		[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

		private delegate int EnumWindowsDelegate(IntPtr hWnd, int lParam);
		private const int SW_RESTORE = 9;
		//
		public static void SoundSuccess() {
			System.Media.SystemSounds.Asterisk.Play();
		}
		public static void SoundError() {
			System.Media.SystemSounds.Beep.Play();
		}
		//
		public static IntPtr FindProcess(bool check) {
			// Walks all top-level windows and takes the first one that belongs to another process
			// and either has this process's name or carries the preference-path property. With
			// check set to true, the property is also required.
			IntPtr thePtr = IntPtr.Zero;
			Process myProc = Process.GetCurrentProcess();
			EnumWindows(
				new EnumWindowsDelegate((hWnd, lParam) => {
					int CONTINUE = 1;
					if(hWnd != IntPtr.Zero) {
						uint n = GetWindowThreadProcessId(hWnd, out var procID);
						// Monoでは他プロセスの名前がランタイム名(mono-sgen)になるので、利用者設定のプロパティでも見分ける
						if((procID != myProc.Id) && (Process.GetProcessById(procID).ProcessName.Equals(myProc.ProcessName) || GetProp(hWnd, PrefTool.path_file_pref) != 0)) {
							if(!check || (GetProp(hWnd, PrefTool.path_file_pref) != 0)) {
								thePtr = hWnd;
								CONTINUE = 0;
							}
						}
					}
					// Returning 0 stops EnumWindows at the window found, so thePtr holds the first
					// match or IntPtr.Zero.
					return CONTINUE;
				}),
				0);
			return thePtr;
		}
		/// <summary>
		/// A minimized window is restored first, because bringing it to the front alone would leave
		/// it minimized.
		/// </summary>
		public static void WakeupWindow(IntPtr hWnd) {
			if(IsIconic(hWnd)) {
				ShowWindowAsync(hWnd, SW_RESTORE);
			}
			SetForegroundWindow(hWnd);
		}
		//
		public enum SymbolicLink: int
		{
			/// <summary>
			/// Values for CreateSymbolicLink's flags: 0 links a file, 1 links a directory.
			/// </summary>
			File = 0,
			Directory = 1
		}
        [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLink")]
		public static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, SymbolicLink dwFlags);
		//
		public static bool IsRunningAsAdmin() {
			// Returns true on any non-Windows platform. On Windows it checks whether the current
			// identity is in the built-in Administrators role.
			return (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
				|| new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
				.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator));
		}
		//
		public static void DispExtraBrowser(string inURL) {
			// Any failure to start a process is caught and ignored, so callers get no error.
			try {
				// Quotes inside the URL become %22 and the whole URL is wrapped in quotes, so it
				// passes as one argument. With no extra browser path set, the quoted URL itself is
				// started.
				string quotedURL = "\"" + inURL.Replace("\"", "%22") + "\"";
				if(PrefTool.extra_browser_path.Length > 0) {
					Process.Start(PrefTool.extra_browser_path, quotedURL);
				} else {
					Process.Start(quotedURL);
				}
			} catch {}
		}
	}
}
