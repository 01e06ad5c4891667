/*
 * A fixed dialog that collects import settings (source format, data folder, optional date range
 * and password) and hands them to the delegate given to the constructor. The delegate runs
 * asynchronously, and its bool result decides whether the dialog closes or its buttons come back
 * for another try. While it runs, busy blocks every way of closing the window. The combo box index
 * is cast straight to ImportMode, so mode_titles must stay in the enum's order.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace VALMELIN {
public class ImportWindow:Form
{
	/// <summary>
	/// Arguments in order: mode, folder path, range flag, start date, end date, password; returning
	/// true closes the window.
	/// </summary>
	Func<ImportMode, string, bool, DateTime, DateTime, string, Task<bool>> importDiary;
	/// <summary>
	/// True only while the import is awaited; OnClosing cancels any close while it is set.
	/// </summary>
	bool busy;

	// ImportModeの順
	static readonly string[] mode_titles = new string[] {
		"Osciroi のデータ（osc_text, osc_img）",
		"wDiary のデータ（yyyyMM.txt, data）",
		"VALMELIN のデータベース（VALMELIN.DB, images）",
		"VALMELIN のテキスト（yyyyMMdd.txt）",
	};



// UI

	private System.ComponentModel.IContainer components = null;

	private ComboBox Mode;
	private DateTimePicker DTP2;
	private DateTimePicker DTP1;
	private CheckBox Range;
	private Button SelectButton;
	private Button GoButton2;
	private Button GoButton1;
	private Label L1;
	private Label L2;
	private Label L3;
	private TextBox FolderPath;
	private TextBox PW;
	private Label L4;

	protected override void Dispose(bool disposing)
	{
		if( disposing && (components != null) ) {
			components.Dispose();
		}
		base.Dispose( disposing );
	}

	private void InitializeComponent()
	{
		this.Mode = new ComboBox();
		this.DTP2 = new DateTimePicker();
		this.DTP1 = new DateTimePicker();
		this.Range = new CheckBox();
		this.SelectButton = new Button();
		this.GoButton2 = new Button();
		this.GoButton1 = new Button();
		this.L1 = new Label();
		this.L2 = new Label();
		this.L3 = new Label();
		this.FolderPath = new TextBox();
		this.PW = new TextBox();
		this.L4 = new Label();
		this.SuspendLayout();
		// 
		// L2
		// 
		this.L2.AutoSize = true;
		this.L2.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.L2.Location = new System.Drawing.Point(18,12);
		this.L2.Name = "L2";
		this.L2.Size = new System.Drawing.Size(80,13);
		this.L2.TabIndex = 9;
		this.L2.Text = "形式";
		// 
		// Mode
		// 
		this.Mode.DropDownStyle = ComboBoxStyle.DropDownList;
		this.Mode.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.Mode.Location = new System.Drawing.Point(104,8);
		this.Mode.Name = "Mode";
		this.Mode.Size = new System.Drawing.Size(293,21);
		this.Mode.TabIndex = 0;
		this.Mode.SelectedIndexChanged += new EventHandler( this.OnModeSelectedIndexChanged );
		// 
		// L1
		// 
		this.L1.AutoSize = true;
		this.L1.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.L1.Location = new System.Drawing.Point(18,40);
		this.L1.Name = "L1";
		this.L1.Size = new System.Drawing.Size(108,13);
		this.L1.TabIndex = 10;
		this.L1.Text = "データフォルダの場所";
		// 
		// FolderPath
		// 
		this.FolderPath.Font = new Font( "ＭＳ ゴシック", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.FolderPath.Location = new System.Drawing.Point(18,58);
		this.FolderPath.Multiline = true;
		this.FolderPath.Name = "FolderPath";
		this.FolderPath.ReadOnly = true;
		this.FolderPath.ScrollBars = ScrollBars.Vertical;
		this.FolderPath.Size = new System.Drawing.Size(330,55);
		this.FolderPath.TabIndex = 1;
		// 
		// SelectButton
		// 
		this.SelectButton.Location = new System.Drawing.Point(353,57);
		this.SelectButton.Name = "SelectButton";
		this.SelectButton.Size = new System.Drawing.Size(46,56);
		this.SelectButton.TabIndex = 2;
		this.SelectButton.Text = "選択";
		this.SelectButton.UseVisualStyleBackColor = true;
		this.SelectButton.Click += new EventHandler( this.OnSelectButtonClick );
		// 
		// Range
		// 
		this.Range.AutoSize = true;
		this.Range.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.Range.Location = new System.Drawing.Point(20,129);
		this.Range.Name = "Range";
		this.Range.Size = new System.Drawing.Size(78,17);
		this.Range.TabIndex = 3;
		this.Range.Text = "範囲指定";
		this.Range.UseVisualStyleBackColor = true;
		this.Range.CheckedChanged += new EventHandler( this.OnRangeCheckedChanged );
		// 
		// DTP1
		// 
		this.DTP1.CalendarFont = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.DTP1.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.DTP1.Location = new System.Drawing.Point(104,126);
		this.DTP1.Name = "DTP1";
		this.DTP1.Size = new System.Drawing.Size(134,20);
		this.DTP1.TabIndex = 4;
		// 
		// L4
		// 
		this.L4.AutoSize = true;
		this.L4.Location = new System.Drawing.Point(245,131);
		this.L4.Name = "L4";
		this.L4.Size = new System.Drawing.Size(11,12);
		this.L4.TabIndex = 11;
		this.L4.Text = "-";
		// 
		// DTP2
		// 
		this.DTP2.CalendarFont = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.DTP2.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.DTP2.Location = new System.Drawing.Point(263,126);
		this.DTP2.Name = "DTP2";
		this.DTP2.Size = new System.Drawing.Size(134,20);
		this.DTP2.TabIndex = 5;
		// 
		// L3
		// 
		this.L3.AutoSize = true;
		this.L3.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.L3.Location = new System.Drawing.Point(18,163);
		this.L3.Name = "L3";
		this.L3.Size = new System.Drawing.Size(80,13);
		this.L3.TabIndex = 12;
		this.L3.Text = "パスワード";
		// 
		// PW
		// 
		this.PW.Font = new Font( "ＭＳ ゴシック", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.PW.Location = new System.Drawing.Point(104,160);
		this.PW.Name = "PW";
		this.PW.Size = new System.Drawing.Size(134,20);
		this.PW.TabIndex = 6;
		this.PW.UseSystemPasswordChar = true;
		// 
		// GoButton1
		// 
		this.GoButton1.Font = new Font( "MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)) );
		this.GoButton1.Location = new System.Drawing.Point(244,193);
		this.GoButton1.Name = "GoButton1";
		this.GoButton1.Size = new System.Drawing.Size(75,23);
		this.GoButton1.TabIndex = 7;
		this.GoButton1.Text = "実行";
		this.GoButton1.UseVisualStyleBackColor = true;
		this.GoButton1.Click += new EventHandler( this.OnGoButton1Click );
		// 
		// GoButton2
		// 
		this.GoButton2.Font = new Font( "MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)) );
		this.GoButton2.Location = new System.Drawing.Point(322,193);
		this.GoButton2.Name = "GoButton2";
		this.GoButton2.Size = new System.Drawing.Size(75,23);
		this.GoButton2.TabIndex = 8;
		this.GoButton2.Text = "中止";
		this.GoButton2.UseVisualStyleBackColor = true;
		this.GoButton2.Click += new EventHandler( this.OnGoButton2Click );
		// 
		// ImportWindow
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F,12F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(417,229);
		this.Controls.Add( this.L4 );
		this.Controls.Add( this.PW );
		this.Controls.Add( this.L3 );
		this.Controls.Add( this.DTP2 );
		this.Controls.Add( this.DTP1 );
		this.Controls.Add( this.Range );
		this.Controls.Add( this.SelectButton );
		this.Controls.Add( this.GoButton2 );
		this.Controls.Add( this.GoButton1 );
		this.Controls.Add( this.FolderPath );
		this.Controls.Add( this.L1 );
		this.Controls.Add( this.Mode );
		this.Controls.Add( this.L2 );
		this.FormBorderStyle = FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "ImportWindow";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.CenterParent;
		this.ResumeLayout( false );
		this.PerformLayout();
	}



// 初期化

public ImportWindow( Func<ImportMode,string,bool,DateTime,DateTime,string,Task<bool>> func )
{
	this.InitializeComponent();
	this.Text = PrefTool.CreateWindowTitle("インポート");
	importDiary = func;
	Mode.Items.AddRange( mode_titles );
	// Setting the index raises OnModeSelectedIndexChanged, so the password box starts disabled for
	// the text format.
	Mode.SelectedIndex = (int)ImportMode.VALMELIN_txt;
	Range.Checked = false;
	// Called directly because Checked is already false, so assigning false raises no
	// CheckedChanged and the date pickers would stay enabled.
	OnRangeCheckedChanged( null, EventArgs.Empty );
	busy = false;
}



protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
{
	if( busy ) {
		e.Cancel = true;
		return;
	}
}



private async void OnGoButton1Click( object sender, EventArgs e )
{
	GoButton1.Enabled = GoButton2.Enabled = false;
	busy = true;

	// The dates are passed even when Range is unchecked, so the delegate has to look at the flag;
	// .Date drops the time of day.
	bool done = await importDiary( (ImportMode)Mode.SelectedIndex, FolderPath.Text, Range.Checked, DTP1.Value.Date, DTP2.Value.Date, PW.Text );

	busy = false;
	if(done) {
		Close();
	} else {
		// On failure both buttons come back so the user can change the settings and run again.
		GoButton1.Enabled = GoButton2.Enabled = true;
	}
}



private void OnGoButton2Click( object sender, EventArgs e )
{
	Close();
}



private void OnSelectButtonClick( object sender, EventArgs e )
{
	// A null result leaves the previous path in place.
	var folder = FileTool.MySelectFolder(false);
	if( folder != null ) {
		FolderPath.Text = folder;
	}
}



private void OnRangeCheckedChanged( object sender, EventArgs e )
{
	DTP1.Enabled = DTP2.Enabled = Range.Checked;
}



private void OnModeSelectedIndexChanged( object sender, EventArgs e )
{
	// パスワードはVALMELINのデータベースのみ
	PW.Enabled = Mode.SelectedIndex == (int)ImportMode.VALMELIN_db;
}



} // end of class
} // end of namespace
