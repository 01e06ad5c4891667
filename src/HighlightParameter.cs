/*
 * Holds a highlight rule: a pattern or character-class name with per-group colors, plus fg and bg
 * that fill in any group color left as Color.Empty.
 */
using System;
using System.Drawing;
using Sgry.Azuki;

namespace VALMELIN {
public class HighlightParameter
{

// param

public Color[] fgs, bgs;
public string  pattern;
public CharClass klass;
public Color   bg, fg;



// constructor

public HighlightParameter( string inPattern, Color[] inFgs, Color[] inBgs )
{
	pattern = inPattern;
	// Copied so later changes to the caller's arrays do not alter this rule.
	fgs = (Color[])inFgs.Clone();
	bgs = (Color[])inBgs.Clone();
}



public HighlightParameter( string inKlass, Color inFg, Color inBg )
{
	pattern = inKlass;
	// Enum.Parse throws when the name is not a CharClass member.
	klass = (CharClass)Enum.Parse( typeof(CharClass), inKlass );
	fgs = new Color[]{ inFg };
	bgs = new Color[]{ inBg };
}



private Color TrueColor( Color c1, Color c2 )
{
	return c1 == Color.Empty ?c2 :c1;
}



public Color GroupForeColor( int index )
{
	return TrueColor( fgs[index], fg );
}



public Color GroupBackColor( int index )
{
	return TrueColor( bgs[index], bg );
}



public Color ForeColor {
	get{ return GroupForeColor(0); }
}



public Color BackColor {
	get{ return GroupBackColor(0); }
}



public int GroupCount {
	get{ return fgs.Length; }
}



} // end of class
} // end of namespace
