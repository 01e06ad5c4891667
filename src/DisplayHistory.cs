/*
 * Keeps a back/forward history of displayed DisplayData entries and mirrors it in a toolbar
 * drop-down that is rebuilt each time it opens. GoBack, GoForward and menu clicks raise Pop with
 * the chosen entry. Push appends new data after removing forward entries, an exact duplicate, and
 * date queries close to the new one. The enable flag is cleared just before Pop and restored at
 * the end of every Push, so a Push arriving in between records nothing. The list is capped at
 * PrefTool.main_ts_history_max, dropping the oldest entries first.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VALMELIN
{
    public class DisplayHistory
    {
        private List<DisplayData> hList;
        /// <summary>
        /// Index of the current entry in hList. It is -1 when the list is empty and is decremented
        /// whenever an entry at or before it is removed.
        /// </summary>
        private int selected;
        private ToolStripDropDownButton hButton;
        private System.EventHandler hEvent;
        private bool enable;
        /// <summary>
        /// Group 1 is the optional '=' of the date bound and group 2 is the quoted date text.
        /// </summary>
        private Regex omit_date_rex;

        public event DisplayDataEventHandler Pop;
        public event StringEventHandler DispMessage;

        //constructor
        public DisplayHistory(ToolStripDropDownButton inButton)
        {
            hList = new List<DisplayData>();
            hButton = inButton;
            hButton.DropDownOpening += new System.EventHandler(OnDropDownOpening);
            hEvent = new System.EventHandler(OnMenuClick);
            Reset();
            this.omit_date_rex = new Regex(@"where date <(=)? '(.+?)' order by date desc", RegexOptions.IgnoreCase);
        }

        #region property
        public bool CanGoBack
        {
            get { return selected > 0; }
        }

        public bool CanGoForward
        {
            get { return selected < hList.Count - 1; }
        }

        public bool EnableHistoryMenu
        {
            get { return hList.Count > 1; }
        }

        public void Reset()
        {
            this.ClearNewer(0);
            selected = -1;
            enable = true;
        }

        public DisplayData NowData
        {
            get
            {
                if (selected < 0 || selected >= hList.Count) { return null; }
                return hList[selected];
            }
        }
        #endregion

        #region ToolStrip menu event
        private void OnDropDownOpening(object sender, System.EventArgs e)
        {
            if (hList.Count > 1)
            {
                hButton.DropDownItems.Clear();
                ToolStripMenuItem mi;
                // Items are listed newest first, and each is built with its list index. The
                // current entry is disabled so it can't be picked again.
                for (int i = hList.Count - 1; i >= 0; i--)
                {
                    mi = ToolStripTool.NewToolStripMenuItem(hList[i].title, i, hEvent);
                    hButton.DropDownItems.Add(mi);
                    if (i == selected) { mi.Enabled = false; }
                }
            }
        }

        private void OnMenuClick(object sender, System.EventArgs e)
        {
            ToolStripMenuItem mi = (ToolStripMenuItem)sender;
            if (mi.Tag != null)
            {
                this.ChangeSelection((int)mi.Tag);
                this.DispMessage(Constants.GetTitle(CommandType.DisplayHistory));
            }
        }
        #endregion

        #region method
        private void ChangeSelection(int index)
        {
            DisplayData data = hList[index];
            // This is cleared before Pop so that a Push made while Pop's handlers run is ignored
            // instead of appending the revisited entry. selected moves only after Pop returns.
            enable = false;
            Pop(data);
            selected = index;
        }

        public void GoForward()
        {
            if (selected + 1 < hList.Count) { this.ChangeSelection(selected + 1); }
        }

        public void GoBack()
        {
            if (selected - 1 >= 0) { this.ChangeSelection(selected - 1); }
        }

        public void Push(DisplayData inData)
        {
            if (enable && inData != null)
            {
                int index = hList.FindIndex(hData => hData.mode == inData.mode && hData.query == inData.query && hData.keyword == inData.keyword);
                // Example: with [A,B,C] and selected 2, pushing B removes it, giving [A,C] with
                // selected 1. After the append below, the list is [A,C,B] with selected 2. A match
                // after selected falls through here and is removed later by ClearNewer.
                if (index >= 0 && index <= selected) // in existing list
                {
                    hList.RemoveAt(index);
                    selected--;
                }
                else if (hList.Count > 0) // for new list
                {
                    Match match = omit_date_rex.Match(inData.query);
                    if (match.Success) // query search with date, remove similar condition
                    {
                        DateTime date = DateTime.Parse(match.Groups[2].Value);
                        if (!match.Groups[1].Success) { date = date.AddDays(-1); } // for '<' condition
                        // Scans every entry, forward ones included. continue skips the increment
                        // because RemoveAt shifts the next entry into the current index.
                        index = 0;
                        while (index < hList.Count)
                        {
                            Match other = omit_date_rex.Match(hList[index].query);
                            if (other.Success)
                            {
                                DateTime other_date = DateTime.Parse(other.Groups[2].Value);
                                if (!other.Groups[1].Success) { other_date = other_date.AddDays(-1); } // for '<' condition
                                // Both dates are normalized so '<' compares like '<=' a day
                                // earlier. Entries whose dates lie within
                                // main_ts_history_overlap_gap days of the new one are dropped.
                                if (Math.Abs((date - other_date).Days) <= PrefTool.main_ts_history_overlap_gap)
                                {
                                    hList.RemoveAt(index);
                                    if (index <= selected) selected--;
                                    continue;
                                }
                            }
                            index++;
                        }
                    }
                }
                // Forward history past the current entry is discarded, then the new entry becomes
                // the last and selected one.
                this.ClearNewer(selected + 1);
                hList.Add(inData);
                selected++;
                this.ClearOlder();
            }
            // Runs even when the push was skipped, so only the one Push that follows a navigation
            // is ignored.
            enable = true;
        }

        private void ClearNewer(int index)
        {
            while (index < hList.Count) { hList.RemoveAt(index); }
        }

        private void ClearOlder()
        {
            // Example: with a max of 3 and 4 entries after an append, index 0 is removed and
            // selected goes from 3 to 2.
            while (hList.Count > PrefTool.main_ts_history_max)
            {
                hList.RemoveAt(0);
                selected--;
            }
        }
        #endregion
    }
}
