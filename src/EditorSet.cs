/*
 * Holds one editor's display settings as public fields: font, ColorPair and Color values, sw_
 * on/off switches, sp_ spacing values, highlight parameters and outline regex lists. Nothing here
 * validates or links these fields.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;

namespace VALMELIN
{
    public class EditorSet
    {
        public EditContent editContent;
        public string version;
        public string font_name;
        public float font_size;

        public ColorPair text;
        public ColorPair select;
        public ColorPair number;
        public ColorPair bracket;

        public Color col_indct;
        public Color col_eol;
        public Color col_eof;
        public Color col_tab;
        public Color col_ul;
        public Color col_dirt;
        public Color col_find;

        public bool sw_eol;
        public bool sw_eof;
        public bool sw_tab;
        public bool sw_ul;
        public bool sw_dirt;
        public bool sw_bra;
        public bool sw_ruler;
        public bool sw_lnum;
        public bool sw_wrap;
        public bool sw_indt;
        public bool sw_url;

        public int sp_left;
        public int sp_top;
        public int sp_line;
        public int sp_tab;

        public List<HighlightParameter> highlights;
        public string outline_text;
        public List<Regex> outline_searches;
        public List<System.ValueTuple<Regex, string>> outline_replaces;
        public List<Regex> outline_excludes;

        /// <summary>
        /// Only the four ColorPair objects and the highlights list are created here. editContent,
        /// the strings and the three outline lists stay null after construction, so callers must
        /// create those lists before adding to them.
        /// </summary>
        public EditorSet()
        {
            this.text = new ColorPair();
            this.select = new ColorPair();
            this.number = new ColorPair();
            this.bracket = new ColorPair();
            this.highlights = new List<HighlightParameter>();
        }
    }
}
