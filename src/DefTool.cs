/*
 * Holds the program's definition settings in static fields and moves them between those fields and
 * one XML file: date formats, calendar look, per-content editor sets, editor templates and browser
 * options. Setup must run first, because it creates the lists that Load clears and fills. Load
 * accepts the user's file as it stands only when its root id and version match the current
 * constants. Otherwise it reads the default file, lays the user's file over it, and writes the
 * merged result through BackupAndSave. Save writes every field back in one fixed layout, and the
 * ConvDate and ConvertLetter helpers format output from the loaded values.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using static VALMELIN.PrefTool;

namespace VALMELIN {
	public class DefTool {
		/// <summary>
		/// Marks that the in-memory values need writing to disk; BackupAndSave writes only while it
		/// is true and clears it afterward.
		/// </summary>
		public static bool edited;

		/// <summary>
		/// Format strings from the DateTime section, passed to DateTime.ToString by
		/// ConvDateStandard, ConvEditStandard, ConvDateLink and ConvDateMenu.
		/// </summary>
		static string dt_standard;
		static string dt_edited;
		static string dt_link;
		static string dt_menu;

		public static string calendar_font_name;
		public static float calendar_font_size;

		public static Color calendar_fg_header;
		public static Color calendar_fg_other_month;
		public static Color calendar_fg_holiday;
		public static Color calendar_fg_sunday;
		public static Color calendar_fg_saturday;
		public static Color calendar_fg_weekday;

		public static Color calendar_bg_header;
		public static Color calendar_bg_week;
		public static Color calendar_bg_date;
		public static Color calendar_bg_header_hover;
		public static Color calendar_bg_date_hover;
		public static Color calendar_bg_today;
		public static Color calendar_bg_annualday;

		public static int calendar_size_off_x;
		public static int calendar_size_off_y;
		public static int calendar_size_cellx;
		public static int calendar_size_celly;

		public static bool calendar_tt_show;
		public static bool calendar_tt_upper;
		public static int calendar_tt_width;
		public static int calendar_tt_length;
		/// <summary>
		/// Filled by IUnpack from the packed year attribute of the calendar menu element and
		/// written back with IPack, so the two must stay inverse.
		/// </summary>
		public static int[] calendar_menu_year;

		/// <summary>
		/// Replaced as a whole whenever a markers element is read; only entries whose pattern
		/// compiled are kept.
		/// </summary>
		public static List<MarkParameter> calendar_markers;

		/// <summary>
		/// One entry per EditorSet element of the last file that had an EditorSets section, or a
		/// default set that replaced an older user set.
		/// </summary>
		public static List<EditorSet> editor_sets;

		public static string edit_options_media_with;
		public static string edit_options_media_without;
		public static string edit_options_iframe_with;
		public static string edit_options_iframe_without;

		/// <summary>
		/// Set to Light when the webview2 element has no colorScheme attribute or its value does
		/// not parse as this enum.
		/// </summary>
		public static CoreWebView2PreferredColorScheme browser_colorscheme;
		public static bool browser_link_options_rawurl;
		public static bool browser_link_options_innerfrom;
		public static int browser_tagcloud_options_type;
		public static double browser_tagcloud_options_max;
		public static double browser_tagcloud_options_min;
		public static double browser_tagcloud_options_scale;
		/// <summary>
		/// Read from tagletter under link_options and from letter under tagcloud_options; the
		/// latter is read second and wins when both exist, and Save writes it only under
		/// tagcloud_options.
		/// </summary>
		public static int browser_tagcloud_options_letter;

		public static List<MediaDef> browser_media_defs;
		/// <summary>
		/// Created only when an iframe2 element is read, so it stays null until such a file has
		/// loaded.
		/// </summary>
		public static MediaDef browser_iframe_def;

		/// <summary>
		/// Must run before Load, whose loaders call Clear and Add on these lists. It also resets
		/// edited so a fresh load starts with nothing pending.
		/// </summary>
		public static void Setup() {
			calendar_markers = new List<MarkParameter>();
			editor_sets = new List<EditorSet>();
			browser_media_defs = new List<MediaDef>();

			edited = false;
		}

		public static void Load() {
			// The checked attempt returns false when the file is missing or its root id or version
			// differs from the constants.
			if (!Load(path_file_define, true)) {
				// Fallback: load the default file of the same name without the check, so the
				// fields get the default values first.
				if (Load(GetDefaultPath(Path.GetFileName(path_file_define)), false)) {
					// Then lay the user's file over the defaults. Sections it lacks keep the
					// default values, and because this call is unchecked on path_file_define, a
					// default editor set with a higher version replaces the user's one. If the
					// user file is missing, this call does nothing.
					Load(path_file_define, false);
					// Forces a write so the merged result, stamped with the current id and
					// version, passes the check on the next start.
					edited = true;

					BackupAndSave();
				} else {
					// Reached only when the default file does not exist, since parse errors end
					// the process inside Load instead of returning false.
					throw new Exception("デフォルトの定義ファイルが存在しません");
				}
			}
		}

		public static void BackupAndSave() {
			if (edited) {
				// Example: a define file named settings.xml is copied to settings.BAK in the same
				// folder, overwriting any earlier backup.
				string tBackupFile = Path.ChangeExtension(path_file_define, ".BAK");
				if (File.Exists(path_file_define)) {
					File.Copy(path_file_define, tBackupFile, true);
				}
				Save(path_file_define);
				edited = false;
			}
		}

		/// <summary>
		/// Returns true only after a full parse, and false when the file is absent or, with check
		/// set, when the root id or version does not match. Any exception while parsing is recorded
		/// and ends the process with exit code 1, so callers never see a parse failure. Every
		/// section and element is optional, and a missing one leaves its fields as they were, which
		/// is what lets a second call overlay one file on another.
		/// </summary>
		static bool Load(string inPath, bool check) {
			bool r = false;

			if (File.Exists(inPath) == true) {
				try {
					XmlDocument doc = new XmlDocument();
					doc.Load(inPath);
					XmlElement root = doc.DocumentElement;

					if (check) {
						if (root.GetAttribute("id") != Constants.prefID || root.GetAttribute("version") != Constants.defVER) {
							return false;
						}
					}

					XmlElement element, element2, element3;
					string tsValue = Constants.NLSPC;
					if ((element = root["DateTime"]) != null) {
						if ((element2 = element["standard"]) != null) {
							dt_standard = UnescapeCData(element2.InnerText);
						}
						if ((element2 = element["edited"]) != null) {
							dt_edited = UnescapeCData(element2.InnerText);
						}
						if ((element2 = element["link"]) != null) {
							dt_link = UnescapeCData(element2.InnerText);
						}
						if ((element2 = element["menu"]) != null) {
							dt_menu = UnescapeCData(element2.InnerText);
						}
					}

					if ((element = root["Calendar"]) != null) {
						if ((element2 = element["font"]) != null) {
							calendar_font_name = GetFontName(element2);
							GetFloat(ref calendar_font_size, "size", element2);
						}

						if ((element2 = element["fg"]) != null) {
							GetColor(ref calendar_fg_header, "header", element2);
							GetColor(ref calendar_fg_other_month, "other_month", element2);
							GetColor(ref calendar_fg_holiday, "holiday", element2);
							GetColor(ref calendar_fg_sunday, "sunday", element2);
							GetColor(ref calendar_fg_saturday, "saturday", element2);
							GetColor(ref calendar_fg_weekday, "weekday", element2);
						}

						if ((element2 = element["bg"]) != null) {
							GetColor(ref calendar_bg_header, "header", element2);
							GetColor(ref calendar_bg_header_hover, "header_hover", element2);
							GetColor(ref calendar_bg_week, "week", element2);
							GetColor(ref calendar_bg_date, "date", element2);
							GetColor(ref calendar_bg_date_hover, "date_hover", element2);
							GetColor(ref calendar_bg_today, "today", element2);
							GetColor(ref calendar_bg_annualday, "annualday", element2);
						}

						if ((element2 = element["size"]) != null) {
							GetInt32(ref calendar_size_off_x, "offx", element2);
							GetInt32(ref calendar_size_off_y, "offy", element2);
							GetInt32(ref calendar_size_cellx, "cellx", element2);
							GetInt32(ref calendar_size_celly, "celly", element2);
						}

						if ((element2 = element["tooltip"]) != null) {
							GetBoolean(ref calendar_tt_show, "show", element2);
							GetBoolean(ref calendar_tt_upper, "upper", element2);
							GetInt32(ref calendar_tt_width, "width", element2);
							GetInt32(ref calendar_tt_length, "length", element2);
						}

						// calendar_menu_year changes only when the menu element exists and has a
						// year attribute.
						if ((element2 = element["menu"]) != null && GetString(ref tsValue, "year", element2)) {
							calendar_menu_year = IUnpack(tsValue);
						}

						if ((element2 = element["markers"]) != null) {
							// Clearing first means a file with a markers element replaces all
							// earlier markers rather than adding to them.
							calendar_markers.Clear();
							foreach (XmlElement child in element2.ChildNodes) {
								MarkParameter item = new MarkParameter();
								GetColor(ref item.bg, "bg", child);
								item.pattern = UnescapeCData(child.InnerText);
								item.rex = RegexTool.CreateRegex(item.pattern);
								// A pattern RegexTool cannot compile is not added; it goes to
								// RegexErrorExit instead.
								if (item.rex != null) {
									calendar_markers.Add(item);
								} else {
									RegexErrorExit(item.pattern);
								}
							}
						}
					}

					if ((element = root["EditorSets"]) != null) {
						List<EditorSet> default_sets = null;
						// Only in the unchecked pass over the user file is a copy of the sets from
						// the default file kept, so each user set can be compared by version with
						// its default counterpart.
						if (!check && inPath == path_file_define) {
							default_sets = new List<EditorSet>();
							default_sets.AddRange(editor_sets);
						}

						// Sets read here replace the whole list, so a set that only the earlier
						// file had is dropped.
						editor_sets.Clear();
						foreach (XmlElement child in element.ChildNodes) {
							editor_sets.Add(Load(child, default_sets));
						}
					}

					if ((element = root["EditorOptions"]) != null) {
						if ((element2 = element["media"]) != null) {
							if ((element3 = element2["with"]) != null) {
								edit_options_media_with = UnescapeCData(element3.InnerText);
							}
							if ((element3 = element2["without"]) != null) {
								edit_options_media_without = UnescapeCData(element3.InnerText);
							}
						}

						if ((element2 = element["iframe"]) != null) {
							if ((element3 = element2["with"]) != null) {
								edit_options_iframe_with = UnescapeCData(element3.InnerText);
							}
							if ((element3 = element2["without"]) != null) {
								edit_options_iframe_without = UnescapeCData(element3.InnerText);
							}
						}
					}

					// With a Browser section present, the HyperLink and MediaLink sections are
					// ignored; without it they are read instead, into the same fields.
					if ((element = root["Browser"]) != null) {
						if ((element2 = element["webview2"]) != null) {
							if (!GetString(ref tsValue, "colorScheme", element2)
								|| !Enum.TryParse(tsValue, out browser_colorscheme)) {
								browser_colorscheme = CoreWebView2PreferredColorScheme.Light;
							}
						}

						if ((element2 = element["link_options"]) != null) {
							GetBoolean(ref browser_link_options_rawurl, "rawurl", element2);
							GetBoolean(ref browser_link_options_innerfrom, "innerfrom", element2);
							GetInt32(ref browser_tagcloud_options_letter, "tagletter", element2);
						}

						if ((element2 = element["tagcloud_options"]) != null) {
							GetInt32(ref browser_tagcloud_options_type, "type", element2);
							GetDouble(ref browser_tagcloud_options_max, "max", element2);
							GetDouble(ref browser_tagcloud_options_min, "min", element2);
							GetDouble(ref browser_tagcloud_options_scale, "scale", element2);
							GetInt32(ref browser_tagcloud_options_letter, "letter", element2);
						}

						if ((element2 = element["medias2"]) != null) {
							// Rebuilds browser_media_defs from the media children of medias2.
							Load(element2);
						}

						if ((element2 = element["iframe2"]) != null) {
							browser_iframe_def = new MediaDef();
							Load(element2, browser_iframe_def);
						}
					} else {
						// This layout sets only rawurl and the letter case; innerfrom, the tag
						// cloud values and the iframe definition keep whatever they held.
						if ((element = root["HyperLink"]) != null) {
							if ((element2 = element["options"]) != null) {
								GetBoolean(ref browser_link_options_rawurl, "rawurl", element2);
								GetInt32(ref browser_tagcloud_options_letter, "tagletter", element2);
							}
						}
						if ((element = root["MediaLink"]) != null) {
							Load(element);
						}
					}

					r = true;
				} catch (Exception e) {
					FileTool.RecordError(e);
					Environment.Exit(1);
				}
			}

			return r;
		}

		/// <summary>
		/// Builds one EditorSet from an EditorSet element. When default_sets is given and holds a
		/// set for the same content with a higher version number, that default set is returned as
		/// it is and nothing else in the element is read. Example: default 1.10 against user 1.00
		/// gives the default set, while equal versions keep the user's set.
		/// </summary>
		static EditorSet Load(XmlElement inE, List<EditorSet> default_sets) {
			EditorSet r = new EditorSet();

			string tsValue = string.Empty;
			if (GetString(ref tsValue, "ec", inE)) {
				// Parsed ignoring case. An unknown name throws, and the caller's catch turns that
				// into a process exit. Without ec, the set keeps the enum's default value.
				r.editContent = (EditContent)Enum.Parse(typeof(EditContent), tsValue, true);
			}

			// A set with no version attribute counts as 1.00 in the comparison below.
			r.version = "1.00";
			GetString(ref r.version, "version", inE);

			if (default_sets != null) {
				EditorSet found = default_sets.Find(x => (x.editContent == r.editContent));
				if (found != null) {
					if (double.Parse(found.version) > double.Parse(r.version)) {
						return found;
					}
				}
			}

			XmlElement e;
			if ((e = inE["font"]) != null) {
				r.font_name = GetFontName(e);
				GetFloat(ref r.font_size, "size", e);
			}

			// Each color pair changes only if its child element exists.
			Load(inE, "text", r.text);
			Load(inE, "select", r.select);
			Load(inE, "number", r.number);
			Load(inE, "bracket", r.bracket);

			if ((e = inE["special"]) != null) {
				GetColor(ref r.col_indct, "indct", e);
				GetColor(ref r.col_eol, "eol", e);
				GetColor(ref r.col_eof, "eof", e);
				GetColor(ref r.col_tab, "tab", e);
				GetColor(ref r.col_ul, "ul", e);
				GetColor(ref r.col_dirt, "dirt", e);
				GetColor(ref r.col_find, "find", e);
			}

			if ((e = inE["switch"]) != null) {
				GetBoolean(ref r.sw_eol, "eol", e);
				GetBoolean(ref r.sw_eof, "eof", e);
				GetBoolean(ref r.sw_tab, "tab", e);
				GetBoolean(ref r.sw_ul, "ul", e);
				GetBoolean(ref r.sw_dirt, "dirt", e);
				GetBoolean(ref r.sw_bra, "bra", e);
				GetBoolean(ref r.sw_ruler, "ruler", e);
				GetBoolean(ref r.sw_lnum, "lnum", e);
				GetBoolean(ref r.sw_wrap, "wrap", e);
				GetBoolean(ref r.sw_indt, "indt", e);
				GetBoolean(ref r.sw_url, "url", e);
			}

			if ((e = inE["space"]) != null) {
				GetInt32(ref r.sp_left, "left", e);
				GetInt32(ref r.sp_top, "top", e);
				GetInt32(ref r.sp_line, "line", e);
				GetInt32(ref r.sp_tab, "tab", e);
			}

			if ((e = inE["highlights"]) != null) {
				// Diary sets store each pattern as CDATA with packed color lists, while other sets
				// store a CharClass attribute and single colors; Save writes the same two forms.
				if (r.editContent == EditContent.Diary) {
					string tPattern;
					Color[] fgs = new Color[0], bgs = new Color[0];
					foreach (XmlElement element in e.ChildNodes) {
						tPattern = UnescapeCData(element.InnerText);

						string tsUnpack = Constants.NLSPC;
						GetString(ref tsUnpack, "fg", element);
						// fg and bg are unpacked into color arrays, and the entry is kept only
						// when both have the same length, so each foreground pairs with one
						// background.
						fgs = CUnpack(tsUnpack);
						tsUnpack = Constants.NLSPC;
						GetString(ref tsUnpack, "bg", element);
						bgs = CUnpack(tsUnpack);

						if (fgs.Length == bgs.Length) {
							r.highlights.Add(new HighlightParameter(tPattern, fgs, bgs));
						}
					}
				} else {
					string tPattern = string.Empty;
					foreach (XmlElement element in e.ChildNodes) {
						// Children without a CharClass attribute are skipped. A missing fg or bg
						// stays Color.Empty, which Save leaves out again.
						if (GetString(ref tPattern, "CharClass", element)) {
							Color fg = Color.Empty, bg = Color.Empty;
							GetColor(ref fg, "fg", element);
							GetColor(ref bg, "bg", element);
							r.highlights.Add(new HighlightParameter(tPattern, fg, bg));
						}
					}
				}
			}

			if ((e = inE["outline"]) != null) {
				r.outline_text = UnescapeCData(e.InnerText);
				// The raw text is kept for saving and also compiled into the set's outline regex
				// lists.
				SetupOutlineParameters(r);
			}

			return r;
		}

		/// <summary>
		/// Fills a ColorPair from the named child when it exists. The pair is changed in place, so
		/// the EditorSet must already hold it.
		/// </summary>
		static void Load(XmlElement inE, string name, ColorPair pair) {
			XmlElement e;
			if ((e = inE[name]) != null) {
				Load(e, pair);
			}
		}

		static void Load(XmlElement inE, ColorPair pair) {
			GetColor(ref pair.fg, "fg", inE);
			GetColor(ref pair.bg, "bg", inE);
		}

		/// <summary>
		/// Replaces browser_media_defs with one MediaDef per child. Each child needs a pattern that
		/// RegexTool compiles with the "ri" option string; otherwise it goes to RegexErrorExit and
		/// is not added.
		/// </summary>
		static void Load(XmlElement inE) {
			browser_media_defs.Clear();
			MediaDef d;
			XmlElement e;
			foreach (XmlElement child in inE.ChildNodes) {
				d = new MediaDef();
				if ((e = child["pattern"]) != null) {
					d.pattern = UnescapeCData(e.InnerText);
				}
				if ((d.rex = RegexTool.CreateRegex(d.pattern, "ri")) != null) {
					Load(child, d);
					browser_media_defs.Add(d);
				} else {
					RegexErrorExit(d.pattern);
				}
			}
		}

		/// <summary>
		/// Reads the with and without templates into inDef; an absent one keeps its earlier value.
		/// </summary>
		static void Load(XmlElement inE, MediaDef inDef) {
			XmlElement e;
			if ((e = inE["with"]) != null) {
				inDef.template_with = UnescapeCData(e.InnerText);
			}
			if ((e = inE["without"]) != null) {
				inDef.template_without = UnescapeCData(e.InnerText);
			}
		}


		/// <summary>
		/// Writes every field into a new XML file in one fixed layout, always the Browser form and
		/// never HyperLink or MediaLink, with the root id and version that the checked Load
		/// expects. Strings that may hold markup go through EscapeCData into CDATA, and Load undoes
		/// this with UnescapeCData. Numbers and booleans use ToString, so booleans appear as True
		/// or False.
		/// </summary>
		public static void Save(string inPath) {
			XmlTextWriter writer = new XmlTextWriter(inPath, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			writer.WriteStartDocument();
			writer.WriteStartElement("pref");
			writer.WriteAttributeString("id", Constants.prefID);
			writer.WriteAttributeString("version", Constants.defVER);

			writer.WriteStartElement("DateTime");
			writer.WriteStartElement("standard");
			writer.WriteCData(EscapeCData(dt_standard));
			writer.WriteEndElement();
			writer.WriteStartElement("edited");
			writer.WriteCData(EscapeCData(dt_edited));
			writer.WriteEndElement();
			writer.WriteStartElement("link");
			writer.WriteCData(EscapeCData(dt_link));
			writer.WriteEndElement();
			writer.WriteStartElement("menu");
			writer.WriteCData(EscapeCData(dt_menu));
			writer.WriteEndElement();
			writer.WriteEndElement();

			writer.WriteStartElement("Calendar");
			writer.WriteStartElement("font");
			writer.WriteAttributeString("name", calendar_font_name);
			writer.WriteAttributeString("size", calendar_font_size.ToString());
			writer.WriteEndElement();
			writer.WriteStartElement("fg");
			writer.WriteAttributeString("header", ColorText(calendar_fg_header));
			writer.WriteAttributeString("other_month", ColorText(calendar_fg_other_month));
			writer.WriteAttributeString("holiday", ColorText(calendar_fg_holiday));
			writer.WriteAttributeString("sunday", ColorText(calendar_fg_sunday));
			writer.WriteAttributeString("saturday", ColorText(calendar_fg_saturday));
			writer.WriteAttributeString("weekday", ColorText(calendar_fg_weekday));
			writer.WriteEndElement();

			writer.WriteStartElement("bg");
			writer.WriteAttributeString("header", ColorText(calendar_bg_header));
			writer.WriteAttributeString("header_hover", ColorText(calendar_bg_header_hover));
			writer.WriteAttributeString("week", ColorText(calendar_bg_week));
			writer.WriteAttributeString("date", ColorText(calendar_bg_date));
			writer.WriteAttributeString("date_hover", ColorText(calendar_bg_date_hover));
			writer.WriteAttributeString("today", ColorText(calendar_bg_today));
			writer.WriteAttributeString("annualday", ColorText(calendar_bg_annualday));
			writer.WriteEndElement();

			writer.WriteStartElement("size");
			writer.WriteAttributeString("offx", calendar_size_off_x.ToString());
			writer.WriteAttributeString("offy", calendar_size_off_y.ToString());
			writer.WriteAttributeString("cellx", calendar_size_cellx.ToString());
			writer.WriteAttributeString("celly", calendar_size_celly.ToString());
			writer.WriteEndElement();

			writer.WriteStartElement("tooltip");
			writer.WriteAttributeString("show", calendar_tt_show.ToString());
			writer.WriteAttributeString("upper", calendar_tt_upper.ToString());
			writer.WriteAttributeString("width", calendar_tt_width.ToString());
			writer.WriteAttributeString("length", calendar_tt_length.ToString());
			writer.WriteEndElement();

			writer.WriteStartElement("menu");
			writer.WriteAttributeString("year", IPack(calendar_menu_year));
			writer.WriteEndElement();

			writer.WriteStartElement("markers");
			foreach (MarkParameter markParm in calendar_markers) {
				writer.WriteStartElement("mk");
				writer.WriteAttributeString("bg", ColorText(markParm.bg));
				writer.WriteCData(EscapeCData(markParm.pattern));
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteEndElement();

			writer.WriteStartElement("EditorSets");

			foreach (EditorSet set in editor_sets) {
				writer.WriteStartElement("EditorSet");
				writer.WriteAttributeString("ec", set.editContent.ToString());

				writer.WriteAttributeString("version", set.version);
				writer.WriteStartElement("font");
				writer.WriteAttributeString("name", set.font_name);
				writer.WriteAttributeString("size", set.font_size.ToString());
				writer.WriteEndElement();

				writer.WriteStartElement("text");
				writer.WriteAttributeString("fg", ColorText(set.text.fg));
				writer.WriteAttributeString("bg", ColorText(set.text.bg));
				writer.WriteEndElement();
				writer.WriteStartElement("select");
				writer.WriteAttributeString("fg", ColorText(set.select.fg));
				writer.WriteAttributeString("bg", ColorText(set.select.bg));
				writer.WriteEndElement();
				writer.WriteStartElement("number");
				writer.WriteAttributeString("fg", ColorText(set.number.fg));
				writer.WriteAttributeString("bg", ColorText(set.number.bg));
				writer.WriteEndElement();
				writer.WriteStartElement("bracket");
				writer.WriteAttributeString("fg", ColorText(set.bracket.fg));
				writer.WriteAttributeString("bg", ColorText(set.bracket.bg));
				writer.WriteEndElement();

				writer.WriteStartElement("special");
				writer.WriteAttributeString("indct", ColorText(set.col_indct));
				writer.WriteAttributeString("eol", ColorText(set.col_eol));
				writer.WriteAttributeString("eof", ColorText(set.col_eof));
				writer.WriteAttributeString("tab", ColorText(set.col_tab));
				writer.WriteAttributeString("ul", ColorText(set.col_ul));
				writer.WriteAttributeString("dirt", ColorText(set.col_dirt));
				writer.WriteAttributeString("find", ColorText(set.col_find));
				writer.WriteEndElement();

				writer.WriteStartElement("switch");
				writer.WriteAttributeString("eol", set.sw_eol.ToString());
				writer.WriteAttributeString("eof", set.sw_eof.ToString());
				writer.WriteAttributeString("tab", set.sw_tab.ToString());
				writer.WriteAttributeString("ul", set.sw_ul.ToString());
				writer.WriteAttributeString("dirt", set.sw_dirt.ToString());
				writer.WriteAttributeString("bra", set.sw_bra.ToString());
				writer.WriteAttributeString("ruler", set.sw_ruler.ToString());
				writer.WriteAttributeString("lnum", set.sw_lnum.ToString());
				writer.WriteAttributeString("wrap", set.sw_wrap.ToString());
				writer.WriteAttributeString("indt", set.sw_indt.ToString());
				writer.WriteAttributeString("url", set.sw_url.ToString());
				writer.WriteEndElement();

				writer.WriteStartElement("space");
				writer.WriteAttributeString("left", set.sp_left.ToString());
				writer.WriteAttributeString("top", set.sp_top.ToString());
				writer.WriteAttributeString("line", set.sp_line.ToString());
				writer.WriteAttributeString("tab", set.sp_tab.ToString());
				writer.WriteEndElement();

				writer.WriteStartElement("highlights");
				string tsChars;
				foreach (HighlightParameter parm in set.highlights) {
					writer.WriteStartElement("highlight");
					if (set.editContent == EditContent.Diary) {
						// An empty packed color string writes no attribute at all.
						tsChars = CPack(parm.bgs);
						if (tsChars.Length > 0)
							writer.WriteAttributeString("bg", tsChars);
						tsChars = CPack(parm.fgs);
						if (tsChars.Length > 0)
							writer.WriteAttributeString("fg", tsChars);
						writer.WriteCData(EscapeCData(parm.pattern));
					} else {
						// Only the first entry of each color array is written, matching the single
						// fg and bg the loader builds for these sets; Color.Empty values are left
						// out.
						writer.WriteAttributeString("CharClass", parm.pattern);
						if (parm.bgs[0] != Color.Empty)
							writer.WriteAttributeString("bg", ColorText(parm.bgs[0]));
						if (parm.fgs[0] != Color.Empty)
							writer.WriteAttributeString("fg", ColorText(parm.fgs[0]));
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();

				// The outline element is written only when there is text, so a set without outline
				// rules loads back without one.
				if (set.outline_text != null && set.outline_text.Length > 0) {
					writer.WriteStartElement("outline");
					writer.WriteCData(EscapeCData(set.outline_text));
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}

			writer.WriteEndElement();


			writer.WriteStartElement("EditorOptions");
			writer.WriteStartElement("media");
			writer.WriteStartElement("with");
			writer.WriteCData(EscapeCData(edit_options_media_with));
			writer.WriteEndElement();
			writer.WriteStartElement("without");
			writer.WriteCData(EscapeCData(edit_options_media_without));
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteStartElement("iframe");
			writer.WriteStartElement("with");
			writer.WriteCData(EscapeCData(edit_options_iframe_with));
			writer.WriteEndElement();
			writer.WriteStartElement("without");
			writer.WriteCData(EscapeCData(edit_options_iframe_without));
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();


			writer.WriteStartElement("Browser");
			writer.WriteStartElement("webview2");
			writer.WriteAttributeString("colorScheme", browser_colorscheme.ToString());
			writer.WriteEndElement();
			// tagletter is not written here; the letter value is saved only under
			// tagcloud_options.
			writer.WriteStartElement("link_options");
			writer.WriteAttributeString("rawurl", browser_link_options_rawurl.ToString());
			writer.WriteAttributeString("innerfrom", browser_link_options_innerfrom.ToString());
			writer.WriteEndElement();
			writer.WriteStartElement("tagcloud_options");
			writer.WriteAttributeString("type", browser_tagcloud_options_type.ToString());
			writer.WriteAttributeString("max", browser_tagcloud_options_max.ToString());
			writer.WriteAttributeString("min", browser_tagcloud_options_min.ToString());
			writer.WriteAttributeString("scale", browser_tagcloud_options_scale.ToString());
			writer.WriteAttributeString("letter", browser_tagcloud_options_letter.ToString());
			writer.WriteEndElement();

			writer.WriteStartElement("medias2");
			foreach (MediaDef def in browser_media_defs) {
				writer.WriteStartElement("media");
				writer.WriteStartElement("pattern");
				writer.WriteCData(EscapeCData(def.pattern));
				writer.WriteEndElement();
				writer.WriteStartElement("with");
				writer.WriteCData(EscapeCData(def.template_with));
				writer.WriteEndElement();
				writer.WriteStartElement("without");
				writer.WriteCData(EscapeCData(def.template_without));
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement("iframe2");
			writer.WriteStartElement("with");
			writer.WriteCData(EscapeCData(browser_iframe_def.template_with));
			writer.WriteEndElement();
			writer.WriteStartElement("without");
			writer.WriteCData(EscapeCData(browser_iframe_def.template_without));
			writer.WriteEndElement();
			writer.WriteEndElement();

			writer.WriteEndElement();

			// Closes the root pref element.
			writer.WriteFullEndElement();
			writer.WriteEndDocument();
			writer.Close();
		}

		/// <summary>
		/// Applies the case setting: 0 gives lowercase, 1 uppercase, 2 title case in the current
		/// culture, and any other value returns s unchanged. Example with 2: "tag cloud" becomes
		/// "Tag Cloud", while a word already in capitals stays as it is under ToTitleCase.
		/// </summary>
		public static string ConvertLetter(string s) {
			switch (browser_tagcloud_options_letter) {
				case 0:
					return s.ToLower();
				case 1:
					return s.ToUpper();
				case 2:
					// Title Case
					return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s);
				default:
					return s;
			}
		}

		/// <summary>
		/// Formats with the standard pattern from the DateTime section in the current culture; the
		/// other three methods differ only in which pattern they use.
		/// </summary>
		public static string ConvDateStandard(DateTime inDate) {
			return inDate.ToString(dt_standard);
		}

		public static string ConvDateMenu(DateTime inDate) {
			return inDate.ToString(dt_menu);
		}

		public static string ConvDateLink(DateTime inDate) {
			return inDate.ToString(dt_link);
		}

		public static string ConvEditStandard(DateTime inDate) {
			return inDate.ToString(dt_edited);
		}

		/// <summary>
		/// Compiles outline_text line by line into three lists: search patterns, replace pairs and
		/// exclude patterns. Lines are trimmed and blank ones skipped. An invalid pattern throws
		/// when its Regex is built, so that line adds nothing.
		/// </summary>
		private static void SetupOutlineParameters(EditorSet set) {
			// パースして正規表現を作成
			set.outline_searches = new List<System.Text.RegularExpressions.Regex>();
			set.outline_replaces = new List<(System.Text.RegularExpressions.Regex, string)>();
			set.outline_excludes = new List<System.Text.RegularExpressions.Regex>();
			using (var reader = new StringReader(set.outline_text)) {
				string line;
				while ((line = reader.ReadLine()) != null) {
					line = line.Trim();
					if (line.Length == 0)
						continue;

					try {
						// The prefix match ignores case; "replace:" and "exclude:" are both eight
						// characters, which Substring(8) removes.
						if (line.StartsWith("replace:", StringComparison.CurrentCultureIgnoreCase)) {
							line = line.Substring(8);
							// The capturing group makes Split keep the delimiter, so exactly one
							// "::" or unescaped "/" gives three parts: pattern, delimiter and
							// replacement. Example: " a\/b / c" splits into " a\/b ", "/" and "
							// c", which become "a/b", "/" and "c". A line with no delimiter or
							// with several is ignored.
							var parts = System.Text.RegularExpressions.Regex.Split(line, @"(::|(?<!\\)/)");
							if (parts.Length == 3) {
								for (int i = 0; i < parts.Length; i++)
									parts[i] = parts[i].Replace(@"\/", "/").Trim();
								// Replace patterns match ignoring case; the replacement text is
								// kept as written.
								var rex = new System.Text.RegularExpressions.Regex(parts[0], System.Text.RegularExpressions.RegexOptions.IgnoreCase);

								set.outline_replaces.Add((rex, parts[2]));
							}
						} else if (line.StartsWith("exclude:", StringComparison.CurrentCultureIgnoreCase)) {
							// Exclude patterns ignore case, let ^ and $ match at line ends, and
							// let . match newlines.
							var rex = new System.Text.RegularExpressions.Regex(line.Substring(8), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Singleline);
							set.outline_excludes.Add(rex);
						} else {
							// Any other line is a case-sensitive search pattern in which ^ and $
							// match at line ends.
							var rex = new System.Text.RegularExpressions.Regex(line, System.Text.RegularExpressions.RegexOptions.Multiline);
							set.outline_searches.Add(rex);
						}
					} catch {
						continue; // 失敗したら続行
					}
				}
			}
		}
	}
}
