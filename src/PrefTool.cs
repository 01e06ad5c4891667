/*
 * Holds the application's settings and file locations as shared static fields, and loads and saves
 * them from an XML preferences file. SetupPrefPath must run first, because it picks the user
 * folder on which every GetUserPath result depends. Setup then reads the user file, or the default
 * file with the user file laid over it. It derives paths, URIs and folders, copies missing
 * defaults, caches the installed fonts and measures the screen area. Save writes most of the same
 * fields back in the layout Load reads. The remaining helpers parse attributes, pack arrays into
 * separated strings, convert colors and show dialogs built on these settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Xml;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace VALMELIN
{
	/// <summary>
	/// VALMELIN の環境設定およびパスを管理するクラス
	/// </summary>
	public class PrefTool
	{
		#region 環境設定
		/// <summary>
		/// 環境設定ファイルのパス
		/// </summary>
		public static string path_file_pref;
		/// <summary>
		/// 写し絵定義ファイルのパス
		/// </summary>
		public static string path_file_define;
		/// <summary>
		/// データベースファイルのパス
		/// </summary>
		public static string path_file_db;
		/// <summary>
		/// 一時作成HTMLを書き出すパス
		/// </summary>
		public static string path_file_html;
		/// <summary>
		/// エラー記録ファイルのパス
		/// </summary>
		public static string path_file_errlog;
		/// <summary>
		/// 規定部品集のパス
		/// </summary>
		public static string path_dir_default;
		/// <summary>
		/// 利用者個別設定のパス
		/// </summary>
		public static string path_dir_user;
		/// <summary>
		/// データファイルのパス
		/// </summary>
		public static string path_dir_data;
		/// <summary>
		/// データファイルのパス(物理パス)
		/// </summary>
		public static string path_dir_data_origin;
		/// <summary>
		/// 利用者部品集のパス
		/// </summary>
		public static string path_dir_parts;
		/// <summary>
		/// 利用者部品集のパス(物理パス)
		/// </summary>
		public static string path_dir_parts_origin;
		/// <summary>
		/// テンプレート集のパス
		/// </summary>
		public static string path_dir_templates;
		/// <summary>
		/// スタイルシート集のパス
		/// </summary>
		public static string path_dir_styles;
		/// <summary>
		/// 拡張画像集のパス
		/// </summary>
		public static string path_dir_images;
		/// <summary>
		/// WebView2キャッシュフォルダのパス
		/// </summary>
		public static string path_dir_webview2_cache;
		/// <summary>
		/// ブラウザ拡張設定のパス
		/// </summary>
		public static string path_dir_webview2_extensions;
		/// <summary>
		/// 一時作成HTMLのURI
		/// </summary>
		public static string url_file_html;
		/// <summary>
		/// user/ のURI
		/// </summary>
		public static string url_dir_user;
		/// <summary>
		/// data/ のURI
		/// </summary>
		public static string url_dir_data;
		/// <summary>
		/// 拡張画像集のURI
		/// </summary>
		public static string url_dir_images;
		/// <summary>
		/// 部品集のURI
		/// </summary>
		public static string url_dir_parts;
		/// <summary>
		/// user/ のfile URI
		/// </summary>
		public static string fileurl_dir_user;
		/// <summary>
		/// 拡張画像集のfile URI
		/// </summary>
		public static string fileurl_dir_images;
		/// <summary>
		/// 部品集のfile URI
		/// </summary>
		public static string fileurl_dir_parts;
		/// <summary>
		/// 本体ウィンドウのキャプション
		/// </summary>
		private static string window_title;

		/// <summary>
		/// 起動時の表示状態
		/// </summary>
		public static int startat_display;
		/// <summary>
		/// 起動時の文書
		/// </summary>
		public static DisplayData startat_data;
		/// <summary>
		/// 正規表現の評価時間
		/// </summary>
		public static int regex_timeout;

		/// <summary>
		/// 本体ウィンドウの前回終了時の起動位置
		/// </summary>
		public static Point main_win_pos;
		/// <summary>
		/// 本体ウィンドウの前回終了時の表示サイズ
		/// </summary>
		public static Size main_win_size;
		/// <summary>
		/// 本体ツールバーを視覚効果に合わせて表示する
		/// </summary>
		public static bool main_ts_vstyle;
		/// <summary>
		/// 本体ツールバーの規定の埋め込み位置
		/// </summary>
		public static string main_ts_dock;
		/// <summary>
		/// 本体ツールバーの規定の位置
		/// </summary>
		public static Point main_ts_location;
		/// <summary>
		/// 本体ステータスバーで検索一致件数を表示する
		/// </summary>
		public static bool main_ss_disp_hit;
		/// <summary>
		/// 本体ツールバーの過去閲覧履歴の表示最大長 (keep)
		/// </summary>
		public static int main_ts_history_length_web;
		/// <summary>
		/// 本体ツールバーの過去検索履歴の表示最大長 (search)
		/// </summary>
		public static int main_ts_history_length_srch;
		/// <summary>
		/// 全履歴最大登録数
		/// </summary>
		public static int main_ts_history_max;
		/// <summary>
		/// 履歴が複数一致する場合 最大一致文字数から減算する値
		/// </summary>
		public static int main_ts_history_overlap_gap;
		/// <summary>
		/// （廃止）本体：既定ブラウザの独立表示を既定にする
		/// </summary>
		public static bool main_browser_popup;
		/// <summary>
		/// 本体：一定期間で既定ブラウザのキャッシュを削除する
		/// </summary>
		public static bool main_browser_clear;
		/// <summary>
		/// 本体：キャッシュクリアまでの期間（日）
		/// </summary>
		public static int main_browser_clear_span;
		/// <summary>
		/// 本体：最後にキャッシュをクリアした日時
		/// </summary>
		public static DateTime main_browser_clear_last;
		/// <summary>
		/// 本体：ブラウザのショートカットキーを有効にする
		/// </summary>
		public static bool main_browser_shortcutkey;
		/// <summary>
		/// 本体：キャプションボタンを表示したときのウィンドウサイズの縦幅からの差分（通常）
		/// </summary>
		public static int main_browser_max_normal;
		/// <summary>
		/// 本体：キャプションボタンを表示したときのウィンドウサイズの縦幅からの差分（キャプションボタン表示中）
		/// </summary>
		public static int main_browser_max_caption;
		/// <summary>
		/// 本体：スタイルシートのパス
		/// </summary>
		public static string main_browser_style_path;
		/// <summary>
		/// 本体ウィンドウをホバー時に閉じる猶予時間（mii）
		/// </summary>
		public static int main_timer_close;
		/// <summary>
		/// 本体ウィンドウをドラッグ時に閉じる猶予時間（mii）
		/// </summary>
		public static int main_timer_block;

		/// <summary>
		/// 編集ウィンドウの初期入力モードを半角にする
		/// </summary>
		public static bool edit_initial_imemode;
		/// <summary>
		/// 編集ウィンドウを新規に作成したとき開く
		/// </summary>
		public static bool edit_open_immediate;
		/// <summary>
		/// 編集ウィンドウにハイライト表示を行う
		/// </summary>
		public static bool edit_highlight;
		/// <summary>
		/// 行１からの登録で phraseIndex に行数も記録する
		/// </summary>
		public static bool edit_new_lineIndex;
		/// <summary>
		/// 編集ウィンドウから規定ブラウザへ文書を送る
		/// </summary>
		public static bool edit_send_extra_browser;
		/// <summary>
		/// 編集ウィンドウの規定の起動位置
		/// </summary>
		public static Point edit_win_off;
		/// <summary>
		/// 編集ウィンドウの前回終了時の表示サイズ
		/// </summary>
		public static Size edit_win_size;
		/// <summary>
		/// 編集ウィンドウのツールバー設定を視覚効果に合わせて表示する
		/// </summary>
		public static bool edit_tb_vstyle;
		/// <summary>
		/// 編集ウィンドウのツールバーの表示状態
		/// </summary>
		public static ToolBarDock[] edit_tbdocks;
		/// <summary>
		/// 編集ウィンドウのキーワード・タブの折置幅（文書ありの場合）
		/// </summary>
		public static int edit_find_width1;
		/// <summary>
		/// 編集ウィンドウのキーワード・タブの折置幅（文書無しの場合）
		/// </summary>
		public static int edit_find_width2;

		/// <summary>
		/// 編集ウィンドウ：秘密タグ・属性を表示の上で隠す
		/// </summary>
		public static bool pw_mask;
		/// <summary>
		/// 編集ウィンドウ：秘密タグ・属性の表示位置調整用オフセット値
		/// </summary>
		public static int pw_offset;
		/// <summary>
		/// 編集ウィンドウ：秘密タグ・属性の利用状況（アプリ終了時に次回起動に引き継ぐ）
		/// </summary>
		public static bool pw_exists;

		/// <summary>
		/// 規定ブラウザの実行ファイルのパス
		/// </summary>
		public static string extra_browser_path;

		/// <summary>
		/// キーワード検索結果領域の折置幅（文書ありの場合）
		/// </summary>
		public static int search_width1;
		/// <summary>
		/// キーワード検索結果領域の折置幅（文書無しの場合）
		/// </summary>
		public static int search_width2;
		/// <summary>
		/// 文書選択時にキーワードを暗黙に記録する条件に使う正規表現のリスト
		/// </summary>
		public static string search_implicit;
		/// <summary>
		/// ネット検索に使う文字列
		/// </summary>
		public static string search_internet_url;
		/// <summary>
		/// 本体ツールバーに別途記録する全体の状況
		/// </summary>
		public static SaveOther save_other;
		/// <summary>
		/// （廃止）自動テンプレート表示の可否
		/// </summary>
		public static bool auto_template;
		/// <summary>
		/// ブックマークに語を登録機能を搭載する
		/// </summary>
		public static bool bookmarks_advanced;
		/// <summary>
		/// 検索結果欄ダイアログの最大表示件数（代表語登録機能表示時に使用）
		/// </summary>
		public static int search_max;
		/// <summary>
		/// テンプレート群
		/// </summary>
		public static List<Template> templates;
		/// <summary>
		/// 季節画像候補群
		/// </summary>
		public static List<Annual> annuals;
		/// <summary>
		/// （廃止）ブックマーク群
		/// </summary>
		public static List<DisplayData> bookmarks;
		/// <summary>
		/// （廃止）検索語履歴群
		/// </summary>
		public static List<string> search_keywords;     
		/// <summary>
		/// （廃止）置換候補の単語群
		/// </summary>
		public static List<string> find_keywords;
		/// <summary>
		/// Setup creates this list empty, and nothing in this class adds to it.
		/// </summary>
		public static List<string> replace_keywords;

		/// <summary>
		/// （アプリ起動時に設定）モニター表示領域の集合
		/// </summary>
		public static Rectangle VSCREEN;

		/// <summary>
		/// すべてのウィンドウを閉じたときにアプリケーション終了する
		/// </summary>
		public static bool close_all_windows;
		
		/// <summary>
		/// 自動テンプレート挿入色
		/// </summary>
		public static Color auto_template_color;
		/// <summary>
		/// 使える第一規定フォント名
		/// </summary>
		public static string default_font_name;
		/// <summary>
		/// 初期入力モードに確実に反映させるために使うフィールド
		/// </summary>
		public static ImeMode imemode;

		/// <summary>
		/// システムに対応している FontFamily 群をキャッシュ
		/// </summary>
		private static FontFamily[] font_families;

		#endregion

		#region 前準備
		/// <summary>
		/// user/ユーザ ID/ のパスを調べる
		/// </summary>
		/// <param name="args">コマンドライン入力の最初の項目を渡す</param>
		public static void	SetupPrefPath(string[] args)
		{
			// The assignment is made inside the test: if a "single" folder exists beside the
			// executable, it becomes the user folder as it stands, and no user ID is looked up.
			if (!Directory.Exists(path_dir_user = GetRootPath("single")))
			{
				// A first argument beginning with "/" names the user, so "/guest" gives "guest".
				// Without such an argument, the signed-in Windows user name is used.
				string UserId = ((args.Length > 0 && args[0].StartsWith("/")) ? args[0].Substring(1) : Environment.UserName);

				// path_dir_user is briefly set to the "users" folder so that GetUserPath on the
				// next line combines the ID under it, giving users/<id>.
				if (Directory.Exists(path_dir_user = GetRootPath("users")))
				{
					path_dir_user = GetUserPath(UserId);
				}
				else
				{
					// With neither shared folder present, settings go under the roaming AppData
					// folder, as prefID\<id>. The folder is not created here; Setup creates it
					// later.
					path_dir_user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.prefID, UserId);
				}
			}

			// These two paths exist only after path_dir_user is set above, so the order of the
			// statements matters.
			path_file_pref = GetUserPath(Constants.prefID+".XML");
			// Load may move the file at this path aside to a .BAK file, so the path must be set
			// before Setup runs.
			path_file_define = GetUserPath("define.XML");	//	設定の読み込みで置換されることがある
		}
		/// <summary>
		/// 設定内容を取り込む
		/// </summary>
		/// <param name="msg">ファイル構成が足りなかったときに届くメッセージ</param>
		/// <returns>成否</returns>
		public static bool Setup(out string msg)
		{
			//	規定部品集
			path_dir_default = GetRootPath("default");
			// The caller receives the missing folder's path in msg so it can report which part of
			// the install is absent.
			if (!Directory.Exists(path_dir_default))
			{
				msg = path_dir_default;
				return false;
			}

			//	初期設定
			edit_tbdocks = new ToolBarDock[2];							//	編集ウィンドウのツールバーの表示状態
			// These lists must exist before Load runs, because Load clears and fills bookmarks and
			// search_keywords.
			templates = new List<Template>();
			annuals = new List<Annual>();
			bookmarks = new List<DisplayData>();
			search_keywords = new List<string>();
			find_keywords = new List<string>();
			replace_keywords = new List<string>();
			// Load ORs flags into this value as it finds Bookmarks and Keywords content, so it
			// starts with no flags set.
			save_other = SaveOther.none;								//	環境設定に記録しない追加物のスイッチ
			imemode = ImeMode.NoControl;								//	システム既定

			//	旧版からの引継ぎがなければ既定の環境設定ファイルを取り込む
			string pathOrg;
			// The user file is accepted alone only when its id and version attributes match this
			// build. Otherwise default.XML must load with a matching version, or Setup fails with
			// its path. After that, the user file is read again without the version check so its
			// values override the defaults. When the user file is missing, that second Load
			// returns false and the defaults stand.
			if (!Load(path_file_pref, true))							//	利用者ファイル更新対象時 (上書き保存を否定)
			{
				if (!Load(pathOrg = GetDefaultPath("default.XML"), true))	//	規定ファイル更新対象時(上書き保存を否定)
				{
					msg = pathOrg;
					return false;
				}

				Load(path_file_pref, false);							//	利用者ファイル更新対象時
			}

			//	利用者部品集
			path_dir_parts = GetRootPath(path_dir_parts_origin);
		    // A missing parts folder fails Setup, with the folder's path in msg.
		    if (!Directory.Exists(path_dir_parts))
		    {
		        msg = path_dir_parts;
		        return false;
		    }


		    #region 環境設定内容の文字加工
		    //	ＵＲＬ作成用関数
		    Func<string, string> TO_URL = p => {
		        return new Uri(p).AbsoluteUri;
		    };

		    //	FilePath
		    path_file_html = GetUserPath("temp.html");
		    path_file_errlog = GetUserPath("ERRLOG.TXT");
		    path_dir_templates = GetPartsPath("templates");
		    path_dir_styles = GetPartsPath("styles");
		    // The WebView2 cache is placed under the system temp folder, not in the user folder.
		    path_dir_webview2_cache = Path.Combine(Path.GetTempPath(), "webview2cache_valmelin");
		    path_dir_webview2_extensions = GetUserPath("extensions");

		    //	WWWPaths URL化
		    url_dir_user = "https://" + Constants.VIRTUAL_DOMAIN_BASE;
		    url_file_html = url_dir_user + "/temp.html";
		    url_dir_parts = "https://" + Constants.VIRTUAL_DOMAIN_PARTS;
		    url_dir_images = "https://" + Constants.VIRTUAL_DOMAIN_IMAGE;

		    //	file URL化
		    fileurl_dir_user = TO_URL(path_dir_user);
		    fileurl_dir_parts = TO_URL(path_dir_parts);

		    //	無いフォルダを作成する
		    Action<string> MakeDirectory = p => {
		        if (!Directory.Exists(p))
		        {
		            Directory.CreateDirectory(p);
		        }
		    };
		    // This may be the first time the AppData user folder is created. It has to exist
		    // before the error log backup and the copy of the definition file below.
		    MakeDirectory(path_dir_user);
		    MakeDirectory(path_dir_webview2_extensions);
		    FileTool.CreateBackup(path_file_errlog, ".BAK", true);	//	ERRLOGの世代管理

		    #endregion

		    //	初回立上げ時に規定の写し絵定義ファイルから利用者用の写し絵定義ファイルを作る
		    if (!File.Exists(path_file_define))
		    {
		        // The default definition file has the same file name as the user's copy. It is
		        // copied only when the user has none. If the default is also absent, nothing is
		        // copied and Setup still succeeds.
		        if (File.Exists(pathOrg = GetDefaultPath(Path.GetFileName(path_file_define))))
		        {
		            File.Copy(pathOrg, path_file_define);
		        }
		    }

			//	FilePaths (ユーザ内)
			Directory.CreateDirectory(path_dir_data = GetUserPath(path_dir_data_origin));
			// The images folder sits inside the data folder, and the database path is only
			// composed here, not created.
			Directory.CreateDirectory(path_dir_images = GetDataPath("images"));
			path_file_db = GetDataPath("VALMELIN.DB");
		    fileurl_dir_images = TO_URL(path_dir_images);

			//	祝日リストの読み込み
			HolidayTool.Load(GetDefaultPath("holidays.TXT"));

			// The union starts from an empty rectangle at the origin, so the point (0,0) is always
			// included. Screens at (0,0,1920,1080) and (-1280,0,1280,1024) give
			// (-1280,0,3200,1080).
			VSCREEN = new Rectangle(0, 0, 0, 0);
			foreach (Screen screen in Screen.AllScreens)
			{
				VSCREEN = Rectangle.Union(VSCREEN, screen.Bounds);
			}

			// Set on every start and never read from the preferences file.
			auto_template_color = Color.Red;

			// The last part of the user folder is used as the user label, so in single mode it
			// reads "single".
			window_title = Constants.prefID + "::" + Path.GetFileName(path_dir_user) + " Ver." + Constants.prefVER;

			//	FontFamily の列を utils に用意する
			ListupFontFamilies();
			//	ユーザ個別の既定フォントに使える FontFamily を登録する(見つからない場合は既定フォント)
			default_font_name = GetAvailableFontName("Meiryo UI;Tahoma;MS UI Gothic");

			//	旧版の部品を除去する
			pathOrg = GetUserPath("parts");
			if (Directory.Exists(pathOrg))
			{
				// A leftover "parts" folder inside the user folder is sent to the recycle bin.
				// Only error dialogs are shown to the user.
				Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(pathOrg, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
			}

			// A null msg signals success to the caller.
			msg = null;
			return true;
		}
		#endregion

		#region パス
        /// <summary>
        /// ルートパスを返す
        /// </summary>
        /// <param name="inName"></param>
        /// <returns></returns>
        /// <remarks>C#の場合は System.AppDomain.CurrentDomain.BaseDirectory でもよいはず</remarks>
        public static string GetRootPath(string inName)
        {
            // Names are taken relative to the executable's folder. A rooted inName is returned
            // unchanged by Path.Combine.
            return Path.Combine(Application.StartupPath, inName);
        }
        /// <summary>
        /// 既定部品集内のパスを返す
        /// </summary>
        /// <param name="inName"></param>
        /// <returns></returns>
        public static string GetDefaultPath(string inName)
        {
            // path_dir_default is assigned at the start of Setup, so this returns a usable path
            // only after that point.
            return Path.Combine(path_dir_default, inName);
        }
        /// <summary>
		/// スタイルシートのパスを返す
        /// </summary>
        /// <param name="inName"></param>
        /// <returns></returns>
        public static string GetStylesPath(string inName)
        {
			// path_dir_styles is set in Setup from the parts folder, so this depends on Setup
			// having passed that point.
			return Path.Combine(path_dir_styles, inName);
        }
		/// <summary>
		/// 利用者部品集内のパスを返す
		/// </summary>
		/// <param name="inName"></param>
		/// <returns></returns>
		public static string GetPartsPath(string inName)
		{
			// path_dir_parts is assigned in Setup after the preferences load, so this works only
			// from that point on.
			return Path.Combine(path_dir_parts, inName);
		}
        /// <summary>
        /// user/ユーザ ID/ 内の部品ファイルのパスを返す
        /// </summary>
        /// <param name="inName"></param>
        /// <returns></returns>
        public static string GetUserPath(string inName)
        {
            // This depends on path_dir_user, which SetupPrefPath assigns.
            return Path.Combine(path_dir_user, inName);
        }
        /// <summary>
        /// data/ユーザ ID/ 内の部品ファイルのパスを返す
        /// </summary>
        /// <param name="inName"></param>
        /// <returns></returns>
        private static string GetDataPath(string inName)
        {
            // path_dir_data is set in Setup, after the user folder is known.
            return Path.Combine(path_dir_data, inName);
        }
        /// <summary>
        /// data/ユーザ ID/images/ 内のファイルのパスを返す
        /// </summary>
        /// <param name="inName"></param>
        /// <returns></returns>
        public static string GetImagePath(string inName)
        {
            // path_dir_images is created in Setup inside the data folder.
            return Path.Combine(path_dir_images, inName);
        }
		/// <summary>
		/// ファイルのパスをインターネット読み込み可能な式に変換する
		/// </summary>
		/// <param name="inPath">ファイルのパス</param>
		/// <returns></returns>
		public static string Path2Uri(string inPath)
		{
			if (inPath.Contains(@":\"))		//	絶対パスはスラッシュ開始でも,物理パスが記述してあれば file: とし,
			{
				return new Uri(inPath).AbsoluteUri;
			}
			else
			{
				return inPath.Replace(@"\", @"/");	//	相対パスの場合は単に論理パスに変更する
			}
		}
        #endregion

		#region utils
		private static void ListupFontFamilies()
		{
			// Reads the installed font families once and keeps the array. Fonts installed after
			// this call are not seen by GetAvailableFontName.
			InstalledFontCollection installedFonts;
				//	create the InstalledFontCollection object used to enumerate/verify
				//	available typefaces on this machine

			installedFonts = new InstalledFontCollection();
				//	store the font families currently reported on the installed
				//	font collection to the array our method expects

			font_families = installedFonts.Families;
		}
		/// <summary>
		/// Splits req with Unpack and returns the first name that exactly equals an installed
		/// family name. The comparison is case-sensitive, and ListupFontFamilies must have run
		/// first.
		/// </summary>
		public static string GetAvailableFontName(string req)
		{
			string[] names = Unpack(req);
			for (int i = 0 ; i < names.Length ; i++)
			{
				string name = names[i];
				if (Array.Exists(font_families, 	delegate(FontFamily ff) {return (ff.Name == name);} ))
				{
					return name;
				}
			}
			// When nothing in the list is installed, the Windows Forms default font name is
			// returned instead.
			return Form.DefaultFont.Name;
		}
		#endregion

		#region 設定の読み込み
		/// <summary>
		/// ファイル版 設定内容をセットアップする
		/// </summary>
		/// <param name="inPath"></param>
		/// <param name="check"></param>
		/// <returns></returns>
		private static bool Load(string inPath, bool check)
		{
			// A missing file returns false without touching any field, which is what sends Setup
			// on to default.XML.
			bool rc = false;

			if (File.Exists(inPath))
			{
				try
				{
					//	XMLとして開けるかを確認する
					startat_data = null;
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.Load(inPath);
					XmlElement topE = xmlDoc.DocumentElement;

					//	旧版の内容なら XMLとしての開けた意義がないので終わる
					if (check)
					{
						// This check runs before any setting is read, so a version mismatch leaves
						// the fields as they were, apart from startat_data.
						if (topE.GetAttribute("id") != Constants.prefID || topE.GetAttribute("version") != Constants.prefVER) return false;
					}

					//	環境設定内容を取込む

					//	変数
					int number = 0;
					// val is a scratch string reused by several GetString calls. It is only
					// trusted where GetString has just returned true.
					string val = Constants.NLSPC;
					XmlElement aE;

					//	設定から更新する場合
					if ((aE = topE["Config"]) != null)
					{
						//	古い環境設定ファイルの置換保存のし方を変更する (5.5.9以降)
						if (GetString(ref val, "replace", aE) && val.Contains(@"define"))	//	写し絵定義ファイルを置換設定のときにする
						{
							if (File.Exists(path_file_define))	//	置換元が実在するとき
							{
								string bak = Path.ChangeExtension(path_file_define, ".BAK");
								if (File.Exists(bak))	//	古いバックアップが実在するとき
								{
									File.Delete(bak);	//	移動を妨げないように古いバックアップを削除する
								}
								File.Move(path_file_define, bak);	//	バックアップに移す
							}
						}
					}

					//	システム起動時の表示状態を設定する
					if ((aE = topE["StartAt"]) != null)		//	5.2.9 b1
					{
						// display 0 asks for a stored command. If that command cannot be rebuilt,
						// display is set to 2 and startat_data stays null.
						GetInt32(ref startat_display, "display", aE);
						if (startat_display == 0)
						{
							startat_data = Load(aE);
							if (startat_data == null)
							{
								startat_display = 2;
							}
							else
							{
								// The saved title is replaced with the NLSPC constant for the
								// command loaded at start.
								startat_data.title = Constants.NLSPC;
							}
						}
					}
					//	既定ブラウザのキャッシュクリア制御
					if ((aE = topE["ClearCache"]) != null)	//	5.3.10以前
					{
						// If "last" is missing or cannot be parsed, the last clear is dated span+1
						// days ago, so a span of 7 gives eight days ago, already older than the
						// span.
						GetInt32(ref main_browser_clear_span, "span", aE);
						if (!GetString(ref val, "last", aE) || !DateTime.TryParse(val, out main_browser_clear_last))
						{
							main_browser_clear_last = DateTime.Now.AddDays(-(1 + main_browser_clear_span));
						}
					}
					//	正規表現の評価時間
					if ((aE = topE["Regex"]) != null)	//	5.3.10妥当
					{
						// The value is taken as written, with no range check.
						GetInt32(ref regex_timeout, "timeout", aE);
					}

					//	データ・部品集のパス
					if ((aE = topE["Paths"]) != null)	//	5.3.10以前
					{
						XmlElement cE;
						if ((cE = aE["data"]) != null)
						{
							// UnescapeCData reverses the escaping Save applies when it writes
							// these paths as CDATA.
							path_dir_data_origin = UnescapeCData(cE.InnerText);
						}
						if ((cE = aE["parts"]) != null)
						{
							path_dir_parts_origin = UnescapeCData(cE.InnerText);
						}
					}

					//	メインのセットアップ
					if ((aE = topE["MainWindow"]) != null)
					{
						XmlElement cE;
						if ((cE = aE["layout"]) != null)
						{
							// number is reused for every field, so each one is assigned only when
							// its own attribute is present.
							if (GetInt32(ref number, "X", cE)) main_win_pos.X = number;
							if (GetInt32(ref number, "Y", cE)) main_win_pos.Y = number;
							if (GetInt32(ref number, "W", cE)) main_win_size.Width = number;
							if (GetInt32(ref number, "H", cE)) main_win_size.Height = number;
						}
						if ((cE = aE["toolbar"]) != null)
						{
							GetBoolean(ref main_ts_vstyle, "visualStyle", cE);
							GetString(ref main_ts_dock, "dock", cE);
							if (GetInt32(ref number, "X", cE)) main_ts_location.X = number;
							if (GetInt32(ref number, "Y", cE)) main_ts_location.Y = number;
						}
						if ((cE = aE["statbar"]) != null)
						{
							GetBoolean(ref main_ss_disp_hit, "disp_hit", cE);
						}
						if ((cE = aE["history"]) != null)
						{
							GetInt32(ref main_ts_history_length_web, "length_web", cE);
							GetInt32(ref main_ts_history_length_srch, "length_srch", cE);
							GetInt32(ref main_ts_history_max, "max", cE);
							GetInt32(ref main_ts_history_overlap_gap, "gap", cE);
						}
						if ((cE = aE["browser"]) != null)
						{
							GetBoolean(ref main_browser_popup, "popup", cE);
							GetBoolean(ref main_browser_clear, "clear", cE);
							GetInt32(ref main_browser_clear_span, "span", cE);
							// This browser element is read after ClearCache, so its span and last
							// values win when both are present.
							if (!GetString(ref val, "last", cE) || !DateTime.TryParse(val, out main_browser_clear_last))
							{
								main_browser_clear_last = DateTime.Now.AddDays(-(1 + main_browser_clear_span));
							}
							GetBoolean(ref main_browser_shortcutkey, "shortcutkey", cE);
							XmlElement eE;
							if ((eE = cE["max"]) != null)
							{
								GetInt32(ref main_browser_max_normal, "normal", eE);
								GetInt32(ref main_browser_max_caption, "caption", eE);
							}
							if ((eE = cE["style"]) != null)
							{
								// The style path is taken from the element text as it stands.
								main_browser_style_path = eE.InnerText;
							}
						}
						if ((cE = aE["timer"]) != null)
						{
							GetInt32(ref main_timer_close, "close", cE);
							GetInt32(ref main_timer_block, "block", cE);
						}
					}

					/* EditWindow */
					if ((aE = topE["EditWindow"]) != null)
					{
						XmlElement cE;
						if ((cE = aE["options"]) != null)
						{
							GetBoolean(ref edit_initial_imemode, "imemode", cE);
							GetBoolean(ref edit_open_immediate, "open_immediate", cE);
							GetBoolean(ref edit_highlight, "highlight", cE);
							GetBoolean(ref edit_new_lineIndex, "new_lineIndex", cE);
							GetBoolean(ref edit_send_extra_browser, "send_extra", cE);
						}
						if ((cE = aE["layout"]) != null)
						{
							if (GetInt32(ref number, "OFFX", cE)) edit_win_off.X = number;
							if (GetInt32(ref number, "OFFY", cE)) edit_win_off.Y = number;
							if (GetInt32(ref number, "W", cE)) edit_win_size.Width = number;
							if (GetInt32(ref number, "H", cE)) edit_win_size.Height = number;
						}
						if ((cE = aE["toolbars"]) != null)
						{
							GetBoolean(ref edit_tb_vstyle, "visualStyle", cE);
							// Each child must be an element. Its index has to be 0 or 1 to fit the
							// two-slot array made in Setup; any other value throws, and the catch
							// below ends the process.
							foreach (XmlElement bE in cE.ChildNodes)
							{
								GetInt32(ref number, "index", bE);
								// Each listed toolbar gets a new ToolBarDock. A slot not named in
								// the file keeps whatever it held before.
								ToolBarDock tb = edit_tbdocks[number] = new ToolBarDock();
								GetInt32(ref tb.dock, "dock", bE);
								if (GetInt32(ref number, "X", bE)) tb.position.X = number;
								if (GetInt32(ref number, "Y", bE)) tb.position.Y = number;
							}
						}
						if ((cE = aE["keywords"]) != null)
						{
							GetInt32(ref edit_find_width1, "width1", cE);
							GetInt32(ref edit_find_width2, "width2", cE);
						}
					}

					/* PassWindow */
					if ((aE = topE["PassWindow"]) != null)
					{
						GetBoolean(ref pw_mask, "mask", aE);
						GetInt32(ref pw_offset, "offset", aE);
						GetBoolean(ref pw_exists, "exists", aE);
					}

					//	拡張プログラムを取込む
					if ((aE = topE["Extra"]) != null)
					{
						XmlElement cE;
						if ((cE = aE["browser"]) != null)
						{
							extra_browser_path = cE.InnerText;
						}
					}

					//	ブックマーク
					if ((aE = topE["Bookmarks"]) != null)	//	5.2.2 b1
					{
						GetBoolean(ref bookmarks_advanced, "advanced", aE);
						// The advbook flag is set whenever a Bookmarks element exists. The
						// bookmark flag below is set only when that element has children.
						save_other |= SaveOther.advbook;
						bookmarks.Clear();
						if (aE.ChildNodes.Count > 0)
						{
							save_other |= SaveOther.bookmark;
							foreach (XmlElement bE in aE.ChildNodes)
							{
								DisplayData data;
								// Entries that Load(XmlElement) rejects come back null and are
								// skipped, so the list holds only usable commands.
								if ((data = Load(bE)) != null)
								{
									bookmarks.Add(data);
								}
							}
						}
					}

					//	前回記録の検索キーワード
					if ((aE = topE["Keywords"]) != null)	//	5.2.9 b1
					{
						GetInt32(ref search_width1, "width1", aE);
						GetInt32(ref search_width2, "width2", aE);
						GetInt32(ref search_max, "max", aE);
						GetString(ref search_implicit, "implicit", aE);
						GetString(ref search_internet_url, "url", aE);
						// Stored keywords replace the list rather than add to it, and each one is
						// unescaped from CDATA.
						search_keywords.Clear();
						if (aE.ChildNodes.Count > 0)
						{
							save_other |= SaveOther.keywords;
							foreach (XmlElement wE in aE.ChildNodes)
							{
								search_keywords.Add(UnescapeCData(wE.InnerText));
							}
						}
					}
					rc = true;
				}
				catch (Exception err)
				{
					// Any failure while reading, whether malformed XML, a bad number or a bad
					// index, is recorded and ends the process with exit code 1. Load does not fall
					// back to the defaults in that case.
					FileTool.RecordError(err);
					Environment.Exit(1);
				}
			}
			return rc;
		}
		/// <summary>
		/// コマンドの設定内容を読み込む
		/// </summary>
		/// <param name="inE"></param>
		/// <returns></returns>
		private static DisplayData	Load(XmlElement inE)
		{
			// Rebuilds one stored command from its command, title, query and text child elements.
			// The reverse of this is Save(XmlTextWriter, DisplayData).
			DisplayData data = new DisplayData();
			XmlElement childE;
			string val = Constants.NLSPC;

			if ((childE = inE["command"]) != null)
			{
				if (GetString(ref val, "mode", childE))
				{
					try
					{
						// An unknown mode name is caught and becomes DispMode.Null, which causes
						// the entry to be rejected at the end. A missing mode attribute leaves the
						// DisplayData default.
						data.mode = (DispMode)Enum.Parse(typeof(DispMode), val);									//	検索・目次
					}
					catch
					{
						data.mode = DispMode.Null;
					}
				}
				GetBoolean(ref data.reverse, "reverse", childE);
				if (GetString(ref val, "scroll", childE))
				{
					try
					{
						data.scroll = (ScrollMode)Enum.Parse(typeof(ScrollMode), val);								//	自動ｽｸﾛｰﾙ mode
					}
					catch
					{
						data.scroll = ScrollMode.None;
					}
				}
				// Which scroll attributes are read depends on the mode. Id reads id into scr_y,
				// Pid reads pid into scr_p, and any other mode except None reads x and y. Save
				// writes them the same way.
				if (data.scroll == ScrollMode.Id) GetInt32(ref data.scr_y, "id", childE);					//	スクロール
				else if (data.scroll == ScrollMode.Pid) GetString(ref data.scr_p, "pid", childE);
				else if (data.scroll != ScrollMode.None)
				{
					GetInt32(ref data.scr_x, "x", childE);
					GetInt32(ref data.scr_y, "y", childE);
				}
			}
			if ((childE = inE["title"]) != null)
			{
				data.title = UnescapeCData(childE.InnerText);												//	ブックマーク要素
			}
			if ((childE = inE["query"]) != null)
			{
				data.query = UnescapeCData(childE.InnerText);												//	Click動作実行のURI字面
			}
			if ((childE = inE["text"]) != null)
			{
				data.keyword = UnescapeCData(childE.InnerText);											//	検索キーワード
			}
			// A command is kept only when it has a real mode and a non-empty query.
			if (data.mode == DispMode.Null || data.query.Length <= 0) return null;
			return data;
		}
		#endregion

		#region 設定の保存
		/// <summary>
		/// 環境設定を FilePath に保存する
		/// </summary>
		public static void	Save()
		{
			// The file at path_file_pref is overwritten in UTF-8. Load also accepts Config,
			// ClearCache and Bookmarks elements and Keywords children, none of which this method
			// writes.
			XmlTextWriter XTW = new XmlTextWriter(path_file_pref, Encoding.UTF8);

			XTW.Formatting = Formatting.Indented;
			XTW.WriteStartDocument();
			XTW.WriteStartElement("pref");
			// These two attributes let the next Load pass its id and version check, so the saved
			// file is accepted on its own.
			XTW.WriteAttributeString("id", Constants.prefID);
			XTW.WriteAttributeString("version", Constants.prefVER);

			//	起動時の状態
			XTW.WriteStartElement("StartAt");
			XTW.WriteAttributeString("display", startat_display.ToString());
			// The command is written only when display is 0 and a command exists, matching the
			// case Load tries to rebuild.
			if (startat_display == 0 && startat_data != null) Save(XTW, startat_data);
			XTW.WriteEndElement();
			//	正規表現
			XTW.WriteStartElement("Regex");
			XTW.WriteAttributeString("timeout", regex_timeout.ToString());
			XTW.WriteEndElement();

			//	部品集
			XTW.WriteStartElement("Paths");
			XTW.WriteStartElement("data");
			// Paths are escaped so that a "]]>" inside them cannot end the CDATA section early.
			XTW.WriteCData(EscapeCData(path_dir_data_origin));
			XTW.WriteEndElement();
			XTW.WriteStartElement("parts");
			XTW.WriteCData(EscapeCData(path_dir_parts_origin));
			XTW.WriteEndElement();
			XTW.WriteEndElement();

			//	メインウィンドウの設定状態
			XTW.WriteStartElement("MainWindow");
			XTW.WriteStartElement("layout");
			XTW.WriteAttributeString("X", main_win_pos.X.ToString());
			XTW.WriteAttributeString("Y", main_win_pos.Y.ToString());
			XTW.WriteAttributeString("W", main_win_size.Width.ToString());
			XTW.WriteAttributeString("H", main_win_size.Height.ToString());
			XTW.WriteEndElement();
			//	上部ツールバーのおおまかな設定
			XTW.WriteStartElement("toolbar");
			XTW.WriteAttributeString("visualStyle", main_ts_vstyle.ToString());
			XTW.WriteAttributeString("dock", main_ts_dock);
			XTW.WriteAttributeString("X", main_ts_location.X.ToString());
			XTW.WriteAttributeString("Y", main_ts_location.Y.ToString());
			XTW.WriteEndElement();
			//	下部ステータスバー
			XTW.WriteStartElement("statbar");
			XTW.WriteAttributeString("disp_hit", main_ss_disp_hit.ToString());
			XTW.WriteEndElement();
			//	閲覧・検索履歴
			XTW.WriteStartElement("history");
			XTW.WriteAttributeString("length_web", main_ts_history_length_web.ToString());
			XTW.WriteAttributeString("length_srch", main_ts_history_length_srch.ToString());
			XTW.WriteAttributeString("max", main_ts_history_max.ToString());
			XTW.WriteAttributeString("gap", main_ts_history_overlap_gap.ToString());
			XTW.WriteEndElement();
			//	ブラウザの設定
			XTW.WriteStartElement("browser");
			XTW.WriteAttributeString("popup", main_browser_popup.ToString());
			XTW.WriteAttributeString("clear", main_browser_clear.ToString());
			XTW.WriteAttributeString("span", main_browser_clear_span.ToString());
			// The date is written in a fixed yyyy/MM/dd HH:mm:ss pattern. Load reads it back with
			// DateTime.TryParse and falls back to span+1 days ago if parsing fails.
			XTW.WriteAttributeString("last", main_browser_clear_last.ToString("yyyy/MM/dd HH:mm:ss"));
			XTW.WriteAttributeString("shortcutkey", main_browser_shortcutkey.ToString());
			XTW.WriteStartElement("max");
			XTW.WriteAttributeString("normal", main_browser_max_normal.ToString());
			XTW.WriteAttributeString("caption", main_browser_max_caption.ToString());
			XTW.WriteEndElement();
			XTW.WriteStartElement("style");
			XTW.WriteCData(EscapeCData(main_browser_style_path));
			XTW.WriteEndElement();
			XTW.WriteEndElement();
			//	自動終了時間
			XTW.WriteStartElement("timer");
			XTW.WriteAttributeString("close", main_timer_close.ToString());
			XTW.WriteAttributeString("block", main_timer_block.ToString());
			XTW.WriteEndElement();
			XTW.WriteEndElement();

			//	編集ウィンドウの初期値
			XTW.WriteStartElement("EditWindow");
			XTW.WriteStartElement("options");
			XTW.WriteAttributeString("imemode", edit_initial_imemode.ToString());
			XTW.WriteAttributeString("open_immediate", edit_open_immediate.ToString());
			XTW.WriteAttributeString("highlight", edit_highlight.ToString());
			XTW.WriteAttributeString("new_lineIndex", edit_new_lineIndex.ToString());
			XTW.WriteAttributeString("send_extra", edit_send_extra_browser.ToString());
			XTW.WriteEndElement();
			XTW.WriteStartElement("layout");
			XTW.WriteAttributeString("OFFX", edit_win_off.X.ToString());
			XTW.WriteAttributeString("OFFY", edit_win_off.Y.ToString());
			XTW.WriteAttributeString("W", edit_win_size.Width.ToString());
			XTW.WriteAttributeString("H", edit_win_size.Height.ToString());
			XTW.WriteEndElement();
			//	上下ツールバー
			XTW.WriteStartElement("toolbars");
			XTW.WriteAttributeString("visualStyle", edit_tb_vstyle.ToString());
			// Every slot of edit_tbdocks is written here, so each slot must hold a ToolBarDock by
			// the time Save runs.
			for (int j = 0; j < edit_tbdocks.Length; j++)
			{
				XTW.WriteStartElement("toolbar");
				XTW.WriteAttributeString("index", j.ToString());
				XTW.WriteAttributeString("dock", edit_tbdocks[j].dock.ToString());
				XTW.WriteAttributeString("X", edit_tbdocks[j].position.X.ToString());
				XTW.WriteAttributeString("Y", edit_tbdocks[j].position.Y.ToString());
				XTW.WriteEndElement();
			}
			XTW.WriteEndElement();
			//	検索語タブ
			XTW.WriteStartElement("keywords");
			XTW.WriteAttributeString("width1", edit_find_width1.ToString());
			XTW.WriteAttributeString("width2", edit_find_width2.ToString());
			XTW.WriteEndElement();
			XTW.WriteEndElement();

			//	秘密入力窓の記録
			XTW.WriteStartElement("PassWindow");
			XTW.WriteAttributeString("mask", pw_mask.ToString());
			XTW.WriteAttributeString("offset", pw_offset.ToString());
			XTW.WriteAttributeString("exists", pw_exists.ToString());
			XTW.WriteEndElement();

			//	拡張プログラムを保存する
			XTW.WriteStartElement("Extra");
			XTW.WriteStartElement("browser");
			// This path is written as CDATA without EscapeCData, and Load reads it back from the
			// element text as it stands.
			XTW.WriteCData(extra_browser_path);
			XTW.WriteEndElement();
			XTW.WriteEndElement();

			/* Keywords */
			XTW.WriteStartElement("Keywords");
			XTW.WriteAttributeString("width1", search_width1.ToString());
			XTW.WriteAttributeString("width2", search_width2.ToString());
			XTW.WriteAttributeString("implicit", search_implicit);
			XTW.WriteAttributeString("url", search_internet_url);
			XTW.WriteEndElement();

			// This closes the pref root element opened at the top of Save.
			XTW.WriteFullEndElement();
			XTW.WriteEndDocument();
			// Closing the writer flushes the XML and releases the file.
			XTW.Close();
		}
		/// <summary>
		/// コマンドの設定内容を記録する
		/// </summary>
		/// <param name="inXW"></param>
		/// <param name="inData"></param>
		private static void	Save(XmlTextWriter inXW, DisplayData inData)
		{
			// Writes the same command, title, query and text layout that Load(XmlElement) reads.
			inXW.WriteStartElement("command");
			inXW.WriteAttributeString("mode", inData.mode.ToString());
			inXW.WriteAttributeString("reverse", inData.reverse.ToString());
			inXW.WriteAttributeString("scroll", inData.scroll.ToString());
			if (inData.scroll == ScrollMode.Id) inXW.WriteAttributeString("id", inData.scr_y.ToString());
			else if (inData.scroll == ScrollMode.Pid) inXW.WriteAttributeString("pid", inData.scr_p);
			else if (inData.scroll != ScrollMode.None)
			{
				inXW.WriteAttributeString("x", inData.scr_x.ToString());
				inXW.WriteAttributeString("y", inData.scr_y.ToString());
			}
			inXW.WriteEndElement();
			inXW.WriteStartElement("title");
			inXW.WriteCData(EscapeCData(inData.title));
			inXW.WriteEndElement();
			inXW.WriteStartElement("query");
			inXW.WriteCData(EscapeCData(inData.query));
			inXW.WriteEndElement();
			// Keyword text is kept only for the 検索, タグ and 見出し modes. Other modes lose their
			// keyword on the next Load.
			if (inData.mode == DispMode.検索 || inData.mode == DispMode.タグ || inData.mode == DispMode.見出し)
			{
				inXW.WriteStartElement("text");
				inXW.WriteCData(EscapeCData(inData.keyword));
				inXW.WriteEndElement();
			}
		}
		#endregion

		#region サブルーチン
		public static string	EscapeCData(string inText)
		{
			// A CDATA section cannot contain "]]>", so a backslash is inserted before the ">". For
			// example, "a]]>b" is stored as "a]]\>b".
			return inText.Replace("]]>", @"]]\>");
		}
		public static string	UnescapeCData(string inText)
		{
			// Reverses EscapeCData. Text that already contained "]]\>" before saving also turns
			// into "]]>" when read back.
			return inText.Replace(@"]]\>", "]]>");
		}
		/// <summary>
		///  属性値の読み込み
		/// </summary>
		/// <remarks>属性が無いときは引数で渡した変数を変更しない</remarks>
		/// <param name="val"></param>
		/// <param name="attr"></param>
		/// <param name="inXE"></param>
		/// <returns></returns>
		public static bool GetString(ref string val, string attr, XmlElement inXE)
		{
			// An attribute present but empty still returns true and sets val to "".
			if (inXE.HasAttribute(attr))
			{
				val = inXE.GetAttribute(attr);
				return true;
			}
			return false;
		}
		/// <summary>
		/// 属性1件分の FontFamily 文字列内容を得る
		/// </summary>
		/// <param name="inXE"></param>
		/// <returns></returns>
		public static string GetFontName(XmlElement inXE)
		{
			string val = Constants.NLSPC;
			// A missing or empty name attribute gives the cached default_font_name. Otherwise the
			// list is resolved with GetAvailableFontName, so "Foo;Tahoma" gives "Tahoma" when only
			// Tahoma is installed.
			return ((GetString(ref val, "name", inXE) && val.Length > 0) ? GetAvailableFontName(val) : default_font_name);
		}
		public static bool GetInt32(ref int val, string attr, XmlElement inXE)
		{
			string s = null;
			if (GetString(ref s, attr, inXE))
			{
				// int.Parse throws on text that is not a number. During Load, that exception ends
				// the process through its catch.
				val = int.Parse(s);
				return true;
			}
			return false;
		}
		public static bool GetFloat(ref float val, string attr, XmlElement inXE)
		{
			string s = null;
			if (GetString(ref s, attr, inXE))
			{
				// float.Parse uses the current culture, so the decimal separator in the file has
				// to match it.
				val = float.Parse(s);
				return true;
			}
			return false;
		}
		public static bool GetDouble(ref double val, string attr, XmlElement inXE)
		{
			string s = null;
			if (GetString(ref s, attr, inXE))
			{
				val = double.Parse(s);
				return true;
			}
			return false;
		}
		public static bool GetBoolean(ref bool val, string attr, XmlElement inXE)
		{
			string s = null;
			if (GetString(ref s, attr, inXE))
			{
				// bool.Parse accepts True and False in any case, which matches what bool.ToString
				// writes in Save.
				val = bool.Parse(s);
				return true;
			}
			return false;
		}
		public static bool GetColor(ref Color val, string attr, XmlElement inXE)
		{
			string text = Constants.NLSPC;

			// A missing attribute returns false and leaves val unchanged.
			if (!GetString(ref text, attr, inXE)) return false;
			return GetColor(ref val, text);
		}
		public static bool GetColor(ref Color val, string inText)
		{
			bool isSuccess = false;
			try
			{
				// Bare hex is given a "#" prefix, so "ff0" becomes "#ff0" and "ff0000" becomes
				// "#ff0000". Named colors do not match the pattern and pass through unchanged.
				if (!(inText.StartsWith("#")) && Regex.IsMatch(inText, "^[0-9a-f]{3,8}$", RegexOptions.IgnoreCase))
				{	//	"ff0", "ff0000" のような表記を上手く読み込ませるための処置
					inText = "#" + inText;
				}
				// Any parsing error is swallowed, leaving val unchanged and the result false.
				val = ColorTranslator.FromHtml(inText);
				isSuccess = true;
			}
			catch
			{
			}
			return isSuccess;
		}
		public static string	ColorText(Color inColor)
		{
			// ColorTranslator.ToHtml gives a name for known colors and #RRGGBB for the rest.
			return ColorTranslator.ToHtml(inColor);
		}
		public static string Pack(string[] inArray)
		{
			// A null or empty array gives the NLSPC constant. Otherwise the items are joined with
			// the SCLN separator.
			return (inArray == null || inArray.Length == 0) ? Constants.NLSPC : string.Join(Constants.SCLN, inArray);
		}
		public static string[] Unpack(string inText)
		{
			// Splits on every character of SCLN, so empty items between adjacent separators are
			// kept as empty strings.
			return inText.Split(Constants.SCLN.ToCharArray());
		}
		public static string IPack(int[] inArray)
		{
			// Each integer is turned to text and packed with the same separator that IUnpack
			// splits on.
			string[] work = new string[inArray.Length];
			for (int i = 0 ; i < inArray.Length ; i++)
			{
				work[i] = inArray[i].ToString();
			}
			return Pack(work);
		}
		public static int[] IUnpack(string inText)
		{
			string[] work = Unpack(inText);
			int[] rc = new int[work.Length];
			for (int i = 0 ; i < work.Length ; i++)
			{
				try
				{
					// Items that fail to parse stay 0, so the items "1", "x" and "3" give 1, 0 and
					// 3.
					rc[i] = int.Parse(work[i]);
				}
				catch
				{
				}
			}
			return rc;
		}
		public static string CPack(Color[] inArray)
		{
			string[] work = new string[inArray.Length];
			for (int i = 0 ; i < inArray.Length ; i++)
			{
				// Color.Empty is written as the NLSPC constant so that its place in the list is
				// kept.
				if (inArray[i] == Color.Empty) work[i] = Constants.NLSPC;
				else work[i] = ColorText(inArray[i]);
			}
			return Pack(work);
		}
        public static Color[]	CUnpack(string inText)
		{
			string[] work = Unpack(inText);
			Color[] rc = new Color[work.Length];
			for (int i = 0 ; i < work.Length ; i++)
			{
				// Empty or unreadable items become Color.Empty, so the array always has one entry
				// per packed item.
				if (work[i].Length == 0 || !GetColor(ref rc[i], work[i])) rc[i] = Color.Empty;
			}
			return rc;
		}
		#endregion
		#region アプリ独自
		/// <summary>
		/// メッセージボックス
		/// </summary>
		/// <param name="inOwner">モーダルとするウィンドウ</param>
		/// <param name="inText">内容</param>
		/// <returns></returns>
		public static bool SayYesOrNo(Form inOwner, string inText)
		{
			// The dialog is owned by inOwner. Only a Yes result counts as true, and the window is
			// disposed before returning.
			AskWindow box = new AskWindow(inText) {Owner = inOwner};
			bool rc = (box.ShowDialog() == DialogResult.Yes);
			box.Dispose();
			return rc;
		}
		/// <summary>
		/// ウィンドウタイトルの後ろにアプリ名・バージョン・ユーザIDを加える
		/// </summary>
		/// <param name="inCaption"></param>
		/// <returns></returns>
		public static string CreateWindowTitle(string inCaption)
		{
			// window_title is composed in Setup, so a caption made before Setup ends with an empty
			// suffix.
			return inCaption + @" / " + window_title;
		}
		/// <summary>
		/// 検索処理をする際の正規表現の構文エラー時を通知するためのメッセージを作る
		/// </summary>
		/// <param name="msg"></param>
		public static void RegexErrorExit(string msg)
		{
			// The regex error text is prefixed and handed to ErrorExit, which lets the user choose
			// whether to quit.
			ErrorExit("不正な正規表現：\r\n" + msg);
		}
		/// <summary>
		/// エラー発生時の処理方法を委ねる
		/// </summary>
		/// <param name="msg"></param>
		public static void ErrorExit(string msg)
		{
			// Yes ends the process with code 1. No returns, and the caller carries on.
			if (MessageBox.Show(msg + "\r\n\nプログラムを終了しますか？", CreateWindowTitle("エラー発生"), MessageBoxButtons.YesNo, MessageBoxIcon.Stop)
				== DialogResult.Yes)
			{
				Environment.Exit(1);
			}
		}
		#endregion
		#region 機能別検査メソッド
		public static bool ContainsModifierKey(Keys key)
		{
			// The result is true only when every modifier bit in key is held. Keys.Control |
			// Keys.Shift requires both keys to be down.
			return ((Control.ModifierKeys & key) == key);
		}

		public static bool EnableAutoTemplate
		{
			get
			{
				// Auto templates are on only when the setting is set and at least one template
				// name starts with "##". templates must already have been created by Setup.
				return auto_template && templates.Count > 0 && templates.Exists(delegate(Template x) {return x.name.StartsWith("##");});
			}
		}
		#endregion
	}
}
