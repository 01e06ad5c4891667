/*
 * Turns diary text written in a line-based wiki markup into browser HTML by filling placeholder
 * tokens in style templates. SetStyle loads the main, item and caption templates, expanding
 * $$file$$ includes and @@name@@ path tokens. CreateHtml then replaces the {{...}} tokens in the
 * main template, rendering each diary through the item or caption template and Wiki2Html.
 * Wiki2Html reads the text line by line and hands block markers to the Create*Html helpers, which
 * consume further lines from the same StringReader; ConvertInline handles inline markup, links and
 * media. The outline list, script flags and id counter are reset when CreateHtml starts, and
 * JavaScriptSwitch applies the flags at the end, so SetStyle must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Forms;


namespace VALMELIN
{
    /// <summary>
    /// HTMLタグ＆変換系メソッド
    /// </summary>
    public class HtmlTool
    {
        /// <summary>
        /// Database used for annual-day names, for the check that any diary record exists, for tag
        /// counts in the cloud and for the diary lists built by ListHtmlByArgs.
        /// </summary>
        private Database mDB;

        private string path_now_style;
        private string url_now_style;
        /// <summary>
        /// Template texts read by SetStyle, with includes and path tokens already expanded.
        /// html_main is the whole page and html_item is repeated once per diary. html_caption takes
        /// the place of html_item in the 見出し and メディア modes.
        /// </summary>
        private string html_main;
        private string html_item;
        private string html_caption;

        /// <summary>
        /// Holds one entry per Wiki2Html call made with b_outline true, in rendering order: that
        /// text's heading list, or an empty string when it has none. ListIndexTag reads entry n for
        /// diary n. For that reason {{items}} must come before {{outline}} in the main template,
        /// because Regex.Replace evaluates tokens from left to right.
        /// </summary>
        private List<string> all_outlines;
        /// <summary>
        /// Scale last computed by GetTagCloud. {{tagcloud_info}} prints whatever value this holds
        /// at the moment that token is reached.
        /// </summary>
        private double cloud_scale;

        /// <summary>
        /// Counter for generated element ids of the form UserID{n}. CreatePlotlyHtml and the
        /// inline-id template label raise it, and it is reset per page so ids stay distinct within
        /// one page.
        /// </summary>
        private int user_id;
        /// <summary>
        /// Set during conversion when content uses a feature tied to a template section. has_hljs
        /// is set by a pre block with a language, has_cbox by three-character media and ^ links,
        /// has_mathj by math blocks, \( \) or $ in charts, and has_plotly by chart blocks.
        /// JavaScriptSwitch keeps or drops the matching [[name ...]] sections by these flags.
        /// </summary>
        private bool has_hljs, has_cbox, has_mathj, has_plotly;



        #region "メインメソッド"


        /// <summary>
        /// CreateHtml asks these handlers whether the previous or next link should be shown. They
        /// are called with Invoke and not checked for null. A handler must therefore be attached
        /// before a page containing {{prev}} or {{next}} is rendered with diaries; with none
        /// attached, the call throws NullReferenceException.
        /// </summary>
        public event EnableNaviEventHandler EnableNaviPrev;
        public event EnableNaviEventHandler EnableNaviNext;


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="inDB"></param>
        public HtmlTool(Database inDB)
        {
            // Only stores the database. No template is loaded until SetStyle is called.
            mDB = inDB;
        }


        /// <summary>
        /// スタイルファイルをセット
        /// </summary>
        /// <param name="inName"></param>
        public void SetStyle(string inName)
        {
            // If the named style folder exists, its three templates are loaded. Otherwise SetStyle
            // falls back to the first style listed by GetStyles.
            path_now_style = PrefTool.GetStylesPath(inName);

            if (Directory.Exists(path_now_style))
            {
                // The URL is assembled separately from the folder path, from the parts URL plus
                // "/styles/" and the style name.
                url_now_style = PrefTool.url_dir_parts + "/styles/" + inName;
                html_main = LoadStyle("main.html");
                html_item = LoadStyle("item.html");
                html_caption = LoadStyle("caption.html");
            }
            else
            {
                string[] styles = GetStyles();

                if (styles.Length > 0)
                {
                    // The assignment inside the argument saves the fallback name into
                    // PrefTool.main_browser_style_path and also passes it to the recursive call.
                    // That name comes from an existing directory listing, so the recursion
                    // normally ends in the first branch. The error sound plays after the fallback
                    // style has loaded.
                    SetStyle(PrefTool.main_browser_style_path = styles[0]);
                    Win32api.SoundError();
                }
                else
                {
                    // With no usable style at all, rendering cannot go on, so the caller receives
                    // an exception.
                    throw new Exception("スタイルファイルが見つかりません");
                }
            }
        }


        /// <summary>
        /// 組み込まれているスタイル名の一覧を取得する
        /// </summary>
        /// <returns></returns>
        public string[] GetStyles()
        {
            List<string> list = new List<string>();
            string name;

            // Each subfolder of the styles directory is a style. Folders whose name starts with
            // "_" are skipped, so a folder such as _common never appears as a choice. The result
            // follows the order of Directory.GetDirectories, and that order decides the fallback
            // in SetStyle.
            foreach (var _path in Directory.GetDirectories(PrefTool.path_dir_styles))
            {
                name = Path.GetFileName(_path);

                if (!name.StartsWith("_"))
                {
                    list.Add(Path.GetFileName(name));
                }
            }

            return list.ToArray();
        }



        /// <summary>
        /// スタイルファイルを読み込む
        /// 
        /// 　優先順でそれぞれのスタイルフォルダを探し、
        /// 　見つからなかった場合は _common を探す
        /// 
        /// </summary>
        /// <param name="inName"></param>
        /// <returns></returns>
        public string LoadStyle(string inName)
        {
            // A file is looked up in the active style folder first. If it is not there,
            // PrefTool.path_dir_templates is used, so a style only needs to contain the files it
            // changes.
            string path = Path.Combine(path_now_style, inName);

            if (!File.Exists(path))
            {
                path = Path.Combine(PrefTool.path_dir_templates, inName);
            }

            // Empty content is treated like a missing file. The caller then gets a visible "Not
            // Found" block naming the last path tried, not an empty template.
            string input = FileTool.LoadFile(path);

            if (input.Length > 0)
            {
                // Includes are expanded first and @@name@@ tokens afterwards over the whole
                // result, so tokens inside included files are replaced too.
                return ReplacePathUrlEnvironments(LoadStyle(input, 0));
            }
            else
            {
                return NotFoundPath(path);
            }
        }



        /// <summary>
        /// 指定したファイルを埋め込む
        /// </summary>
        /// <param name="input"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        private string LoadStyle(string input, int level)
        {
            // Replaces each $$path$$ with that file's text, recursively; level counts the depth.
            // The starting text is level 0 and a directly included file is level 1. A file reached
            // through five nested includes becomes the message block below instead of its own
            // text, which also ends include loops.
            if (level < 5)
            {
                // The . does not cross line breaks, so only a $$...$$ pair on one line counts as
                // an include. A line holding just $$, as used to open a math block, is left alone.
                Regex rex = new Regex(@"\$\$(.+?)\$\$");

                return rex.Replace(input, m =>
                {
                    // The path between the markers may itself use @@name@@ tokens, for example
                    // $$@@path_parts@@/header.html$$.
                    string path = ReplacePathUrlEnvironments(m.Groups[1].Value);
                    string included = FileTool.LoadFile(path);

                    // An empty included file is also reported as not found, naming the expanded
                    // path.
                    return included.Length > 0 ? LoadStyle(included, level + 1) : NotFoundPath(path);

                });
            }
            else
            {
                // The 8< and >8 lines make Wiki2Html show this message as a preformatted block
                // when it ends up in diary content.
                return "\r\n8<\r\nCan not include over 5 levels nesting !\r\n>8\r\n";
            }
        }

        /// <summary>
        /// Uses the same 8&lt; ... &gt;8 wrapping, so the missing path is shown literally and is
        /// not read as markup.
        /// </summary>
        private string NotFoundPath(string path)
        {
            return "\r\n8<\r\nNot Found:\r\n" + path + "\r\n>8\r\n";
        }



        /// <summary>
        /// テキスト内でパスやURLが指定されているタグを置換する
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string ReplacePathUrlEnvironments(string text)
        {
            // @@name@@ tokens are matched within one line and compared in lower case, so
            // @@URL_USER@@ works too. An unknown name keeps the whole token, markers included.
            Regex rex = new Regex("@@(.+?)@@");

            return rex.Replace(text, (Match m) =>
            {
                // The style values are the ones set by the last SetStyle; the others come from
                // PrefTool at the time of the call.
                switch (m.Groups[1].Value.ToLower())
                {
                    case "path_parts":
                        return PrefTool.path_dir_parts;
                    case "url_parts":
                        return PrefTool.url_dir_parts;
                    case "path_now_style":
                        return path_now_style;
                    case "url_now_style":
                        return url_now_style;
                    case "name_now_style":
                        return PrefTool.main_browser_style_path;
                    case "path_user":
                        return PrefTool.path_dir_user;
                    case "url_user":
                        return PrefTool.url_dir_user;
                    default:
                        return m.Value;
                }
            });
        }



        /// <summary>
        /// 最終的なHTMLを作る
        /// </summary>
        /// <param name="inDiaries"></param>
        /// <returns></returns>
        public string CreateHtml(Diary[] inDiaries, DisplayData inData)
        {
            // Matches {{name}} tokens within one line. The same regex is reused for the item
            // template, so both levels share one token syntax.
            Regex rex_env = new Regex(@"\{\{(.+?)\}\}");
            // Matches item tokens such as {{holiday:...}} or {{annual:...}}. They carry an HTML
            // fragment after the colon that is shown only on such days.
            Regex rex_hday = new Regex("^(annual|holiday):", RegexOptions.IgnoreCase);
            // Inside that fragment, $$ or %name% is replaced by the converted day name.
            Regex rex_hname = new Regex(@"(\$\$|%name%)", RegexOptions.IgnoreCase);
            // "outline close" is listed before "outline" so that the longer command wins for
            // {{outline close}}. Whatever follows the command word is passed on as its arguments.
            Regex rex_listhtml_command = new Regex("^(index|outline close|outline|list|search|caption|recent|remind|tagcloud)", RegexOptions.IgnoreCase);

            // Per-page state starts fresh: the outlines collected by this render, the script flags
            // and the id counter.
            all_outlines = new List<string>();
            ResetJSFlag();

            // JavaScriptSwitch runs last because the flags are known only after every diary has
            // been converted.
            return JavaScriptSwitch(rex_env.Replace(html_main, m =>
            {
                Match m3;
                string text = m.Groups[1].Value;

                switch (text)
                {
                    // Each diary becomes one copy of the item template. i is the diary's
                    // zero-based position and feeds the page, edit, delete, copy and bookmark
                    // links.
                    case "items": //------------------------------------------------

                        StringBuilder sb = new StringBuilder();
                        int i = 0;
                        Regex rex_srch = null;
                        string d_template = null;

                        // Search and tag modes prepare a regex for highlighting matches. 見出し and
                        // メディア modes switch to the caption template.
                        switch (inData.mode)
                        {
                            case DispMode.検索:
                                rex_srch = RegexTool.CombineRegex(inData);
                                break;
                            case DispMode.タグ:
                                rex_srch = RegexTool.CreateRegex(Constants.TagTag(inData.keyword), "i");
                                break;
                            case DispMode.見出し:
                            case DispMode.メディア:
                                d_template = html_caption;
                                break;
                            default:
                                break;
                        }

                        // All other modes use the item template.
                        d_template = d_template != null ? d_template : html_item;

                        foreach (var _diary in inDiaries)
                        {
                            Diary theDiary = _diary;
                            bool b_holiday, b_annual;
                            string name_holiday, name_annual, d_class;

                            // Holiday and annual-day names are looked up once per diary and reused
                            // by every holiday: or annual: token in the template.
                            b_holiday = HolidayTool.IsHoliday(theDiary.DATE, out name_holiday);
                            b_annual = mDB.IsAnnualDay(theDiary.DATE, out name_annual);
                            d_class = GetDayClass(theDiary.DATE, b_holiday);

                            sb.AppendLine(rex_env.Replace(d_template, m2 =>
                            {
                                text = m2.Groups[1].Value;

                                switch (text)
                                {
                                    case "date":
                                        return theDiary.DATE_STD;
                                    case "changed":
                                        return theDiary.EDIT_STD;
                                    case "year":
                                        return theDiary.DATE.Year.ToString();
                                    case "month":
                                        return theDiary.DATE.Month.ToString();
                                    case "day":
                                        return theDiary.DATE.Day.ToString();
                                    case "day_of_week":
                                        return d_class; ;
                                    case "id":
                                        return theDiary.ID.ToString();
                                    case "page":
                                        // Example: for the third diary i is 2, so {{page}} becomes
                                        // the CgiString URL ending in ?page=2.
                                        return CgiString("page", i);
                                    case "edit":
                                        return CgiString("edit", i);
                                    case "delete":
                                        return CgiString("del", i);
                                    // {{copy}} and {{inner}} produce the same copy link.
                                    case "copy":
                                    case "inner":
                                        return CgiString("copy", i);
                                    case "bookmark":
                                        return CgiString("bookmark", i);
                                    // In 見出し mode the text is reduced to the headings matching the
                                    // keyword; in メディア mode, to its media tokens. Includes are
                                    // then expanded and the wiki is converted with numbering and
                                    // outline collection on. That conversion adds this diary's
                                    // single all_outlines entry.
                                    case "content":

                                        switch (inData.mode)
                                        {
                                            case DispMode.見出し:
                                                text = GetCaptions(theDiary.CONTENT, inData.keyword, Constants.NLSPC);
                                                break;
                                            case DispMode.メディア:
                                                text = GetMedias(theDiary.CONTENT);
                                                break;
                                            default:
                                                text = theDiary.CONTENT;
                                                break;
                                        }

                                        text = Wiki2Html(LoadStyle(text, 0), theDiary, false, true);

                                        // Highlighting runs on the finished HTML so that tags can
                                        // be skipped. It applies only in search and tag modes,
                                        // where rex_srch was built.
                                        if (text.Length > 0 && rex_srch != null)
                                        {
                                            text = SearchHighlight(text, rex_srch, inData.mode);
                                        }

                                        return text;

                                }

                                // Remaining names are checked for the holiday: or annual: prefix.
                                // Example: "{{holiday:<em>%name%</em>}}" on a holiday yields the
                                // holiday name, converted by Wiki2Html, inside <em>.
                                m3 = rex_hday.Match(text);

                                if (m3.Success)
                                {
                                    switch (m3.Groups[1].Value)
                                    {
                                        case "annual":
                                            if (b_annual)
                                            {
                                                return rex_hname.Replace(text.Substring(m3.Length), Wiki2Html(name_annual, theDiary, false, false));
                                            }
                                            break;
                                        case "holiday":
                                            if (b_holiday)
                                            {
                                                return rex_hname.Replace(text.Substring(m3.Length), Wiki2Html(name_holiday, theDiary, false, false));
                                            }
                                            break;
                                    }

                                    // On a day that is not a holiday or annual day, a prefixed
                                    // token yields Constants.NLSPC instead of its fragment.
                                    return Constants.NLSPC;
                                }

                                // Unknown item tokens are left in the output unchanged.
                                return m2.Value;
                            }));

                            // Advances the position only after the template is filled, so all
                            // tokens of one diary share the same i.
                            i++;
                        }

                        // Trims the trailing line break left by AppendLine.
                        return sb.ToString().Trim();

                    case "calendar":

                        // The mini calendar is built from the same diaries shown on the page.
                        return MiniCalendar(inDiaries);

                    case "prev":

                        // With no diaries, or when the handler refuses, Constants.HIDE is emitted
                        // instead of a link. Length is tested first, so the handler never receives
                        // an empty array.
                        if (inDiaries.Length == 0 || !EnableNaviPrev.Invoke(inDiaries, inData))
                        {
                            return Constants.HIDE;
                        }
                        else
                        {
                            return CgiString("go", "prev");
                        }

                    case "next":

                        if (inDiaries.Length == 0 || !EnableNaviNext.Invoke(inDiaries, inData))
                        {
                            return Constants.HIDE;
                        }
                        else
                        {
                            return CgiString("go", "next");
                        }

                    case "first":
                    case "last":

                        // First and last links are offered whenever the diaries table has any
                        // record, whatever the current page shows.
                        if (!mDB.HasRecords("diaries"))
                        {
                            return Constants.HIDE;
                        }
                        else
                        {
                            return CgiString("go", text);
                        }

                    case "today":

                        // The today link is always offered.
                        return CgiString("go", text);

                    case "title":

                        return GetWindowTitle(inDiaries, inData);

                    case "tagcloud_info":

                        // Reports the scaling mode, the configured range and the scale from the
                        // last tag cloud. Example: max 200, min 80 and scale 10 give "Linear,
                        // R=200-80, S=10.00".
                        text = DefTool.browser_tagcloud_options_type == (int)CloudType.Linear ? "Linear" : "Logarithm";

                        return string.Format("{0}, R={1}-{2}, S={3:0.00}", text, DefTool.browser_tagcloud_options_max, DefTool.browser_tagcloud_options_min, cloud_scale);

                    default:

                        // Other tokens are list commands. Example: {{recent -5}} leaves " -5"
                        // after the command word. That becomes " -e  -5", which selects edit-time
                        // order and passes 5 to mDB.ListupDiary.
                        m3 = rex_listhtml_command.Match(text);

                        if (m3.Success)
                        {
                            // The arguments are what remains after the command word, including its
                            // leading space.
                            text = text.Substring(m3.Length);
                            string cmd = m3.Value.ToLower();

                            switch (cmd)
                            {
                                case "index":
                                    return ListIndexTag(inDiaries, false);
                                case "outline":
                                case "outline close":
                                    // The index is built with outlines, each taken from
                                    // all_outlines by diary position. "outline close" adds the
                                    // close_start class.
                                    return CreateOutline(ListIndexTag(inDiaries, true), "outline_sidebar", cmd == "outline close");
                                case "caption":
                                    // caption, search, recent and remind are shorthands: they
                                    // prepend the matching option and then run as {{list}}. The
                                    // leading space matters because ListHtmlByArgs only recognises
                                    // options preceded by " -".
                                    text = " -c " + text;
                                    goto case "list";
                                case "search":
                                    text = " -s " + text;
                                    goto case "list";
                                case "recent":
                                    text = " -e " + text;
                                    goto case "list";
                                case "remind":
                                    text = " -m " + text;
                                    goto case "list";
                                case "list":
                                    return ListHtmlByArgs(text);

                                case "tagcloud":
                                    // The rest of the token is the argument for GetTagCloud, for
                                    // example {{tagcloud 2}}.
                                    return GetTagCloud(text);

                            }
                        }

                        // Any other token stays in the page as literal text.
                        return m.Value;
                }
            }));
        }



        /// <summary>
        /// 見つけた名称の変換LABELを再帰的に置換
        /// </summary>
        /// <param name="content"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public string CreateHtml(string content, string template, string title)
        {
            // Renders one wiki text, with no diary, into the given template, so heading ids carry
            // no date. {{outline}} uses all_outlines[0], which is filled only once {{content}} has
            // been converted, so it must come later in the template. Otherwise the list is still
            // empty and the token is kept.
            string arg;
            Regex rex_env = new Regex(@"\{\{(.+?)\}\}");

            all_outlines = new List<string>();
            ResetJSFlag();

            string text = JavaScriptSwitch(rex_env.Replace(template, m =>
            {
                switch (arg = m.Groups[1].Value)
                {
                    case "title":
                        return title;
                    case "content":
                        // Includes are expanded and the text is converted with outline collection
                        // on, which adds exactly one all_outlines entry.
                        return Wiki2Html(LoadStyle(content, 0), null, false, true);
                    case "outline":
                    case "outline close":

                        if (all_outlines.Count > 0)
                        {
                            return CreateOutline(all_outlines[0], "outline_export", arg == "outline close");
                        }
                        else
                        {
                            goto default;
                        }
                    default:
                        return m.Value;
                }
            }));

            // The list is dropped after the render. Any Wiki2Html call with outlines on needs a
            // CreateHtml run to recreate it first.
            all_outlines.Clear();
            all_outlines = null;

            return text;
        }


        /// <summary>
        /// Called at the start of each page render.
        /// </summary>
        private void ResetJSFlag()
        {
            has_hljs = has_cbox = has_mathj = has_plotly = false;
            user_id = 0;
        }

        private string JavaScriptSwitch(string text)
        {
            // A template section [[hljs ...]] (likewise cbox, mathj or plotly) is replaced by its
            // inner text when its flag is set and removed entirely otherwise. Singleline lets a
            // section span several lines, for example a block of script tags.
            Regex rex_scr = new Regex(@"\[\[(hljs|cbox|mathj|plotly)\s+(.+?)\]\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            return rex_scr.Replace(text, m =>
            {
                switch (m.Groups[1].Value)
                {
                    case "hljs":
                        return has_hljs ? m.Groups[2].Value : string.Empty;
                    case "cbox":
                        return has_cbox ? m.Groups[2].Value : string.Empty;
                    case "mathj":
                        return has_mathj ? m.Groups[2].Value : string.Empty;
                    case "plotly":
                        return has_plotly ? m.Groups[2].Value : string.Empty;
                    default:
                        return m.Value;
                }
            });
        }


        /// <summary>
        /// 見出しを取得
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private string GetCaptions(string content, string tag, string head)
        {
            // Extracts the headings that match the tag pattern, Constants.PTN_CAPT with the tag
            // inserted. With an empty head, each match is followed by its body lines until the
            // next top-level heading. With a head, only the heading lines are returned, each
            // prefixed by head; ListDateTag uses "::" this way.
            StringBuilder sb = new StringBuilder();
            Regex rex_p = RegexTool.CreateRegex(string.Format(Constants.PTN_CAPT, tag)); ;
            // These lines end a capture: [word], exactly four "!" or a single "#" at the start.
            // They are the forms Wiki2Html turns into level-1 headings.
            Regex rex_e = new Regex(@"^(\[\w+\]|!!!!(?!!)|#(?!#))");

            bool b_capture = false;

            // n_pre counts 8< ... >8 nesting and n_blq counts 6< ... >9 blockquote nesting. n_pblq
            // is the blockquote depth where the current capture began, or -1 when none. Headings
            // are only tested at that depth, and closing that blockquote ends the capture.
            int n_pre = 0, n_blq = 0, n_pblq = -1;

            using (StringReader reader = new StringReader(content))
            {
                string text;

                while ((text = reader.ReadLine()) != null)
                {
                    // Lines are trimmed before testing and appending, so captured text loses its
                    // indentation.
                    text = text.Trim();

                    switch (text)
                    {
                        // Preformatted sections are not tested for headings, but their lines are
                        // still copied while a capture runs.
                        case "8<":
                            n_pre++;
                            break;
                        case ">8":
                            n_pre--;
                            break;
                        default:
                            if (n_pre == 0)
                            {
                                switch (text)
                                {
                                    case "6<":
                                        n_blq++;
                                        break;
                                    // The >9 line that closes the capture's blockquote is not
                                    // copied, because the flag is cleared before the append below.
                                    case ">9":

                                        if (b_capture && n_pblq == n_blq)
                                        {
                                            n_pblq = -1;
                                            b_capture = false;
                                        }

                                        n_blq--;
                                        break;
                                    default:

                                        if (n_pblq == -1 || n_pblq == n_blq)
                                        {
                                            if (rex_p.IsMatch(text))
                                            {
                                                n_pblq = n_blq;
                                                b_capture = true;

                                                // head goes in front of the heading line itself, and
                                                // the capture stops right after that line.
                                                if (head.Length > 0)
                                                {
                                                    sb.Append(head);
                                                }
                                            }
                                            else if (b_capture && rex_e.IsMatch(text))
                                            {
                                                b_capture = false;
                                            }
                                        }

                                        break;
                                }
                            }

                            break;
                    }

                    if (b_capture)
                    {
                        sb.AppendLine(text);

                        if (head.Length > 0)
                        {
                            b_capture = false;
                        }
                    }
                }
            }

            return sb.ToString();
        }




        private string GetMedias(string content)
        {
            // Collects the media tokens of a diary outside preformatted blocks, separated by
            // Constants.SPC, for the メディア view.
            StringBuilder sb = new StringBuilder();
            // Matches <<{...}, <<<{...}, >>{...} and >>>{...}. A } preceded by a backslash does
            // not end the token.
            Regex rex_media = new Regex(@"(<{2,3}|>{2,3})\{.+?(?<!\\)\}");
            // Float options, right or left with or without @f=, are cut out of each collected
            // token.
            Regex rex_float = new Regex(@"(,(@f=)?(right|left)|(@f=)?(right|left),)", RegexOptions.IgnoreCase);
            Match m1;

            using (StringReader reader = new StringReader(content))
            {
                int n_pre = 0;
                string text;

                while ((text = reader.ReadLine()) != null)
                {
                    text = text.Trim();

                    // Marker lines and lines inside 8< ... >8 are skipped with continue, so m1 is
                    // read only after a fresh match.
                    switch (text)
                    {
                        case "8<":
                            n_pre++;
                            continue;
                        case ">8":
                            n_pre--;
                            continue;
                        default:
                            if (n_pre != 0)
                            {
                                continue;
                            }
                            else
                            {
                                m1 = rex_media.Match(text);
                            }

                            break;
                    }

                    // Every token on the line is appended, not only the first one.
                    while (m1.Success)
                    {
                        sb.Append(rex_float.Replace(m1.Value, m2 =>
                        {
                            return m2.Groups[3].Captures.Count > 0 ? "," : "";
                        }));

                        sb.Append(Constants.SPC);
                        m1 = m1.NextMatch();
                    }
                }
            }

            return sb.ToString();
        }



        /// <summary>
        /// 検索結果ページ内のミニカレンダー
        /// </summary>
        /// <param name="inDiaries"></param>
        /// <returns></returns>
        private string MiniCalendar(Diary[] inDiaries)
        {
            // Builds a row of day links for the listed diaries. It walks the array from its end to
            // its start and labels the month whenever it changes between consecutive shown days;
            // the year is not compared.
            StringBuilder sb = new StringBuilder();

            sb.Append("&nbsp;");

            if (inDiaries.Length != 0)
            {
                int last_index, top_index;
                int month = -1;

                last_index = top_index = -1;

                // With more than ten diaries, only five at each end are shown. Example with 12:
                // indices 11 to 7 are shown, 6 becomes the ellipsis, 5 is skipped and 4 to 0 are
                // shown. With ten or fewer, both markers stay -1; no index equals -1 and n >= -1
                // always holds, so all are shown.
                if (inDiaries.Length > 10)
                {
                    last_index = inDiaries.Length - 6;
                    top_index = 5;
                }

                for (int n = inDiaries.Length - 1; n >= 0; n--)
                {
                    if (n == last_index)
                    {
                        sb.Append("…&nbsp;");
                    }
                    else if (n >= last_index || n < top_index)
                    {
                        Diary theDiary = inDiaries[n];

                        // month starts at -1, so the first shown day always gets a month label.
                        if (theDiary.DATE.Month != month)
                        {
                            sb.Append(string.Format("<span class=\"month\">{0}月</span>&nbsp;", theDiary.DATE.Month));
                        }

                        sb.Append(CalendarDateLink(theDiary));
                        month = theDiary.DATE.Month;
                    }
                }
            }

            return sb.ToString();
        }



        private string CalendarDateLink(Diary inDiary)
        {
            // Links by diary id. The title shows the standard date, and the link text is the day
            // number in a span classed by GetDayClass.
            return "<a href=\"" + CgiString("jump", inDiary.ID) + "\" title=\"" + inDiary.DATE_STD + "\">" + SpanDateTag(inDiary.DATE.Day.ToString(), inDiary.DATE) + "</a>&nbsp;";
        }



        /// <summary>
        /// 日付のクラス名を取得
        /// </summary>
        /// <param name="inDate"></param>
        /// <returns></returns>
        private string GetDayClass(DateTime inDate)
        {
            return GetDayClass(inDate, HolidayTool.IsHoliday(inDate));
        }

        private string GetDayClass(DateTime inDate, bool b_holiday)
        {
            // A holiday wins over the weekday. Saturday and Sunday give "saturday" and "sunday"
            // from the enum names; all other days give "weekday".
            if (b_holiday)
            {
                return "holiday";
            }
            else
            {
                DayOfWeek w = inDate.DayOfWeek;

                if (w == DayOfWeek.Sunday || w == DayOfWeek.Saturday)
                {
                    return w.ToString().ToLower();
                }
                else
                {
                    return "weekday";
                }
            }
        }



        /// <summary>
        /// SPAN + 日付のクラス名を取得
        /// </summary>
        /// <param name="text"></param>
        /// <param name="inDate"></param>
        /// <returns></returns>
        private string SpanDateTag(string text, DateTime inDate)
        {
            // Classes the given text like a calendar day, checking holidays with the one-argument
            // IsHoliday.
            return "<span class=\"" + GetDayClass(inDate) + "\">" + text + "</span>";
        }



        /// <summary>
        /// プラウザのウインドウのタイトルを作る
        /// </summary>
        /// <param name="inDiaries"></param>
        /// <param name="inData"></param>
        /// <returns></returns>
        private string GetWindowTitle(Diary[] inDiaries, DisplayData inData)
        {
            // Builds "[mode][keyword] first - last" for the window title. The range uses DATE_MENU
            // of the first and last diary, a single date for one diary and "日記なし" for none.
            string mode = inData.mode.ToString();
            string key = Constants.NLSPC;

            switch (inData.mode)
            {
                case DispMode.検索:
                    // In search mode the keyword goes through ToolStripTool.Reduce with
                    // PrefTool.main_ts_history_length_srch before use.
                    key = ToolStripTool.Reduce(inData.keyword, PrefTool.main_ts_history_length_srch);
                    break;
                case DispMode.タグ:
                case DispMode.見出し:
                    key = inData.keyword;
                    break;
                default:
                    break;
            }

            // In 検索, タグ, 見出し and メディア modes, the mode gets ":逆順" or ":正順" from inData.reverse.
            if (inData.mode == DispMode.検索 || inData.mode == DispMode.タグ || inData.mode == DispMode.見出し || inData.mode == DispMode.メディア)
            {
                mode += ":" + (inData.reverse ? "逆順" : "正順");
            }

            string head;

            if (inDiaries.Length > 1)
            {
                head = inDiaries[0].DATE_MENU + " - " + inDiaries[inDiaries.Length - 1].DATE_MENU;
            }
            else if (inDiaries.Length == 1)
            {
                head = inDiaries[0].DATE_MENU;
            }
            else
            {
                head = "日記なし";
            }

            // The whole title is HTML-encoded, keyword included.
            return HttpUtility.HtmlEncode(key.Length > 0 ? "[" + mode + "][" + key + "] " + head : "[" + mode + "] " + head);
        }



        /// <summary>
        /// 一覧HTMLを引数から作る
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string ListHtmlByArgs(string args)
        {
            // Parses a list command such as " -t travel -5 -r". -s, -t, -c, -e and -m pick the
            // mode, and the last one wins. -df and -dt choose the link style, -r reverses the
            // finished list, -a requests ascending order and -N sets the count. The text left
            // after removing options is the keyword.
            string mode = Constants.NLSPC;
            int page = -1;
            bool b_reverse = false;
            bool b_ascending = false;

            // Each option must be preceded by a space and a hyphen. This is why CreateHtml
            // prepends " -e " and similar options.
            Regex rex_arg = new Regex(" -(df|dt|s|t|c|e|m|r|a|\\d+)", RegexOptions.IgnoreCase);
            Match m = rex_arg.Match(args);
            string opt;
            string style = Constants.NLSPC;

            while (m.Success)
            {
                switch (opt = m.Groups[1].Value.ToLower())
                {
                    case "df":
                        style = "+";
                        break;
                    case "dt":
                        style = "-";
                        break;
                    case "s":
                    case "t":
                    case "c":
                    case "e":
                    case "m":
                        mode = opt;
                        break;
                    case "r":
                        b_reverse = true;
                        break;
                    case "a":
                        b_ascending = true;
                        break;
                    default:
                        // A number too large for int fails TryParse and leaves 0. Since 0 is not
                        // below 0, the default count is then not applied.
                        int.TryParse(opt, out page);
                        break;
                }

                m = m.NextMatch();
            }

            // Default counts are 3 days for -m and 10 diaries otherwise.
            if (page < 0)
            {
                page = mode == "m" ? 3 : 10; ;
            }

            if (mode.Length > 0)
            {
                // -m lists the holidays and annual days among the next page days, starting today.
                // They are written as a wiki definition list and converted by Wiki2Html.
                if (mode == "m")
                {
                    List<string> list = new List<string>();
                    StringBuilder sb;
                    DateTime today = DateTime.Today, date;
                    string name_holiday, name_annual;
                    bool is_holiday, is_annual;

                    // Example: page 3 checks today, tomorrow and the day after. A holiday tomorrow
                    // gives ":" plus the link Constants.InnerLinkTag builds from 明日, the style and
                    // the date, then "::" plus the holiday name.
                    for (int i = 0; i < page; i++)
                    {
                        date = today.AddDays(i);

                        is_holiday = HolidayTool.IsHoliday(date, out name_holiday);
                        is_annual = mDB.IsAnnualDay(date, out name_annual);

                        if (is_holiday || is_annual)
                        {
                            sb = new StringBuilder();
                            sb.Append(":");
                            // When a day is both a holiday and an annual day, both names go on the
                            // same "::" line, separated by Constants.SPCW.
                            sb.AppendLine(Constants.InnerLinkTag(NumberOfDaysString(i, false), style, date));

                            sb.Append(":");
                            sb.Append(":");

                            if (is_holiday)
                            {
                                sb.Append(name_holiday);
                            }

                            if (is_holiday && is_annual)
                            {
                                sb.Append(Constants.SPCW);
                            }

                            if (is_annual)
                            {
                                sb.Append(name_annual);
                            }

                            sb.AppendLine();

                            list.Add(sb.ToString());
                        }
                    }

                    if (list.Count == 0)
                    {
                        return Constants.NLSPC;
                    }
                    else
                    {
                        // Without -r the entries are reversed, so the farthest day comes first.
                        // With -r they stay nearest first.
                        if (!b_reverse && list.Count > 1)
                        {
                            list.Reverse();
                        }

                        // The outline flag is off, so this list adds nothing to all_outlines.
                        return Wiki2Html(string.Join(Constants.NLSPC, list).Trim(), null, false, false);

                    }
                }
                else
                {
                    DisplayData dispArg = new DisplayData();

                    // Options are stripped from the arguments and the remainder becomes the
                    // keyword. -a lands in dispArg.reverse.
                    dispArg.keyword = rex_arg.Replace(args, Constants.NLSPC).Trim();
                    dispArg.reverse = b_ascending;

                    // Tag keywords are lower-cased. -e skips keyword parsing and orders by edit
                    // time, descending unless -a is given.
                    switch (mode)
                    {
                        case "s":
                            dispArg.mode = DispMode.検索;
                            break;
                        case "t":
                            dispArg.mode = DispMode.タグ;
                            dispArg.keyword = dispArg.keyword.ToLower();
                            break;
                        case "c":
                            dispArg.mode = DispMode.見出し;
                            break;
                        case "*":
                            break;
                        case "e":
                            dispArg.query = "order by edit " + (b_ascending ? "asc" : "desc");
                            break;
                    }

                    // For modes other than -e, the keyword is turned into a query only when
                    // RegexTool.ParseSearchText accepts it.
                    if (mode != "e" && RegexTool.ParseSearchText(dispArg))
                    {
                        RegexTool.CreateQuery(dispArg);
                    }

                    // Without a resulting query nothing is fetched, and the error text below is
                    // returned.
                    if (dispArg.query.Length > 0)
                    {
                        var _diaries = mDB.ListupDiary(dispArg, page);
                        if (b_reverse)
                        {
                            // -r flips the fetched order here, after the database sort chosen by
                            // -a.
                            Array.Reverse(_diaries);
                        }

                        if (_diaries.Length == 0)
                        {
                            return Constants.NLSPC;
                        }



                        // In caption mode the keyword is passed on as the tag, so each entry also
                        // lists its matching headings.
                        return ListDateTag(_diaries, mode == "c" ? dispArg.keyword : Constants.NLSPC, style);
                    }
                }
            }

            // Reached when no mode option was given or no query came out of the keyword. The raw
            // arguments are shown in bold.
            return "<b>エラー：" + args + "</b>";
        }


        private string NumberOfDaysString(int n, bool html)
        {
            string text, @class;

            // Offsets from today of -1 to 2 have a word and a CSS class; other offsets have
            // neither.
            switch (n)
            {
                case -1:
                    text = "昨日";
                    @class = "yesterday";
                    break;
                case 0:
                    text = "今日";
                    @class = "today";
                    break;
                case 1:
                    text = "明日";
                    @class = "tomorrow";
                    break;
                case 2:
                    text = "明後日";
                    @class = "the_day_after_tomorrow";
                    break;
                default:
                    text = @class = Constants.NLSPC;
                    break;
            }

            // Example: n = 1 with html true gives <span class="tomorrow">明日</span>; with html
            // false, just 明日.
            return html && text.Length > 0 ? "<span class=\"" + @class + "\">" + text + "</span>" : text;
        }

        /// <summary>
        /// リストのHTMLを取得する
        /// </summary>
        /// <param name="diaries"></param>
        /// <returns></returns>
        private string ListDateTag(Diary[] diaries, string tag, string fromto)
        {
            // With a tag, each diary becomes a ":" term followed by its matching headings as "::"
            // definitions; without one, each becomes a "*" bullet. The wiki lines are converted
            // directly by CreateDefineHtml or CreateListHtml, not through Wiki2Html.
            StringBuilder sb = new StringBuilder();
            bool b_tag = tag.Length > 0;
            string item_type = b_tag ? ":" : "*";
            DateTime today = DateTime.Today;

            foreach (var _diary in diaries)
            {
                // Each line is the inner date link plus the relative-day span; a diary dated
                // tomorrow, for example, gets the 明日 span.
                sb.AppendLine(
                    (
                        item_type
                        + Constants.InnerLinkTag(Constants.NLSPC, fromto, _diary.DATE)
                        + " "
                        + NumberOfDaysString((_diary.DATE - today).Days, true)
                    )
                    .Trim()
                );

                // GetCaptions here returns only the heading lines, each already prefixed with
                // "::".
                if (b_tag)
                {
                    sb.Append(GetCaptions(_diary.CONTENT, tag, "::"));
                }
            }

            if (sb.Length > 0)
            {
                if (b_tag)
                {
                    // Both converters get no diary, so tag links inside carry no date suffix.
                    return CreateDefineHtml(sb.ToString(), null);
                }
                else
                {
                    return CreateListHtml(sb.ToString(), null);
                }
            }

            return string.Empty;
        }



        private string ListIndexTag(Diary[] diaries, bool b_outline)
        {
            StringBuilder sb = new StringBuilder(), sb_comments;
            string text;
            bool b_pre;

            int n = 0;
            DateTime today = DateTime.Today;

            foreach (var _diary in diaries)
            {
                // Each diary becomes an li that links to the anchor #pn{ID}, with a date tooltip,
                // the date text and the relative-day word.
                text = LinkString("#pn" + _diary.ID, " title=\"" + DateTooltip(_diary.DATE) + "\"", SpanDateTag(DefTool.ConvDateLink(_diary.DATE), _diary.DATE))
                        + (" " + NumberOfDaysString((_diary.DATE - today).Days, true)).TrimEnd();

                sb.AppendLine("<li>" + text);

                sb_comments = new StringBuilder();

                // Lines starting with /// outside preformatted blocks are collected as a nested
                // list of notes. The escaped forms 8((lt)) and ((gt))8 also open and close such
                // blocks.
                using (StringReader reader = new StringReader(_diary.CONTENT))
                {
                    b_pre = false;

                    while ((text = reader.ReadLine()) != null)
                    {
                        text = text.Trim();

                        if (text.StartsWith("8<") || text.StartsWith("8((lt))"))
                        {
                            b_pre = true;
                        }
                        else if (text.StartsWith(">8") || text.StartsWith("((gt))8"))
                        {
                            b_pre = false;
                        }
                        else if (!b_pre && text.StartsWith("///"))
                        {
                            // The text after /// goes into the li as it is, without inline
                            // conversion.
                            sb_comments.AppendLine(PairTag("li", text.Substring(3).Trim()));
                        }
                    }
                }

                if (sb_comments.Length > 0)
                {
                    sb.AppendLine(PairTag("ul", sb_comments.ToString()));
                }

                // all_outlines[n] must exist for every diary. That holds only when each diary's
                // content was converted once, with outlines on, earlier in the same render.
                if (b_outline)
                {
                    sb.AppendLine(all_outlines[n]);
                }

                n++;

                sb.AppendLine("</li>");
            }

            return PairTag("ul", sb.ToString());
        }




        /// <summary>
        /// タグクラウドのHTMLを作る
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private string GetTagCloud(string arg)
        {
            // The argument is passed to mDB.GetTagClouds. Values above 3, and text that does not
            // parse, become 0.
            int n = 0;

            if (int.TryParse(arg.Trim(), out n) && n > 3)
            {
                n = 0;
            }

            List<TagData> list = mDB.GetTagClouds(n);

            if (list.Count > 0)
            {
                int cmax = 0;
                // cmax is the highest count in the list and is used to fit the size range.
                list.ForEach(x => cmax = Math.Max(cmax, x.count));

                // A configured scale above 0 is used as it is. Otherwise a scale is derived when
                // the top count is at least 5; below that, the scale is 1.
                if (DefTool.browser_tagcloud_options_scale > 0)
                {
                    cloud_scale = DefTool.browser_tagcloud_options_scale;
                }
                else if (cmax >= 5)
                {
                    if (DefTool.browser_tagcloud_options_type == (int)CloudType.Linear)
                    {
                        // Linear mode spreads the size range over counts 1 to cmax. Example: max
                        // 200, min 80 and cmax 13 give 120 / 12 = 10, so a tag used 4 times gets
                        // 80 + 3 × 10 = 110%.
                        cloud_scale = (DefTool.browser_tagcloud_options_max - DefTool.browser_tagcloud_options_min) / (cmax - 1);
                    }
                    else
                    {
                        // Logarithmic mode spreads the range over 100 × log10(cmax). Example: max
                        // 200, min 80 and cmax 100 give 120 / 200 = 0.6, so a tag used 10 times
                        // gets 80 + 1 × 100 × 0.6 = 140%.
                        cloud_scale = (DefTool.browser_tagcloud_options_max - DefTool.browser_tagcloud_options_min) / (Math.Log10(cmax) * 100);
                    }
                }
                else
                {
                    cloud_scale = 1;
                }

                StringBuilder sb = new StringBuilder();
                double size;

                // Tags with a count of 0 are left out. Sizes are capped at the configured maximum
                // and truncated to a whole percent.
                foreach (var item in list)
                {
                    if (item.count != 0)
                    {
                        if (DefTool.browser_tagcloud_options_type == (int)CloudType.Linear)
                        {
                            size = Math.Min(DefTool.browser_tagcloud_options_max, DefTool.browser_tagcloud_options_min + (item.count - 1) * cloud_scale);
                        }
                        else
                        {
                            size = Math.Min(DefTool.browser_tagcloud_options_max, DefTool.browser_tagcloud_options_min + Math.Log10(item.count) * 100 * cloud_scale);
                        }

                        // The link is the tag URL with the URL-encoded name, and its title shows
                        // the use count.
                        sb.Append(LinkString(CgiString("tag", HttpUtility.UrlEncode(item.name)), string.Format(" title=\"{0}\" style=\"font-size:{1}%\"", item.count, (int)size), DefTool.ConvertLetter(item.name)));

                        sb.Append(" ");
                    }
                }

                return sb.ToString();
            }

            return string.Empty;
        }


        /// <summary>
        /// Webで通信できるURLか調べる
        /// </summary>
        /// <param name="inURL"></param>
        /// <returns></returns>
        private bool IsWebURL(string inURL)
        {
            // Any text containing a forward slash counts as a URL. Relative web paths qualify;
            // Windows paths with only backslashes do not.
            return inURL.Contains("/");
        }


        /// <summary>
        /// 正しい相対パスなどを含むURLを取得
        /// </summary>
        /// <param name="inPath"></param>
        /// <returns></returns>
        private string UrlString(string inPath)
        {
            // Drive paths such as C:\x\y.png become file URIs via Uri.AbsoluteUri.
            if (inPath.Contains(@":\"))
            {
                return new Uri(inPath).AbsoluteUri;
            }
            else
            {
                if (IsWebURL(inPath))
                {
                    if (inPath.StartsWith("tp://") || inPath.StartsWith("tps://"))
                    {
                        return "ht" + inPath;
                    }

                    if (inPath.StartsWith("ttp://") || inPath.StartsWith("ttps://"))
                    {
                        return "h" + inPath;
                    }
                }
            }

            return inPath;
        }


        /// <summary>
        /// 「http://valmelin/」形式の任意のURLを作る
        /// </summary>
        public static string CgiString(string inKey, object inValue)
        {
            // Builds a URL on a fixed pseudo host with one query pair; for example, ("go", "next")
            // ends in ?go=next. The value is inserted by string.Format without escaping, so
            // callers encode it where needed, as the tag links do with UrlEncode.
            return string.Format("http://valmelin/?{0}={1}", inKey, inValue);
        }



        /// <summary>
        /// 任意のキーワードをハイライト表示
        /// </summary>
        /// <param name="html"></param>
        /// <param name="rex_srch"></param>
        /// <returns></returns>
        private string SearchHighlight(string html, Regex rex_srch, DispMode mode)
        {
            // Every tag <...> is recorded as an inclusive index range. A search match that starts
            // or ends inside one of these ranges is left alone. Example: searching "div" in
            // <div>div</div> wraps only the middle one in <strong>.
            List<int[]> ranges = new List<int[]>();
            Regex rex_tag = new Regex(@"<.+?>");

            foreach (Match m in rex_tag.Matches(html))
            {
                ranges.Add(new int[] { m.Index, m.Index + m.Length - 1 });
            }

            // In tag mode, whole <pre> blocks are excluded as well.
            if (mode == DispMode.タグ)
            {
                Regex rex_pre = new Regex(@"<pre>.+?</pre>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

                foreach (Match m in rex_pre.Matches(html))
                {
                    ranges.Add(new int[] { m.Index, m.Index + m.Length - 1 });
                }
            }

            try
            {
                return rex_srch.Replace(html, m =>
                {
                    int start = m.Index;
                    int end = start + m.Length - 1;

                    if (ranges.Exists(x =>
                    {
                        return (start >= x[0] && start <= x[1]) || (end >= x[0] && end <= x[1]);
                    }))
                    {
                        return m.Value;
                    }
                    else
                    {
                        return PairTag("strong", m.Value);
                    }
                });
            }
            catch
            {
                // Any exception during replacement returns the unhighlighted HTML with a visible
                // notice appended.
                return html + "\r\n<div><mark>検索強調エラー発生</mark></div>";
            }
        }



        /// <summary>
        /// wiki形式のテキストを行ベースでHTMLに変換
        /// </summary>
        /// <param name="inWiki"></param>
        /// <returns></returns>
        private string Wiki2Html(string inWiki, Diary inDiary, bool b_blockquote, bool b_outline)
        {
            // Converts wiki text to HTML one line at a time. b_blockquote marks nested content
            // from blockquote, layout and div blocks; that content gets no paragraph numbers, ids
            // or outline entries. b_outline collects the headings into a list that replaces
            // ((outline)) markers and is added to all_outlines.
            StringBuilder sb = new StringBuilder();
            int level, prev_level, len;
            level = prev_level = len = 0;

            // serial[k] counts the headings at level k+1 since the last heading of a higher level.
            // The paragraph number is built from the first level entries.
            int[] serial = new int[7];
            string text, tag, attr, prg;
            char op;
            Match m, m1;
            StringBuilder sb_outline = null;

            // Nested calls pass b_outline false, so no list is created for them.
            if (b_outline && !b_blockquote)
            {
                sb_outline = new StringBuilder();
            }

            // Matches block openers, and the first character of ALL picks the handler. =, 6, 7, 8,
            // 0, d or p followed by "<" can carry arguments, each ending in "><": "8<js><wide><"
            // gives ARG1 "js" and ARG2 "wide". \[ and $$ start math, ---- makes a rule, and //
            // marks a comment line.
            Regex rex_op = new Regex(@"^\s*(?<ALL>[=6780dp]<((?<ARG1>.*?)><((?<ARG2>.*?)><)?)?|\\\[|\$\$|----|//)");
            // Matches heading, list, definition, table and quote starters. HEAD is the marker and
            // ARG the rest of the line.
            Regex rex_wk = new Regex(@"^\s*(?<HEAD>\[\w+?\]|!{1,4}|#{1,7}|(<){5,7}|:{1,2}|\*+|\++|\|{2,5}|""{2})(?<ARG>.*?)$");
            // Matches the trailing ">" characters of a <<<<<...>>>>> heading.
            Regex rex_gt = new Regex(@"(>){1,}$");
            // A line ending in ((brc)), ((nbr)) or ((brn)) handles its own break, so no <br /> is
            // added after it.
            Regex rex_brx = new Regex(@"\(\((brc|nbr|brn)\)\)$");


            using (StringReader reader = new StringReader(inWiki))
            {
                text = null;

                // text is non-null at the top of the loop when a list, definition, table or quote
                // helper stopped at a line it did not consume. That line is then processed next
                // instead of a new line being read.
                while (text != null || (text = reader.ReadLine()) != null)
                {
                    // Block helpers read their own lines from reader up to the closing marker, so
                    // the loop resumes after the block.
                    if ((m = rex_op.Match(text)).Success)
                    {
                        switch (op = m.Groups["ALL"].Value[0])
                        {
                            case '=':
                                // =<tag>< ... >= embeds raw lines, optionally inside the given
                                // tag.
                                sb.AppendLine(CreateRawHtml(reader, GetMatchValue(m, "ARG1")));
                                break;
                            case '6':
                                sb.AppendLine(CreateBlockQuote1Html(reader, inDiary, CreateClassStyleAttribute(GetMatchValue(m, "ARG1"))));
                                break;
                            case '0':
                                // Layout blocks default to the classes fb-container and fb-item.
                                // An argument starting with "/" drops the default class.
                                var arg1 = GetArg(m, "ARG1", "fb-container");
                                var arg2 = GetArg(m, "ARG2", "fb-item");
                                sb.AppendLine(Create12dimLayoutHtml(reader, inDiary, CreateClassStyleAttribute(arg1.text, arg1.klass), CreateClassStyleAttribute(arg2.text, arg2.klass)));
                                break;
                            case '7':
                            case '8':
                                // 7 and 8 both make a preformatted block. op is passed on so that
                                // 7 can add the copy button.
                                sb.AppendLine(CreatePreHtml(reader, op, GetMatchValue(m, "ARG1"), CreateClassStyleAttribute(GetMatchValue(m, "ARG2"))));
                                break;
                            case '\\':
                            case '$':
                                // The opening math line is kept as it is, followed by the rest of
                                // the block up to its closing mark.
                                sb.AppendLine(text);
                                sb.AppendLine(CreateMathJaxHtml(reader));
                                break;
                            case 'd':
                                sb.AppendLine(CreateGenericBlockHtml(reader, inDiary, CreateClassStyleAttribute(GetMatchValue(m, "ARG1"))));
                                break;
                            case 'p':
                                sb.AppendLine(CreatePlotlyHtml(reader, CreateClassStyleAttribute(GetMatchValue(m, "ARG1"))));
                                break;
                            case '-':
                                sb.AppendLine("<hr />");
                                break;
                            // // comment lines reach this branch and produce no output.
                            default:
                                break;
                        }

                        text = null;
                    }
                    else if ((m1 = rex_wk.Match(text)).Success)
                    {
                        switch (op = m1.Groups["HEAD"].Value[0])
                        {
                            // These helpers take the current line by ref and keep reading while
                            // lines match. continue skips the text = null below, so the first
                            // unmatched line is handled next.
                            case '*':
                            case '+':
                                sb.AppendLine(CreateListHtml(reader, ref text, inDiary));
                                continue;
                            case ':':
                                sb.AppendLine(CreateDefineHtml(reader, ref text, inDiary));
                                continue;
                            case '|':
                                sb.AppendLine(CreateTableHtml(reader, ref text, inDiary));
                                continue;
                            case '"':
                                sb.AppendLine(CreateBlockQuote2Html(reader, ref text, inDiary));
                                continue;

                            // A [word] line is a level-1 heading whose text keeps the brackets, so
                            // ConvertInline renders it as a tag link.
                            case '[':
                                level = 1;
                                text = m1.Groups["HEAD"].Value + m1.Groups["ARG"].Value;
                                break;
                            // The number of # is the level, from 1 to 7.
                            case '#':
                                level = m1.Groups["HEAD"].Length;
                                text = m1.Groups["ARG"].Value;
                                break;
                            // ! counts downward: "!!!!" is level 1 and "!" is level 4.
                            case '!':
                                level = 5 - m1.Groups["HEAD"].Length;
                                text = m1.Groups["ARG"].Value;
                                break;
                            // The number of < (5 to 7) is the level, and trailing > are removed.
                            // "<<<<<Notes>>>>>" is level 5 with text Notes.
                            case '<':
                                level = m1.Groups["HEAD"].Length;
                                Match m3 = rex_gt.Match(m1.Groups["ARG"].Value);
                                len = m3.Success ? m3.Length : 0;
                                text = m1.Groups["ARG"].Value.Substring(0, m1.Groups["ARG"].Length - len);
                                break;
                        }

                        // Level 7 still uses h6; the xh7 class below tells it apart.
                        tag = string.Format("h{0}", Math.Min(level, 6));

                        if (!b_blockquote)
                        {
                            // Deeper counters are reset when going back up. Example: "# A" gives
                            // 1, "## B" 1.1 and "## C" 1.2; "# D" gives 2 and zeroes serial[1].
                            // Jumping from level 1 straight to level 3 gives 1.0.1.
                            serial[level - 1]++;
                            if (level < prev_level)
                            {
                                for (int i = level; i < prev_level; i++) serial[i] = 0;
                            }
                        }

                        // One indent div is left open after each heading, so the number of open
                        // divs equals prev_level. A heading exactly one level deeper nests inside
                        // it, and skipped levels open extra divs. A heading at the same or a
                        // higher level closes prev_level - level + 1 divs: going from level 3 to
                        // level 1 closes three, and one opens again after the new heading.
                        if (level > prev_level + 1)
                        {
                            OpenIndent(sb, level - prev_level - 1);
                        }
                        else if (level <= prev_level)
                        {
                            CloseIndent(sb, prev_level - level + 1);
                        }

                        // Level-1 headings from ! or # get the class xh1a; those from [word] get
                        // xh1b.
                        if (level == 1)
                        {
                            attr = "xh1" + (op == '!' || op == '#' ? "a" : "b");
                            attr = " class=\"" + attr + "\"";
                        }
                        else if (level >= 7)
                        {
                            attr = string.Format(" class=\"xh{0}\"", level);
                        }
                        else
                        {
                            attr = string.Empty;
                        }

                        if (!b_blockquote)
                        {
                            // The id is p plus the paragraph number, with the diary's DATE_SQL and
                            // a dot in between when a diary is known. ConvertInline's section
                            // links build the same form.
                            prg = CreateParagraphNumber(serial, level);

                            attr += inDiary != null ? " id=\"p" + inDiary.DATE_SQL + "." + prg + "\"" : " id=\"p" + prg + "\"";

                            if (b_outline)
                            {
                                // Outline entries are wiki list items whose link text is the plain
                                // heading. Heading 1.2 adds "**[[Title|#p1.2]]". When converted
                                // with the diary, that link gets the date prefix in ConvertInline
                                // and so matches the heading id.
                                sb_outline.AppendLine(new string('*', level) + "[[" + ConvertToPlain(text) + "|#p" + prg + "]]");
                            }
                        }

                        sb.AppendLine(PairTag(tag, attr, ConvertInline(text, inDiary)));
                        OpenIndent(sb, 1);

                        prev_level = level;
                        text = null;
                    }
                    else
                    {
                        // Ordinary lines are trimmed and converted inline; an empty line becomes a
                        // lone <br />.
                        sb.Append(ConvertInline(text = text.Trim(), inDiary));
                        // A null from the conditional makes AppendLine add only a line break.
                        sb.AppendLine(rex_brx.IsMatch(text) ? null : "<br />");
                        text = null;
                    }
                }
            }

            // Closes the indent divs still open from the last heading.
            if (prev_level > 0)
            {
                CloseIndent(sb, prev_level);
            }

            text = sb.ToString().Trim();

            // The outline list is converted with the same diary, so its section links get the date
            // prefix that matches the heading ids.
            if (b_outline)
            {
                if (sb_outline.Length > 0)
                {
                    tag = CreateListHtml(sb_outline.ToString(), inDiary);
                    // Only the first kind of marker found is replaced, the open form taking
                    // precedence; string.Replace covers every occurrence of that kind.
                    if (text.Contains(Constants.OUTLINE))
                    {
                        text = text.Replace(Constants.OUTLINE, CreateOutline(tag, "outline_item", false));
                    }
                    else if (text.Contains(Constants.CLOSE_OUTLINE))
                    {
                        text = text.Replace(Constants.CLOSE_OUTLINE, CreateOutline(tag, "outline_item", true));
                    }
                }
                else
                {
                    // An empty entry is still added, so all_outlines keeps one entry per converted
                    // text.
                    tag = string.Empty;
                }

                all_outlines.Add(tag);
            }

            return text;
        }



        private string GetMatchValue(Match m, string arg)
        {
            // Returns empty when the group did not take part in the match.
            return m.Groups[arg].Success && m.Groups[arg].Value.Length > 0 ? m.Groups[arg].Value : string.Empty;
        }



        private (string text, string klass) GetArg(Match m, string name, string klass)
        {
            string text;

            // Example: "wide" with the default fb-item gives class "fb-item wide", while "/wide"
            // gives class " wide" without the default.
            if ((text = GetMatchValue(m, name)).StartsWith("/"))
            {
                text = text.Substring(1);
                klass = string.Empty;
            }

            return (text, klass);
        }



        private string ConvertToPlain(string input)
        {
            // Strips markup from a heading so it can serve as link text in the outline list. Media
            // tokens and break or space marks are removed, and font spans and links are reduced to
            // their visible text.
            Regex REX_MD = new Regex(@"(<){2,3}\{.+?(?<!\\)\}");
            Regex REX_SPC = new Regex(@"\(\((br|brc|nbr|spc)\)\)");
            Regex REX_FONT = new Regex(@"&font\(.+?(?<!\\)\)\{(.+?)(?<!\\)\}");
            Regex REX_LINK_INNER_I = new Regex(@"\[\[\[(.+?)(?<!\\)\|.+?\]\]\]");
            Regex REX_LINK_INNER = new Regex(@"\[\[(.+?)(?<!\\)\|.+?\]\]");
            Regex REX_LINK = new Regex(@"\[(.+?)(?<!\\)\|.+?\]");
            Regex REX_TAGLINK = new Regex(@"\[(\w+?)\]");
            // Matches inline decoration pairs (``, '' or ''', ;;;, ==, __, ^^, ~~) and
            // &font(...){...}. The loop below unwraps them until none are left, which also handles
            // nested decorations.
            Regex REX_INLINES = new Regex(@"((``|'{2,3}|;;;|==|__|\^\^|~~)(?<x>[^\2]+?)\2|&font\(.+?\)\{(?<x>.+?)\})", RegexOptions.IgnoreCase);

            Regex rex_vlp = new Regex(@"(?<!\\)\|");

            string text;

            // The removals run in a fixed order: three-bracket inner links are handled before
            // two-bracket ones, and those before single-bracket links, so the longer forms are not
            // cut by the shorter patterns.
            text = REX_MD.Replace(input, string.Empty);
            text = REX_SPC.Replace(text, string.Empty);
            text = REX_FONT.Replace(text, "$1");
            text = REX_LINK_INNER_I.Replace(text, "$1");
            text = REX_LINK_INNER.Replace(text, "$1");
            text = REX_LINK.Replace(text, "$1");
            // Tag links are written as ((lb))word((rb)), so in the outline list they show as
            // bracketed text and do not become tag links.
            text = REX_TAGLINK.Replace(text, "((lb))$1((rb))");

            while (REX_INLINES.IsMatch(text))
            {
                text = REX_INLINES.Replace(text, "${x}");
            }

            // An unescaped | is escaped because the text ends up inside [[...|...]], where a bare
            // | would split the link.
            text = rex_vlp.Replace(text, "\\|");

            return text;
        }



        /// <summary>
        /// 段落の番号を作る
        /// </summary>
        /// <param name="p"></param>
        /// <param name="depth"></param>
        /// <returns></returns>
        private string CreateParagraphNumber(int[] p, int depth)
        {
            // Example: counters {2, 0, 1} with depth 3 give "2.0.1".
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < depth; i++)
            {
                if (i != 0)
                {
                    sb.Append(".");
                }

                sb.Append(p[i].ToString());
            }

            return sb.ToString();
        }


        /// <summary>
        /// PREを作る
        /// </summary>
        /// <param name="inSR"></param>
        /// <param name="c"></param>
        /// <param name="lang"></param>
        /// <returns></returns>
        private string CreatePreHtml(StringReader inSR, char c, string lang, string attr)
        {
            // Reads the block body up to its matching close. Any 7< or 8< line inside raises the
            // level and any >7 or >8 lowers it. Nested markers are therefore kept as text, and a
            // 7< block may be closed by >8.
            StringBuilder theSB = new StringBuilder();
            int sl_level = 1;
            string text;

            Regex rex_sl_up = new Regex(@"^\s*[78]<");
            Regex rex_sl_dn = new Regex(@"^\s*>[78]");

            // Without a language, lines are trimmed; with one, indentation is kept for the code.
            bool b_esc = lang.Length == 0;

            while ((text = inSR.ReadLine()) != null)
            {
                // The inner marker lines themselves are copied into the body; only the final
                // closing line is left out.
                if (rex_sl_up.IsMatch(text))
                {
                    sl_level++;
                }
                else if (rex_sl_dn.IsMatch(text))
                {
                    if (--sl_level == 0)
                    {
                        break;
                    }
                }
                theSB.AppendLine(b_esc ? text.Trim() : text);
            }

            // The body is HTML-encoded, and "(" also becomes &#40;.
            text = HttpUtility.HtmlEncode(theSB.ToString()).Replace("(", "&#40;").Trim();

            b_esc = lang.Trim().Length > 0; ;
            if (b_esc)
            {
                has_hljs = true;
            }

            // With a language, the text goes into <code class="lang"> inside <pre>, and has_hljs
            // is set above; without one, it is plain <pre>.
            text = b_esc ? PairTag("pre", attr, PairTag("code", " class=\"" + lang + "\"", text)) : PairTag("pre", attr, text);

            // 7< blocks are wrapped in a div with a copy button.
            if (c == '7')
            {
                text = "<div class=\"pre-copy\"><button class=\"pre-copy-btn\">コピー</button>" + text + "</div>";
            }

            return text;
        }


        /// <summary>
        /// 生のHTMLを埋め込む
        /// </summary>
        /// <param name="inSR"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        private string CreateRawHtml(StringReader inSR, string tag)
        {
            // Copies lines, trimmed, until the first >= line; there is no nesting.
            StringBuilder theSB = new StringBuilder();
            string text;
            Regex rex_r = new Regex(@"^\s*>=");

            while ((text = inSR.ReadLine()) != null)
            {
                if (rex_r.IsMatch(text))
                {
                    break;
                }
                theSB.AppendLine(text.Trim());
            }

            text = theSB.ToString().Trim();

            // Example: "=<div><" wraps the lines in <div> with line breaks around them; with no
            // argument, the lines are returned bare.
            return tag.Length > 0 ? PairTag(tag, "\r\n" + text + "\r\n") : text;
        }


        /// <summary>
        /// BLOCKQUOTE 1を作る
        /// </summary>
        /// <param name="inSR"></param>
        /// <returns></returns>
        private string CreateBlockQuote1Html(StringReader inSR, Diary diary, string attr)
        {
            // Collects a 6< ... >9 blockquote body and counts nested 6< lines. Inner blockquotes
            // therefore stay in the text and are converted by the recursive Wiki2Html.
            StringBuilder theSB = new StringBuilder();
            int bq_level = 1;
            string text;

            Regex rex_bq_up = new Regex(@"^\s*6<");
            Regex rex_bq_dn = new Regex(@"^\s*>9");
            Regex rex_sl_up = new Regex(@"^\s*[78]<");
            Regex rex_sl_dn = new Regex(@"^\s*>[78]");

            bool b_esc = false;

            while ((text = inSR.ReadLine()) != null)
            {
                // Inside a preformatted section, between a 7< or 8< and a >7 or >8, blockquote
                // markers are not counted.
                if (!b_esc && rex_bq_up.IsMatch(text))
                {
                    bq_level++;
                }
                else if (!b_esc && rex_bq_dn.IsMatch(text))
                {
                    if (--bq_level == 0)
                    {
                        break;
                    }
                }

                // Unlike CreatePreHtml, this flag is not nested: the first >7 or >8 switches it
                // off.
                if (rex_sl_up.IsMatch(text))
                {
                    b_esc = true;
                }
                else if (rex_sl_dn.IsMatch(text))
                {
                    b_esc = false;
                }

                theSB.AppendLine(text);
            }

            // The nested content is converted with b_blockquote true, so its headings get no
            // numbers or ids.
            return PairTag("blockquote", attr, Wiki2Html(theSB.ToString(), diary, true, false));
        }


        /// <summary>
        /// BLOCKQUOTE 2を作る
        /// </summary>
        /// <param name="inSR"></param>
        /// <param name="line"></param>
        /// <returns></returns>
        private string CreateBlockQuote2Html(StringReader inSR, ref string line, Diary inDiary)
        {
            // Gathers consecutive lines starting with "" and strips that prefix; the first
            // non-matching line stays in line for the caller. ""a and ""b become a blockquote of a
            // and b. """"c leaves ""c inside, which becomes a nested quote.
            StringBuilder theSB = new StringBuilder();
            Regex rex_bq = new Regex("^\\s*(\"\")(.*?)$");
            Match m;

            // The first pass uses the line handed over by Wiki2Html; later passes read new lines.
            while (line != null || (line = inSR.ReadLine()) != null)
            {
                if ((m = rex_bq.Match(line)).Success)
                {
                    theSB.AppendLine(m.Groups[2].Value);
                    line = null;
                }
                else
                {
                    break;
                }
            }

            // No attribute is taken, and the content is converted as nested text without
            // numbering.
            return PairTag("blockquote", Wiki2Html(theSB.ToString(), inDiary, true, false));
        }


        /// <summary>
        /// 2段組のレイアウトを作る
        /// </summary>
        /// <param name="inSR"></param>
        /// <returns></returns>
        private string Create12dimLayoutHtml(StringReader inSR, Diary diary, string attr1, string _attr2)
        {
            // Splits a 0< ... >0 block into columns at top-level >< lines, and each column is
            // converted by Wiki2Html into a div. Example: 0<, A, ><.x><, B, >0 gives a
            // fb-container div holding a fb-item column with A and a "fb-item x" column with B.
            StringBuilder blocks = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            int bd_level = 1;
            // attr2 is the attribute of the column being collected. The separator replaces it only
            // after the previous column has been emitted, so "><arg><" styles the column that
            // follows it.
            string attr2 = _attr2;
            string text;

            Regex rex_bd_up = new Regex(@"^\s*0<");
            Regex rex_bd_mi = new Regex(@"^\s*><((?<ARG1>.*?)><)?");
            Regex rex_bd_dn = new Regex(@"^\s*>0");
            Regex rex_sl_up = new Regex(@"^\s*[78]<");
            Regex rex_sl_dn = new Regex(@"^\s*>[78]");
            Match m1 = null;

            bool b_esc = false;
            // The lambda reads attr2 and blocks at call time, so it always emits the column
            // collected so far.
            Action AppendColumn = () =>
            {
                sb.AppendLine(PairTag("div", attr2, Wiki2Html(blocks.ToString(), diary, true, false)));
            };

            while ((text = inSR.ReadLine()) != null)
            {
                // A nested 0< raises the level and its line is kept, so inner layouts are handled
                // by the recursive conversion.
                if (!b_esc && rex_bd_up.IsMatch(text))
                {
                    // 列開始

                    bd_level++;
                }
                else
                {
                    // Separators at deeper levels fall through and stay in the column text.
                    if (!b_esc && (m1 = rex_bd_mi.Match(text)).Success)
                    {
                        // 次の列開始

                        if (bd_level == 1)
                        {
                            AppendColumn();
                            blocks.Clear();

                            // An argument starting with "/" drops the default fb-item class for
                            // the next column.
                            var arg = GetArg(m1, "ARG1", "fb-item");
                            attr2 = CreateClassStyleAttribute(arg.text, arg.klass);

                            continue;
                        }
                    }
                    else if (!b_esc && rex_bd_dn.IsMatch(text))
                    {
                        // 列終了

                        if (--bd_level == 0)
                        {
                            AppendColumn();
                            break;
                        }
                    }

                    if (rex_sl_up.IsMatch(text))
                    {
                        b_esc = true;
                    }
                    else if (rex_sl_dn.IsMatch(text))
                    {
                        b_esc = false;
                    }
                }

                // Separator and final close lines are skipped by continue and break; every other
                // line goes into the current column.
                blocks.AppendLine(text);
            }

            return PairTag("div", attr1, sb.ToString());
        }


        /// <summary>
        /// Genericブロック（div）を作る
        /// </summary>
        /// <param name="inSR"></param>
        /// <returns></returns>
        private string CreateGenericBlockHtml(StringReader inSR, Diary diary, string attr)
        {
            // Collects a d< ... >d block, counting nested d< lines, and converts it as nested
            // content inside a div.
            StringBuilder theSB = new StringBuilder();
            int bb_level = 1;
            string text;

            Regex rex_bb_up = new Regex(@"^\s*d<");
            Regex rex_bb_dn = new Regex(@"^\s*>d");
            // Only 8< and >8 suspend marker detection here, not 7. They are tested only on lines
            // that are not d markers.
            Regex rex_sl_up = new Regex(@"^\s*8<");
            Regex rex_sl_dn = new Regex(@"^\s*>8");

            bool b_esc = false;

            while ((text = inSR.ReadLine()) != null)
            {
                if (!b_esc && rex_bb_up.IsMatch(text))
                {
                    bb_level++;
                }
                else if (!b_esc && rex_bb_dn.IsMatch(text))
                {
                    if (--bb_level == 0)
                    {
                        break;
                    }
                }
                else
                {
                    if (rex_sl_up.IsMatch(text))
                    {
                        b_esc = true;
                    }
                    else if (rex_sl_dn.IsMatch(text))
                    {
                        b_esc = false;
                    }
                }
                theSB.AppendLine(text);
            }

            return PairTag("div", attr, Wiki2Html(theSB.ToString(), diary, true, false));
        }


        /// <summary>
        /// MathJaxで使用するブロックを作る
        /// </summary>
        /// <param name="inSR"></param>
        /// <returns></returns>
        private string CreateMathJaxHtml(StringReader inSR)
        {
            // Copies trimmed lines until one ends with \] or $$, that line included. The test uses
            // the untrimmed line, so the closing mark must be its last characters. The text is not
            // HTML-encoded.
            StringBuilder theSB = new StringBuilder();
            string text;
            Regex rex_qs = new Regex(@"(\\\]|\$\$)$");

            while ((text = inSR.ReadLine()) != null)
            {
                theSB.AppendLine(text.Trim());

                if (rex_qs.IsMatch(text))
                {
                    break;
                }
            }

            has_mathj = true;
            return theSB.ToString().Trim();
        }


        /// <summary>
        /// Plotlyで使用するブロックを作る
        /// </summary>
        /// <param name="inSR"></param>
        /// <param name="attr"></param>
        /// <returns></returns>
        private string CreatePlotlyHtml(StringReader inSR, string attr)
        {
            // Collects a p< ... >p block, with no nesting. has_plotly is set and user_id is
            // raised, so the chart div gets a new UserID{n}.
            StringBuilder sb = new StringBuilder();
            Regex REX_OP = new Regex(@"^\s*>p");
            string text;

            while ((text = inSR.ReadLine()) != null)
            {
                text = text.Trim();

                if (REX_OP.IsMatch(text))
                {
                    break;
                }

                sb.AppendLine(text);
            }

            has_plotly = true;
            user_id++;

            text = sb.ToString().Trim();

            // Text between dollar signs anywhere in the chart text also sets has_mathj.
            Regex rex_math = new Regex(@"\$.+?\$");

            if (rex_math.IsMatch(text))
            {
                has_mathj = true;
            }

            try
            {
                // Text without ");" is read as shorthand and turned into script by
                // CreatePlotlyScript. Its errors become a bold message in place of the chart.
                if (!text.Contains(");"))
                {
                    text = CreatePlotlyScript(text);
                }
            }
            catch (Exception ex)
            {
                return "<b>" + ex.Message + "</b><br />";
            }

            var div = string.Format("<div id=\"UserID{0}\"><!-- ここにグラフを表示 --></div>\r\n<script>\r\n{1}\r\n</script>", user_id, text);

            // The first argument of each Plotly.newPlot, animate or addFrames call is replaced by
            // this block's div id. When user_id is 3, the shorthand's Plotly.newPlot(*, data,
            // layout); becomes Plotly.newPlot('UserID3', data, layout);.
            var rex_plotly = new Regex(@"Plotly\.(newPlot|animate|addFrames)\((.+?),");

            div = rex_plotly.Replace(div, m =>
            {
                return string.Format("Plotly.{0}('UserID{1}',", m.Groups[1].Value, user_id);
            });

            return PairTag("div", attr, div);
        }


        /// <summary>
        /// Plotlyの簡易記法を変換
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string CreatePlotlyScript(string text)
        {
            // Defaults for the shorthand settings. The values are already in script form, such as
            // the quoted type.
            var dic = new Dictionary<string, string>();
            string[] heads = null;
            List<string>[] datas = null;

            dic.Add("type", "'lines+markers'");
            dic.Add("title", string.Empty);
            dic.Add("xname", string.Empty);
            dic.Add("xrange", string.Empty);
            dic.Add("xlog", "no");
            dic.Add("yname", string.Empty);
            dic.Add("yrange", string.Empty);
            dic.Add("ylog", "no");
            dic.Add("width", "500");
            dic.Add("height", "400");

            // Wraps a value in single quotes unless it already starts with a quote.
            Func<string, string> addquote = s => s.StartsWith("\"") || s.StartsWith("'") ? s : "'" + s + "'";

            string line, arg, body;
            string[] pair;
            StringBuilder sb;

            using (StringReader reader = new StringReader(text))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    // // lines are comments, @key: value lines are settings, and all other lines
                    // are comma-separated data rows.
                    if (line.StartsWith("//"))
                    {
                        continue;
                    }

                    if (line.StartsWith("@"))
                    {
                        line = line.Substring(1).Trim();
                        // A setting must split into exactly two parts at ":", so a value
                        // containing a colon is rejected with an exception.
                        pair = line.Split(':');
                        if (pair.Length == 2)
                        {
                            arg = pair[0].Trim();
                            body = pair[1].Trim();

                            switch (arg)
                            {
                                // @data: A, B names the series and reserves an extra column 0 for
                                // x, so each data row then needs at least three values.
                                case "data":

                                    pair = body.Split(',');
                                    heads = new string[pair.Length];
                                    datas = new List<string>[pair.Length + 1];

                                    for (int i = 0; i < pair.Length; i++)
                                    {
                                        heads[i] = addquote(pair[i].Trim());
                                        datas[i + 1] = new List<string>();
                                    }

                                    datas[0] = new List<string>();

                                    break;
                                case "size":

                                    pair = body.Split(',');
                                    // size takes width,height; anything else is ignored.
                                    if (pair.Length != 2) continue;

                                    dic["width"] = pair[0].Trim();
                                    dic["height"] = pair[1].Trim();
                                    continue;

                                case "type":
                                case "xrange":
                                case "yrange":

                                    dic[arg] = body;
                                    continue;

                                case "xlog":
                                case "ylog":

                                    // Any value given for xlog or ylog turns the log axis on.
                                    dic[arg] = "yes";
                                    continue;

                                default:

                                    // Other keys, such as title, xname or yname, are stored
                                    // quoted. New keys are added, but only the known ones are
                                    // written out.
                                    body = addquote(body);
                                    if (dic.ContainsKey(arg))
                                    {
                                        dic[arg] = body;
                                    }
                                    else
                                    {
                                        dic.Add(arg, body);
                                    }
                                    continue;
                            }
                        }
                        else
                        {
                            throw new Exception("plotly簡易記法：宣言文がコロンで区切られていません");
                        }
                    }
                    else
                    {

                        // Without @data, the first row fixes the column count, which must be at
                        // least two. Later rows may have more columns, and the extras are ignored,
                        // but not fewer.
                        pair = line.Split(',');

                        if (datas == null)
                        {
                            if (pair.Length < 2)
                            {
                                throw new Exception("plotly簡易記法：データは少なくとも２列以上記述してください");
                            }

                            datas = new List<string>[pair.Length];
                            for (int i = 0; i < pair.Length; i++)
                            {
                                datas[i] = new List<string>();
                            }
                        }

                        if (pair.Length >= datas.Length)
                        {
                            for (int i = 0; i < datas.Length; i++)
                            {
                                datas[i].Add(pair[i].Trim());
                            }
                        }
                        else
                        {
                            throw new Exception("plotly簡易記法：データと配列の列数が一致しません");
                        }
                    }
                }
            }

            sb = new StringBuilder();

            // The type is matched by substring. bar and pie pick those charts; everything else is
            // scatter, with the mode taken from "line" and "mark". The default 'lines+markers'
            // contains both and so gives mode lines+markers.
            if (dic["type"].Contains("bar"))
            {
                sb.AppendLine(" type:'bar',");
            }
            else if (dic["type"].Contains("pie"))
            {
                sb.AppendLine(" type:'pie',");
            }
            else
            {
                sb.AppendLine(" type:'scatter',");

                if (dic["type"].Contains("line"))
                {
                    body = dic["type"].Contains("mark") ? "lines+markers" : "lines";
                    sb.AppendLine(" mode:'" + body + "',");
                }
                else if (dic["type"].Contains("mark"))
                {
                    sb.AppendLine(" mode:'markers',");
                }
            }

            body = sb.ToString().TrimEnd();
            sb.Clear();

            {
                bool b_pie = dic["type"].Contains("pie");
                string cx = b_pie ? "values" : "x";
                string cy = b_pie ? "labels" : "y";
                // With "err" in the type, each value column is followed by its error column, and
                // columns are consumed in pairs. Columns x, y1, e1, y2, e2 give two traces with
                // error bars e1 and e2.
                bool b_err = dic["type"].Contains("err");
                if (b_err && dic["type"].Contains("pie"))
                {
                    throw new Exception("plotly簡易記法：円グラフに誤差棒は表示できません");
                }

                int step = b_err ? 2 : 1;
                int ntrace = 1;
                // Column 0 is x in every trace, or values for a pie. body carries the shared type
                // and mode lines.
                for (int i = 1; i < datas.Length; i += step)
                {
                    sb.AppendLine(string.Format("var trace{0} = {{", ntrace));
                    sb.AppendLine(" " + cx + ":[" + string.Join(",", datas[0]) + "],");
                    sb.AppendLine(" " + cy + ":[" + string.Join(",", datas[i]) + "],");

                    if (b_err)
                    {
                        sb.AppendLine(" error_y:{");
                        sb.AppendLine("  type:'data',");
                        sb.AppendLine("  array:[" + string.Join(",", datas[i + 1]) + "],");
                        sb.AppendLine("  visible:true");
                        sb.AppendLine(" },");
                    }

                    sb.AppendLine(body);

                    // Trace names come from the @data list in trace order, as long as names
                    // remain.
                    if (heads != null && ntrace - 1 < heads.Length)
                    {
                        sb.AppendLine(" name:" + heads[ntrace - 1]);
                    }

                    sb.AppendLine("};");
                    ntrace++;
                }

                sb.Append("var data = [");
                for (int i = 1; i < ntrace; i++)
                {
                    sb.Append(string.Format("trace{0}", i));
                    if (i < ntrace - 1) sb.Append(",");
                }
                sb.AppendLine("];");
                sb.AppendLine("var layout = {");

                // An axis block is written only when a name, range or log option was set for that
                // axis.
                bool b_x = dic["xname"].Length > 0 || dic["xrange"].Length > 0 || dic["xlog"] != "no";
                if (b_x) sb.AppendLine(" xaxis:{");
                if (dic["xname"].Length > 0) sb.AppendLine("  title:{text:" + dic["xname"] + "},");
                if (dic["xrange"].Length > 0) sb.AppendLine("  range:[" + dic["xrange"] + "],");
                if (dic["xlog"] != "no") sb.AppendLine("  type:'log',");
                if (b_x) sb.AppendLine(" },");

                bool b_y = dic["yname"].Length > 0 || dic["yrange"].Length > 0 || dic["ylog"] != "no";
                if (b_y) sb.AppendLine(" yaxis:{");
                if (dic["yname"].Length > 0) sb.AppendLine("  title:{text:" + dic["yname"] + "},");
                if (dic["yrange"].Length > 0) sb.AppendLine("  range:[" + dic["yrange"] + "],");
                if (dic["ylog"] != "no") sb.AppendLine("  type:'log',");
                if (b_y) sb.AppendLine(" },");

                if (dic["title"].Length > 0) sb.AppendLine(" title:" + "{text:" + dic["title"] + "},");
                sb.AppendLine(" height:" + dic["height"] + ",");
                sb.AppendLine(" width:" + dic["width"]);
                sb.AppendLine("};");

                // * is the placeholder for the target div, which CreatePlotlyHtml fills in.
                sb.Append("Plotly.newPlot(*, data, layout);");
            }

            return sb.ToString();
        }


        /// <summary>
        /// リストを作る
        /// </summary>
        /// <param name="inWiki"></param>
        /// <returns></returns>
        private string CreateListHtml(string inWiki, Diary inDiary)
        {
            // Runs the list parser over a whole string with no pending line.
            using (StringReader reader = new StringReader(inWiki))
            {
                string line = null;
                return CreateListHtml(reader, ref line, inDiary);
            }
        }
        private string CreateListHtml(StringReader inSR, ref string line, Diary inDiary)
        {
            StringBuilder theSB = new StringBuilder();
            // Holds the list kind, "u" or "o", of each open level; lst_level is the current depth.
            Stack<string> lst_stack = new Stack<string>();
            int lst_level = 0;
            string lst_tag = null;

            int level;
            Regex rex_lst;
            Match m;

            rex_lst = new Regex(@"^\s*(\*+|\++)(.*?)$");

            // Opens x levels, all with the kind of the current line.
            Action<int> OpenTag = x =>
            {
                int n = 0;

                while (++n <= x)
                {
                    lst_stack.Push(lst_tag);
                    theSB.AppendLine();
                    theSB.AppendLine("<" + lst_tag + "l>");
                }
            };

            // Closes x levels, each with its pending li, and then closes the parent item if still
            // inside a list.
            Action<int> CloseTag = x =>
            {
                int n = 0;

                while (lst_stack.Count > 0 && ++n <= x)
                {
                    string tag = lst_stack.Pop();

                    theSB.AppendLine("</li>");
                    theSB.AppendLine("</" + tag + "l>");
                }

                if (lst_stack.Count > 0)
                {
                    theSB.AppendLine("</li>");
                }
            };

            while (line != null || (line = inSR.ReadLine()) != null)
            {
                if ((m = rex_lst.Match(line)).Success)
                {
                    // The depth is the length of the leading run of * or +, and its first
                    // character picks ul or ol.
                    level = m.Groups[1].Length;
                    lst_tag = m.Groups[1].Value[0] == '*' ? "u" : "o";

                    // Example: "*a", "**b", "*c" give <ul><li>a, then a nested <ul><li>b. Going
                    // back one level emits </li></ul></li>, then <li>c, and the final close adds
                    // </li></ul>.
                    if (level > lst_level)
                    {
                        OpenTag(level - lst_level);
                    }
                    else if (lst_level > level)
                    {
                        CloseTag(lst_level - level);
                    }
                    else
                    {
                        // At the same depth, the previous item is closed before the new one.
                        theSB.AppendLine("</li>");
                    }

                    theSB.Append("<li>" + m.Groups[2].Value);
                    lst_level = level;
                    line = null;
                }
                else
                {
                    break;
                }
            }

            CloseTag(lst_level);

            // Inline conversion runs once over the whole list, so markup inside items works.
            return ConvertInline(theSB.ToString().TrimEnd(), inDiary);
        }


        /// <summary>
        /// 定義リストを作る
        /// </summary>
        /// <param name="inWiki"></param>
        /// <returns></returns>
        private string CreateDefineHtml(string inWiki, Diary inDiary)
        {
            // Runs the definition parser over a whole string with no pending line.
            using (StringReader reader = new StringReader(inWiki))
            {
                string line = null;
                return CreateDefineHtml(reader, ref line, inDiary);
            }
        }
        private string CreateDefineHtml(StringReader inSR, ref string line, Diary inDiary)
        {
            StringBuilder theSB = new StringBuilder();

            // ":" lines become dt and "::" lines become dd, for consecutive lines only.
            Regex rex_def = new Regex("^\\s*(:{1,2})(.*?)$");
            Match m;

            theSB.AppendLine();
            while (line != null || (line = inSR.ReadLine()) != null)
            {
                if ((m = rex_def.Match(line)).Success)
                {
                    theSB.AppendLine(PairTag(m.Groups[1].Length == 1 ? "dt" : "dd", m.Groups[2].Value));
                    line = null;
                }
                else
                {
                    break;
                }
            }

            return PairTag("dl", ConvertInline(theSB.ToString().TrimEnd(), inDiary));
        }


        /// <summary>
        /// テーブルを作る
        /// </summary>
        /// <param name="inWiki"></param>
        /// <returns></returns>
        private string CreateTableHtml(StringReader inSR, ref string line, Diary inDiary)
        {
            // Builds a table from consecutive rows. || is a data row, ||| a header row, |||| an
            // attribute row for the rows that follow, and ||||| sets the table's class or style.
            StringBuilder theTableSB, theSB;
            string cell, _cell, _cell2, _value, style;
            string[] prev_attr, attr;
            int level;
            char prev_char;
            char escape = '\\';
            List<string> list = new List<string>();

            // Level is the number of leading bars, 2 to 5.
            Regex rex_tab = new Regex("^\\s*(\\|{2,5})(.*?)$");
            // Cell options are @cs and @rs for spans, and @w, @h, @fg or @c, @bg or @b, @n and @s
            // for CSS. cs and bg are listed before c and b, so the longer names match.
            Regex rex_arg = new Regex(@"@(cs|rs|w|h|fg|c|bg|b|n|s)=(.+?)$", RegexOptions.IgnoreCase);
            Regex rex_vl = new Regex(@"(?<!\\)\|");
            Regex rex_cma = new Regex(@"(?<!\\),");
            Regex rex_span = new Regex(@"\s*(col|row)span=""\d+""");
            Match m, m2;


            theTableSB = new StringBuilder();
            prev_attr = null;
            attr = null;
            style = string.Empty;

            while (line != null || (line = inSR.ReadLine()) != null)
            {
                if ((m = rex_tab.Match(line)).Success)
                {
                    level = m.Groups[1].Length;
                    cell = m.Groups[2].Value;

                    // Cells are split at | outside square brackets and not after a backslash, so
                    // links stay whole. Example: "a|[[x|y]]|b" gives the cells a, [[x|y]] and b.
                    if (level != 5)
                    {
                        list.Clear();

                        int bracket_depth, cell_start;
                        char c;
                        bracket_depth = cell_start = 0;
                        prev_char = ' ';

                        // The bracket depth counts single brackets too, so a tag link [word]
                        // inside a cell is also kept whole.
                        for (int i = 0; i < cell.Length; i++)
                        {
                            c = cell[i];

                            switch (c)
                            {
                                case '[':
                                    if (prev_char != escape)
                                    {
                                        bracket_depth++;
                                    }
                                    break;
                                case ']':
                                    if (prev_char != escape)
                                    {
                                        bracket_depth--;
                                    }
                                    break;
                                case '|':

                                    if (bracket_depth == 0 && prev_char != escape)
                                    {
                                        list.Add(cell.Substring(cell_start, i - cell_start));
                                        cell_start = i + 1;
                                    }
                                    break;
                            }

                            prev_char = c;
                        }

                        list.Add(cell.Substring(cell_start));
                    }

                    // A ||||| row with text sets the table's attribute; the last such row wins for
                    // the whole table.
                    if (level == 5)
                    {
                        // リザーブ

                        if (cell.Length > 0)
                        {
                            style = CreateClassStyleAttribute(cell);
                        }
                    }
                    else if (level == 4)
                    {
                        // 属性セット

                        if (attr != null)
                        {
                            // The previous attribute row is kept so that "=" cells can copy from
                            // it.
                            prev_attr = attr.Clone() as string[];
                        }

                        attr = new string[list.Count];

                        for (int i = 0; i < list.Count; i++)
                        {
                            _cell = list[i].Trim();

                            // "=" copies the same column from the previous attribute row, and "=N"
                            // copies column N (1-based). A column out of range gives no attribute.
                            if (_cell.StartsWith("="))
                            {
                                int n;
                                if (_cell.Length > 1 && int.TryParse(_cell.Substring(1), out n))
                                {
                                    n--;
                                }
                                else
                                {
                                    n = i;
                                }

                                attr[i] = prev_attr != null && n >= 0 && n < prev_attr.Length ? prev_attr[n] : string.Empty;
                            }
                            else
                            {
                                // Parts are separated by unescaped commas. A part with ":" and ";"
                                // is raw CSS, and < > + - ^ ~ set horizontal or vertical
                                // alignment. Example: "@cs=2,+" gives colspan="2"
                                // style="text-align:center;".
                                string[] parts = rex_cma.Split(_cell);
                                _cell = _cell2 = string.Empty;

                                foreach (var _attr in parts)
                                {
                                    if ((m2 = rex_arg.Match(_attr)).Success)
                                    {
                                        _value = m2.Groups[2].Value;

                                        switch (m2.Groups[1].Value.ToLower())
                                        {
                                            case "cs":
                                                _cell += " colspan=\"" + _value + "\"";
                                                break;
                                            case "rs":
                                                _cell += " rowspan=\"" + _value + "\"";
                                                break;
                                            case "w":
                                                _cell2 += "width:" + _value + ";";
                                                break;
                                            case "h":
                                                _cell2 += "height:" + _value + ";";
                                                break;
                                            case "fg":
                                            case "c":
                                                _cell2 += "color:" + _value + ";";
                                                break;
                                            case "bg":
                                            case "b":
                                                _cell2 += "background-color:" + _value + ";";
                                                break;
                                            case "n":
                                                _cell2 += "font-family:" + _value + ";";
                                                break;
                                            case "s":
                                                _cell2 += "font-size:" + _value + ";";
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        if (_attr.Contains(":") && _attr.Contains(";"))
                                        {
                                            _cell2 += _attr;
                                        }
                                        else
                                        {
                                            switch (_attr)
                                            {
                                                case "<":
                                                    _cell2 += "text-align:left;";
                                                    break;
                                                case ">":
                                                    _cell2 += "text-align:right;";
                                                    break;
                                                case "+":
                                                    _cell2 += "text-align:center;";
                                                    break;
                                                case "-":
                                                    _cell2 += "text-align:justify; text-align-last:justify;";
                                                    break;
                                                case "^":
                                                    _cell2 += "vertical-align:top;";
                                                    break;
                                                case "~":
                                                    _cell2 += "vertical-align:bottom;";
                                                    break;
                                            }
                                        }
                                    }
                                }

                                // The CSS parts are gathered into one style attribute placed after
                                // any span attributes.
                                if (_cell2.Length > 0)
                                {
                                    _cell += " style=\"" + _cell2 + "\"";
                                }

                                attr[i] = _cell;
                            }
                        }
                    }
                    else
                    {
                        theSB = new StringBuilder();

                        for (int i = 0; i < list.Count; i++)
                        {
                            _cell = list[i];

                            // h: or d: at the start of a cell overrides the row's cell kind.
                            if (_cell.StartsWith("h:", StringComparison.CurrentCultureIgnoreCase))
                            {
                                _cell2 = "th";
                                _cell = _cell.Substring(2);
                            }
                            else if (_cell.StartsWith("d:", StringComparison.CurrentCultureIgnoreCase))
                            {
                                _cell2 = "td";
                                _cell = _cell.Substring(2);
                            }
                            else
                            {
                                _cell2 = level == 3 ? "th" : "td";
                            }

                            // Columns beyond the last attribute get none.
                            _value = attr != null && i < attr.Length ? attr[i] : string.Empty;

                            theSB.Append(PairTag(_cell2, _value, ConvertInline(_cell, inDiary)));

                            // Spans apply only to the first row after an attribute row. Once used,
                            // they are removed from the column's attribute, while styles carry on
                            // to later rows.
                            if (_value.Contains("span="))
                            {
                                attr[i] = rex_span.Replace(_value, string.Empty);
                            }
                        }

                        theTableSB.AppendLine(PairTag("tr", theSB.ToString()));
                    }

                    line = null;
                }
                else
                {
                    break;
                }
            }

            // The attribute from a ||||| row lands on the <table> tag; without one, style stays
            // empty.
            return PairTag("table", style, theTableSB.ToString());
        }


        /// <summary>
        /// 目次へのリンクを作る
        /// </summary>
        /// <param name="list"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private string CreateOutline(string list, string name, bool b_close)
        {
            // Wraps a list with open-all and close-all buttons, in a div classed "scrollable
            // outline" plus name, with close_start added when b_close is set.
            string attr = b_close ? " close_start" : string.Empty;

            return "すべて <button class=\"open_all_outline\">開く</button> / <button class=\"close_all_outline\">閉じる</button>\r\n"
                 + "<div class=\"scrollable outline " + name + attr + "\">\r\n"
                 + list
                 + "\r\n</div>";
        }



        /// <summary>
        /// 引数からクラスやスタイルのアトリビュートを作る
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string CreateClassStyleAttribute(string input)
        {
            // Examples: "color:red;" gives a style attribute, "#top" an id, ".box" or "box" a
            // class, and empty input no attribute.
            if (input.Contains(":") && input.Contains(";"))
            {
                return " style=\"" + input + "\"";
            }
            else
            {
                if (input.StartsWith("#"))
                {
                    return " id=\"" + input.Substring(1) + "\"";
                }

                if (input.StartsWith("."))
                {
                    return " class=\"" + input.Substring(1) + "\"";
                }

                return input.Length > 0 ? " class=\"" + input + "\"" : string.Empty;
            }
        }


        /// <summary>
        /// 引数からクラスやスタイルのアトリビュートを作る
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string CreateClassStyleAttribute(string input, string defClass)
        {
            // The default class is always present. A style or id is added as a separate attribute,
            // while a class is appended to the default. Example: "#main" with fb-item gives
            // class="fb-item" id="main".
            string output = " class=\"" + defClass;

            if (input.Contains(":") && input.Contains(";"))
            {
                output += "\" style=\"" + input;
            }
            else
            {
                if (input.StartsWith("#"))
                {
                    output += "\" id=\"" + input.Substring(1);
                }
                else if (input.StartsWith("."))
                {
                    output += " " + input.Substring(1);
                }
                else if (input.Length > 0)
                {
                    output += " " + input;
                }
            }

            return output + "\"";
        }



        /// <summary>
        /// インライン的な変換
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string ConvertInline(string input, Diary inDiary)
        {
            // The order of inline passes matters: text styles first, then media, links, ((...))
            // marks and bare URLs. Marks such as ((lb)) turn into literal brackets only after
            // links are parsed, so they do not form links.
            Regex rex_mathj = new Regex(@"\\\(.+?\\\)");

            if (rex_mathj.IsMatch(input))
            {
                has_mathj = true;
            }

            // Example: &font(@c=red,@s=120%){text} gives <span style="color:red; font-size:120%;
            // ">text</span>. The letters c, b, s, n and h map to color, background-color,
            // font-size, font-family and line-height.
            Regex rex_font = new Regex(@"&font\((@([cbsnh])=(.+?)(?<!\\),?)+\)\{(.+?)(?<!\\)\}", RegexOptions.IgnoreCase);

            var output = rex_font.Replace(input, m =>
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<span style=\"");
                {
                    string key;
                    for (int k = 0; k < m.Groups[2].Captures.Count; k++)
                    {
                        key = Constants.NLSPC;

                        switch (m.Groups[2].Captures[k].Value.ToLower())
                        {
                            case "c":
                                key = "color";
                                break;
                            case "b":
                                key = "background-color";
                                break;
                            case "s":
                                key = "font-size";
                                break;
                            case "n":
                                key = "font-family";
                                break;
                            case "h":
                                key = "line-height";
                                break;
                            default:
                                break;
                        }

                        // Groups 2 and 3 capture once per option, so entry k of each belongs to
                        // the same option.
                        sb.Append(key + ":" + m.Groups[3].Captures[k].Value + "; ");
                    }
                }
                sb.Append("\">" + m.Groups[4].Value + "</span>");

                return sb.ToString();
            });


            // A closing marker preceded by a backslash does not end the pair.
            Regex rex_tt = new Regex("``(.+?)(?<!\\\\)``");
            output = rex_tt.Replace(output, mm =>
            {
                return PairTag("span", " class=\"tt\"", mm.Groups[1].Value);
            });

            Regex rex_b = new Regex("'''(.+?)(?<!\\\\)'''");
            output = rex_b.Replace(output, mm =>
            {
                return PairTag("b", mm.Groups[1].Value);
            });

            // ''' is handled first, and this pattern refuses a third quote on either side, so bold
            // and mark do not clash.
            Regex rex_mark = new Regex(@"(?<!')''([^']+?)''(?!')");
            output = rex_mark.Replace(output, mm =>
            {
                return PairTag("mark", mm.Groups[1].Value);
            });

            Regex rex_em = new Regex(@";;;(.+?)(?<!\\);;;");
            output = rex_em.Replace(output, mm =>
            {
                return PairTag("em", mm.Groups[1].Value);
            });

            Regex rex_del = new Regex(@"==(.+?)(?<!\\)==");
            output = rex_del.Replace(output, mm =>
            {
                return PairTag("del", mm.Groups[1].Value);
            });

            Regex rex_ul = new Regex(@"__(.+?)(?<!\\)__");
            output = rex_ul.Replace(output, mm =>
            {
                return PairTag("span", " class=\"u\"", mm.Groups[1].Value);
            });

            Regex rex_sup = new Regex(@"\^\^(.+?)(?<!\\)\^\^");
            output = rex_sup.Replace(output, mm =>
            {
                return PairTag("sup", mm.Groups[1].Value);
            });

            Regex rex_sub = new Regex(@"~~(.+?)(?<!\\)~~");
            output = rex_sub.Replace(output, mm =>
            {
                return PairTag("sub", mm.Groups[1].Value);
            });


            // Media tokens: << or <<< look up a template by URL in DefTool.browser_media_defs,
            // while >> or >>> use the iframe template. Three characters pick the template_with
            // variant and set has_cbox.
            Regex rex_mline = new Regex(@"((<){2,3}|(>){2,3})\{(.+?)(?<!\\)\}");
            Regex rex_link_inner_i = new Regex(@"\[\[(.+?)(?<!\\)\]\]");

            output = rex_mline.Replace(output, (Match m) =>
            {
                MediaPar mpar = GetMediaParFromArgs(m.Groups[4].Value);
                bool b_conv_success;
                bool b_cbox_on = m.Groups[1].Length == 3;

                if (b_cbox_on)
                {
                    has_cbox = true;
                }

                if (m.Groups[2].Success)
                {
                    b_conv_success = FindMediaTemplate(mpar, b_cbox_on);
                }
                else
                {
                    mpar.template = b_cbox_on ? DefTool.browser_iframe_def.template_with : DefTool.browser_iframe_def.template_without;
                    b_conv_success = true;
                }

                if (b_conv_success)
                {
                    if (mpar.template.Length > 0)
                    {
                        // A local file with no name gets its file name as the name.
                        if (mpar.name.Length == 0 && !IsWebURL(mpar.url))
                        {
                            mpar.name = Path.GetFileName(mpar.url);
                        }

                        mpar.url = ConvertMediaUrl(mpar.url);

                        if (mpar.image.Length > 0)
                        {
                            // The image tag keeps {{width}}, {{height}} and {{style}}.
                            // PutMediaParIntoTemplate places it into the anchor first and fills
                            // these labels afterwards.
                            mpar.image = "<img src=\"" + ConvertMediaUrl(mpar.image) + "\" {{width}} {{height}} {{style}} decoding=\"async\" class=\"media\">";
                        }

                        return PutMediaParIntoTemplate(mpar);
                    }
                    else
                    {
                        // An empty template outputs just the converted URL.
                        return mpar.url;
                    }
                }

                // When no template matches, a visible message with the URL is returned.
                return "該当するマルチメディアの雛形が見つかりません：<br />" + mpar.url + "<br />";
            });


            //[[[[[[URLリンク]]]]]]

            Regex rex_inner = new Regex(@"(?<from>[+-])?(?<date>[0-9年月日/\-.]+)?((?<ifrm>\^)?#p(?<sect>[\w.]+))?", RegexOptions.IgnoreCase);
            // Links have 1 to 3 brackets on each side and up to three |-separated parts; escaped
            // brackets and bars do not count. rex_inner reads inner targets: an optional + or -, a
            // date, an optional ^ and #p followed by a section.
            Regex rex_link = new Regex(@"(?<!\\)(?<open>\[{1,3})(?<par1>.+?)((?<!\\)\|(?<par2>.+?))?((?<!\\)\|(?<par3>.+?))?(?<!\\)(?<close>\]{1,3})");

            output = rex_link.Replace(output, (Match m) =>
            {
                int n;

                // Unequal bracket counts leave the text unchanged.
                if ((n = m.Groups["open"].Length) == m.Groups["close"].Length)
                {
                    int mode;
                    string url, caption, attr;

                    // Two parts mean caption|url; a single part is the url, or the tag name for
                    // one bracket.
                    if (m.Groups["par2"].Success)
                    {
                        url = m.Groups["par2"].Value;
                        caption = m.Groups["par1"].Value;

                        if (m.Groups["par3"].Success)
                        {
                            attr = m.Groups["par3"].Value;

                            // A third part without "=" becomes a target name such as _blank; with
                            // "=", it is inserted as raw attributes.
                            if (!attr.Contains("="))
                            {
                                attr = " target=\"" + attr + "\"";
                            }

                            mode = 3;
                        }
                        else
                        {
                            attr = string.Empty;
                            mode = 2;
                        }
                    }
                    else
                    {
                        url = m.Groups["par1"].Value;
                        caption = attr = string.Empty;
                        mode = 1;
                    }

                    switch (n)
                    {
                        case 1:
                            // [word] is a tag link. The name is lower-cased and URL-encoded, and
                            // the diary date follows Constants.TAGDATE when a diary is known.
                            if (mode == 1)
                            {
                                caption = url;
                                url = CgiString("tag", HttpUtility.UrlEncode(HttpUtility.HtmlDecode(url.ToLower())));

                                if (inDiary != null)
                                {
                                    url += Constants.TAGDATE + inDiary.DATE_SQL;
                                }

                                return LinkString(url, Constants.TagTag(caption));
                            }
                            else
                            {
                                // [caption|url] is an external link. A leading ^ adds the class
                                // iframe2 and sets has_cbox.
                                if (url.StartsWith("^"))
                                {
                                    url = url.Substring(1);
                                    attr = " " + attr + " class=\"iframe2\"";
                                    has_cbox = true;
                                }
                                url = UrlString(HttpUtility.HtmlDecode(url));
                                return LinkString(url, attr, caption);
                            }
                        case 2:
                            // [[caption|target]] and [[target]] are inner links.
                            Match m2 = rex_inner.Match(url);

                            if (m2.Groups["date"].Success)
                            {
                                DateTime date;

                                // A date links to the list from or to that date: + means from and
                                // - means to. With no sign, the browser_link_options_innerfrom
                                // setting decides. A date that does not parse falls out of the
                                // switch, and the text is kept.
                                if (DateTime.TryParse(m2.Groups["date"].Value, out date))
                                {
                                    string opt = m2.Groups["from"].Value;

                                    if (opt.Length == 0 ? DefTool.browser_link_options_innerfrom : opt == "+")
                                    {
                                        url = CgiString("from", Constants.ConvDateSql(date));
                                    }
                                    else
                                    {
                                        url = CgiString("to", Constants.ConvDateSql(date));
                                    }

                                    if (m2.Groups["sect"].Success)
                                    {
                                        url += "#p" + m2.Groups["sect"].Value;
                                    }

                                    caption = caption.Length == 0 ? DefTool.ConvDateLink(date) : caption;
                                    caption = SpanDateTag(caption, date);

                                    return LinkString(url, " title=\"" + DateTooltip(date) + "\"" + attr, caption);
                                }
                            }
                            else
                            {
                                // Without a date, the link goes to a section of the same diary:
                                // "#p" plus DATE_SQL, a dot and the section. This matches the
                                // Wiki2Html ids and the [[[...]]] anchors. The caption defaults to
                                // "Section " plus the section.
                                if (m2.Groups["ifrm"].Success)
                                {
                                    attr = " " + attr + " class=\"iframe2\"";
                                    has_cbox = true;
                                }

                                string dt = inDiary != null ? inDiary.DATE_SQL + "." : string.Empty;

                                url = "#p" + dt + m2.Groups["sect"].Value;

                                if (caption.Length == 0)
                                {
                                    caption = "Section " + m2.Groups["sect"].Value;
                                }

                                return LinkString(url, attr, caption);
                            }

                            break;
                        // [[[caption|name]]] creates an anchor span with the id p{DATE_SQL}.name,
                        // so [[go|#pname]] in the same diary links to it.
                        case 3:
                            if (mode == 2)
                            {
                                attr = inDiary != null ? inDiary.DATE_SQL + "." : string.Empty;
                                attr = " class=\"isLink\" id=\"p" + attr + url + "\"";
                                return PairTag("span", attr, caption);
                            }
                            break;
                    }
                }

                // Forms not handled above are returned unchanged.
                return m.Value;
            });


            //[[[[[[それ以外の（（hoge））形式]]]]]]


            Regex rex_mmark = new Regex(@"\(\((.+?)(?<!\\)\)\)");

            // ((...)) marks cover outline placeholders, character escapes and break variants.
            // "((html x))" inserts x HTML-decoded, and "((char N))" gives the entity &#N;. Unknown
            // marks stay as they are.
            output = rex_mmark.Replace(output, m =>
            {
                switch (m.Groups[1].Value.ToLower())
                {
                    case "outline":                         return Constants.OUTLINE;
                    case "outline close":                   return Constants.CLOSE_OUTLINE;
                    case "lt":                              return "&lt;";
                    case "gt":                              return "&gt;";
                    case "amp":                             return "&amp;";
                    case "spc":                             return "&nbsp;";
                    case "lp":                              return "(";
                    case "rp":                              return ")";
                    case "lb":                              return "[";
                    case "rb":                              return "]";
                    case "lm":                              return "{";
                    case "rm":                              return "}";
                    case "ll":                              return "((";
                    case "rr":                              return "))";
                    case "vl":                              return "|";
                    case "ul":                              return "_";
                    case "eq":                              return "=";
                    case "quot":                            return "&quot;";
                    case "br":                              return "<br />";
                    case "nbr": case "brn":                 return string.Empty;
                    case "brc":                             return "<br style=\"clear:both\" />";
                    default:
                        // The prefixes are compared in lower case, while the text after them keeps
                        // its case.
                        if (m.Groups[1].Value.ToLower().StartsWith("html "))  return HttpUtility.HtmlDecode(m.Groups[1].Value.Substring(5));
                        if (m.Groups[1].Value.ToLower().StartsWith("char "))  return "&#" + m.Groups[1].Value.Substring(5) + ";";
                        break;
                }
                return m.Value;
            });


            // [[[[[生のURL]]]]]
            if (DefTool.browser_link_options_rawurl)
            {
                var rex_url = new Regex(@"(h?t?tps?|ftp)://[-_.!~*\'()a-zA-Z0-9;\/?:\@&=+\$,%#]+", RegexOptions.IgnoreCase);

                output = rex_url.Replace(output, m =>
                {
                    var index = m.Index + m.Length;

                    // A URL with a double quote directly before and after it is already an
                    // attribute value, as in href="...", and is left alone. output still holds the
                    // text being scanned, so the indices match.
                    if (!(m.Index > 0 && output[m.Index - 1] == '"' && index < output.Length && output[index] == '"'))
                    {
                        return LinkString(UrlString(HttpUtility.HtmlDecode(m.Value)), m.Value);
                    }
                    else
                    {
                        return m.Value;
                    }
                });
            }

            return output;
        }


        private string UnescapeSpecialCharacter(string text)
        {
            // Removes the backslash before |, (, ), }, [ and ].
            Regex rex_spc = new Regex(@"\\([|\)\(}\[\]])");
            return rex_spc.Replace(text, "$1");
        }



        /// <summary>
        /// タグで挟む
        /// </summary>
        /// <param name="inTag"></param>
        /// <param name="inText"></param>
        /// <returns></returns>
        private string PairTag(string tag, string text)
        {
            // The three-argument overload expects attr to start with a space, for example "
            // class=\"tt\"".
            return "<" + tag + ">" + text + "</" + tag + ">";
        }
        private string PairTag(string tag, string attr, string text)
        {
            return "<" + tag + attr + ">" + text + "</" + tag + ">";
        }



        /// <summary>
        /// インデント列を開く
        /// </summary>
        /// <param name="inSB"></param>
        /// <param name="level"></param>
        private void OpenIndent(StringBuilder inSB, int level)
        {
            // Each level is one div, and CloseIndent closes the same number.
            for (int i = 0; i < level; i++)
            {
                inSB.AppendLine("<div class=\"indent clearfix\">");
            }
        }


        /// <summary>
        /// インデント列を閉じる
        /// </summary>
        /// <param name="level"></param>
        private void CloseIndent(StringBuilder inSB, int level)
        {
            for (int i = 0; i < level; i++)
            {
                inSB.AppendLine("</div>");
            }
        }


        /// <summary>
        /// リンクを作る
        /// </summary>
        /// <param name="inURL"></param>
        /// <param name="inCaption"></param>
        /// <returns></returns>
        private string LinkString(string inURL, string inAttr, string inCaption)
        {
            // inAttr is inserted verbatim and must start with a space; the URL and caption are not
            // escaped here.
            return "<a href=\"" + inURL + "\"" + inAttr + ">" + inCaption + "</a>";
        }

        private string LinkString(string inURL, string inCaption)
        {
            return LinkString(inURL, Constants.NLSPC, inCaption);
        }



        /// <summary>
        /// 日付マークのツールチップを作る
        /// </summary>
        /// <param name="inDate"></param>
        /// <returns></returns>
        private string DateTooltip(DateTime inDate)
        {
            // Gives the standard date, then any holiday and annual-day names, each after
            // Constants.SPCW.
            string tooltip = DefTool.ConvDateStandard(inDate), name;

            if (HolidayTool.IsHoliday(inDate, out name))
            {
                tooltip += Constants.SPCW + name;
            }
            if (mDB.IsAnnualDay(inDate, out name))
            {
                tooltip += Constants.SPCW + name;
            }

            return tooltip;
        }




        /// <summary>
        /// マルチメディアタグの文法解析
        /// </summary>
        /// <param name="inPath"></param>
        /// <returns></returns>
        public static MediaPar GetMediaParFromArgs(string inText)
        {
            // Parses media arguments: "pic.jpg,320:240,right" gives url pic.jpg, width 320, height
            // 240 and float right. @u=, @f= and @s= values are handled like plain arguments. @m=
            // sets the maximum size, @t= the text, @i= the image and @n= the name.
            Regex rex_opt = new Regex(@"^@([usmftin])=(.+?)$", RegexOptions.IgnoreCase);
            Regex rex_wh = new Regex(@"^(\d+(%|pt|px|em|rem|vw|vh|vmin|vmax)?)(:(\d+(%|pt|px|em|rem|vw|vh|vmin|vmax)?))?$");
            Regex rex_float = new Regex(@"^(left|right)$", RegexOptions.IgnoreCase);

            MediaPar par = new MediaPar();
            string text, value;
            Match m;
            bool b_skip_tail;
            int start = 0;

            // An empty argument, such as between two adjacent commas, ends the parsing.
            while (!string.IsNullOrEmpty(text = NextMediaArg(inText, ref start)))
            {
                m = rex_opt.Match(text);
                b_skip_tail = false;

                if (m.Success)
                {
                    value = m.Groups[2].Value;

                    switch (m.Groups[1].Value.ToLower())
                    {
                        case "u":
                        case "f":
                        case "s":
                            text = value;
                            break;
                        case "m":
                            if ((m = rex_wh.Match(value)).Success)
                            {
                                par.max_width = m.Groups[1].Value;
                                par.max_height = m.Groups[4].Value;
                            }
                            b_skip_tail = true;
                            break;
                        case "t":
                            par.text = value;
                            b_skip_tail = true;
                            break;
                        case "i":
                            par.image = value;
                            b_skip_tail = true;
                            break;
                        case "n":
                            par.name = value;
                            b_skip_tail = true;
                            break;
                    }
                }

                // A plain argument is a size (w or w:h, with an optional unit), left or right, or
                // else the URL. A later URL replaces an earlier one.
                if (!b_skip_tail)
                {
                    if ((m = rex_wh.Match(text)).Success)
                    {
                        par.width = m.Groups[1].Value;
                        par.height = m.Groups[4].Value;
                    }
                    else if ((m = rex_float.Match(text)).Success)
                    {
                        par.float_side = m.Groups[1].Value;
                    }
                    else
                    {
                        // The URL is HTML-decoded, since the token text has already passed the
                        // inline conversions.
                        par.url = HttpUtility.HtmlDecode(text);
                    }
                }
            }

            return par;
        }

        private static string NextMediaArg(string text, ref int start)
        {
            // Returns the next argument from start and moves start past the comma; at the end it
            // returns null. Commas inside quotes or after a backslash do not split. Example:
            // 'a,b',c yields a,b and then c.
            int n = text.Length;

            if (start >= n)
            {
                return null;
            }

            int i = start;
            char c, prev_char = '\0';
            bool b_quote = false;

            for (; i < n; i++)
            {
                c = text[i];

                // A single flag is toggled by either quote character, so ' and " are not paired
                // separately.
                if (prev_char != '\\')
                {
                    if (c == '"' || c == '\'')
                    {
                        b_quote = !b_quote;
                    }
                    else if (!b_quote && c == ',')
                    {
                        break;
                    }
                }

                prev_char = c;
            }

            // The argument is trimmed before its quotes and escapes are removed.
            string output = RemoveQuoteAndBackSlash(text.Substring(start, i - start).Trim());
            start = i + 1;

            return output;
        }


        private static string RemoveQuoteAndBackSlash(string text)
        {
            // Removes one pair of matching outer quotes, then unescapes \, and \".
            Regex rex_q = new Regex("^(\"|')(.+?)\\1$");
            Regex rex_bs = new Regex(@"\\(,|"")");

            return rex_bs.Replace(rex_q.Replace(text, "$2"), "$1");
        }



        /// <summary>
        /// MediaTag.　URLから見つける
        /// </summary>
        /// <param name="inPar"></param>
        /// <returns></returns>
        private bool FindMediaTemplate(MediaPar inPar, bool with)
        {
            // Picks the first media definition whose regex matches the URL, and keeps that match
            // for $n substitutions in the template.
            return DefTool.browser_media_defs.Exists(d =>
            {
                inPar.match = d.rex.Match(inPar.url);

                if (inPar.match.Success)
                {
                    inPar.template = with ? d.template_with : d.template_without;
                }

                return inPar.match.Success;
            });
        }


        /// <summary>
        /// MediaTag.テンプレートを実体化
        /// </summary>
        /// <param name="inPar"></param>
        private string PutMediaParIntoTemplate(MediaPar inPar)
        {
            // Fills a media template in three steps: first the {{anchor ...}} part, then the
            // {{label}} placeholders, then the $ references to the URL match.
            string template = inPar.template;
            string sid = string.Empty;

            // {{label=default}} gives a fallback used when the parsed value is empty.
            Regex rex_label = new Regex(@"\{\{(?<attr>url|name|style|w|h|width|height|data-inner-width|data-inner-height|data-max-width|data-max-height|data-width|data-height|inline-id)(=(?<val>.+?))?\}\}", RegexOptions.IgnoreCase);

            // Matches $ references: a group number or name, $$ or $&.
            Regex rex_match = new Regex(@"\$(?<val>\w+|\$|&)");

            // GetVal prefers the parsed value over the default.
            Func<string, string, string> GetVal = (v, i) => { return v.Length > 0 ? v : i; };
            // GetEqu makes name="value", or style="float:value" for style, and nothing for an
            // empty value.
            Func<string, string, string> GetEqu = (a, v) => { return v.Length > 0 ? (a == "style" ? a + "=\"float:" + v : a + "=\"" + v) + "\"" : string.Empty; };

            // Only the first {{anchor in the template is handled.
            int anchor_start = template.IndexOf("{{anchor");

            if (anchor_start >= 0)
            {
                // Brace counting finds the end of {{anchor ...}}, which may contain nested braces.
                // It starts at depth 2 for the two opening braces; a backslash before a brace
                // keeps it from counting.
                int anchor_end = anchor_start + 7, brace_depth = 2, template_length = template.Length;
                char c;
                char prev_char = ' ';

                while (++anchor_end < template_length)
                {
                    c = template[anchor_end];

                    switch (c)
                    {
                        case '{':
                            if (prev_char != '\\')
                            {
                                brace_depth++;
                            }
                            break;
                        case '}':
                            if (prev_char != '\\')
                            {
                                brace_depth--;
                            }
                            break;
                    }

                    if (brace_depth == 0)
                    {
                        break;
                    }

                    prev_char = c;
                }

                if (anchor_end < template_length)
                {
                    // The inner text starts after "{{anchor" plus one separator and stops before
                    // "}}". Example: "{{anchor x}}" at index 0 ends at index 11, giving
                    // Substring(9, 1) = "x".
                    string anchor = anchor_end - anchor_start > 10 ? template.Substring(anchor_start + 9, anchor_end - anchor_start - 10) : string.Empty;
                    // The anchor becomes the image tag if one was given, else the @t= text, else
                    // the anchor's own text.
                    template = template.Substring(0, anchor_start) + GetVal(inPar.image, GetVal(inPar.text, anchor)) + template.Substring(anchor_end + 1);
                }
            }

            return rex_match.Replace(rex_label.Replace(template, m =>
            {
                string attr = m.Groups["attr"].Value.ToLower();

                switch (attr)
                {
                    case "url":
                        return inPar.url;
                    case "name":
                        return GetVal(inPar.name, m.Groups["val"].Value);
                    case "style":
                        return GetEqu(attr, inPar.float_side);
                    case "w":
                        return GetVal(inPar.width, m.Groups["val"].Value);
                    case "h":
                        return GetVal(inPar.height, m.Groups["val"].Value);
                    case "width":
                    case "data-inner-width":
                    case "data-width":
                        return GetEqu(attr, GetVal(inPar.width, m.Groups["val"].Value));
                    case "height":
                    case "data-inner-height":
                    case "data-height":
                        return GetEqu(attr, GetVal(inPar.height, m.Groups["val"].Value));
                    case "data-max-width":
                        return GetEqu(attr, GetVal(inPar.max_width, m.Groups["val"].Value));
                    case "data-max-height":
                        return GetEqu(attr, GetVal(inPar.max_height, m.Groups["val"].Value));
                    // All inline-id labels in one template share one new UserID{n}.
                    case "inline-id":
                        if (sid.Length == 0)
                        {
                            sid = string.Format("UserID{0}", ++user_id);
                        }
                        return sid;
                    default:
                        break;
                }

                return m.Value;

            }), m =>
            {
                // $1 gives group 1, $name a named group, $& the whole match and $$ a dollar sign.
                // Without a stored match, the reference stays as it is.
                if (inPar.match != null)
                {
                    var item = HttpUtility.HtmlDecode(m.Groups["val"].Value);
                    if (item == "&") return inPar.match.Value;
                    if (item == "$") return "$";
                    int index;
                    // A number at or beyond the group count is looked up by name instead.
                    return int.TryParse(item, out index) && index < inPar.match.Groups.Count ? inPar.match.Groups[index].Value : inPar.match.Groups[item].Value;
                }
                return m.Value;
            });
        }


        /// <summary>
        /// Linkなどで使用するMediaPathをURIに変換
        /// </summary>
        /// <param name="inURL"></param>
        /// <returns></returns>
        private string ConvertMediaUrl(string inURL)
        {
            // Web URLs pass through and backslash paths become file URIs. Bare names are taken
            // from the images URL: "cat.png" becomes url_dir_images + "/cat.png".
            if (IsWebURL(inURL))
            {
                return inURL;
            }
            else
            {
                if (inURL.Contains(@"\"))
                {
                    return Path2UriEscapeBrackets(inURL);
                }
                else
                {
                    return PrefTool.url_dir_images + "/" + Path2UriEscapeBrackets(inURL);
                }
            }
        }



        /// <summary>
        /// PATHからURIに変換した時のBUG回避
        /// </summary>
        /// <param name="inPath"></param>
        /// <returns></returns>
        private string Path2UriEscapeBrackets(string inPath)
        {
            // Square brackets are percent-encoded after PrefTool.Path2Uri, which keeps them out of
            // the link pass that ConvertInline runs after the media pass.
            return PrefTool.Path2Uri(inPath).Replace("[", "%5B").Replace("]", "%5D");
        }


        #endregion
    }
}
