/*
 * Puts three text boxes and a button in front of a popup CalendarWindow, which holds the selected
 * date. Setup must run before the other members, because it creates that window and they all use
 * mWin. A date can come from typing and pressing Enter, or from picking in the window. Both paths
 * end in OnCalendarSelected, which fills the boxes, updates the window and raises ValueChanged.
 */
using System;
using System.Windows.Forms;

namespace VALMELIN {
    public partial class DatePickerEx : UserControl {
        private CalendarWindow mWin;
        public DatePickerEx() {
            InitializeComponent();
        }
        public void Setup(Database inDB) {
            mWin = new CalendarWindow(inDB);
            mWin.CalendarSelected += OnCalendarSelected; // daughter  --> parent
            // Binding Invoke captures only the handlers attached at this moment. Parents must
            // therefore subscribe to this event and the next two before calling Setup. An
            // unsubscribed event throws here, and handlers added later are not forwarded.
            mWin.GetDisplayedDiaries += GetDisplayedDiaries.Invoke; // parentter --> daughter
            mWin.OpenEditWindow += OpenEditWindow.Invoke; //  daughter  --> parent
            mWin.OpenNewEditWindow += OpenNewEditWindow.Invoke; //  daughter  --> parent
            TY.KeyPress += OnKeyPress;
            TM.KeyPress += OnKeyPress;
            TD.KeyPress += OnKeyPress;
            // Fills the boxes and the window with the current date, including the time of day.
            SelectedDate = DateTime.Now;
        }

        public void SetupAppearance() {
            mWin.SetupPanel();
        }

        /// <summary>
        /// The getter reads from the window, so text typed into the boxes counts only once Enter or
        /// the button commits it.
        /// </summary>
        public DateTime SelectedDate { // From parent-->
            get { return mWin.SelectedDate; }
            set {
                TY.Text = value.Year.ToString();
                TM.Text = value.Month.ToString();
                TD.Text = value.Day.ToString();
                mWin.SelectedDate = value; // mWin.SetCalendar() called at click event.
            }
        }
        public event NoArgEventHandler ValueChanged;
        public event RetPointEventHandler GetLocation; // parentter --> daughter
        public event RetDiariesEventHandler GetDisplayedDiaries; // parentter --> daughter
        public event DiaryEventHandler OpenEditWindow; //  daughter  --> parent
        public event CommandAndDateTimeEventHandler OpenNewEditWindow; //  daughter  --> parent

        private void OnClick(object sender, EventArgs e) {
            if( mWin.Visible == false ) {
                // Clicking while the window is open does nothing. GetLocation needs a subscriber,
                // or this call throws.
                mWin.AdjustLocation(GetLocation(),Size);
                // The result is ignored on purpose. Unparsable or impossible text yields
                // DateTime.Now, so opening the window resets the boxes to today.
                CheckInputValidation(out var inputDate);
                SelectedDate = inputDate;
                mWin.SetCalendar(); // Must be done after setting SelectedDate-mWin.
                mWin.Show();
            }
        }
        private void OnKeyPress(Object sender, KeyPressEventArgs e) {
            // Only Enter commits. Invalid input is silently ignored: the text stays as typed and
            // ValueChanged is not raised.
            if( e.KeyChar == '\r' ) { // Enter.　'\n'ではない。
                e.Handled = true; // Discard. to prevent a beep sound.
                if( CheckInputValidation(out var value) ) {
                    OnCalendarSelected(value);
                }
            }
        }
        private void OnCalendarSelected(DateTime inDate) {
            SelectedDate = inDate;
            if( ValueChanged != null ) {
                ValueChanged();
            }
        }
        /// <summary>
        /// Example: month "2" and day "30" all parse, but the DateTime constructor throws, so the
        /// method returns false with DateTime.Now.
        /// </summary>
        private bool CheckInputValidation(out DateTime outDate) {
            if( int.TryParse(TY.Text, out var year) ) {
                if( int.TryParse(TM.Text, out var month) ) {
                    if( int.TryParse(TD.Text, out var day) ) {
                        try {
                            outDate = new DateTime(year,month,day);
                            return true;
                        } catch
							{ }
					}
				}
			}
            outDate = DateTime.Now;
            return false;
        }
    }
}
