/*
 * Collects an output folder and an optional date range, then runs the export delegate given to the
 * constructor. While that task is awaited, both buttons are disabled and closing is refused. The
 * form closes itself when the task returns true and re-enables the buttons when it returns false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace VALMELIN {
public class ExportWindow:Form
{
	Func<string, bool, DateTime, DateTime, Task<bool>> exportDiary;
	/// <summary>
	/// True only while the export task is awaited; OnClosing reads it to cancel any close request,
	/// including the window's close box.
	/// </summary>
	bool busy;



// UI

	private System.ComponentModel.IContainer components = null;

	private DateTimePicker DTP2;
	private DateTimePicker DTP1;
	private CheckBox Range;
	private Button SelectButton;
	private Button GoButton2;
	private Button GoButton1;
	private Label L1;
	private TextBox FolderPath;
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
		this.DTP2 = new DateTimePicker();
		this.DTP1 = new DateTimePicker();
		this.Range = new CheckBox();
		this.SelectButton = new Button();
		this.GoButton2 = new Button();
		this.GoButton1 = new Button();
		this.L1 = new Label();
		this.FolderPath = new TextBox();
		this.L4 = new Label();
		this.SuspendLayout();
		// 
		// DTP2
		// 
		this.DTP2.CalendarFont = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.DTP2.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.DTP2.Location = new System.Drawing.Point(263,94);
		this.DTP2.Name = "DTP2";
		this.DTP2.Size = new System.Drawing.Size(134,20);
		this.DTP2.TabIndex = 4;
		// 
		// DTP1
		// 
		this.DTP1.CalendarFont = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.DTP1.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.DTP1.Location = new System.Drawing.Point(104,94);
		this.DTP1.Name = "DTP1";
		this.DTP1.Size = new System.Drawing.Size(134,20);
		this.DTP1.TabIndex = 3;
		// 
		// Range
		// 
		this.Range.AutoSize = true;
		this.Range.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.Range.Location = new System.Drawing.Point(20,97);
		this.Range.Name = "Range";
		this.Range.Size = new System.Drawing.Size(78,17);
		this.Range.TabIndex = 2;
		this.Range.Text = "範囲指定";
		this.Range.UseVisualStyleBackColor = true;
		this.Range.CheckedChanged += new EventHandler( this.OnRangeCheckedChanged );
		// 
		// SelectButton
		// 
		this.SelectButton.Location = new System.Drawing.Point(353,25);
		this.SelectButton.Name = "SelectButton";
		this.SelectButton.Size = new System.Drawing.Size(46,56);
		this.SelectButton.TabIndex = 1;
		this.SelectButton.Text = "選択";
		this.SelectButton.UseVisualStyleBackColor = true;
		this.SelectButton.Click += new EventHandler( this.OnSelectButtonClick );
		// 
		// GoButton2
		// 
		this.GoButton2.Font = new Font( "MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)) );
		this.GoButton2.Location = new System.Drawing.Point(322,129);
		this.GoButton2.Name = "GoButton2";
		this.GoButton2.Size = new System.Drawing.Size(75,23);
		this.GoButton2.TabIndex = 6;
		this.GoButton2.Text = "中止";
		this.GoButton2.UseVisualStyleBackColor = true;
		this.GoButton2.Click += new EventHandler( this.OnGoButton2Click );
		// 
		// GoButton1
		// 
		this.GoButton1.Font = new Font( "MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)) );
		this.GoButton1.Location = new System.Drawing.Point(244,129);
		this.GoButton1.Name = "GoButton1";
		this.GoButton1.Size = new System.Drawing.Size(75,23);
		this.GoButton1.TabIndex = 5;
		this.GoButton1.Text = "実行";
		this.GoButton1.UseVisualStyleBackColor = true;
		this.GoButton1.Click += new EventHandler( this.OnGoButton1Click );
		// 
		// L1
		// 
		this.L1.AutoSize = true;
		this.L1.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.L1.Location = new System.Drawing.Point(18,8);
		this.L1.Name = "L1";
		this.L1.Size = new System.Drawing.Size(108,13);
		this.L1.TabIndex = 7;
		this.L1.Text = "出力フォルダの場所";
		// 
		// FolderPath
		// 
		this.FolderPath.Font = new Font( "ＭＳ ゴシック", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.FolderPath.Location = new System.Drawing.Point(18,26);
		this.FolderPath.Multiline = true;
		this.FolderPath.Name = "FolderPath";
		this.FolderPath.ReadOnly = true;
		this.FolderPath.ScrollBars = ScrollBars.Vertical;
		this.FolderPath.Size = new System.Drawing.Size(330,55);
		this.FolderPath.TabIndex = 0;
		// 
		// L4
		// 
		this.L4.AutoSize = true;
		this.L4.Location = new System.Drawing.Point(245,99);
		this.L4.Name = "L4";
		this.L4.Size = new System.Drawing.Size(11,12);
		this.L4.TabIndex = 8;
		this.L4.Text = "-";
		// 
		// ExportWindow
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F,12F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(417,165);
		this.Controls.Add( this.L4 );
		this.Controls.Add( this.DTP2 );
		this.Controls.Add( this.DTP1 );
		this.Controls.Add( this.Range );
		this.Controls.Add( this.SelectButton );
		this.Controls.Add( this.GoButton2 );
		this.Controls.Add( this.GoButton1 );
		this.Controls.Add( this.L1 );
		this.Controls.Add( this.FolderPath );
		this.FormBorderStyle = FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "ExportWindow";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.CenterParent;
		this.ResumeLayout( false );
		this.PerformLayout();
	}



// 初期化

public ExportWindow( Func<string,bool,DateTime,DateTime,Task<bool>> func )
{
	this.InitializeComponent();
	this.Text = PrefTool.CreateWindowTitle("エクスポート");
	exportDiary = func;
	Range.Checked = false;
	// Called directly because assigning false to an already unchecked box raises no
	// CheckedChanged, so the pickers would otherwise keep their designer state.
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

	// Both dates lose their time of day and are passed even when the box is unchecked; the flag
	// tells the delegate whether to use them.
	bool done = await exportDiary( FolderPath.Text, Range.Checked, DTP1.Value.Date, DTP2.Value.Date );

	busy = false;
	if(done) {
		Close();
	} else {
		GoButton1.Enabled = GoButton2.Enabled = true;
	}
}



private void OnGoButton2Click( object sender, EventArgs e )
{
	Close();
}



private void OnSelectButtonClick( object sender, EventArgs e )
{
	var folder = FileTool.MySelectFolder(true);
	if( folder != null ) {
		FolderPath.Text = folder;
	}
}



private void OnRangeCheckedChanged( object sender, EventArgs e )
{
	DTP1.Enabled = DTP2.Enabled = Range.Checked;
}



} // end of class
} // end of namespace
