// Stand-in for the Azuki editor control (Sgry.Azuki.WinForms.AzukiControl).
// Only the members VALMELIN calls. The editing is done by a multiline WinForms TextBox inside
// the control; the display switches the TextBox cannot draw (line numbers, ruler, EOL marks,
// colours per character class, markings) are kept as set and change nothing else.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Sgry.Azuki.Highlighter;

namespace Sgry.Azuki.WinForms
{
	public class AzukiControl : Control, IUserInterface, IView
	{
		readonly EditBox box;
		readonly Document document;
		readonly Dictionary<Keys, ActionProc> keyBinds = new Dictionary<Keys, ActionProc>();
		ColorScheme colorScheme;

		public AzukiControl()
		{
			SetStyle(ControlStyles.StandardDoubleClick, false);	// DoubleClick comes from the text box, with IMouseEventArgs
			box = new EditBox(this) {
				Multiline = true,
				AcceptsReturn = true,
				AcceptsTab = true,
				HideSelection = false,
				WordWrap = false,
				ScrollBars = ScrollBars.Both,
			};
			Controls.Add(box);
			document = new Document(this, box);
			box.KeyUp += (s, e) => document.SyncSelection();
			box.MouseUp += (s, e) => document.SyncSelection();
			box.MouseMove += (s, e) => {
				if (e.Button != MouseButtons.None) {
					document.SyncSelection();
				}
			};
			box.MouseDoubleClick += (s, e) => {
				document.SyncSelection();
				Point pt = PointToClient(box.PointToScreen(e.Location));
				OnDoubleClick(new DoubleClickEventArgs(e, pt, GetIndexFromPosition(pt)));
			};
			box.DragEnter += (s, e) => OnDragEnter(e);
			box.DragOver += (s, e) => OnDragOver(e);
			box.DragLeave += (s, e) => OnDragLeave(e);
			box.DragDrop += (s, e) => OnDragDrop(e);
			ColorScheme = new ColorScheme();
		}

		// ---- document and text ----

		public Document Document => document;

		public override string Text
		{
			get { return document == null ? base.Text : document.Text; }
			set {
				if (document == null) {
					base.Text = value;	// while Control's constructor runs
				}
				else {
					document.SetText(value ?? string.Empty);
				}
			}
		}

		public int TextLength => document.Length;

		public int CaretIndex => document.CaretIndex;

		public bool IsReadOnly
		{
			get { return box.ReadOnly; }
			set { box.ReadOnly = value; }
		}

		public void SetSelection(int anchor, int caret)
		{
			document.SetSelection(anchor, caret);
		}

		/// <summary>The selected text, "" when nothing is selected.</summary>
		public string GetSelectedText()
		{
			int begin, end;
			document.GetSelection(out begin, out end);
			return document.GetTextInRange(begin, end);
		}

		internal void RaiseTextChanged()
		{
			OnTextChanged(EventArgs.Empty);
		}

		// ---- commands ----

		public bool CanUndo => document.CanUndo;
		public bool CanRedo => document.CanRedo;

		public void Undo() { document.Undo(); }
		public void Redo() { document.Redo(); }

		/// <summary>Empties the undo and redo history and clears the dirty flag.</summary>
		public void ClearHistory() { document.ClearHistory(); }

		public void Copy() { box.Copy(); }
		public void Cut() { box.Cut(); }
		public void Paste() { box.Paste(); }

		public void SelectAll()
		{
			box.SelectAll();
			document.SyncSelection();
		}

		/// <summary>Runs the action when the key (with modifiers) is pressed in the editor.</summary>
		public void SetKeyBind(Keys keyData, ActionProc action)
		{
			keyBinds[keyData] = action;
		}

		// ---- positions and scrolling ----

		/// <summary>Character index at a point in client coordinates (0..Length).</summary>
		public int GetIndexFromPosition(Point pt)
		{
			Point off = MonoScrollOffset();
			Point p = box.PointToClient(PointToScreen(pt));
			p.Offset(off);
			int index = box.GetCharIndexFromPosition(p);
			if (index < 0) {
				return 0;
			}
			// right of the last character is the end of the text
			if (index == document.Length - 1 && document[index] != '\n'
				&& p.X > box.GetPositionFromCharIndex(index).X - off.X + HRulerUnitWidth / 2) {
				return document.Length;
			}
			return index;
		}

