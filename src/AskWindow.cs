/*
 * Shows a yes/no confirmation box with the given message, a title built by PrefTool and an error
 * sound. Both buttons close the form, and the caller reads the choice from the form's
 * DialogResult: Yes for the first button, No for the second. Enter maps to Yes and Escape to No.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace VALMELIN {
	public class AskWindow : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label Message;
		private System.Windows.Forms.Button GoButton1;
		private System.Windows.Forms.Button GoButton2;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AskWindow(string inText)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			this.Text = PrefTool.CreateWindowTitle("確認");
			Message.Text = inText;
			Win32api.SoundError();
		}

		/// <summary>
		/// Handles both buttons; the form's result comes from the clicked button's DialogResult,
		/// not from this handler.
		/// </summary>
		private void OnGoButtonClick(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.Message = new Label();
			this.GoButton1 = new Button();
			this.GoButton2 = new Button();
			SuspendLayout();
			//
			// Message
			//
			Message.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
			Message.Font = new System.Drawing.Font("Tahoma", 9.75F);
			Message.Location = new System.Drawing.Point(7, 8);
			Message.Name = "Message";
			Message.Size = new System.Drawing.Size(377, 23);
			Message.TabIndex = 0;
			Message.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			//
			// GoButton1
			//
			GoButton1.DialogResult = DialogResult.Yes;
			GoButton1.FlatStyle = FlatStyle.System;
			GoButton1.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			GoButton1.Location = new System.Drawing.Point(106, 41);
			GoButton1.Name = "GoButton1";
			GoButton1.Size = new System.Drawing.Size(87, 23);
			GoButton1.TabIndex = 1;
			GoButton1.Text = "はい";
			GoButton1.UseVisualStyleBackColor = true;
			GoButton1.Click += new System.EventHandler(this.OnGoButtonClick);
			//
			// GoButton2
			//
			GoButton2.DialogResult = DialogResult.No;
			GoButton2.FlatStyle = FlatStyle.System;
			GoButton2.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			GoButton2.Location = new System.Drawing.Point(199, 41);
			GoButton2.Name = "GoButton2";
			GoButton2.Size = new System.Drawing.Size(87, 23);
			GoButton2.TabIndex = 2;
			GoButton2.Text = "いいえ";
			GoButton2.UseVisualStyleBackColor = true;
			GoButton2.Click += new System.EventHandler(this.OnGoButtonClick);
			//
			// AskWindow
			//
			AcceptButton = GoButton1;
			AutoScaleMode = AutoScaleMode.None;
			CancelButton = GoButton2;
			ClientSize = new Size(392, 72);
			Controls.Add(GoButton2);
			Controls.Add(GoButton1);
			Controls.Add(Message);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AskWindow";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ResumeLayout(false);
		}
		#endregion
	}
}
