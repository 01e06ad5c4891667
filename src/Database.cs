/*
 * Keeps a diary in one SQLite file through a single connection. Opening it asks for a password
 * until one works or the user cancels, creates any missing tables, and loads settings, templates,
 * annual days, bookmarks and keyword histories into PrefTool. Entries are saved, deleted, listed
 * and bulk-replaced here, and saving through SaveDiary or Replace rewrites the matching rows of
 * tags and relation and hands unreferenced media files to DeleteMediaFile. After any tag change,
 * ListupTagData rebuilds the in-memory clouds list, which GetTagClouds sorts only when asked for a
 * new order. Import and export move entries between the database and text files, other databases
 * and media folders; Close saves pending PrefTool data and may then back up the file.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web;
using System.Globalization;


namespace VALMELIN
{
    /// <summary>
    /// データベースクラス。
    /// </summary>
    public class Database
    {
        /// <summary>
        /// The one connection that every query and transaction in this class uses; ChangePassword
        /// replaces it through Connect, and Close closes it.
        /// </summary>
        private SQLiteConnection hDB;
        /// <summary>
        /// Sort order that clouds currently has, 0 to 3 as in GetTagClouds; ListupTagData sets it
        /// to -1 so the next GetTagClouds call sorts whatever order is asked for.
        /// </summary>
        private int prev_order;
        /// <summary>
        /// Tag name and usage count pairs filled by ListupTagData; GetTagClouds hands out this same
        /// list object, so callers see later refreshes and sorts.
        /// </summary>
        private List<TagData> clouds;
        /// <summary>
        /// Matches media references of the form &lt;&lt;{args}, &lt;&lt;&lt;{args}, &gt;&gt;{args}
        /// or &gt;&gt;&gt;{args}, where the closing brace must not follow a backslash; group 2
        /// holds the args that DeleteMediaFile passes to HtmlTool.
        /// </summary>
        private Regex rex_media;


        /// <summary>
        /// Sorts clouds in place only when order differs from the last order used, then returns the
        /// shared list. Order 0 is name ascending, 1 name descending, 2 count ascending and 3 count
        /// descending; any other value compares every pair as equal. Example: under order 2, counts
        /// 3 and 5 give 3 - 5 = -2, so the tag with 3 comes first.
        /// </summary>
        public List<TagData> GetTagClouds(int order)
        {
            if (order != this.prev_order)
            {
                this.clouds.Sort((t1, t2) =>
                {
                    switch (order)
                    {
                        case 0:
                            return string.Compare(t1.name, t2.name);
                        case 1:
                            return string.Compare(t2.name, t1.name);
                        case 2:
                            return t1.count - t2.count;
                        case 3:
                            return t2.count - t1.count;
                        default:
                            return 0;
                    }
                });
                // Remembered so that repeated calls with the same order skip the sort.
                this.prev_order = order;
            }
            return this.clouds;
        }


        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public Database()
        {
            // Created before Open, because CreateTables ends in ListupTagData, which fills this
            // list.
            this.clouds = new List<TagData>();
            this.rex_media = new Regex(@"(<{2,3}|>{2,3})\{(.+?)(?<!\\)\}");
            // Registered before the connection is opened so the SQL function defined by
            // RegexpsFunction is available to it. Open's second argument is true when the database
            // file does not exist yet, which makes CreateTables build the core tables and import
            // the default text files.
            SQLiteFunction.RegisterFunction(typeof(RegexpsFunction));

            //データベースを開く
            this.Open(Constants.NLSPC, !File.Exists(PrefTool.path_file_db));
        }

        /// <summary>
        /// Builds the connection string from PrefTool.path_file_db and opens it into hDB. Any
        /// failure while connecting, or later while CreateTables runs, lands in Open's catch.
        /// </summary>
        private void Connect(string password)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();

            builder.DataSource = PrefTool.path_file_db;
            // An empty password leaves the Password key out of the connection string.
            if (password.Length > 0)
                builder.Password = password;

            this.hDB = new SQLiteConnection(builder.ToString());
            this.hDB.Open();
        }

        /// <summary>
        /// Tries to connect and prepare the tables. On any exception it closes the connection,
        /// plays the error sound and shows a login PasswordWindow over the main window's saved
        /// rectangle. A password entered there calls Open again recursively with the same newfile
        /// flag, so this repeats until a password works. Cancelling ends the process with
        /// Environment.Exit(0).
        /// </summary>
        private void Open(string password, bool newfile)
        {
            try
            {
                this.Connect(password);

                this.CreateTables(newfile);
            }
            catch
            {
                // hDB is still null when the very first connection attempt fails before being
                // assigned, hence the null-conditional close.
                this.hDB?.Close();
                Win32api.SoundError();
                PasswordWindow win_pw = new PasswordWindow(PWinMode.Login, new Rectangle(PrefTool.main_win_pos, PrefTool.main_win_size));
                password = (win_pw.ShowDialog() == DialogResult.OK ? win_pw.PW.Text : null);
                win_pw.Dispose();
                if (password != null)
                {
                    this.Open(password, newfile);
                    // After a successful retry, the main window is centred on where the dialog
                    // was. The position is clamped to no less than pw_offset and no more than the
                    // virtual screen size minus the window size. Example: a dialog at X 500 with
                    // width 300 and a window width of 800 give 500 - (800 - 300) / 2 = 250 before
                    // clamping.
                    int loc_x = Math.Min(Math.Max(win_pw.Location.X - (PrefTool.main_win_size.Width - win_pw.Size.Width) / 2, PrefTool.pw_offset),
                        PrefTool.VSCREEN.Width - PrefTool.main_win_size.Width);
                    int loc_y = Math.Min(Math.Max(win_pw.Location.Y - (PrefTool.main_win_size.Height - win_pw.Size.Height) / 2, PrefTool.pw_offset),
                        PrefTool.VSCREEN.Height - PrefTool.main_win_size.Height);
                    PrefTool.main_win_pos = new Point(loc_x, loc_y);
                }
                else
                    Environment.Exit(0);
            }
        }

        /// <summary>
        /// データベースを閉じる。
        /// </summary>
        public void Close()
        {
            //バックアップを予約
            if (this.HaveToBackup())
                PrefTool.save_other |= SaveOther.backup;
            //情報を保存
            this.SaveOthers();

            // Closed after SaveOthers has committed and before the backup copy, so the copied file
            // holds the data just saved, including the new backup time.
            this.hDB.Close();

            //バックアップを実行
            if (this.HaveToSave(SaveOther.backup))
                FileTool.CreateBackup(PrefTool.path_file_db, ".DB.BAK", false);
        }

        /// <summary>
        /// for パスワード
        /// </summary>
        public bool ChangePassword(string pw)
        {
            //SQLCipherは暗号化の設定・解除ができないので、新しいパスワードのデータベースへ書き出して差し替える
            string path = PrefTool.path_file_db + ".NEW";
            // Removes any leftover file so the attach below starts from a new, empty database.
            File.Delete(path);
            using (SQLiteCommand cmd = this.hDB.CreateCommand())
            {
                try
                {
                    // Attaching the path with a key creates that file encrypted with pw.
                    // sqlcipher_export copies the schema and rows of the main database into it,
                    // and detaching releases the file so it can be copied over the original.
                    cmd.CommandText = "attach database " + SQLiteString(path) + " as newdb key " + SQLiteString(pw);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "select sqlcipher_export('newdb')";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "detach database newdb";
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    //書き出せなければ元のデータベースを差し替えない
                    FileTool.RecordError(ex);
                    // CommandText still holds the statement that failed. If that statement is not
                    // the attach, the attach had succeeded, and newdb must be detached before its
                    // file can be deleted.
                    if (!cmd.CommandText.StartsWith("attach"))
                        this.Execute("detach database newdb");
                    File.Delete(path);
                    return false;
                }
            }
            // The connection is closed before its file is overwritten with the exported copy, then
            // reopened with the new password so hDB stays usable.
            this.hDB.Close();
            File.Copy(path, PrefTool.path_file_db, true);
            File.Delete(path);
            this.Connect(pw);
            return true;
        }


        /// <summary>
        /// テーブルを作成する。
        /// </summary>
        private void CreateTables(bool newfile)
        {
            // Every create and write below runs inside this one transaction. ListupTagData reads
            // the tag tables only after the commit at the end.
            SQLiteTransaction hTRS = this.hDB.BeginTransaction();

            //新規の場合---
            if (newfile)
            {
                //・日記テーブル
                this.Execute("create table diaries (id integer primary key autoincrement,date datetime,edit datetime,content text)");
                //・タグ一覧テーブル
                this.Execute("create table tags (id integer primary key autoincrement,name text)");
                //テーブル参照
                this.Execute("create table relation (id integer,d_id integer)");

                //初期導入テキストファイルを取り込む
                this.ImportDiary(ImportMode.VALMELIN_txt, PrefTool.path_dir_default, false, DateTime.MinValue, DateTime.MaxValue, null).Wait();
            }

            //新規にしろ既存にしろ---
            List<string> tables = new List<string>();
            // Reads the existing table names so that each optional table below is either loaded
            // into PrefTool or, when absent, created empty.
            using (SQLiteCommand hCMD = this.hDB.CreateCommand())
            {
                hCMD.CommandText = "select tbl_name from sqlite_master where type='table'";
                using (SQLiteDataReader hSQR1 = hCMD.ExecuteReader())
                {
                    while (hSQR1.Read())
                        tables.Add(hSQR1.GetString(0));
                }
            }

            //・システムテーブル
            //  ・system
            if (tables.Contains("system"))
            {
                // Stored values override PrefTool. A missing key falls back to the default given
                // here, and a non-numeric max_keywords reads as -1.
                PrefTool.auto_template = this.ReadSystemBoolean("auto_template", true);
                PrefTool.bookmarks_advanced = this.ReadSystemBoolean("bookmarks_advanced", false);
                PrefTool.search_max = this.ReadSystemInteger("max_keywords", 20);
            }
            else
            {
                // A new system table gets the version, a backup cycle of 7 with the current time
                // as the last backup, and defaults for auto_template, bookmarks_advanced and
                // max_keywords. Each default is set in PrefTool first and then written from it.
                this.Execute("create table system (key text,val text)");

                this.SetVersionParameter();
                this.SetBackupParameters();

                PrefTool.auto_template = true;
                this.SetAutoTemplateParameter();

                PrefTool.bookmarks_advanced = false;
                this.SetAdvancedBookmarkParameter();

                PrefTool.search_max = 20;
                this.SetMaxKeywordsParameter();
            }

            //  ・templates
            if (tables.Contains("templates"))
            {
                this.ListupTemplates();
            }
            else
            {
                this.Execute("create table templates (name text,content text)");
            }

            //  ・annuals
            if (tables.Contains("annuals"))
            {
                this.ListupAnnuals();
            }
            else
            {
                this.Execute("create table annuals (month integer,day integer,title text)");
            }

            //  ・bookmarks
            if (tables.Contains("bookmarks"))
            {
                this.ListupBookmarks();
            }
            else
            {
                this.Execute("create table bookmarks (mode text,scroll text,position integer,title text,query text,keyword text)");
            }

            //  ・keywords
            if (tables.Contains("keywords"))
            {
                this.ListupKeywords();
            }
            else
            {
                this.Execute("create table keywords (keyword text)");
            }

            //  ・finds
            if (tables.Contains("finds"))
            {
                this.ListupFinds();
            }
            else
            {
                this.Execute("create table finds (keyword text)");
                // Creating finds also writes the version entry again, replacing the stored value
                // with Constants.dbVER.
                this.SetVersionParameter();
            }

            //  ・replaces
            if (tables.Contains("replaces"))
            {
                this.ListupReplaces();
            }
            else
            {
                this.Execute("create table replaces (keyword text)");
            }

            // Committed before ListupTagData, which reads tags and relation to build clouds.
            hTRS.Commit();
            hTRS.Dispose();
            this.ListupTagData();
        }

        private void SetVersionParameter()
        {
            this.WriteSystemString("version", Constants.dbVER);
        }

        /// <summary>
        /// HaveToBackup compares the cycle with the whole days since the last backup, so 7 means a
        /// backup at most once a week, counted from now.
        /// </summary>
        private void SetBackupParameters()
        {
            this.WriteSystemString("cycle", "7");
            this.SetBackupParameter();
        }
        private void SetBackupParameter()
        {
            // Written with Constants.DTFMT and read back by HaveToBackup with DateTime.TryParse; a
            // value that does not parse makes HaveToBackup return true every time.
            this.WriteSystemString("backup", DateTime.Now.ToString(Constants.DTFMT));
        }

        private void SetAutoTemplateParameter()
        {
            this.WriteSystemBoolean("auto_template", PrefTool.auto_template);
        }

        private void SetAdvancedBookmarkParameter()
        {
            this.WriteSystemBoolean("bookmarks_advanced", PrefTool.bookmarks_advanced);
        }

        private void SetMaxKeywordsParameter()
        {
            this.WriteSystemInteger("max_keywords", PrefTool.search_max);
        }

        /// <summary>
        /// Writes back each PrefTool collection or setting whose SaveOther flag is set in
        /// PrefTool.save_other, all inside one transaction. With no flags set it returns without
        /// touching the database. Each list table is emptied and refilled from its PrefTool list.
        /// </summary>
        public void SaveOthers()
        {
            if (PrefTool.save_other == SaveOther.none)
                return;

            SQLiteTransaction hTRS = this.hDB.BeginTransaction();

            try
            {
                if (this.HaveToSave(SaveOther.template))
                {
                    //全削除してから新規で登録しなおす
                    this.Execute("delete from templates");

                    foreach (Template tmp in PrefTool.templates)
                    {
                        this.Execute("insert into templates (name,content) values (" + SQLiteString(tmp.name) + "," + SQLiteString(tmp.content) + ")");
                    }
                }

                if (this.HaveToSave(SaveOther.annual))
                {
                    //全削除してから新規で登録しなおす
                    this.Execute("delete from annuals");

                    foreach (Annual ann in PrefTool.annuals)
                    {
                        // month and day are written as plain numbers and only the title is quoted.
                        this.Execute(string.Format("insert into annuals (month,day,title) values ({0},{1},{2})",
                            ann.month, ann.day, SQLiteString(ann.title)));
                    }
                }

                if (this.HaveToSave(SaveOther.bookmark))
                {
                    //全削除してから新規で登録しなおす
                    this.Execute("delete from bookmarks");

                    foreach (DisplayData data in PrefTool.bookmarks)
                    {
                        // mode and scroll are stored as enum names, which ListupBookmarks turns
                        // back with Enum.Parse; scr_y goes into the position column.
                        this.Execute(string.Format("insert into bookmarks (mode,scroll,position,title,query,keyword) values ({0},{1},{2},{3},{4},{5})",
                            SQLiteString(data.mode.ToString()), SQLiteString(data.scroll.ToString()), data.scr_y,
                            SQLiteString(data.title), SQLiteString(data.query), SQLiteString(data.keyword)));
                    }
                }

                if (this.HaveToSave(SaveOther.keywords))
                {
                    //全削除してから新規で登録しなおす
                    this.Execute("delete from keywords");

                    foreach (string word in PrefTool.search_keywords)
                    {
                        this.Execute("insert into keywords (keyword) values (" + SQLiteString(word) + ")");
                    }
                }

                if (this.HaveToSave(SaveOther.find))
                {
                    //全削除してから新規で登録しなおす
                    this.Execute("delete from finds");

                    foreach (string word in PrefTool.find_keywords)
                    {
                        this.Execute("insert into finds (keyword) values (" + SQLiteString(word) + ")");
                    }
                }

                if (this.HaveToSave(SaveOther.replace))
                {
                    //全削除してから新規で登録しなおす
                    this.Execute("delete from replaces");

                    foreach (string word in PrefTool.replace_keywords)
                    {
                        this.Execute("insert into replaces (keyword) values (" + SQLiteString(word) + ")");
                    }
                }


                // The remaining flags each write a single system key rather than a whole table.
                if (this.HaveToSave(SaveOther.autotemp))
                {
                    this.SetAutoTemplateParameter();
                }

                // Set by Close through HaveToBackup; records now as the last backup time.
                if (this.HaveToSave(SaveOther.backup))
                {
                    this.SetBackupParameter();
                }

                if (this.HaveToSave(SaveOther.advbook))
                {
                    this.SetAdvancedBookmarkParameter();
                }
            }
            catch (Exception ex)
            {
                // Execute logs its own SQL errors and returns false, so this handler only sees
                // exceptions raised outside it, such as SQLiteString on a null name or title. When
                // one occurs, every table rewritten so far in this call is discarded, not just the
                // one that failed.
                FileTool.RecordError(ex);
                hTRS.Dispose();     //確定していない削除を取り消す
                return;
            }

            hTRS.Commit();
            hTRS.Dispose();
        }

        /// <summary>
        /// True when any bit of x is set in save_other; x is meant to be a single flag.
        /// </summary>
        private bool HaveToSave(SaveOther x)
        {
            return ((PrefTool.save_other & x) != 0);
        }

        /// <summary>
        /// Decides whether Close should back up. A cycle of 0 or less, including the -1 from a
        /// non-numeric value, never backs up. A missing or unparseable last backup time always
        /// does. Otherwise the whole days since the last backup must reach the cycle. Example: with
        /// cycle 7, a backup 6 days 23 hours ago gives Days 6, so there is no backup yet.
        /// </summary>
        private bool HaveToBackup()
        {
            int cycle = this.ReadSystemInteger("cycle", 7);
            if (cycle > 0)
            {
                DateTime backup;
                if (DateTime.TryParse(this.ReadSystemString("backup"), out backup))
                {
                    if ((DateTime.Now - backup).Days >= cycle)
                        return true;
                }
                else
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Builds an SQL string literal by doubling single quotes, so it's becomes 'it''s'. Most
        /// string values spliced into SQL text in this class pass through it, and a null argument
        /// throws NullReferenceException.
        /// </summary>
        public static string SQLiteString(string inText)
        {
            return "'" + inText.Replace("'", "''") + "'";
        }
        /// <summary>
        /// Settings store booleans as 1 or 0, and ReadSystemBoolean treats only "1" as true.
        /// </summary>
        public int SQLiteBool(bool b)
        {
            return b ? 1 : 0;
        }


        /// <summary>
        /// SQLコマンドを実行する。
        /// </summary>
        /// <param name="inCommand">SQLコマンド</param>
        private bool Execute(string inCommand)
        {
            int num = 0;
            try
            {
                using (SQLiteCommand cmd = this.hDB.CreateCommand())
                {
                    cmd.CommandText = inCommand;
                    num = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
            return (num > 0);
        }

        /// <summary>
        /// Returns the val of the first system row with that key, or null when no row exists or the
        /// query fails.
        /// </summary>
        private string ReadSystemString(string inKey)
        {
            try
            {
                using (SQLiteCommand cmd = this.hDB.CreateCommand())
                {
                    cmd.CommandText = "select val from system where key=" + SQLiteString(inKey);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            return rdr.GetString(0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
            return null;
        }
        /// <summary>
        /// A missing key gives inDefault; any stored text other than "1" is false.
        /// </summary>
        private bool ReadSystemBoolean(string inKey, bool inDefault)
        {
            string s = this.ReadSystemString(inKey);
            return (s == null) ? inDefault : s == "1";
        }
        /// <summary>
        /// A missing key gives inDefault, but a stored value that is not an integer gives -1 rather
        /// than the default.
        /// </summary>
        private int ReadSystemInteger(string inKey, int inDefault)
        {
            string s = this.ReadSystemString(inKey);
            int t;
            if (s != null)
                return (int.TryParse(s, out t) ? t : -1);
            else
                return inDefault;
        }

        /// <summary>
        /// Upserts by looking the key up first, so each key keeps one row as long as only this
        /// method writes to system.
        /// </summary>
        private void WriteSystemString(string inKey, string inVal)
        {
            if (this.ReadSystemString(inKey) != null)
                this.Execute("update system set val=" + SQLiteString(inVal) + " where key=" + SQLiteString(inKey));
            else
                this.Execute("insert into system (key,val) values (" + SQLiteString(inKey) + "," + SQLiteString(inVal) + ")");
        }
        private void WriteSystemBoolean(string inKey, bool inVal)
        {
            this.WriteSystemString(inKey, SQLiteBool(inVal).ToString());
        }
        private void WriteSystemInteger(string inKey, int inVal)
        {
            this.WriteSystemString(inKey, inVal.ToString());
        }


        /// <summary>
        /// A NULL column gives initial instead of throwing.
        /// </summary>
        private int GetInt32(SQLiteDataReader inSQR, int index, int initial)
        {
            return inSQR.IsDBNull(index) ? initial : inSQR.GetInt32(index);
        }
        /// <summary>
        /// Returns the first column of the first row as an integer, or -1 when there is no row, the
        /// value is NULL or the query throws. Example: max(id) on an empty table is NULL, so MaxID
        /// returns -1.
        /// </summary>
        private int GetInt32(string inCommand)
        {
            int num = -1;
            try
            {
                using (SQLiteCommand cmd = this.hDB.CreateCommand())
                {
                    cmd.CommandText = inCommand;
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            num = GetInt32(rdr, 0, num);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
            return num;
        }

        /// <summary>
        /// inCommand is appended after the table name, so it must be empty or start with a where
        /// clause.
        /// </summary>
        public int GetCount(string inCommand)
        {
            return this.GetInt32("select count(*) from diaries " + inCommand);
        }

        public Diary[] ListupDiary(DisplayData inData)
        {
            // Caption and media modes use the caption-view limit; every other mode uses the normal
            // limit.
            return this.ListupDiary(inData, (inData.mode == DispMode.見出し || inData.mode == DispMode.メディア) ? PrefTool.main_browser_max_caption : PrefTool.main_browser_max_normal);
        }
        public Diary[] ListupDiary(DisplayData inData, int limit)
        {
            // RegexTool.regexps is shared static state, replaced here with inData's expressions
            // before the query runs and left set afterwards.
            RegexTool.regexps = inData.regexps;
            // A limit of 0 or less sends the query without a limit. Example: the query where date
            // > '…' with limit 50 becomes where date > '…' limit 50.
            return this.ListupDiary(limit > 0 ? string.Format("{0} limit {1}", inData.query, limit) : inData.query);
        }
        /// <summary>
        /// Reads the columns by position as id, date, edit and content, the order in which diaries
        /// is created. A failing query is logged, and the rows read before the failure are
        /// returned, possibly none.
        /// </summary>
        public Diary[] ListupDiary(string inCommand)
        {
            List<Diary> array = new List<Diary>();
            try
            {
                using (SQLiteCommand cmd = this.hDB.CreateCommand())
                {
                    cmd.CommandText = "select * from diaries " + inCommand;
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // GetString throws on a NULL content column, which the catch logs,
                            // ending the list at that row.
                            array.Add(new Diary(rdr.GetInt32(0), rdr.GetDateTime(1), rdr.GetDateTime(2), rdr.GetString(3)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
            return array.ToArray();
        }

        private bool HasTable(string inTable)
        {
            // -1 from an error also reads as false.
            return this.GetInt32("select count(*) from sqlite_master where type='table' and name=" + SQLiteString(inTable)) > 0;
        }

        public bool Exists(string inCommand, DisplayData inData)
        {
            RegexTool.regexps = inData.regexps;
            // limit 1 stops the read after the first matching row.
            return this.Exists(inCommand + " limit 1");
        }
        public bool Exists(string inCommand)
        {
            // ListupDiary never returns null, so the result is false only when no row matched or
            // the query failed.
            Diary[] diaries = this.ListupDiary(inCommand);
            return ((diaries != null) && (diaries.Length != 0));
        }

        public int MaxID(string inTable)
        {
            // Returns -1 when the table is empty.
            return this.GetInt32("select max(id) from " + inTable);
        }
        public int RecordCount(string inTable)
        {
            return this.GetInt32("select count(*) from " + inTable);
        }

        public bool HasRecords(string inTable)
        {
            // True only when the table holds a row with a positive id; an empty table gives -1 and
            // so false.
            return this.MaxID(inTable) > 0;
        }


        /// <summary>
        /// Wraps the save and its tag updates in one transaction, then rebuilds clouds only if a
        /// relation row was added or removed.
        /// </summary>
        public bool SaveDiary(Diary inDiary)
        {
            SQLiteTransaction hTRS = this.hDB.BeginTransaction();

            //保存
            bool result = this.SaveDiary(inDiary, true, out bool changed);

            hTRS.Commit();
            hTRS.Dispose();

            if (changed)
                this.ListupTagData();

            return result;
        }

        /// <summary>
        /// An ID of -1 marks an entry not yet stored and inserts it; any other ID updates that row.
        /// With remove true, an update also hands media files no longer referenced in the content
        /// to DeleteMediaFile; imports pass false so that merging text keeps existing files. Tags
        /// are updated only when the write changed a row.
        /// </summary>
        private bool SaveDiary(Diary inDiary, bool remove, out bool changed)
        {
            bool result;

            //新規保存
            if (inDiary.ID == -1)
            {
                result = this.Execute("insert into diaries (date,edit,content) values (" +
                    SQLiteString(inDiary.DATE_SQL) + "," +
                    SQLiteString(inDiary.EDIT_SQL) + "," +
                    SQLiteString(inDiary.CONTENT) + ")");
            }
            //既存保存
            else
            {
                result = this.Execute(string.Format("update diaries set date={0},edit={1},content={2} where id={3}",
                    SQLiteString(inDiary.DATE_SQL), SQLiteString(inDiary.EDIT_SQL),
                    SQLiteString(inDiary.CONTENT), inDiary.ID));

                if (remove)
                    this.DeleteMediaFile(inDiary, false);
            }

            changed = false;

            //タグを記録して
            //タグ一覧表を準備
            if (result)
                changed = this.AppendTag(inDiary);

            return result;
        }


        /// <summary>
        /// Deletes the entry, its relation rows and the media files named for its date, all in one
        /// transaction. clouds is rebuilt only when relation rows were removed. Tag names left with
        /// no relation rows stay in tags.
        /// </summary>
        public bool DeleteDiary(Diary inDiary)
        {
            bool result;

            bool changed = false;
            SQLiteTransaction hTRS = this.hDB.BeginTransaction();

            //削除
            if (result = this.Execute(string.Format("delete from diaries where id={0}", inDiary.ID)))
            {
                //タグ参照も削除
                changed = this.Execute(string.Format("delete from relation where d_id={0}", inDiary.ID));

                //参照メディアファイルも削除
                this.DeleteMediaFile(inDiary, true);
            }

            // Committed even when the delete changed no row; in that case result is false and
            // nothing else ran.
            hTRS.Commit();
            hTRS.Dispose();

            if (changed)
                this.ListupTagData();

            return result;
        }

        /// <summary>
        /// Extracts tag names from entry text. Inline constructs (8&lt;…&gt;8, media &lt;&lt;{…},
        /// =&lt;…&gt;= and [[…]]) are removed first so that brackets inside them are not read as
        /// tags. Each [word] whose brackets are not backslash-escaped then yields one lower-cased
        /// name, with duplicates dropped. Example: "[Cat] and [cat] and \[dog]" yields only cat,
        /// and "[two words]" yields nothing because \w excludes the space.
        /// </summary>
        private List<string> ListupTagsFromText(string inText)
        {
            Regex rex_inline = new Regex(@"(8\<.+?\>8|(\<|\>){2,3}\{.+?\}|=\<.+?\>=|\[\[.+?\]\])", RegexOptions.Singleline);
            string text = rex_inline.Replace(inText, string.Empty);

            Regex rex_tag = new Regex(@"(?<!\\)\[(\w+?)(?<!\\)\]");

            List<string> tags = new List<string>();
            string tag;
            Match m = rex_tag.Match(text);
            while (m.Success)
            {
                if (!tags.Contains(tag = m.Groups[1].Value.ToLower()))
                    tags.Add(tag);
                m = m.NextMatch();
            }
            return tags;
        }

        /// <summary>
        /// Returns the entry's tags as name plus relation rowid. The rowid travels in TagData.count
        /// so AppendTag can delete exactly those relation rows. The natural join matches
        /// relation.id with tags.id.
        /// </summary>
        private List<TagData> ListupTagsFromDiaryID(int d_id)
        {
            List<TagData> tags = new List<TagData>();

            try
            {
                using (SQLiteCommand cmd2 = this.hDB.CreateCommand())
                {
                    cmd2.CommandText = string.Format("Select tags.name,relation.rowid from relation natural inner join tags where relation.d_id={0}", d_id);
                    using (SQLiteDataReader rdr2 = cmd2.ExecuteReader())
                    {
                        while (rdr2.Read())
                        {
                            tags.Add(new TagData(rdr2.GetString(0), rdr2.GetInt32(1)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }

            return tags;
        }

        /// <summary>
        /// Removes each name found in both lists from both, in place, leaving old-only tags to
        /// delete and new-only tags to add. Example: old {a, b} and new {b, c} leave old {a} and
        /// new {c}. i advances only when nothing was removed, because RemoveAt shifts the next item
        /// into slot i.
        /// </summary>
        private void CompensateDuplicatedTags(List<TagData> inOldTags, List<string> inNewTags)
        {
            for (int i = 0; i < inOldTags.Count;)
            {
                int index;
                if ((index = inNewTags.IndexOf(inOldTags[i].name)) >= 0)
                {
                    inNewTags.RemoveAt(index);
                    inOldTags.RemoveAt(i);
                }
                else
                    i++;
            }
        }
        /// <summary>
        /// Brings relation into line with the entry's current text and returns whether any relation
        /// row was deleted or inserted. A new entry has no rows yet, so its id is taken as max(id)
        /// of diaries, which relies on the row just inserted holding the largest id.
        /// </summary>
        private bool AppendTag(Diary inDiary)
        {
            bool changed = false;

            //追加分の記録を用意
            int d_id = inDiary.ID != -1 ? inDiary.ID : this.MaxID("diaries");
            int t_id;

            //本文テキスト
            List<string> tags = this.ListupTagsFromText(inDiary.CONTENT);

            //既存エントリの場合
            //補償優先順位：削除＞追加
            if (inDiary.ID != -1)
            {
                List<TagData> array
                    = this.ListupTagsFromDiaryID(inDiary.ID);

                //互いに同じものを補償
                if (tags.Count > 0 && array.Count > 0)
                    this.CompensateDuplicatedTags(array, tags);

                //古いものを削除
                if (array.Count > 0)
                {
                    changed = true;

                    foreach (TagData t in array)
                    {
                        // t.count holds the relation rowid here, not a usage count.
                        this.Execute(string.Format("delete from relation where rowid={0}", t.count));
                    }
                }
            }

            //追加分を記録
            if (tags.Count > 0)
            {
                changed = true;

                string quoted;

                foreach (string t in tags)
                {
                    // A name not yet in tags is inserted, and its id is taken as the highest tags
                    // id; an existing name reuses its id, so this path adds one tags row per name.
                    if ((t_id = this.GetInt32("select id from tags where name=" + (quoted = SQLiteString(t)))) < 0)
                    {
                        this.Execute("insert into tags (name) values (" + quoted + ")");
                        t_id = this.MaxID("tags");
                    }
                    this.Execute(string.Format("insert into relation (id,d_id) values ({0},{1})", t_id, d_id));
                }
            }

            return changed;
        }

        /// <summary>
        /// True when at least one relation row refers to the tag id; errors are logged and read as
        /// false.
        /// </summary>
        private bool ExistsTagIdFromRelation(int inT_ID)
        {
            bool result = false;
            try
            {
                using (SQLiteCommand cmd = this.hDB.CreateCommand())
                {
                    cmd.CommandText = string.Format("select id from relation where id={0}", inT_ID);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read() && !rdr.IsDBNull(0))
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds clouds from scratch, with one entry per tag name and the number of relation
        /// rows that use it. Tags with no relation rows do not appear, because the join drops them.
        /// </summary>
        private void ListupTagData()
        {
            try
            {
                this.clouds.Clear();

                using (SQLiteCommand cmd = this.hDB.CreateCommand())
                {
                    cmd.CommandText = "select name,count(*) from relation natural inner join tags group by name";
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            this.clouds.Add(new TagData(rdr.GetString(0), rdr.GetInt32(1)));
                        }
                    }
                }

                // -1 matches no order, which forces the next GetTagClouds call to sort.
                this.prev_order = -1;
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
        }


        /// <summary>
        /// Collects media files named for the entry's date and passes them to
        /// FileTool.MoveFilesToTrash in one call. With all false, files whose names equal the url
        /// of a media reference in the current content are kept; with all true, every match goes.
        /// Nothing is called when no file qualifies.
        /// </summary>
        private void DeleteMediaFile(Diary inDiary, bool all)
        {
            Match m;
            string shortname;
            List<string> list = new List<string>();
            if (!all)
            {
                m = this.rex_media.Match(inDiary.CONTENT);
                while (m.Success)
                {
                    // Only the url of each reference's arguments is kept. It is compared with bare
                    // file names below, so only a url equal to the file name itself keeps that
                    // file.
                    list.Add(HtmlTool.GetMediaParFromArgs(m.Groups[2].Value).url);
                    m = m.NextMatch();
                }
            }

            // The search pattern is the entry's DATE_SQL followed by a dash and any file name.
            string[] queue = Directory.GetFiles(PrefTool.GetImagePath(Constants.NLSPC), inDiary.DATE_SQL + "-*.*");

            StringBuilder sb = new StringBuilder();
            foreach (string path in queue)
            {
                shortname = Path.GetFileName(path);
                if (!all)
                {
                    if (list.Exists(inName => (inName == shortname))) continue;
                }
                sb.Append(path);
                // Paths are separated by NUL characters, and one more NUL is added after the last
                // path before the list is handed over.
                sb.Append("\0");
            }

            if (sb.Length > 0)
            {
                sb.Append("\0");
                FileTool.MoveFilesToTrash(sb.ToString());
            }
        }


        /// <summary>
        /// Empties tags and relation and rebuilds both from every entry's content in one
        /// transaction, adding names and relation rows the same way AppendTag does. clouds is
        /// refreshed only when at least one entry had a tag. Errors are logged, and whatever was
        /// executed is still committed.
        /// </summary>
        public void ReconstructTagRelations()
        {
            SQLiteTransaction hTRS = this.hDB.BeginTransaction();
            try
            {
                //消去
                this.Execute("delete from tags");
                this.Execute("delete from relation");

                //成功判断
                bool changed = false;

                //再登録
                using (SQLiteCommand hCMD1 = this.hDB.CreateCommand())
                {
                    //エントリ群から前から索引して
                    hCMD1.CommandText = "select id,content from diaries";
                    using (SQLiteDataReader hSQR1 = hCMD1.ExecuteReader())
                    {
                        int d_id, t_id;
                        string quoted;
                        List<string> tags;

                        while (hSQR1.Read())
                        {
                            //エントリを見つけたら
                            d_id = hSQR1.GetInt32(0);

                            //本文テキスト
                            tags = this.ListupTagsFromText(hSQR1.GetString(1));

                            //タグがあったら記録してゆく
                            if (tags.Count > 0)
                            {
                                changed = true;
                                foreach (string t in tags)
                                {
                                    if ((t_id = this.GetInt32("select id from tags where name=" + (quoted = SQLiteString(t)))) < 0)
                                    {
                                        this.Execute("insert into tags (name) values (" + quoted + ")");
                                        t_id = this.MaxID("tags");
                                    }
                                    this.Execute(string.Format("insert into relation (id,d_id) values ({0},{1})", t_id, d_id));
                                }
                            }
                        }
                    }
                }

                //リストアップして一覧画面部分を更新
                if (changed)
                    this.ListupTagData();
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }

            hTRS.Commit();
            hTRS.Dispose();
        }

        /// <summary>
        /// Renumbers entries 1, 2, 3 and so on, in the order the select returns them, moving each
        /// entry's relation rows along with it. It then sets the diaries counter in sqlite_sequence
        /// to the last number, so new entries continue from there. Example: ids 1, 2, 5 become 1,
        /// 2, 3, and seq becomes 3. The loop stops at the first update that changes no row.
        /// </summary>
        public void RenumberID()
        {
            SQLiteTransaction hTRS = this.hDB.BeginTransaction();
            try
            {
                string update_id = "update {0} set id={1} where id={2}";
                string update_seq = "update sqlite_sequence set seq={0} where name='{1}'";

                using (SQLiteCommand hCMD1 = this.hDB.CreateCommand())
                {
                    int new_id = 0;
                    int old_id;
                    hCMD1.CommandText = "select id from diaries";
                    using (SQLiteDataReader hSQR1 = hCMD1.ExecuteReader())
                    {
                        while (hSQR1.Read())
                        {
                            new_id++;
                            //エントリ番号読取
                            old_id = hSQR1.GetInt32(0);

                            if (old_id != new_id)
                            {
                                //番号ずれを検出したら
                                if (!this.Execute(string.Format(update_id, "diaries", new_id, old_id)) ||
                                    !this.Execute(string.Format("update relation set d_id={0} where d_id={1}", new_id, old_id)))
                                    break;
                            }
                        }
                    }
                    // new_id is the number of rows read when the loop ends normally, or the
                    // position reached when it broke.
                    this.Execute(string.Format(update_seq, new_id, "diaries"));
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }

            hTRS.Commit();
            hTRS.Dispose();
        }

        public void VacuumDatabase()
        {
            // Execute reports false for vacuum because it changes no rows, and the result is not
            // used.
            this.Execute("vacuum");
        }


        /// <summary>
        /// Lower-cases every stored tag name in one transaction, matching the lower-casing that
        /// ListupTagsFromText applies to new tags. It stops at the first update that changes no
        /// row. Names differing only in case end up as separate rows with the same name.
        /// </summary>
        private void ConvertTagsToLower()
        {
            SQLiteTransaction hTRS = this.hDB.BeginTransaction();
            try
            {
                //タグを大文字小文字問わず読み込んで
                using (SQLiteCommand hCMD = this.hDB.CreateCommand())
                {
                    hCMD.CommandText = "select * from tags";
                    using (SQLiteDataReader hSQR = hCMD.ExecuteReader())
                    {
                        //エントリを見つけたら
                        while (hSQR.Read())
                        {
                            if (!this.Execute(
                                string.Format("update tags set name={0} where id={1}",
                                SQLiteString(hSQR.GetString(1).ToLower()),
                                hSQR.GetInt32(0))))
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }

            hTRS.Commit();
            hTRS.Dispose();
        }


        /// <summary>
        /// Appends to PrefTool.templates without clearing it; the other Listup methods that fill
        /// PrefTool lists behave the same way.
        /// </summary>
        private void ListupTemplates()
        {
            try
            {
                using (SQLiteCommand cmd2 = this.hDB.CreateCommand())
                {
                    cmd2.CommandText = "select name,content from templates";
                    using (SQLiteDataReader rdr2 = cmd2.ExecuteReader())
                    {
                        while (rdr2.Read())
                        {
                            PrefTool.templates.Add(new Template(rdr2.GetString(0), rdr2.GetString(1)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
        }


        /// <summary>
        /// Decides whether one annual rule matches a date. Month 0 with a positive day matches that
        /// day of every month. Month 0 with day 0 or less matches every date whose DayOfWeek number
        /// equals -day, with Sunday as 0 through Saturday as 6, so day -1 is every Monday. A
        /// positive month matches that month and day each year. A negative month picks the nth
        /// weekday of the month.
        /// </summary>
        private bool IsAnnualDay(DateTime inDate, Annual inAnn)
        {
            if (inAnn.month == 0)
            {//毎月
                //日付固定
                if (inAnn.day > 0)
                    return (inDate.Day == inAnn.day);
                //曜日固定
                else
                    return (((int)inDate.DayOfWeek) == (-inAnn.day));
            }
            else if (inAnn.month > 0)
            {//月日固定（毎年）
                return ((inDate.Month == inAnn.month) && (inDate.Day == inAnn.day));
            }
            else
            {//毎月
                //第-x曜日
                return (((inDate.Day + 6) / 7 == -inAnn.month) && ((int)inDate.DayOfWeek == -inAnn.day));
            }
        }

        public bool IsAnnualDay(DateTime inDate)
        {
            try
            {
                // Exceptions raised while checking any rule are logged and read as false.
                return PrefTool.annuals.Exists(a => IsAnnualDay(inDate, a));
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
                return false;
            }
        }
        /// <summary>
        /// One match returns its title; several titles are joined with Constants.SPCW in list
        /// order; no match returns false with name set to null.
        /// </summary>
        public bool IsAnnualDay(DateTime inDate, out string name)
        {
            List<Annual> array = PrefTool.annuals.FindAll(a => IsAnnualDay(inDate, a));
            if (array != null)
            {
                if (array.Count == 1)
                {
                    name = array[0].title;
                    return true;
                }
                else if (array.Count > 1)
                {
                    List<string> names = new List<string>();
                    foreach (Annual ann in array)
                    {
                        names.Add(ann.title);
                    }
                    name = string.Join(Constants.SPCW, names.ToArray());
                    return true;
                }
            }
            name = null;
            return false;
        }

        private void ListupAnnuals()
        {
            try
            {
                using (SQLiteCommand cmd2 = this.hDB.CreateCommand())
                {
                    cmd2.CommandText = "select * from annuals";
                    using (SQLiteDataReader rdr2 = cmd2.ExecuteReader())
                    {
                        while (rdr2.Read())
                        {
                            // Columns are read by position as month, day and title, the order in
                            // which annuals is created.
                            PrefTool.annuals.Add(new Annual(rdr2.GetInt32(0), rdr2.GetInt32(1), rdr2.GetString(2)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
        }

        /// <summary>
        /// exists is taken once, before any row is read. Duplicate checks run only when
        /// PrefTool.bookmarks already held items, and in that case rows added during this call are
        /// checked too, because they join the same list. Unknown mode or scroll names fall back to
        /// DispMode.Null and ScrollMode.None.
        /// </summary>
        private void ListupBookmarks()
        {
            try
            {
                bool exists = (PrefTool.bookmarks.Count > 0);
                using (SQLiteCommand cmd2 = this.hDB.CreateCommand())
                {
                    cmd2.CommandText = "select * from bookmarks";
                    using (SQLiteDataReader rdr2 = cmd2.ExecuteReader())
                    {
                        while (rdr2.Read())
                        {
                            DisplayData adddata = new DisplayData();

                            try
                            {
                                adddata.mode = (DispMode)Enum.Parse(typeof(DispMode), rdr2.GetString(0));
                            }
                            catch
                            {
                                adddata.mode = DispMode.Null;
                            }

                            try
                            {
                                adddata.scroll = (ScrollMode)Enum.Parse(typeof(ScrollMode), rdr2.GetString(1));
                            }
                            catch
                            {
                                adddata.scroll = ScrollMode.None;
                            }

                            // The stored position is read only when a scroll mode is set;
                            // otherwise scr_y keeps the DisplayData default.
                            if (adddata.scroll != ScrollMode.None)
                                adddata.scr_y = rdr2.GetInt32(2);

                            adddata.title = rdr2.GetString(3);
                            adddata.query = rdr2.GetString(4);
                            adddata.keyword = rdr2.GetString(5);

                            if ((!exists) || (!this.ExistsBookmark(adddata)))
                                PrefTool.bookmarks.Add(adddata);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
        }
        public bool ExistsBookmark(DisplayData inData)
        {
            // Bookmarks count as the same when mode, query and keyword all match; title and scroll
            // are ignored.
            return PrefTool.bookmarks.Exists(data => { return ((data.mode == inData.mode) && (data.query == inData.query) && (data.keyword == inData.keyword)); });
        }

        private void ListupKeywords()
        {
            try
            {
                using (SQLiteCommand cmd2 = this.hDB.CreateCommand())
                {
                    cmd2.CommandText = "select * from keywords";
                    using (SQLiteDataReader rdr2 = cmd2.ExecuteReader())
                    {
                        while (rdr2.Read())
                        {
                            // Each stored keyword is appended as read. ListupFinds and
                            // ListupReplaces fill find_keywords and replace_keywords the same way.
                            PrefTool.search_keywords.Add(rdr2.GetString(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
        }

        private void ListupFinds()
        {
            try
            {
                using (SQLiteCommand cmd2 = this.hDB.CreateCommand())
                {
                    cmd2.CommandText = "select * from finds";
                    using (SQLiteDataReader rdr2 = cmd2.ExecuteReader())
                    {
                        while (rdr2.Read())
                        {
                            PrefTool.find_keywords.Add(rdr2.GetString(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
        }

        private void ListupReplaces()
        {
            try
            {
                using (SQLiteCommand cmd2 = this.hDB.CreateCommand())
                {
                    cmd2.CommandText = "select * from replaces";
                    using (SQLiteDataReader rdr2 = cmd2.ExecuteReader())
                    {
                        while (rdr2.Read())
                        {
                            PrefTool.replace_keywords.Add(rdr2.GetString(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
        }


        /// <summary>
        /// Replaces text in every entry matched by the search built from stxt and returns the
        /// number of entries changed. It returns -1 when stxt does not parse, -2 when it yields
        /// other than exactly one regular expression, and -3 when anything throws, in which case
        /// all replacements are rolled back. lastDate receives the date of the last changed entry
        /// read, or DateTime.MinValue when none changed.
        /// </summary>
        public int Replace(string stxt, string rtxt, out DateTime lastDate)
        {
            lastDate = DateTime.MinValue;

            DisplayData data = new DisplayData();
            data.mode = DispMode.検索;
            data.keyword = stxt;
            if (!RegexTool.ParseSearchText(data))
                return -1;
            if (data.regexps.Count != 1)
                return -2;

            // rtxt passes through RegexTool.ConvertSpecialCharacter before it is used as the
            // Regex.Replace replacement string.
            string rep = RegexTool.ConvertSpecialCharacter(rtxt);

            int result = 0;
            bool changed = false;

            // This transaction covers the backup time and every update below; the catch disposes
            // it uncommitted.
            SQLiteTransaction hTRS = this.hDB.BeginTransaction();
            try
            {
                //バックアップ
                this.SetBackupParameter();
                // The file copy is taken before any entry text is changed, so it holds the entries
                // as they were.
                FileTool.CreateBackup(PrefTool.path_file_db, ".DB.BAK", false);

                string text;
                using (SQLiteCommand cmd1 = this.hDB.CreateCommand())
                {
                    using (SQLiteCommand cmd2 = this.hDB.CreateCommand())
                    {
                        RegexTool.regexps = data.regexps;
                        // basic_query supplies the where condition; RegexTool.regexps was set from
                        // the same DisplayData just before.
                        cmd1.CommandText = "select * from diaries where " + data.basic_query;
                        using (SQLiteDataReader rdr1 = cmd1.ExecuteReader())
                        {
                            Diary entry;
                            while (rdr1.Read())
                            {
                                entry = new Diary(rdr1.GetInt32(0), rdr1.GetDateTime(1), rdr1.GetDateTime(2), rdr1.GetString(3));
                                text = entry.CONTENT;
                                // Only entries whose text actually changes are written and
                                // counted. Example: replacing cat with cat leaves the text equal,
                                // so that entry is skipped.
                                entry.CONTENT = data.regexps[0].Replace(entry.CONTENT, rep);
                                if (entry.CONTENT != text)
                                {
                                    result++;

                                    cmd2.CommandText = string.Format("update diaries set content={0} where id={1}", SQLiteString(entry.CONTENT), entry.ID);
                                    cmd2.ExecuteNonQuery();

                                    // Once the new text is written, unreferenced media files go to
                                    // DeleteMediaFile and tag rows are aligned through AppendTag,
                                    // both for the changed entry only.
                                    this.DeleteMediaFile(entry, false);

                                    changed |= this.AppendTag(entry);

                                    lastDate = entry.DATE;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
                hTRS.Dispose();     //確定していない置換を取り消す
                return -3;
            }

            hTRS.Commit();
            hTRS.Dispose();

            //タグを再計算
            if (changed)
                this.ListupTagData();

            return result;
        }


        /// <summary>
        /// Imports entries from Osciroi or wDiary folders, another VALMELIN database, or
        /// VALMELIN_txt text files, optionally limited to the range start to finish. It returns an
        /// empty string on success or an error message. Media files are copied first, and each
        /// rename is recorded in renameList so that renameImagesFunc can rewrite names in the
        /// imported text. Text is then read and merged through importTextAction. Both stages run in
        /// Task.Run inside one transaction, which is committed even when an error occurs.
        /// </summary>
        public async Task<string> ImportDiary(ImportMode mode, string parent, bool range, DateTime start, DateTime finish, string password)
        {
            // The input checks return before any transaction is opened.
            if (parent.Length == 0)
                return "データフォルダの場所が入力されていません";

            if (range && start > finish)
                return "範囲指定の日付入力が逆です";

            bool changed = false;
            int readCount = 0, savedCount = 0;

            //メディアのリネーム記録
            List<string[]> renameList = new List<string[]>();//[old, new]

            string errMsg = string.Empty;

            SQLiteTransaction hTRS = this.hDB.BeginTransaction();
            try
            {
                //メディアのファイル名を置き換え
                Func<string, string> renameImagesFunc = input =>
                {
                    string output = input;
                    foreach (string[] ss in renameList) output = output.Replace(ss[0], ss[1]);
                    return output;
                };

                //日記テキストをインポート
                Action<DateTime, DateTime, string> importTextAction = new Action<DateTime, DateTime, string>((date, edit, content) =>
                {
                    // When several entries share the date, only the first one returned receives
                    // the text.
                    Diary[] entries = this.ListupDiary("where date='" + Constants.ConvDateSql(date) + "'");
                    Diary entry = entries.Length != 0 ? entries[0] : new Diary(date);

                    if (entry.CONTENT.Length == 0)
                    {
                        entry.CONTENT = content;
                        if (edit != DateTime.MinValue)
                            entry.EDIT = edit;
                    }
                    else
                        entry.CONTENT += "\r\n\r\n" + content;

                    // readCount and savedCount are compared at the end, so any entry that fails to
                    // save turns the result into an error message.
                    readCount++;

                    if (this.SaveDiary(entry, false, out bool tagsChanged))
                        savedCount++;

                    changed |= tagsChanged;
                });

                string src = null;

                // Media folder for each mode; VALMELIN_txt has none and skips the copy step.
                switch (mode)
                {
                    case ImportMode.Osciroi: src = Path.Combine(parent, "osc_img"); break;
                    case ImportMode.wDiary: src = Path.Combine(parent, "data"); break;
                    case ImportMode.VALMELIN_db: src = Path.Combine(parent, "images"); break;
                    default: break;
                }

                if (mode != ImportMode.VALMELIN_txt)
                {
                    if (Directory.Exists(src))
                    {
                        //メディアデータを取り込む
                        await Task.Run(() =>
                        {
                            this.CopyMediasFromImportData(src, range, start, finish, renameList);
                        });
                    }
                    else
                    {
                        // A missing media folder stops the import before any text is read.
                        errMsg = "メディアファイルを読み込めません";
                    }
                }

                if (errMsg.Length == 0)
                {
                    //テキストを取り込む
                    await Task.Run(() =>
                    {
                        switch (mode)
                        {
                            case ImportMode.Osciroi://おしぇろいデータ
                            case ImportMode.wDiary://戦雨記録データ
                                {
                                    // Osciroi keeps its text in osc_text, and wDiary keeps it in
                                    // the parent folder itself.
                                    src = (mode == ImportMode.Osciroi) ? Path.Combine(parent, "osc_text") : parent;

                                    if (Directory.Exists(src))
                                    {
                                        //yyyyMM.txt
                                        Regex r1 = new Regex(@"^\d{6}$");
                                        int start6 = 0, finish6 = 0;
                                        // Month files are filtered by comparing yyyyMM as
                                        // integers, and day-level filtering happens inside the
                                        // per-file importers. Example: a range from 2020-03-15 to
                                        // 2020-05-02 keeps 202003.txt through 202005.txt and skips
                                        // 202006.txt.
                                        if (range)
                                        {
                                            start6 = int.Parse(start.ToString("yyyyMM"));
                                            finish6 = int.Parse(finish.ToString("yyyyMM"));
                                        }

                                        foreach (string path in Directory.GetFiles(src, "*.txt"))
                                        {
                                            Match m1 = r1.Match(Path.GetFileNameWithoutExtension(path));
                                            if (m1.Success)
                                            {
                                                //範囲指定のとき
                                                if (range)
                                                {
                                                    int i = int.Parse(m1.Value);
                                                    if (i < start6 || i > finish6) continue;
                                                }
                                                if (mode == ImportMode.Osciroi)
                                                    this.ImportOsciroi(path, range, start, finish, renameImagesFunc, importTextAction);
                                                else
                                                    this.ImportWDiary(path, range, start, finish, renameImagesFunc, importTextAction);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        errMsg = "テキストファイル/データベースを読み込めません";
                                    }
                                }
                                break;

                            case ImportMode.VALMELIN_txt:
                                {
                                    src = parent;

                                    if (Directory.Exists(src))
                                    {
                                        //yyyyMMdd.txt
                                        Regex r1 = new Regex(@"^\d{8}$");
                                        foreach (string path in Directory.GetFiles(src, "*.txt"))
                                        {
                                            Match m1 = r1.Match(Path.GetFileNameWithoutExtension(path));
                                            // The file name gives the date and the file's last
                                            // write time gives the edit time, matching the names
                                            // and times that ExportDiary writes.
                                            if (m1.Success && DateTime.TryParseExact(m1.Value, "yyyyMMdd", null, DateTimeStyles.None, out DateTime dt))
                                            {
                                                //範囲指定のとき
                                                if (!range || !(dt < start || dt > finish))
                                                    importTextAction(dt, File.GetLastWriteTime(path), FileTool.LoadFile(path));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        errMsg = "テキストファイル/データベースを読み込めません";
                                    }
                                }
                                break;

                            case ImportMode.VALMELIN_db:
                                {
                                    src = Path.Combine(parent, "VALMELIN.DB");
                                    if (File.Exists(src))
                                    {
                                        // Any failure while reading rows from that database is
                                        // reported as a wrong password.
                                        if (!this.ImportVALMELIN(src, password, range, start, finish, renameImagesFunc, importTextAction))
                                        {
                                            errMsg = "パスワードが間違っています";
                                        }
                                    }
                                    else
                                    {
                                        errMsg = "テキストファイル/データベースを読み込めません";
                                    }
                                }
                                break;

                            default:
                                errMsg = "テキストファイル/データベースを読み込めません";
                                break;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }

            // Committed even after an exception, so entries saved before the failure stay.
            hTRS.Commit();
            hTRS.Dispose();

            //タグを再計算
            if (changed)
                this.ListupTagData();

            // With no earlier error, an import that read nothing, or saved fewer entries than it
            // read, returns the write-failure message.
            if (errMsg.Length == 0)
                errMsg = (readCount == 0 || readCount != savedCount) ? "データベースに書き込みできません" : string.Empty;

            return errMsg;
        }


        /// <summary>
        /// Copies media files from src into PrefTool.path_dir_images under the name form
        /// yyyy-MM-dd-N.ext and records each rename for the text pass. A yyyyMMdd_N name is
        /// rewritten to that form, a yyyy-MM-dd-N name keeps its parts, and any other name keeps
        /// its whole base name with number 1 appended. When the target exists, N increases until a
        /// free name is found. Example: 20200315_2.jpg becomes 2020-03-15-2.jpg, or
        /// 2020-03-15-3.jpg if -2 is taken, and photo.png becomes photo1.png.
        /// </summary>
        private void CopyMediasFromImportData(string src, bool range, DateTime start, DateTime finish, List<string[]> list)
        {
            //ファイルと対象ファイル名決定
            string prefix, dst_name, ext, src_name, dst_path;
            int number;

            //ファイル名の形式
            Regex r1 = new Regex(@"^(\d{8})_(\d+)$");
            Regex r2 = new Regex(@"^(\d{4}-\d{2}-\d{2}-)(\d+)$");

            Match m;
            DateTime dt;

            foreach (string src_path in Directory.GetFiles(src))
            {
                src_name = Path.GetFileName(src_path);
                ext = Path.GetExtension(src_name);
                prefix = Path.GetFileNameWithoutExtension(src_name);

                //「(日付)_*」形式（おしぇろい、戦雨記録）
                m = r1.Match(prefix);
                if (m.Success)
                {
                    number = int.Parse(m.Groups[2].Value);
                    // Inserts dashes after the year and month and adds the trailing dash that r2's
                    // prefix also has, so both branches produce the same prefix form.
                    prefix = prefix.Substring(0, 4) + "-" + prefix.Substring(4, 2) + "-" + prefix.Substring(6, 2) + "-";
                }
                else
                {
                    //「(yyyy-MM-dd)-*」形式（ＳＱＤＮ）
                    m = r2.Match(prefix);
                    if (m.Success)
                    {
                        number = int.Parse(m.Groups[2].Value);
                        prefix = m.Groups[1].Value;
                    }
                    else
                    {
                        //ファイル名がどの形式にも合わない場合
                        number = 1;
                    }
                }

                //範囲指定のとき
                if (!range || !DateTime.TryParseExact(prefix, "yyyy-MM-dd-", null, DateTimeStyles.None, out dt) || !(dt < start || dt > finish))
                {
                    //imgディレクトリへコピー（同じ名前が存在するときはリネーム）
                    do
                    {
                        // Reached for files inside the range or whose prefix does not parse as a
                        // date, so names that fit neither format are copied whatever the range.
                        // number++ moves to the next candidate on each collision.
                        dst_name = string.Format("{0}{1}{2}", prefix, number++, ext);
                        dst_path = Path.Combine(PrefTool.path_dir_images, dst_name);
                    } while (File.Exists(dst_path));

                    //変換を記録
                    if (src_name != dst_name) list.Add(new string[2] { src_name, dst_name });

                    // Copied without overwrite; the loop above has already found a dst_path that
                    // does not exist.
                    File.Copy(src_path, dst_path);
                }
            }
        }


        /// <summary>
        /// Reads an import text file, applies the media renames to the raw text and then converts
        /// markup. Osciroi files are read with code page 932, and others as UTF-16 through
        /// Encoding.Unicode. In Osciroi text, [[link:x]] becomes [x] and [[img:x]] becomes
        /// &lt;&lt;&lt;{x,400}. In wDiary text, [[x]] becomes &lt;&lt;&lt;{x,400}, and a line of a
        /// tab, an asterisk and a title becomes a tab, !!! and the title.
        /// </summary>
        private string ConvertImportedText(string inPath, ImportMode mode, Func<string, string> renameImagesFunc)
        {
            string content;

            Encoding enc = (mode == ImportMode.Osciroi) ? Encoding.GetEncoding(932) : Encoding.Unicode;

            using (StreamReader reader = new StreamReader(inPath, enc))
            {
                content = renameImagesFunc(reader.ReadToEnd());

                if (mode == ImportMode.Osciroi)
                {
                    Regex r1 = new Regex(@"\[\[" + "link" + @":(.+?)\]\]", RegexOptions.IgnoreCase);
                    Regex r2 = new Regex(@"\[\[" + "img" + @":(.+?)\]\]", RegexOptions.IgnoreCase);

                    content = r1.Replace(content, @"[$1]");
                    content = r2.Replace(content, @"<<<{$1,400}");
                }

                //wDiary 3.0形式
                else
                {
                    Regex r1 = new Regex(@"\[\[(.+?)\]\]");
                    Regex r2 = new Regex(@"^\t\*(.+?)$", RegexOptions.Multiline);

                    content = r1.Replace(content, @"<<<{$1,400}");//リンク（ＵＲＬ）付き画像
                    content = r2.Replace(content, @"	!!!$1");//見出し
                }

                //共通---

                //タグ置換（括弧対策）
                Regex r3 = new Regex(@"(?<!\[)\[(\w+)\](?!\])");

                // Each remaining single-bracket [word] becomes ((lb))word((rb)), so imported
                // bracketed words no longer have the [word] form that ListupTagsFromText turns
                // into tags. Example: [memo] becomes ((lb))memo((rb)), while [[x]] is left as it
                // is.
                content = r3.Replace(content, @"((lb))$1((rb))");
            }

            return content;
        }


        /// <summary>
        /// Parses the Osciroi record format line by line. &gt;dat is followed by the date, &gt;ctm
        /// by a line that is skipped, &gt;tit by a title stored as a !!!! heading, &gt;ctg by a
        /// packed category list, and &gt;con starts the body, which runs until a &lt; line. At
        /// &lt;, the collected text is HTML-decoded, trimmed and passed to importTextAction with
        /// edit left at DateTime.MinValue, so the entry's edit time is not taken from the file.
        /// </summary>
        private void ImportOsciroi(string inPath, bool range, DateTime start, DateTime finish, Func<string, string> renameImagesFunc, Action<DateTime, DateTime, string> importTextAction)
        {
            using (StringReader reader = new StringReader(this.ConvertImportedText(inPath, ImportMode.Osciroi, renameImagesFunc)))
            {
                string line, content;
                string[] splits;
                DateTime date = DateTime.MinValue, edit = DateTime.MinValue;
                StringBuilder sb = null;
                bool readingContent = false;

                while ((line = reader.ReadLine()) != null)
                {
                    switch (line)
                    {
                        case ">dat":
                            date = DateTime.Parse(reader.ReadLine());
                            // A date outside the range skips every line up to the closing <, so
                            // none of that record reaches the builder.
                            if (range && (date < start || date > finish))
                            {
                                do
                                {
                                    line = reader.ReadLine();
                                } while (line != null && line != "<");

                                readingContent = false;
                                date = DateTime.MinValue;
                                continue;
                            }
                            sb = new StringBuilder();
                            break;
                        case ">ctm":
                            reader.ReadLine();
                            break;
                        case ">tit":
                            line = reader.ReadLine();
                            // An empty title or category line adds nothing; continue restarts the
                            // read loop, which here has the same effect as break.
                            if (line.Length <= 0)
                                continue;
                            sb.AppendLine(@"!!!!" + line);
                            break;
                        case ">ctg":
                            line = reader.ReadLine();
                            if (line.Length <= 0)
                                continue;
                            // Each part from PrefTool.Unpack is appended through Constants.TagTag
                            // after the 分類タグ： label, all on one line.
                            splits = PrefTool.Unpack(line);
                            sb.Append("分類タグ：");
                            foreach (string s in splits)
                            {
                                sb.Append(Constants.TagTag(s));
                            }
                            sb.AppendLine();
                            break;
                        case ">con":
                            readingContent = true;
                            continue;
                        case "<":
                            // Only a record whose body was reached is imported; a < after a
                            // skipped or bodiless record just resets the state.
                            if (readingContent)
                            {
                                content = HttpUtility.HtmlDecode(sb.ToString().Trim());
                                importTextAction(date, edit, content);
                            }
                            readingContent = false;
                            date = DateTime.MinValue;
                            break;
                        default:
                            if (readingContent)
                                sb.AppendLine(line);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Parses the wDiary text form. A line that is neither empty nor starts with Constants.TAB
        /// is a date. The following TAB-prefixed lines are the body, with their first character
        /// dropped, and an empty line ends the entry. The body starts with !!!!, so its first line
        /// becomes a heading. Example: a date line, then a TAB-prefixed Hello line, then an empty
        /// line imports !!!!Hello for that date.
        /// </summary>
        private void ImportWDiary(string inPath, bool range, DateTime start, DateTime finish, Func<string, string> renameImagesFunc, Action<DateTime, DateTime, string> importTextAction)
        {
            using (StringReader reader = new StringReader(this.ConvertImportedText(inPath, ImportMode.wDiary, renameImagesFunc)))
            {
                string line, content;
                DateTime date = DateTime.MinValue, edit = DateTime.MinValue;
                StringBuilder sb = null;

                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                    {
                        if (sb != null && sb.Length > 0)
                        {
                            content = HttpUtility.HtmlDecode(sb.ToString().Trim());
                            importTextAction(date, edit, content);
                        }
                        sb = null;
                        date = DateTime.MinValue;
                    }
                    else if (line.StartsWith(Constants.TAB))
                    {
                        sb.AppendLine(line.Substring(1));
                    }
                    else
                    {
                        // DateTime.Parse throws on a line that is not a date, and the exception
                        // ends the whole import in ImportDiary's handler.
                        date = DateTime.Parse(line);

                        //範囲指定のとき
                        if (range && (date < start || date > finish))
                        {
                            // An out-of-range entry is skipped up to and including its terminating
                            // empty line.
                            do
                            {
                                line = reader.ReadLine();
                            } while (line != null && line.Length > 0);

                            date = DateTime.MinValue;
                            sb = null;
                        }
                        else
                        {
                            sb = new StringBuilder();
                            sb.Append("!!!!");//wDiary 3.0形式追加対応
                        }
                    }
                }

                // Flushes the last entry when the file does not end with an empty line.
                if (sb != null && sb.Length > 0)
                {
                    content = HttpUtility.HtmlDecode(sb.ToString().Trim());
                    importTextAction(date, edit, content);
                }
            }
        }


        /// <summary>
        /// Opens a second connection to the other database, using the password only when it is
        /// non-empty. Every diaries row in the date range is passed to importTextAction, with media
        /// names rewritten. Opening happens outside the try, so a failure there propagates to
        /// ImportDiary's handler instead of returning false. Rows are read by position, as in
        /// ListupDiary.
        /// </summary>
        private bool ImportVALMELIN(string inPath, string password, bool range, DateTime start, DateTime finish, Func<string, string> renameImagesFunc, Action<DateTime, DateTime, string> importTextAction)
        {
            bool result = true;

            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();

            builder.DataSource = inPath;
            if (password.Length > 0)
                builder.Password = password;

            SQLiteConnection hDB3 = new SQLiteConnection(builder.ToString());
            hDB3.Open();

            try
            {
                using (SQLiteCommand cmd3 = hDB3.CreateCommand())
                {
                    // The range compares date with both ends inclusive, with each bound written by
                    // Constants.ConvDateSql.
                    string search = range ? " where date >= '" + Constants.ConvDateSql(start) + "' and date <= '" + Constants.ConvDateSql(finish) + "'" : string.Empty;
                    cmd3.CommandText = "select * from diaries" + search;
                    using (SQLiteDataReader rdr3 = cmd3.ExecuteReader())
                    {
                        while (rdr3.Read())
                        {
                            importTextAction(rdr3.GetDateTime(1), rdr3.GetDateTime(2), renameImagesFunc(rdr3.GetString(3)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
                result = false;
            }

            hDB3.Close();

            return result;
        }


        /// <summary>
        /// Writes each non-empty entry in the range to parent as yyyyMMdd.txt through
        /// FileTool.SaveFile and sets the file's last write time to the entry's edit time.
        /// ImportDiary in VALMELIN_txt mode can therefore read the files back with the same dates.
        /// Returns an empty string on success or an error message.
        /// </summary>
        public async Task<string> ExportDiary(string parent, bool range, DateTime start, DateTime finish)
        {
            if (parent.Length == 0)
                return "出力フォルダの場所が入力されていません";

            if (range && start > finish)
                return "範囲指定の日付入力が逆です";

            string errMsg = string.Empty;

            try
            {
                await Task.Run(() =>
                {
                    using (SQLiteCommand cmd = this.hDB.CreateCommand())
                    {
                        string search = range ? " where date >= '" + Constants.ConvDateSql(start) + "' and date <= '" + Constants.ConvDateSql(finish) + "'" : string.Empty;
                        cmd.CommandText = "select * from diaries" + search;
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                if (rdr.GetString(3).Length > 0)
                                {
                                    string path = Path.Combine(parent, string.Format("{0:yyyyMMdd}.txt", rdr.GetDateTime(1)));
                                    if (!FileTool.SaveFile(path, rdr.GetString(3)))
                                    {
                                        errMsg = "エクスポートできません";
                                        // Returning from the lambda stops the export at the first
                                        // failed save; files already written stay in place.
                                        return;
                                    }
                                    File.SetLastWriteTime(path, rdr.GetDateTime(2));
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
                errMsg = "エクスポートできません";
            }

            return errMsg;
        }


        /// <summary>
        /// Writes every tag name, one per line, to tags.txt in parent, reading column 1 of tags,
        /// which is name. Errors are logged but not reported to the caller.
        /// </summary>
        public void ExportTags(string parent)
        {
            try
            {
                using (SQLiteCommand cmd = this.hDB.CreateCommand())
                {
                    StringBuilder sb = new StringBuilder();
                    cmd.CommandText = "select * from tags";
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            sb.AppendLine(rdr.GetString(1));
                        }
                    }
                    FileTool.SaveFile(Path.Combine(parent, "tags.txt"), sb.ToString());
                }
            }
            catch (Exception ex)
            {
                FileTool.RecordError(ex);
            }
        }
    }
}
