/*
 * Holds one diary entry: an id, the entry day, the last edit time and the text, with the two dates
 * also formatted for display and SQL. The entry day is fixed at construction. The edit time can be
 * written but is read only through the formatted strings.
 */
using System;

namespace VALMELIN {
    public class Diary {
        private int id;
        private DateTime date;  // Readonly. 年月日　時分はゼロ。
        private DateTime edit;  // Writeonly.
        private string content;

        public int ID {
            get { return id; }
            set { id = value; }
        }
        public DateTime DATE {  // Readonly.
            get { return date; }
        }
        public DateTime EDIT {
            set { edit = value; }
        }
        public string CONTENT {
            get { return content; }
            // Every assignment, even of unchanged text, stamps the edit time with the current
            // moment.
            set {
                content = value;
                edit = DateTime.Now; // Update Edit-date-time.
            }
        }

        /// <summary>
        /// Creates a new, unsaved entry with id -1. The edit time stays at the DateTime default
        /// until content is set.
        /// </summary>
        public Diary(DateTime d) {
            id = -1; // Temporal ID
            date = d;
            content = Constants.NLSPC;
        }
        public Diary(int i,DateTime d,DateTime e,string c) {
            id = i;
            date = d;
            edit = e;
            content = c;
        }

        /// <summary>
        /// The edit time passes through the constructor, so a copy keeps the original timestamp
        /// rather than refreshing it.
        /// </summary>
        public Diary Copy() {
            return new Diary(id, date, edit, content);
        }

        public string DATE_STD {
            get { return DefTool.ConvDateStandard(date); }
        }
        public string DATE_MENU {
            get { return DefTool.ConvDateMenu(date); }
        }
        public string DATE_SQL {
            get { return Constants.ConvDateSql(date); }
        }
        public string EDIT_STD {
            get { return DefTool.ConvEditStandard(edit); }
        }
        public string EDIT_SQL {
            get { return Constants.ConvDateTimeSql(edit); }
        }
    }
}
