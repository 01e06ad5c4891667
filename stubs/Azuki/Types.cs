// Stand-in for the Azuki editor control (Sgry.Azuki): interfaces, enums, colours, markings and fonts.
// Only the members VALMELIN calls. The TextBox behind AzukiControl cannot draw per-class colours,
// decorations or markings, so most of these only keep what is set.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Sgry.Azuki
{
	/// <summary>What a key-bind callback receives: the editor and its document.</summary>
	public interface IUserInterface
	{
		Document Document { get; }
	}

	/// <summary>Arguments of AzukiControl.DoubleClick: the character under the mouse.</summary>
	public interface IMouseEventArgs
	{
		int Index { get; }
	}

	/// <summary>AzukiControl.View: caret column for the status line.</summary>
	public interface IView
	{
		/// <summary>Horizontal pixel position of a character in its screen line (tabs expanded).</summary>
		Point GetVirPosFromIndex(int index);
		/// <summary>Width of one column in pixels (never 0).</summary>
		int HRulerUnitWidth { get; }
		/// <summary>Remembers the caret column for up/down moves (the TextBox does this itself).</summary>
		void SetDesiredColumn();
	}

	public delegate void ActionProc(IUserInterface ui);

	/// <summary>Auto-indent handler; kept as set, the TextBox does not indent.</summary>
	public delegate bool AutoIndentHook(IUserInterface ui, string input);

	public static class AutoIndentHooks
	{
		public static readonly AutoIndentHook GenericHook = (ui, input) => false;
		public static readonly AutoIndentHook CHook = (ui, input) => false;
	}

	public class SelectionChangedEventArgs : EventArgs { }

	public class ContentChangedEventArgs : EventArgs { }

	/// <summary>Character classes for highlighting. User classes 33..255 are made by casting.</summary>
	public enum CharClass : byte
	{
		Normal, Number, String, Comment, Keyword, Keyword2, Keyword3, Macro, Character, Type, Regex,
		Property, Value, ElementName, Entity, Attribute, AttributeValue, EmbeddedScript, Delimiter,
		Heading1, Heading2, Heading3, Heading4, Heading5, Heading6
	}

	public enum ViewType { Proportional, WrappedProportional }

	public enum HRulerIndicatorType { Segment }

	public enum LineStyle { Waved }

	[Flags]
	public enum DrawingOption
	{
		DrawsFullWidthSpace = 0x01,
		DrawsTab = 0x02,
		DrawsEol = 0x04,
		HighlightCurrentLine = 0x08,
		ShowsLineNumber = 0x10,
		ShowsDirtBar = 0x20,
		HighlightsMatchedBracket = 0x40,
		UnWrappedLineNumber = 0x80,
	}

	public class FontInfo
	{
		public FontInfo() { }
		public FontInfo(string name, int size, FontStyle style) { Name = name; Size = size; Style = style; }
		public string Name { get; set; }
		public int Size { get; set; }
		public FontStyle Style { get; set; }
	}

	/// <summary>Colours of the editor. ForeColor and BackColor are applied to the text box.</summary>
	public class ColorScheme
	{
		Color fore = Color.Black, back = Color.White;
		readonly Dictionary<CharClass, Color[]> classColors = new Dictionary<CharClass, Color[]>();
		readonly Dictionary<int, TextDecoration> decorations = new Dictionary<int, TextDecoration>();

		internal event Action Changed;

		public Color ForeColor { get { return fore; } set { fore = value; Changed?.Invoke(); } }
		public Color BackColor { get { return back; } set { back = value; Changed?.Invoke(); } }
		public Color SelectionBack { get; set; }
		public Color SelectionFore { get; set; }
		public Color LineNumberBack { get; set; }
		public Color LineNumberFore { get; set; }
		public Color MatchedBracketBack { get; set; }
		public Color MatchedBracketFore { get; set; }
		public Color HRulerIndicator { get; set; }
		public Color EolColor { get; set; }
		public Color EofColor { get; set; }
		public Color HighlightColor { get; set; }
		public Color DirtyLineBar { get; set; }

		public void SetColor(CharClass klass, Color fore, Color back)
		{
			classColors[klass] = new Color[] { fore, back };
		}

		/// <summary>Gives what SetColor stored; the plain text colours for a class never set.</summary>
		public void GetColor(CharClass klass, out Color fore, out Color back)
		{
			Color[] c;
			if (classColors.TryGetValue(klass, out c)) {
				fore = c[0];
				back = c[1];
			}
			else {
				fore = ForeColor;
				back = BackColor;
			}
		}

		public void SetMarkingDecoration(int markingID, TextDecoration decoration)
		{
			decorations[markingID] = decoration;
		}
	}

	public abstract class TextDecoration { }

	public class BgColorTextDecoration : TextDecoration
	{
		public BgColorTextDecoration(Color backColor) { BackColor = backColor; }
		public Color BackColor { get; }
	}

	public class UnderlineTextDecoration : TextDecoration
	{
		public UnderlineTextDecoration(LineStyle lineStyle, Color lineColor) { LineStyle = lineStyle; LineColor = lineColor; }
		public LineStyle LineStyle { get; }
		public Color LineColor { get; }
	}

	public class MarkingInfo
	{
		public MarkingInfo(int id, string name) { ID = id; Name = name; }
		public int ID { get; }
		public string Name { get; }
	}

	public static class Marking
	{
		/// <summary>Marking of the URLs in the text (when AzukiControl.MarksUri is on).</summary>
		public const int Uri = 0;

		static readonly Dictionary<int, MarkingInfo> infos = new Dictionary<int, MarkingInfo>();

		public static void Register(MarkingInfo info)
		{
			infos[info.ID] = info;
		}
	}
}
