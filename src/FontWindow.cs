/*
 * Preview dialog that shows the given text in a read-only box and lets four toggle buttons restyle
 * it. Three of them change the text color, background color and font, each through a standard
 * picker dialog. Checking one opens its picker seeded with the last choice; cancelling the picker
 * or unchecking restores the built-in default. The fourth only enables T2, and the two buttons
 * close the dialog as OK or Cancel, leaving the public controls for the caller to read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VALMELIN {
using Win = System.Windows.Forms;



public class FontWindow:Form
{
	/// <summary>
	/// def values are what unchecking restores; prev values seed the next picker so it reopens on
	/// the last choice.
	/// </summary>
	Color defFG, prevFG;
	Color defBG, prevBG;
	Font  defFont, prevFont;



// UI

	private System.ComponentModel.IContainer components = null;

	private Button GB1;
	private Button GB2;
	public  TextBox T1;
	public  Win.CheckBox CB1;
	public  Win.CheckBox CB2;
	public  Win.CheckBox CB3;
	public  Win.CheckBox CB4;
	public  TextBox T2;

	protected override void Dispose( bool disposing )
	{
		if( disposing && (components != null) ) {
			components.Dispose();
		}
		base.Dispose( disposing );
	}

	private void InitializeComponent()
	{
		this.T1 = new TextBox();
		this.GB1 = new Button();
		this.GB2 = new Button();
		this.CB1 = new Win.CheckBox();
		this.CB2 = new Win.CheckBox();
		this.CB3 = new Win.CheckBox();
		this.CB4 = new Win.CheckBox();
		this.T2 = new TextBox();
		this.SuspendLayout();
		// 
		// T1
		// 
		this.T1.Dock = DockStyle.Top;
		this.T1.Location = new Point( 0,0 );
		this.T1.MaxLength = 0;
		this.T1.Multiline = true;
		this.T1.Name = "T1";
		this.T1.ReadOnly = true;
		this.T1.ScrollBars = ScrollBars.Vertical;
		this.T1.Size = new Size( 623,100 );
		this.T1.TabIndex = 0;
		// 
		// GB1
		// 
		this.GB1.Anchor = (((AnchorStyles.Bottom | AnchorStyles.Right)));
		this.GB1.DialogResult = DialogResult.OK;
		this.GB1.Font = new Font( "MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)) );
		this.GB1.Location = new Point( 437,108 );
		this.GB1.Name = "GB1";
		this.GB1.Size = new Size( 87,23 );
		this.GB1.TabIndex = 6;
		this.GB1.Text = "決定";
		this.GB1.UseVisualStyleBackColor = true;
		// 
		// GB2
		// 
		this.GB2.Anchor = (((AnchorStyles.Bottom | AnchorStyles.Right)));
		this.GB2.DialogResult = DialogResult.Cancel;
		this.GB2.Font = new Font( "MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)) );
		this.GB2.Location = new Point( 527,108 );
		this.GB2.Name = "GB2";
		this.GB2.Size = new Size( 87,23 );
		this.GB2.TabIndex = 7;
		this.GB2.Text = "中止";
		this.GB2.UseVisualStyleBackColor = true;
		// 
		// CB1
		// 
		this.CB1.Appearance = Appearance.Button;
		this.CB1.Location = new Point( 7,107 );
		this.CB1.Name = "CB1";
		this.CB1.Size = new Size( 70,24 );
		this.CB1.TabIndex = 1;
		this.CB1.Text = "文字色";
		this.CB1.TextAlign = ContentAlignment.MiddleCenter;
		this.CB1.UseVisualStyleBackColor = true;
		this.CB1.CheckedChanged += new EventHandler( this.OnCommandClick );
		// 
		// CB2
		// 
		this.CB2.Appearance = Appearance.Button;
		this.CB2.Location = new Point( 77,107 );
		this.CB2.Name = "CB2";
		this.CB2.Size = new Size( 70,24 );
		this.CB2.TabIndex = 2;
		this.CB2.Text = "背景色";
		this.CB2.TextAlign = ContentAlignment.MiddleCenter;
		this.CB2.UseVisualStyleBackColor = true;
		this.CB2.CheckedChanged += new EventHandler( this.OnCommandClick );
		// 
		// CB3
		// 
		this.CB3.Appearance = Appearance.Button;
		this.CB3.Location = new Point( 147,107 );
		this.CB3.Name = "CB3";
		this.CB3.Size = new Size( 70,24 );
		this.CB3.TabIndex = 3;
		this.CB3.Text = "フォント";
		this.CB3.TextAlign = ContentAlignment.MiddleCenter;
		this.CB3.UseVisualStyleBackColor = true;
		this.CB3.CheckedChanged += new EventHandler( this.OnCommandClick );
		// 
		// CB4
		// 
		this.CB4.Appearance = Appearance.Button;
		this.CB4.Location = new Point( 217,107 );
		this.CB4.Name = "CB4";
		this.CB4.Size = new Size( 70,24 );
		this.CB4.TabIndex = 4;
		this.CB4.Text = "行高";
		this.CB4.TextAlign = ContentAlignment.MiddleCenter;
		this.CB4.UseVisualStyleBackColor = true;
		this.CB4.CheckedChanged += new EventHandler( this.OnCommandClick );
		// 
		// T2
		// 
		this.T2.Font = new Font( "ＭＳ ゴシック", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.T2.Location = new Point( 291,109 );
		this.T2.Name = "T2";
		this.T2.Size = new Size( 81,20 );
		this.T2.TabIndex = 5;
		// 
		// FontWindow
		// 
		this.AcceptButton = this.GB1;
		this.AutoScaleMode = AutoScaleMode.None;
		this.CancelButton = this.GB2;
		this.ClientSize = new Size( 623,137 );
		this.Controls.Add( this.T2 );
		this.Controls.Add( this.CB4 );
		this.Controls.Add( this.CB3 );
		this.Controls.Add( this.CB2 );
		this.Controls.Add( this.CB1 );
		this.Controls.Add( this.GB2 );
		this.Controls.Add( this.GB1 );
		this.Controls.Add( this.T1 );
		this.FormBorderStyle = FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "FontWindow";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.CenterParent;
		this.ResumeLayout( false );
		this.PerformLayout();
	}



// 初期化

public FontWindow( string inText )
{
	InitializeComponent();
	this.Text = PrefTool.CreateWindowTitle("配色＆フォント");

	T1.ForeColor = prevFG = defFG = Color.FromArgb(64,64,64);
	T1.BackColor = prevBG = defBG = Color.FromArgb(224,224,224);
	T1.Font      = prevFont = defFont = new Font("ＭＳ ゴシック", 12);

	T2.Enabled = false;
	T2.Text = "100%";

	T1.Text = inText;
	T1.SelectionStart = 0;
	T1.SelectionLength = 0;
}



private void OnCommandClick( object sender, EventArgs e )
{
	var check = (Win.CheckBox)sender;
	bool ck = check.Checked;
	switch( check.Name ) {
		case "CB1": {
			if( ck ) {
				var c = ColorPicker(prevFG);
				if( c != Color.Empty ) {
					T1.ForeColor = prevFG = c;
				} else {
					// Unchecking here raises CheckedChanged again, and that re-entry with Checked
					// false restores the default color; the same holds for CB2 and CB3.
					CB1.Checked = false;
				}
			} else {
				T1.ForeColor = defFG;
			}
			break;
		}
		case "CB2": {
			if( ck ) {
				var c = ColorPicker(prevBG);
				if( c != Color.Empty ) {
					T1.BackColor = prevBG = c;
				} else {
					CB2.Checked = false;
				}
			} else {
				T1.BackColor = defBG;
			}
			break;
		}
		case "CB3": {
			if( ck ) {
				var font = FontPicker(prevFont);
				if( font != null ) {
					// The picked font is copied with its style forced to Regular.
					T1.Font = prevFont = new Font(font, FontStyle.Regular);
				} else {
					CB3.Checked = false;
				}
			} else {
				T1.Font = defFont;
			}
			break;
		}
		case "CB4": {
			// Only toggles T2; its text is not read in this class.
			T2.Enabled = ck;
			break;
		}
	}
}



private Color ColorPicker( Color inColor )
{
	var dlg = new ColorDialog();
	dlg.AnyColor = true;
	dlg.AllowFullOpen = true;
	dlg.FullOpen = true;
	dlg.Color = inColor;

	if( dlg.ShowDialog() == DialogResult.OK ) {
		return dlg.Color;
	} else {
		return Color.Empty;
	}
}



private Font FontPicker( Font inFont )
{
	var dlg = new FontDialog();
	dlg.ShowEffects = false;
	dlg.Font = inFont;

	if( dlg.ShowDialog() == DialogResult.OK ) {
		return dlg.Font;
	} else {
		return null;
	}
}



} // end of class
} // end of namespace