		/// <summary>Mono's TextBox leaves its scroll offset out of GetCharIndexFromPosition and adds it
		/// to GetPositionFromCharIndex; this is that offset (its document's viewport), empty elsewhere.</summary>
		Point MonoScrollOffset()
		{
			const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
			object doc = typeof(TextBoxBase).GetField("document", flags)?.GetValue(box);
			FieldInfo x = doc?.GetType().GetField("viewport_x", flags);
			FieldInfo y = doc?.GetType().GetField("viewport_y", flags);
			if (x == null || y == null) {
				return Point.Empty;
			}
			return new Point((int)x.GetValue(doc), (int)y.GetValue(doc));
		}

		/// <summary>Screen line (wrapped lines count) of a character.</summary>
		public int GetLineIndexFromCharIndex(int index)
		{
			int line = box.GetLineFromCharIndex(index);
			// Mono counts lines from 1 here (and .NET from 0): step back to the line that holds the index
			while (line > 0) {
				int first = box.GetFirstCharIndexFromLine(line);
				if (first >= 0 && first <= index) {
					break;
				}
				line--;
			}
			return line;
		}

		/// <summary>Index of the top screen line; setting it scrolls that line to the top.</summary>
		public int FirstVisibleLine
		{
			get {
				return GetLineIndexFromCharIndex(GetIndexFromPosition(PointToClient(box.PointToScreen(new Point(1, 1)))));
			}
			set {
				int first = box.GetFirstCharIndexFromLine(value);
				if (first < 0 || !IsHandleCreated) {
					return;
				}
				int begin, end;
				document.GetSelection(out begin, out end);	// before the text box's selection moves
				// scroll to the end, then back up to the line, which leaves it at the top
				box.Select(document.Length, 0);
				box.ScrollToCaret();
				box.Select(first, 0);
				box.ScrollToCaret();
				box.Select(begin, end - begin);
			}
		}

		public void ScrollToCaret()
		{
			box.ScrollToCaret();
		}

		/// <summary>The TextBox keeps its scroll bars up to date itself.</summary>
		public void UpdateScrollBarRange() { }

		public IView View => this;

		Point IView.GetVirPosFromIndex(int index)
		{
			int line = GetLineIndexFromCharIndex(index);
			int start = box.GetFirstCharIndexFromLine(line);
			if (start < 0 || start > index) {
				start = index;
			}
			int col = 0;
			for (int i = start; i < index; i++) {
				char c = document[i];
				if (c == '\t') {
					col += TabWidth - col % TabWidth;
				}
				else {
					col += (c < 0x1100 || (c >= 0xFF61 && c <= 0xFF9F)) ? 1 : 2;
				}
			}
			return new Point(col * HRulerUnitWidth, line * Font.Height);
		}

		/// <summary>Width of one half-width column.</summary>
		public int HRulerUnitWidth => Math.Max(1, TextRenderer.MeasureText("0", Font, Size.Empty, TextFormatFlags.NoPadding).Width);

		/// <summary>The TextBox remembers the column for up/down moves itself.</summary>
		void IView.SetDesiredColumn() { }

		// ---- look ----

		/// <summary>WrappedProportional wraps the text at the control's width; Proportional does not wrap.</summary>
		public ViewType ViewType
		{
			get { return box.WordWrap ? ViewType.WrappedProportional : ViewType.Proportional; }
			set { box.WordWrap = value == ViewType.WrappedProportional; }
		}

		public bool ShowsHScrollBar
		{
			get { return box.ScrollBars == ScrollBars.Both; }
			set { box.ScrollBars = value ? ScrollBars.Both : ScrollBars.Vertical; }
		}

		/// <summary>The colours; its ForeColor and BackColor are those of the text box.</summary>
		public ColorScheme ColorScheme
		{
			get { return colorScheme; }
			set {
				if (colorScheme != null) {
					colorScheme.Changed -= ApplyColors;
				}
				colorScheme = value;
				colorScheme.Changed += ApplyColors;
				ApplyColors();
			}
		}

		void ApplyColors()
		{
			box.ForeColor = colorScheme.ForeColor;
			box.BackColor = colorScheme.BackColor;
		}

