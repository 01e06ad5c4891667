// Stand-in for the Azuki editor control (Sgry.Azuki): the document of an AzukiControl.
// Only the members VALMELIN calls. The text lives in the control's TextBox; this class keeps
// a copy of it, the selection with its direction, the undo/redo stacks (snapshots of the text)
// and the dirty flag, and raises the change events for user edits and programmatic ones alike.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Sgry.Azuki.WinForms;

namespace Sgry.Azuki
{
	public class Document
	{
		struct Snapshot
		{
			public string Text;
			public int Anchor, Caret;
		}

		static readonly Regex uriRegex = new Regex(@"\b(?:https?|ftp)://[\w\-.~:/?#@!$&'()*+;=%]+");

		readonly AzukiControl owner;
		readonly TextBox box;
		readonly Stack<Snapshot> undoStack = new Stack<Snapshot>();
		readonly Stack<Snapshot> redoStack = new Stack<Snapshot>();
		string text = string.Empty;
		int anchor, caret;
		bool applying;  // the TextBox is being changed from here, not by the user
		bool typing;    // the last undo entry is a run of typed characters

		internal Document(AzukiControl owner, TextBox box)
		{
			this.owner = owner;
			this.box = box;
			box.TextChanged += OnBoxTextChanged;
		}

		public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
		public event EventHandler<ContentChangedEventArgs> ContentChanged;

		public int Length => text.Length;

		public char this[int index] => text[index];

		public bool IsDirty { get; private set; }

		public WatchPatternSet WatchPatterns { get; } = new WatchPatternSet();

		/// <summary>The end of line of the text (the first one found), CR+LF when it has none.</summary>
		public string EolCode
		{
			get {
				int i = text.IndexOfAny(new char[] { '\r', '\n' });
				if (i < 0) {
					return "\r\n";
				}
				if (text[i] == '\n') {
					return "\n";
				}
				return (i + 1 < text.Length && text[i + 1] == '\n') ? "\r\n" : "\r";
			}
		}

		public int CaretIndex
		{
			get {
				SyncSelection();
				return caret;
			}
		}

		/// <summary>The selection, begin &lt;= end.</summary>
		public void GetSelection(out int begin, out int end)
		{
			SyncSelection();
			begin = Math.Min(anchor, caret);
			end = Math.Max(anchor, caret);
		}

		public void SetSelection(int anchor, int caret)
		{
			this.anchor = anchor;
			this.caret = caret;
			box.Select(Math.Min(anchor, caret), Math.Abs(caret - anchor));
			typing = false;
			SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
		}

		public string GetTextInRange(int begin, int end)
		{
			return text.Substring(begin, end - begin);
		}

		/// <summary>Replaces [begin, end) with the text (undoable); the caret goes after it.</summary>
		public void Replace(string text, int begin, int end)
		{
			PushUndo();
			ApplyToBox(text, begin, end);
			int pos = begin + text.Length;
			anchor = caret = pos;
			box.Select(pos, 0);
			RaiseChanged();
		}

		/// <summary>First match of the regex starting in [begin, end), or null.</summary>
		public SearchResult FindNext(Regex regex, int begin, int end)
		{
			Match m = regex.Match(text, begin);
			if (m.Success && m.Index + m.Length <= end) {
				return new SearchResult(m.Index, m.Index + m.Length);
			}
			return null;
		}

		/// <summary>Last match of the regex in [begin, end), or null. The regex is RightToLeft.</summary>
		public SearchResult FindPrev(Regex regex, int begin, int end)
		{
			Match found = null;
			if ((regex.Options & RegexOptions.RightToLeft) != 0) {
				found = regex.Match(text, end);
			}
			else {
				for (Match m = regex.Match(text, begin); m.Success && m.Index + m.Length <= end; m = m.NextMatch()) {
					found = m;
				}
			}
			if (found != null && found.Success && found.Index >= begin) {
				return new SearchResult(found.Index, found.Index + found.Length);
			}
			return null;
		}

		/// <summary>Marking.Uri is on the URLs of the text while MarksUri is set.</summary>
		public bool IsMarked(int index, int markingID)
		{
			return UriAt(index, markingID) != null;
		}

		public string GetMarkedText(int index, int markingID)
		{
			return UriAt(index, markingID)?.Value;
		}

		Match UriAt(int index, int markingID)
		{
			if (markingID != Marking.Uri || !owner.MarksUri) {
				return null;
			}
			for (Match m = uriRegex.Match(text); m.Success && m.Index <= index; m = m.NextMatch()) {
				if (index < m.Index + m.Length) {
					return m;
				}
			}
			return null;
		}

		// ---- used by AzukiControl ----

		internal string Text => text;

		/// <summary>Replaces the whole text (undoable); the caret goes to the top.</summary>
		internal void SetText(string value)
		{
			PushUndo();
			ApplyToBox(value, 0, text.Length);
			anchor = caret = 0;
			box.Select(0, 0);
			RaiseChanged();
		}

