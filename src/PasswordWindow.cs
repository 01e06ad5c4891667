/*
 * One dialog serves three inputs chosen by PWinMode: the database password at start-up, a new
 * password, or an HTML page title. OK and Cancel end the dialog through their DialogResult values,
 * and the caller reads the public PW box afterwards. The mask check box is hidden for the title
 * and otherwise both reflects and updates the saved pw_mask preference.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VALMELIN {
public class PasswordWindow:Form
{
// UI

	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Public so the caller can read the entered text after the dialog closes.
	/// </summary>
	public TextBox PW;
	private Label L1;
	private CheckBox Mask;
	private Button GoButton1;
	private Button GoButton2;

	protected override void Dispose(bool disposing)
	{
		if( disposing && (components != null) ) {
			components.Dispose();
		}
		base.Dispose( disposing );
	}

	private void InitializeComponent()
	{
		this.PW = new TextBox();
		this.L1 = new Label();
		this.Mask = new CheckBox();
		this.GoButton1 = new Button();
		this.GoButton2 = new Button();
		this.SuspendLayout();
		// 
		// L1
		// 
		this.L1.AutoSize = true;
		this.L1.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.L1.Location = new System.Drawing.Point(12,10);
		this.L1.Name = "L1";
		this.L1.Size = new System.Drawing.Size(108,13);
		this.L1.TabIndex = 4;
		// 
		// PW
		// 
		this.PW.Font = new Font( "ＭＳ ゴシック", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.PW.Location = new System.Drawing.Point(12,30);
		this.PW.Name = "PW";
		this.PW.Size = new System.Drawing.Size(316,20);
		this.PW.TabIndex = 0;
		// 
		// Mask
		// 
		this.Mask.AutoSize = true;
		this.Mask.Font = new Font( "MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)) );
		this.Mask.Location = new System.Drawing.Point(14,64);
		this.Mask.Name = "Mask";
		this.Mask.Size = new System.Drawing.Size(91,17);
		this.Mask.TabIndex = 1;
		this.Mask.Text = "入力を伏せる";
		this.Mask.UseVisualStyleBackColor = true;
		this.Mask.CheckedChanged += new EventHandler( this.OnMaskCheckedChanged );
		// 
		// GoButton1
		// 
		this.GoButton1.DialogResult = DialogResult.OK;
		this.GoButton1.Font = new Font( "MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)) );
		this.GoButton1.Location = new System.Drawing.Point(172,60);
		this.GoButton1.Name = "GoButton1";
		this.GoButton1.Size = new System.Drawing.Size(75,23);
		this.GoButton1.TabIndex = 2;
		this.GoButton1.Text = "OK";
		this.GoButton1.UseVisualStyleBackColor = true;
		// 
		// GoButton2
		// 
		this.GoButton2.DialogResult = DialogResult.Cancel;
		this.GoButton2.Font = new Font( "MS UI Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)) );
		this.GoButton2.Location = new System.Drawing.Point(253,60);
		this.GoButton2.Name = "GoButton2";
		this.GoButton2.Size = new System.Drawing.Size(75,23);
		this.GoButton2.TabIndex = 3;
		this.GoButton2.Text = "キャンセル";
		this.GoButton2.UseVisualStyleBackColor = true;
		// 
		// PasswordWindow
		// 
		this.AcceptButton = this.GoButton1;
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
		this.CancelButton = this.GoButton2;
		this.ClientSize = new System.Drawing.Size(340,95);
		this.Controls.Add( this.GoButton2 );
		this.Controls.Add( this.GoButton1 );
		this.Controls.Add( this.Mask );
		this.Controls.Add( this.PW );
		this.Controls.Add( this.L1 );
		this.FormBorderStyle = FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "PasswordWindow";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.Manual;
		this.ResumeLayout( false );
		this.PerformLayout();
	}



// 初期化

public PasswordWindow( PWinMode mode, Rectangle ownerBounds )
{
	this.InitializeComponent();

	switch( mode ) {
	case PWinMode.Login:
		// 起動時（メインウィンドウはまだ無い）
		this.Text = PrefTool.CreateWindowTitle("パスワード入力");
		L1.Text = "データベースのパスワードを入力してください";
		this.ShowInTaskbar = true;
		break;
	case PWinMode.Pass:
		this.Text = PrefTool.CreateWindowTitle(Constants.GetTitle(CommandType.ChangePW));
		L1.Text = "新しいパスワード（空欄ならパスワードを解除）";
		break;
	case PWinMode.Title:
		this.Text = PrefTool.CreateWindowTitle("HTMLエクスポート");
		L1.Text = "HTMLページのタイトル";
		break;
	}

	if( mode == PWinMode.Title ) {
		// With the box hidden and never checked, the title stays readable and pw_mask is left
		// untouched.
		Mask.Visible = false;
	} else {
		Mask.Checked = PrefTool.pw_mask;
		// Called directly because Checked may not change from its default false, in which case no
		// event would apply the masking.
		OnMaskCheckedChanged( null, EventArgs.Empty );
	}

	// 呼出し元の中央に置く
	this.Location = new Point( ownerBounds.X + (ownerBounds.Width - this.Width) / 2,
		ownerBounds.Y + (ownerBounds.Height - this.Height) / 2 );
}



private void OnMaskCheckedChanged( object sender, EventArgs e )
{
	// The preference is written on every toggle, including the call from the constructor.
	PW.UseSystemPasswordChar = PrefTool.pw_mask = Mask.Checked;
}



} // end of class
} // end of namespace
