/*
 * Shows a borderless pop-up month calendar laid out as a 7-column grid: a header row of navigation
 * labels, a row of weekday names, and 42 date cells. The date cells cover six weeks starting on
 * the Sunday on or before the 1st of the month. SetupPanel must run before SetCalendar, because it
 * creates the fonts, the header labels and the DateLabels and DateBackColor arrays that
 * SetCalendar fills. SetCalendar loads the diaries for the shown range from the database and
 * colours every cell. The mouse handlers read each label's Tag, an int cell index for dates or a
 * CalendarCommand for headers, to navigate, open jump or edit menus, or raise events to the owner.
 * The window hides itself whenever it loses focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VALMELIN
{
    public class CalendarWindow : Form
    {
        /// <summary>
        /// Weekday captions indexed 0 for Sunday through 6 for Saturday, matching both DayOfWeek
        /// and the column order of the grid.
        /// </summary>
        private string[] weeks;
        /// <summary>
        /// Normal font for cells without a diary; bFont (bold) marks cells with a diary and iFont
        /// (bold italic) marks diaries the owner reports as displayed.
        /// </summary>
        private Font nFont;
        private Font bFont;
        private Font iFont;
        private ToolTip tooltip;
        /// <summary>
        /// Rich tooltip for a hovered date cell; it is shown only while DefTool.calendar_tt_show is
        /// set.
        /// </summary>
        private TooltipEx tooltipEx;
        private ContextMenuStrip cmenu;
        private Label TitleLabel;
        private Label PrevYearLabel;
        private Label PrevMonthLabel;
        private Label NextYearLabel;
        private Label NextMonthLabel;
        /// <summary>
        /// The 42 date cells in row order; cell i shows StartDate plus i days and holds i in its
        /// Tag.
        /// </summary>
        private Label[] DateLabels;
        /// <summary>
        /// Background each cell received in SetCalendar, kept so that OnMouseLeave can restore it
        /// after the hover colour.
        /// </summary>
        private Color[] DateBackColor;
        /// <summary>
        /// Diaries loaded by SetCalendar for the shown range in ascending date order; the tooltip
        /// and the edit menu search this array.
        /// </summary>
        private Diary[] Diaries;
        private Database mDB;
        private DateTime Today;
        /// <summary>
        /// FirstDate is the 1st of the shown month and the base for all navigation; StartDate is
        /// the Sunday on or before it, shown in cell 0.
        /// </summary>
        private DateTime FirstDate;
        private DateTime StartDate;
        /// <summary>
        /// The public SetCalendar() shows the month that contains this date.
        /// </summary>
        public DateTime SelectedDate;
        private System.ComponentModel.IContainer components;
        public event DateTimeEventHandler CalendarSelected;
        /// <summary>
        /// SetCalendar invokes this without a null check, so a handler must be attached before any
        /// month is shown; the handler may return null.
        /// </summary>
        public event RetDiariesEventHandler GetDisplayedDiaries;
        public event DiaryEventHandler OpenEditWindow;
        /// <summary>
        /// Raised from the new-diary menu without a null check, so it needs a handler whenever
        /// OpenEditWindow has one.
        /// </summary>
        public event CommandAndDateTimeEventHandler OpenNewEditWindow;

        /// <summary>
        /// Header labels carry PrevYear, PrevMonth, JumpYear, NextMonth or NextYear in their Tag;
        /// JumpMonth and EditDiary are never stored in a label and only select which menu
        /// ShowContextMenuStrip builds.
        /// </summary>
        private enum CalendarCommand
        {
            JumpYear, JumpMonth, EditDiary,
            PrevYear, PrevMonth, NextMonth, NextYear,
        }

        /// <summary>
        /// InitializeComponent only sets the window style; no cell exists until SetupPanel is
        /// called.
        /// </summary>
        public CalendarWindow(Database inDB)
        {
            mDB = inDB;
            this.InitializeComponent();

            //各種変数のセットアップ
            this.weeks = new string[] { "日", "月", "火", "水", "木", "金", "土" };
            tooltip = new System.Windows.Forms.ToolTip();
            tooltipEx = new TooltipEx(this);
            cmenu = new ContextMenuStrip();
        }

        /// <summary>
        /// パネルに使用されるラベルなどの各コントロールを準備する
        /// </summary>
        public void SetupPanel()
        {
            //作り直すときは古いパネルとフォントを破棄する
            while (this.Controls.Count > 0) this.Controls[0].Dispose();
            // Old fonts are disposed only after the labels using them are gone, which lets
            // SetupPanel be called again to rebuild with changed settings.
            nFont?.Dispose(); bFont?.Dispose(); iFont?.Dispose();

            //フォントの生成
            nFont = new Font(DefTool.calendar_font_name, DefTool.calendar_font_size);
            // bFont and iFont are derived from nFont, so all three share the configured family and
            // size.
            bFont = new Font(nFont, FontStyle.Bold);
            iFont = new Font(nFont, FontStyle.Bold | FontStyle.Italic);
            tooltipEx.SetupFont();

            //初期化を抑制
            this.SuspendLayout();

            // Cells are filled left to right, row by row, in the order controls are added; with
            // FixedSize growth, adding more controls than the 7x8 cells can hold throws.
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.AutoSize = true;
            panel.Location = new Point(DefTool.calendar_size_off_x, DefTool.calendar_size_off_y);
            panel.ColumnCount = 7;
            panel.RowCount = 8;
            panel.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            panel.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;

            //年月移動などのコマンド
            panel.Controls.Add(PrevYearLabel = HeaderLabel(IconType.First, CalendarCommand.PrevYear));
            panel.Controls.Add(PrevMonthLabel = HeaderLabel(IconType.Prev, CalendarCommand.PrevMonth));
            panel.Controls.Add(TitleLabel = HeaderLabel(CalendarCommand.JumpYear));
            tooltip.SetToolTip(TitleLabel, "年月のロングジャンプメニュー");
            // The title is made three cells wide and spans three columns, so the header row fills
            // all 7 columns (2 + 3 + 2).
            TitleLabel.Size = new Size(TitleLabel.Width * 3, TitleLabel.Height);
            panel.SetColumnSpan(TitleLabel, 3);
            panel.Controls.Add(NextMonthLabel = HeaderLabel(IconType.Next, CalendarCommand.NextMonth));
            panel.Controls.Add(NextYearLabel = HeaderLabel(IconType.Last, CalendarCommand.NextYear));

            //週ラベルを貼り付ける
            for (int i = 0; i < 7; ++i)
            {
                // Weekday labels fill the second row.
                panel.Controls.Add(WeekLabel(i));
            }

            //42（=6x7）個の日付を貼り付ける
            DateLabels = new Label[42];
            DateBackColor = new Color[42];
            for (int i = 0; i < 42; ++i)
            {
                panel.Controls.Add(DateLabels[i] = DateLabel(i));
            }

            this.Controls.Clear();
            this.Controls.Add(panel);
            // The window size is computed after ResumeLayout, once the auto-sized panel has its
            // final size, and adds the offset on both sides.
            this.ResumeLayout();

            //背景色
            this.BackColor = DefTool.calendar_bg_header;
            //サイズ
            this.Size = new Size(panel.Width + DefTool.calendar_size_off_x * 2,
                panel.Height + DefTool.calendar_size_off_y * 2);
        }

        /// <summary>フォーカスが外れたので閉じて隠す</summary>
        protected override void OnDeactivate(EventArgs e)
        {
            // Clicking outside only hides the window, so it can be shown again without rebuilding;
            // the menu is closed first so it does not remain open over other windows.
            if (cmenu.Visible) cmenu.Close();
            this.Hide();
        }

        /// <summary>
        /// Fixed-size cell with no padding or margin, so all cells line up. Every label sends
        /// MouseUp to OnMouseUp, which ignores labels without a Tag, such as the weekday labels.
        /// </summary>
        private Label BasicLabel(string inText)
        {
            Label ret = new Label
            {
                Font = this.nFont,
                Text = inText,
                AutoSize = false,
                Size = new Size(DefTool.calendar_size_cellx, DefTool.calendar_size_celly),
                TextAlign = ContentAlignment.MiddleCenter,
                ImageAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0),
                Margin = new Padding(0),
            };
            ret.MouseUp += OnMouseUp;
            return ret;
        }

        /// <summary>
        /// Header cell with a command in Tag and hover handlers; the blank text is later replaced
        /// by an icon or, for the title, by the year and month.
        /// </summary>
        private Label HeaderLabel(CalendarCommand inCommand)
        {
            Label ret = BasicLabel(Constants.NLSPC);
            ret.Font = nFont;
            ret.ForeColor = DefTool.calendar_fg_header;
            ret.BackColor = DefTool.calendar_bg_header;
            ret.Tag = inCommand;
            ret.MouseEnter += OnMouseEnter;
            ret.MouseLeave += OnMouseLeave;
            return ret;
        }

        private Label HeaderLabel(IconType inIcon, CalendarCommand inCommand)
        {
            Label ret = HeaderLabel(inCommand);
            ret.Image = ToolStripTool.GetImage(inIcon);
            return ret;
        }

        /// <summary>
        /// Bold weekday caption with no Tag and no hover handlers, so it reacts to no click.
        /// </summary>
        private Label WeekLabel(int index)
        {
            Label ret = BasicLabel(weeks[index]);
            ret.Font = bFont;
            ret.ForeColor = GetWeekColor(index);
            ret.BackColor = DefTool.calendar_bg_week;
            return ret;
        }

        /// <summary>
        /// Date cell whose Tag is its index 0-41; SetCalendar sets its text, font and colours.
        /// </summary>
        private Label DateLabel(int index)
        {
            Label ret = BasicLabel(Constants.NLSPC);
            ret.Tag = index;
            ret.MouseEnter += OnMouseEnter;
            ret.MouseLeave += OnMouseLeave;
            ret.MouseHover += OnMouseHover;
            return ret;
        }

        /// <summary>
        /// Dispatches on the button and the Tag type. A left click on a header navigates or opens a
        /// jump menu, and a left click on a date raises CalendarSelected. A right click on a date
        /// opens the edit menu. A middle click on any tagged label jumps to the current month.
        /// </summary>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            Label label = (Label)sender;
            if (label.Tag != null)
            {
                Type tagtype = label.Tag.GetType();
                switch (e.Button)
                {
                    case MouseButtons.Left:
                        if (tagtype == typeof(CalendarCommand))
                        {
                            // JumpMonth and EditDiary never reach this switch from a label, so
                            // their cases do nothing.
                            switch ((CalendarCommand)label.Tag)
                            {
                                case CalendarCommand.JumpMonth:
                                case CalendarCommand.EditDiary:
                                    break;
                                case CalendarCommand.PrevYear:
                                    // Navigation is relative to FirstDate, which is always the
                                    // 1st, so AddMonths and AddYears never clamp the day; for
                                    // example, PrevMonth from January gives December 1 of the
                                    // previous year.
                                    SetCalendar(FirstDate.AddYears(-1));
                                    break;
                                case CalendarCommand.PrevMonth:
                                    SetCalendar(FirstDate.AddMonths(-1));
                                    break;
                                case CalendarCommand.NextMonth:
                                    SetCalendar(FirstDate.AddMonths(1));
                                    break;
                                case CalendarCommand.NextYear:
                                    SetCalendar(FirstDate.AddYears(1));
                                    break;
                                case CalendarCommand.JumpYear:
                                    // The title is split at 60% of its width: the left part opens
                                    // the year menu and the right part the month menu, anchored
                                    // below the label at the split. For example, a width of 150
                                    // gives len 90, so a click at X 100 opens the month menu at
                                    // (90, Height).
                                    int len = (int)(label.Width * 0.6);
                                    int xoff;
                                    CalendarCommand cmd;
                                    if (e.X <= len)
                                    {
                                        xoff = 0;
                                        cmd = CalendarCommand.JumpYear;
                                    }
                                    else
                                    {
                                        xoff = len;
                                        cmd = CalendarCommand.JumpMonth;
                                    }
                                    ShowContextMenuStrip(cmd, label, new Point(xoff, label.Height));
                                    break;
                            }
                        }
                        else if (tagtype == typeof(int) && CalendarSelected != null)
                        {
                            this.Hide();
                            if (DefTool.calendar_tt_show) tooltipEx.HideToolTip();
                            // The date comes from the cell index, so a previous-month or
                            // next-month cell selects a date outside the shown month.
                            CalendarSelected(GetDate((int)label.Tag));
                        }
                        break;

                    case MouseButtons.Right:
                        if (tagtype == typeof(int) && OpenEditWindow != null)
                        {
                            // The edit menu opens at the click point inside the cell, and only
                            // when an edit handler is attached.
                            ShowContextMenuStrip(CalendarCommand.EditDiary, label, e.Location);
                        }
                        break;

                    case MouseButtons.Middle:
                        // Refreshes the grid for the month containing the current date, whichever
                        // label was clicked.
                        SetCalendar(DateTime.Now);
                        break;
                }
            }
        }

        private void OnMouseEnter(object sender, EventArgs e)
        {
            Label label = (Label)sender;
            // Only tagged labels subscribe to this handler, so Tag is never null here; an int Tag
            // marks a date cell.
            label.BackColor = (label.Tag.GetType() == typeof(int))
                ? DefTool.calendar_bg_date_hover : DefTool.calendar_bg_header_hover;
            this.Cursor = Cursors.Hand;
        }

        private void OnMouseLeave(object sender, EventArgs e)
        {
            Label label = (Label)sender;
            if (label.Tag.GetType() == typeof(int))
            {
                // Restores the colour stored by SetCalendar, because the cell may be today, marked
                // or an annual day rather than the plain date colour.
                label.BackColor = DateBackColor[(int)label.Tag];
                if (DefTool.calendar_tt_show) tooltipEx.HideToolTip();
            }
            else
            {
                label.BackColor = DefTool.calendar_bg_header;
            }
            this.Cursor = Cursors.Default;
        }

        private void OnMouseHover(object sender, EventArgs e)
        {
            if (DefTool.calendar_tt_show)
            {
                Label label = (Label)sender;
                // While the tooltip already targets this label, repeated hover events do not
                // rebuild it.
                if (tooltipEx.Target != label)
                {
                    tooltipEx.ShowToolTip(label, PointToClient(Control.MousePosition), GetTooltipExContents(label));
                }
            }
        }

        /// <summary>対象のラベルから取得したツールチップ用の文字列の配列</summary>
        private TooltipExContent[] GetTooltipExContents(Label inLabel)
        {
            // The first line is the date, followed by the holiday name and the annual-day name
            // when present, coloured as a holiday or by weekday. A second line is added only when
            // a diary exists for that date.
            List<TooltipExContent> tooltipExContents = new List<TooltipExContent>();

            //日付、祝日名
            DateTime theDate = GetDate(inLabel);
            string title = DefTool.ConvDateStandard(theDate);
            string holi;
            bool isholi = HolidayTool.IsHoliday(theDate, out holi);
            Color fgcol = (isholi ? DefTool.calendar_fg_holiday : GetWeekColor(inLabel));
            if (isholi) title += Constants.SPCW + holi;
            string name;
            if (mDB.IsAnnualDay(theDate, out name)) title += Constants.SPCW + name;
            tooltipExContents.Add(new TooltipExContent(title, fgcol));

            //日記の冒頭
            Diary diary = Array.Find(Diaries, (Diary inDiary) => Constants.IsSameDate(inDiary.DATE, theDate));
            // Array.Find returns the first diary on the cell's date, or null when there is none.
            if (diary != null)
            {
                tooltipExContents.Add(new TooltipExContent(
                    ToolStripTool.Reduce(diary.CONTENT, DefTool.calendar_tt_length)));
            }

            return tooltipExContents.ToArray();
        }

        /// <summary>表示された42個のセル(0-41)から対応する日付を返す</summary>
        private DateTime GetDate(int index) { return StartDate.AddDays(index); }

        /// <summary>表示された日付のラベルから対応する日付を返す</summary>
        private DateTime GetDate(Label inLabel) { return GetDate((int)inLabel.Tag); }

        private void SetDateColor(Label inLabel, DateTime inDate)
        {

        }

        /// <summary>表示された曜日のラベルから対応する色を返す</summary>
        private Color GetWeekColor(int index)
        {
            // Index mod 7 gives the column, 0 being Sunday and 6 Saturday, so this serves both the
            // weekday headers (0-6) and the date cells (0-41); for example, cell 13 gives 13 % 7 =
            // 6, a Saturday.
            if (index % 7 == 0) return DefTool.calendar_fg_sunday;
            if (index % 7 == 6) return DefTool.calendar_fg_saturday;
            return DefTool.calendar_fg_weekday;
        }

        private Color GetWeekColor(Label inLabel) { return GetWeekColor((int)inLabel.Tag); }

        /// <summary>表示された年月を更新する</summary>
        private void SetCalendar(int year, int month)
        {
            // Rebuilds all 42 cells for the given month. Each cell gets a font by diary presence
            // and a background by priority. Its foreground is the holiday or weekday colour inside
            // the month, or the other-month colour outside it.
            SuspendLayout();

            //基準とする週日を計算する
            FirstDate = new DateTime(year, month, 1);
            // Backs up to the Sunday on or before the 1st: if the 1st is a Wednesday, DayOfWeek is
            // 3 and StartDate is three days earlier. At most 6 + 31 = 37 days are needed, so 42
            // cells always cover the whole month.
            double offset = (int)FirstDate.DayOfWeek;//Sunday == 0 .. Saturday == 6
            StartDate = FirstDate.AddDays(-offset);
            // Today is captured on every refresh, so the highlight follows the date when the
            // calendar is reopened.
            Today = DateTime.Now;

            //該当する月のリストを取得
            Diaries = mDB.ListupDiary("where date >= '" + Constants.ConvDateSql(StartDate)
                + "' order by date asc limit 42");

            //全体の推移からループ
            Label label;
            // Diaries arrive in ascending order starting at StartDate, so one cursor walks them in
            // step with the cells and advances only when a diary's date equals the cell's date.
            int diary_index = 0;
            MarkParameter param;
            Diary[] displayed = GetDisplayedDiaries();
            for (int i = 0; i < 42; ++i)
            {
                //セルの日付
                DateTime theDate = GetDate(i);

                //日付部のラベル
                label = DateLabels[i];

                //日記の存在確認（必須ではない）
                string txt;
                if (diary_index < Diaries.Length
                    && Constants.IsSameDate(Diaries[diary_index].DATE, theDate))
                {
                    //表示指定された日記の強調指示
                    txt = Diaries[diary_index].CONTENT;
                    // Cells with a diary are bold, and bold italic when that date is among the
                    // displayed diaries; ShowContextMenuStrip later reads Font.Bold to offer edit
                    // instead of create.
                    label.Font = ((displayed != null && Array.Exists(displayed,
                        (Diary d) => Constants.IsSameDate(theDate, d.DATE)))
                        ? iFont : bFont);
                    ++diary_index;
                }
                else
                {
                    // Without a diary the text is NLSPC, and the marker matching below runs only
                    // for non-empty text.
                    txt = Constants.NLSPC;
                    label.Font = nFont;
                }

                //背景色
                if (Constants.IsSameDate(theDate, Today))
                {
                    //今日
                    label.BackColor = DefTool.calendar_bg_today;
                }
                else
                {
                    //ユーザー定義マーカー
                    if (txt.Length > 0 && (param = DefTool.calendar_markers.Find(
                        (MarkParameter p) => p.rex.IsMatch(txt))) != null)
                    {
                        // Outside today, markers are tried in list order and the first regex that
                        // matches the diary text wins, ahead of the annual-day colour.
                        label.BackColor = param.bg;
                    }
                    else if (mDB.IsAnnualDay(theDate))
                    {
                        label.BackColor = DefTool.calendar_bg_annualday;
                    }
                    else
                    {
                        //通常
                        label.BackColor = DefTool.calendar_bg_date;
                    }
                }

                //月またぎ日付
                if (theDate.Month == FirstDate.Month)
                {
                    //指定された月の日付
                    label.ForeColor = (HolidayTool.IsHoliday(theDate)
                        ? DefTool.calendar_fg_holiday : GetWeekColor(label));
                }
                else
                {
                    //前月末・翌月始の日付
                    label.ForeColor = DefTool.calendar_fg_other_month;
                }

                //背景色を記録（ツールチップの非表示後に利用）
                DateBackColor[i] = label.BackColor;

                //ラベルに日付のみ記入
                label.Text = theDate.Day.ToString();
            }

            //年月と曜日の変更
            TitleLabel.Text = $"{year}年{month}月";
            // The same format with 年 replaced by 月 builds the month tooltips, so the year and
            // month tooltips differ only in their unit.
            string fmt = "{0}年";
            tooltip.SetToolTip(PrevYearLabel, string.Format(fmt, year - 1));
            tooltip.SetToolTip(NextYearLabel, string.Format(fmt, year + 1));
            fmt = fmt.Replace("年", "月");
            // Months wrap around: January's previous month shows 12 and December's next month
            // shows 1.
            tooltip.SetToolTip(PrevMonthLabel,
                string.Format(fmt, month - 1 > 0 ? month - 1 : 12));
            tooltip.SetToolTip(NextMonthLabel,
                string.Format(fmt, month + 1 < 13 ? month + 1 : 1));

            ResumeLayout();
        }

        private void SetCalendar(DateTime inDate)
        {
            SetCalendar(inDate.Year, inDate.Month);
        }

        /// <summary>
        /// Shows the month of SelectedDate; SetupPanel must have run first.
        /// </summary>
        public void SetCalendar() { SetCalendar(SelectedDate); }

        /// <summary>
        /// Places the window below the rectangle given by inP and inSize, or above it when it would
        /// pass the bottom of PrefTool.VSCREEN. When it would pass the right edge, it is pulled
        /// left to end 5 pixels short; for example, with a screen width of 1920, a window width of
        /// 300 and an X of 1800, locx becomes 1615.
        /// </summary>
        public void AdjustLocation(Point inP, Size inSize)
        {
            //縦の位置調整
            int locy = inP.Y + inSize.Height;
            if (locy + this.Height > PrefTool.VSCREEN.Height)
                locy = inP.Y - this.Height;
            //横の位置調整
            int locx = inP.X;
            if (locx + this.Width > PrefTool.VSCREEN.Width)
                locx = PrefTool.VSCREEN.Width - this.Width - 5;
            Location = new Point(locx, locy);
        }

        private void ShowContextMenuStrip(CalendarCommand cmd, Label label, Point p)
        {
            // The single menu is reused, so its items are rebuilt on each call.
            cmenu.Items.Clear();

            //各コマンド共通
            EventHandler lambda;
            string fmt = "{0}{1}";

            switch (cmd)
            {
                case CalendarCommand.JumpYear:
                    //年ジャンプ
                    lambda = (s, e) =>
                    {
                        ToolStripMenuItem mi = (ToolStripMenuItem)s;
                        SetCalendar((int)mi.Tag, FirstDate.Month);
                    };
                    int year = FirstDate.Year;
                    // Entries of calendar_menu_year are offsets from the shown year, and 0 puts a
                    // separator where the current year would be; offsets -1, 0, 1 on year Y give
                    // Y-1, a separator, and Y+1.
                    foreach (int i in DefTool.calendar_menu_year)
                    {
                        if (i != 0)
                        {
                            int y = year + i;
                            cmenu.Items.Add(ToolStripTool.NewToolStripMenuItem(string.Format(fmt, y, "年"), y, lambda));
                        }
                        else
                        {
                            cmenu.Items.Add(new ToolStripSeparator());
                        }
                    }
                    break;

                case CalendarCommand.JumpMonth:
                    //月ジャンプ
                    lambda = (s, e) =>
                    {
                        ToolStripMenuItem mi = (ToolStripMenuItem)s;
                        SetCalendar(FirstDate.Year, (int)mi.Tag);
                    };
                    int month = FirstDate.Month;
                    // Every month except the shown one gets an item. The shown month becomes a
                    // separator, except January (where it would open the menu) and December (where
                    // it would sit next to the separator before Cancel).
                    for (int i = 1; i <= 12; ++i)
                    {
                        if (i != month)
                        {
                            cmenu.Items.Add(ToolStripTool.NewToolStripMenuItem(string.Format(fmt, i, "月"), i, lambda));
                        }
                        else if (i != 1 && i != 12)
                        {
                            cmenu.Items.Add(new ToolStripSeparator());
                        }
                    }
                    break;

                case CalendarCommand.EditDiary:
                    //日記の編集
                    DateTime theDate = GetDate(label);
                    string caption = DefTool.ConvDateStandard(theDate) + "の日記を";
                    // Bold means SetCalendar found a diary for this cell (bold or bold italic), so
                    // editing is offered; otherwise creating is.
                    if (label.Font.Bold)
                    {
                        lambda = (s, e) =>
                        {
                            // The diary is looked up in Diaries when the item is clicked, using
                            // the date captured from the cell.
                            Diary diary = Array.Find(Diaries, (Diary d) => Constants.IsSameDate(d.DATE, theDate));
                            OpenEditWindow(diary);
                        };
                        cmenu.Items.Add(ToolStripTool.NewToolStripMenuItem(caption + "編集", -1, lambda));
                    }
                    else
                    {
                        lambda = (s, e) =>
                        {
                            // Tag 0 is the first item and maps to NewEditQuery, and Tag 1 to
                            // NewEditQueryWO. Without auto-template only the Tag 0 item exists,
                            // and its caption has no template suffix.
                            int sw = (int)((ToolStripMenuItem)s).Tag;
                            OpenNewEditWindow(sw == 0 ? CommandType.NewEditQuery : CommandType.NewEditQueryWO, theDate);
                        };

                        //定型文の有無で2メニューを用意する
                        bool hasTemplate = PrefTool.EnableAutoTemplate;
                        caption += "新規作成";
                        cmenu.Items.Add(ToolStripTool.NewToolStripMenuItem(caption + (hasTemplate ? "（定型文あり）" : string.Empty), 0, lambda));
                        if (hasTemplate) cmenu.Items.Add(ToolStripTool.NewToolStripMenuItem(caption + "（定型文なし）", 1, lambda));
                    }
                    break;
            }

            //キャンセル
            cmenu.Items.Add(new ToolStripSeparator());
            // Every menu ends with a separator and a cancel item.
            cmenu.Items.Add(ToolStripTool.NewCancelMenuItem());

            //表示
            cmenu.Show(label, p);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The fonts are created by SetupPanel and owned by this form, so they are disposed
            // here along with the components.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                nFont?.Dispose(); bFont?.Dispose(); iFont?.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CalendarWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(350, 300);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CalendarWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.ResumeLayout(false);

        }

        #endregion
    }

}