		internal bool CanUndo => undoStack.Count > 0;
		internal bool CanRedo => redoStack.Count > 0;

		internal void Undo()
		{
			if (undoStack.Count > 0) {
				redoStack.Push(Current());
				Restore(undoStack.Pop());
			}
		}

		internal void Redo()
		{
			if (redoStack.Count > 0) {
				undoStack.Push(Current());
				Restore(redoStack.Pop());
			}
		}

		internal void ClearHistory()
		{
			undoStack.Clear();
			redoStack.Clear();
			typing = false;
			IsDirty = false;
		}

		/// <summary>Takes over a selection the user made in the TextBox; raises SelectionChanged if it moved.</summary>
		internal void SyncSelection()
		{
			int s = box.SelectionStart;
			int e = s + box.SelectedText.Length;	// Mono's SelectionLength counts each line break it spans 3 times
			if (s == Math.Min(anchor, caret) && e == Math.Max(anchor, caret)) {
				return;
			}
			if (s == e) {
				anchor = caret = s;
			}
			else if (s == anchor) {
				caret = e;
			}
			else if (e == anchor) {
				caret = s;
			}
			else {
				anchor = s;
				caret = e;
			}
			typing = false;
			SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
		}

		// ---- internals ----

		Snapshot Current()
		{
			return new Snapshot { Text = text, Anchor = anchor, Caret = caret };
		}

		void PushUndo()
		{
			undoStack.Push(Current());
			redoStack.Clear();
			typing = false;
			IsDirty = true;
		}

		void Restore(Snapshot s)
		{
			// only the part that differs is replaced, so that the view stays where it is
			int head = 0;
			int max = Math.Min(text.Length, s.Text.Length);
			while (head < max && text[head] == s.Text[head]) {
				head++;
			}
			int tail = 0;
			while (tail < max - head && text[text.Length - 1 - tail] == s.Text[s.Text.Length - 1 - tail]) {
				tail++;
			}
			ApplyToBox(s.Text.Substring(head, s.Text.Length - head - tail), head, text.Length - tail);
			anchor = s.Anchor;
			caret = s.Caret;
			box.Select(Math.Min(anchor, caret), Math.Abs(caret - anchor));
			box.ScrollToCaret();
			typing = false;
			IsDirty = true;
			RaiseChanged();
		}

		void ApplyToBox(string value, int begin, int end)
		{
			applying = true;
			try {
				box.Select(begin, end - begin);
				box.SelectedText = value;
			}
			finally {
				applying = false;
			}
			text = box.Text;
		}

		void RaiseChanged()
		{
			ContentChanged?.Invoke(this, new ContentChangedEventArgs());
			owner.RaiseTextChanged();
			SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
		}

		/// <summary>A user edit in the TextBox (typing, cut, paste, drop).</summary>
		void OnBoxTextChanged(object sender, EventArgs e)
		{
			if (applying) {
				return;
			}
			string value = box.Text;
			if (value == text) {
				return;
			}
			int pos = box.SelectionStart;
			// one typed character after another (up to a blank) is one undo step
			bool typed = anchor == caret && box.SelectionLength == 0 && value.Length == text.Length + 1 && pos == caret + 1
				&& string.CompareOrdinal(value, 0, text, 0, caret) == 0
				&& string.CompareOrdinal(value, pos, text, caret, text.Length - caret) == 0
				&& !char.IsWhiteSpace(value[caret]);
			if (!(typed && typing)) {
				PushUndo();
			}
			typing = typed;
			text = value;
			anchor = pos;
			caret = pos + box.SelectionLength;
			ContentChanged?.Invoke(this, new ContentChangedEventArgs());
			owner.RaiseTextChanged();
			SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
		}
	}

	public class SearchResult
	{
		internal SearchResult(int begin, int end)
		{
			Begin = begin;
			End = end;
		}

		public int Begin { get; }
		public int End { get; }
	}

	/// <summary>A pattern whose matches get a marking (the find highlight). Kept; the TextBox cannot draw it.</summary>
	public class WatchPattern
	{
		public WatchPattern(int markingID, Regex pattern)
		{
			MarkingID = markingID;
			Pattern = pattern;
		}

		public int MarkingID { get; }
		public Regex Pattern { get; set; }
	}

	public class WatchPatternSet
	{
		readonly Dictionary<int, WatchPattern> patterns = new Dictionary<int, WatchPattern>();

		public void Register(WatchPattern pattern)
		{
			patterns[pattern.MarkingID] = pattern;
		}

		/// <summary>The pattern of a marking; an empty one is registered if there is none.</summary>
		public WatchPattern Get(int markingID)
		{
			WatchPattern p;
			if (!patterns.TryGetValue(markingID, out p)) {
				p = new WatchPattern(markingID, new Regex(string.Empty));
				patterns[markingID] = p;
			}
			return p;
		}
	}
}
