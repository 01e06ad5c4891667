/*
 * Declares the child controls of the date picker: a text box and a label for each of year, month
 * and day, plus a dropdown button.
 */
namespace VALMELIN {
    partial class DatePickerEx : System.Windows.Forms.UserControl {
        private System.Windows.Forms.Button Btn;
        private System.Windows.Forms.TextBox TY;
        private System.Windows.Forms.Label L1;
        private System.Windows.Forms.TextBox TM;
        private System.Windows.Forms.Label L2;
        private System.Windows.Forms.TextBox TD;
        private System.Windows.Forms.Label L3;
    }
}