		public bool MarksUri { get; set; }
		public int ViewWidth { get; set; }
		public int TabWidth { get; set; } = 8;
		public IHighlighter Highlighter { get; set; }
		/// <summary>
		/// A hook set here is never called, unlike Azuki, which runs it on typed characters to
		/// indent.
		/// </summary>
		public AutoIndentHook AutoIndentHook { get; set; }
		public FontInfo FontInfo { get; set; }
		public DrawingOption DrawingOption { get; set; }
		public HRulerIndicatorType HRulerIndicatorType { get; set; }
		public Point ScrollPos { get; set; }
		public int LeftMargin { get; set; }
		public int TopMargin { get; set; }
		public int LinePadding { get; set; }
		public bool DrawsSpace { get; set; }
		public bool DrawsFullWidthSpace { get; set; }
		public bool DrawsEolCode { get; set; }
		public bool DrawsEofMark { get; set; }
		public bool DrawsTab { get; set; }
		public bool HighlightsCurrentLine { get; set; }
		public bool ShowsDirtBar { get; set; }
		public bool HighlightsMatchedBracket { get; set; }
		public bool ShowsHRuler { get; set; }
		public bool ShowsLineNumber { get; set; }
		public bool ScrollsBeyondLastLine { get; set; }

		// ---- the control around the text box ----

		public override bool AllowDrop
		{
			get { return base.AllowDrop; }
			set { base.AllowDrop = box.AllowDrop = value; }
		}

		/// <summary>The text box fills the control (set here rather than docked: Mono's TextBox
		/// shrinks a docked multiline box to one line when its handle is created).</summary>
		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			box.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);
		}

		protected override void OnContextMenuStripChanged(EventArgs e)
		{
			box.ContextMenuStrip = ContextMenuStrip;
			box.ContextMenu = null;	// Mono's TextBox shows its own menu before a ContextMenuStrip
			base.OnContextMenuStripChanged(e);
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			box.Focus();
		}

		/// <summary>The text box: key binds, Enter with the document's end of line, and undo/redo keys
		/// on this control's history (not the TextBox's own).</summary>
		sealed class EditBox : TextBox
		{
			readonly AzukiControl owner;

			public EditBox(AzukiControl owner)
			{
				this.owner = owner;
			}

			protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
			{
				ActionProc action;
				if (owner.keyBinds.TryGetValue(keyData, out action)) {
					action(owner);
					return true;
				}
				// the editor's own menu first, as .NET gives the focused control's menu its shortcuts
				// (Mono gives them to the first menu of the form that has the key)
				ToolStripMenuItem item = owner.ContextMenuStrip == null ? null : FindShortcut(owner.ContextMenuStrip.Items, keyData);
				if (item != null) {
					if (item.Enabled) {
						item.PerformClick();
					}
					return true;
				}
				if (base.ProcessCmdKey(ref msg, keyData)) {
					return true;
				}
				switch (keyData) {
				case Keys.Return:
				case Keys.Return | Keys.Shift:
					if (ReadOnly) {
						return false;
					}
					int begin, end;
					owner.document.GetSelection(out begin, out end);
					owner.document.Replace(owner.document.EolCode, begin, end);
					ScrollToCaret();
					return true;
				case Keys.Z | Keys.Control:
					owner.Undo();
					return true;
				case Keys.Y | Keys.Control:
					owner.Redo();
					return true;
				}
				return false;
			}

			static ToolStripMenuItem FindShortcut(ToolStripItemCollection items, Keys keyData)
			{
				foreach (ToolStripItem i in items) {
					var menu = i as ToolStripMenuItem;
					if (menu != null && (menu.ShortcutKeys == keyData || (menu = FindShortcut(menu.DropDownItems, keyData)) != null)) {
						return menu;
					}
				}
				return null;
			}
		}

		sealed class DoubleClickEventArgs : MouseEventArgs, IMouseEventArgs
		{
			public DoubleClickEventArgs(MouseEventArgs e, Point pt, int index)
				: base(e.Button, e.Clicks, pt.X, pt.Y, e.Delta)
			{
				Index = index;
			}

			public int Index { get; }
		}
	}
}
