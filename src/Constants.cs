/*
 * Shared string and character constants and static helpers that build bracketed tag text and
 * format dates as text. GetTitle maps a CommandType to a menu caption through its integer value.
 * Every InnerLinkTag overload funnels into the three-string version.
 */
using System;
using System.Drawing.Imaging;

namespace VALMELIN
{
    public class Constants
    {
        //Constいろいろ
        public static string prefID = "VALMELIN", prefVER = "0.140b", defVER = "0.140b", dbVER = "0.106b", exeFile = "VALMELIN.exe";
        public static string NLSPC = "", SPC = " ", SPCW = "　", SCLN = ";", HYPN = "-", CRLF = "\r\n", TAB = "\t";
        public static string VIRTUAL_DOMAIN_BASE = "valmelin.base",
            VIRTUAL_DOMAIN_PARTS = "valmelin.parts",
            VIRTUAL_DOMAIN_IMAGE = "valmelin.image";
        public static string PTN_CAPT = @"@rim ^(\[\w+\])*\[{0}\]";
        public static string TAGDATE = "&date=", HIDE = "\" style=\"display:none", UNTITLED = "名称未設定",
            COPIED = "[複製]", DTFMT = "yyyy/MM/dd HH:mm";
        public static string FMTERR = "<書式エラー>", OUTLINE = "\0 outline", CLOSE_OUTLINE = "\0 close_outline";
        public static char[] DELIM1 = new char[] { ',' }, DELIM2 = new char[] { '/', '-' };
        public static int FIND_MARK = 30;

        //Menu titles by command
        private static string[] MenuTitle = new string[]
        {
            /*  0 */ "戻る", "進む", "表示履歴", "更新/中止", "ブックマークに登録", "ブックマークを編集", "最初のページ",
            /*  7 */ "前ページ", "次ページ", "最新のページ", "今日からのページ", "指定日からのページ", "指定日の日記のみ",
            /* 13 */ "今日の日記を{0}", "今日の日記を新規作成（定型文なし）", "編集履歴", "メディア列挙", "クエリー指定ページ",
            /* 18 */ "検索/置換/アドレスボックス", "タグを含む日記", "タグを含む見出し", "編集ウィンドウ",
            /* 22 */ "オプション設定", "定義ファイルを編集", "インポート", "エクスポート", "パスワードを変更",
            /* 27 */ "データベースの最適化", "クエリーをコピー", "選択文字列をコピー", "URLをコピー", "段落リンクをコピー",
            /* 32 */ "ページリンクをコピー", "選択文字列を全日記検索", "全日記検索", "選択文字列をウェブ検索", "ウェブ検索", 
            /* 37 */ "外部ブラウザで表示", "ソースを表示", "検索テキストを履歴から削除", "置換テキストを履歴から削除",
            /* 41 */ "正規表現による検索", "通常表現による検索", "ワイルドカード*を使用する", "引用符で囲んだら単語とみなす",
            /* 45 */ "英大小文字を区別しない", "改行も一般文字とみなす", "各行で^と$を認識する",
            /* 48 */ "末尾から検索を実行する", "古い日記から検索", "保存", "コピー", "カット", "ペースト",
            /* 54 */ "元に戻す", "やり直す", "ワードラップ", "外部リンク", "内部リンク", "通常表示", "ポップアップ",
            /* 61 */ "通常表示", "ポップアップ", "通常表示", "ポップアップ", "新規定型文を作成", "空の分類タグを挿入",
            /* 67 */ "装飾を解除", "等幅", "太字", "マーカー", "斜体", "取り消し線", "下線", "上付き", "下付き",
            /* 76 */ "配色＆フォント", "特殊文字をエスケープ", "メインウィンドウ",
            /* 79 */ "すべてを選択", "選択文字列を先頭から検索", "検索テキスト", "先頭から検索", "前進検索", "後退検索",
            /* 85 */ "検索強調を解除", "置換テキスト", "すべてを置換", "置換＆検索", "編集", "削除",
            /* 91 */ "指定日の日記を新規作成（定型文あり）", "指定日の日記を新規作成（定型文なし）",
        };

        /// <summary>
        /// Indexes MenuTitle by the enum's integer value, so CommandType members must stay in the
        /// same order as the table; the inline numbers give the index of each row's first entry. A
        /// value past the end throws IndexOutOfRangeException.
        /// </summary>
        public static string GetTitle(CommandType inType) { return MenuTitle[(int)inType]; }

        /// <summary>
        /// Wraps a name in square brackets, so "x" gives "[x]".
        /// </summary>
        public static string TagTag(string inName) { return "[" + inName + "]"; }

        public static string MediaTag(string inSymbol, string inArg)
        {
            // A symbol "s" with argument "a" gives "s{a}".
            return inSymbol + "{" + inArg + "}";
        }

        public static string InnerLinkTag(string caption, string method, DateTime inDate)
        {
            // Converts the date with ConvDateSql before building the tag.
            return InnerLinkTag(caption, method, ConvDateSql(inDate));
        }

        public static string InnerLinkTag(string inDate) { return InnerLinkTag(NLSPC, NLSPC, inDate); }

        public static string InnerLinkTag(string method, string inDate) { return InnerLinkTag(NLSPC, method, inDate); }

        public static string InnerLinkTag(string caption, string method, string inDate)
        {
            // Escapes | in the caption with a backslash, joins the caption to method plus date
            // with |, and wraps the result in two pairs of brackets. For example, caption "A",
            // method "m" and date "d" give "[[A|md]]"; an empty caption drops the bar and gives
            // "[[md]]".
            return TagTag(TagTag(caption.Replace("|", @"\|") + (caption.Length > 0 ? "|" : NLSPC) + method + inDate));
        }

        public static string ConvDateSql(DateTime inDate)
        {
            // Zero-padded year-month-day text; SetCalendar puts it into its date filter, and
            // InnerLinkTag into link text.
            return inDate.ToString("yyyy-MM-dd");
        }

        public static string ConvDateTimeSql(DateTime inDate)
        {
            return inDate.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Removes only CR LF pairs; a lone CR or LF is kept.
        /// </summary>
        public static string RemoveCRLF(string inText) { return inText.Replace("\r\n", NLSPC); }

        public static bool IsSameDate(DateTime date1, DateTime date2)
        {
            // Compares year, month and day only, ignoring time of day and Kind, so a diary
            // timestamp matches its calendar cell at any hour.
            return date1.Year == date2.Year
                && date1.Month == date2.Month
                && date1.Day == date2.Day;
        }
    }
}
