using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace VALMELIN
{
	/// <summary>
	/// Converts wiki files to HTML from a job file. An output is skipped when it is newer than its
	/// input, unless C1 is checked.
	/// </summary>
	public class BatchWindow : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox RESULT;
		private System.Windows.Forms.Button GB1;
		private System.Windows.Forms.Button GB3;
		private System.Windows.Forms.Button GB2;
		private System.Windows.Forms.CheckBox C1;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public BatchWindow(HtmlTool inHtml)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			batch_path = string.Empty;
			html = inHtml;
		}

		protected override void OnShown(EventArgs e) {
		}

		private string batch_path;
		private HtmlTool html;

		private void GB1_Click(object sender, EventArgs e)
		{
			string path;
			if ((path = FileTool.MyOpenFileDialog("#Convert.JOB", "すべてのファイル|*.*", string.Empty)) != null) {
				batch_path = path;
				DoBatchJob();
			}
		}

		private void GB2_Click(object sender, EventArgs e)
		{
			// Rerun falls back to picking a file when none has been chosen yet.
			if (batch_path.Length > 0) {
				DoBatchJob();
			} else {
				GB1_Click(null, EventArgs.Empty);
			}
		}

		private void WriteLine(string text)
		{
			Write(text + "\r\n");
		}
		private void WriteLine()
		{
			WriteLine(string.Empty);
		}
		private void Write(string text)
		{
			RESULT.AppendText(text);
		}

		private async void DoBatchJob()
		{
			GB1.Enabled = GB2.Enabled = false;	//	実行中のジョブに次のジョブを重ねない
			RESULT.Clear();
			WriteLine("バッチファイル：" + batch_path);
			WriteLine();
			try {
				using (System.IO.StreamReader theSR = new System.IO.StreamReader(batch_path)) {
					// An empty job file gives a null header; the resulting exception is caught
					// below and logged.
					string header = theSR.ReadLine();
					// Job file layout: a header holding the format tag and version, then the
					// output folder, the input folder, and four-line records. The first line of
					// each record only marks that a record follows; then come the title, output
					// path and input path.
					if (header.Contains("VALMELIN JOB DATA") && header.Contains("Ver.1.02")) {
						string template_dir = this.html.ReplacePathUrlEnvironments(System.IO.Path.Combine("@@path_parts@@", "templates"));
						WriteLine("テンプレートフォルダ：" + template_dir);
						string output_dir = theSR.ReadLine();
						WriteLine("出力フォルダ：" + output_dir);
						if (!System.IO.Directory.Exists(output_dir)) {
							System.IO.Directory.CreateDirectory(output_dir);
						}
						string input_dir = theSR.ReadLine();
						WriteLine("入力フォルダ：" + input_dir);
						WriteLine();
						string line;
						string page_type = string.Empty, template = page_type;
						while ((line = theSR.ReadLine()) != null) {
							string title = theSR.ReadLine();
							string output_path = theSR.ReadLine();
							string input_path = theSR.ReadLine();
							Write(input_path + " → " + output_path + " ");
							// Any output path containing index.html uses the index template; all
							// others use the each template.
							page_type = output_path.Contains("index.html") ? "index" : "each";
							template = System.IO.Path.Combine(template_dir, "export_" + page_type + ".html");
							output_path = System.IO.Path.Combine(output_dir, output_path);
							input_path = System.IO.Path.Combine(input_dir, input_path);
							if (System.IO.File.Exists(input_path)) {
								// Rebuild when forced, when the output is missing, or when the
								// input was written after the output.
								if (this.C1.Checked ||
								    !System.IO.File.Exists(output_path) ||
								    (System.IO.File.GetLastWriteTime(input_path) > System.IO.File.GetLastWriteTime(output_path))) {
									// The template is rebuilt from its path at the top of each
									// record, so replacing it with the loaded style does not carry
									// into the next record.
									template = this.html.LoadStyle(template);
									// Loading, conversion and saving run off the UI thread; the
									// awaited result decides the log line.
									bool saved = await Task.Run(() => FileTool.SaveFile(output_path, this.html.CreateHtml(FileTool.LoadFile(input_path), template, title)));
									WriteLine(saved ? "★ 完了 ★" : "Not Saved");
								} else {
									WriteLine();
								}
							} else {
								WriteLine("Not Found");
							}
						}
						WriteLine();
						WriteLine("全終了");
					} else {
						WriteLine("ジョブデータのフォーマットが異なります");
					}
				}
			} catch (Exception ex) {
				WriteLine();
				WriteLine(ex.Message);
				WriteLine(ex.StackTrace);
			}
			// This runs after success or after a caught exception, so the buttons come back either
			// way.
			GB1.Enabled = GB2.Enabled = true;
			RESULT.Focus();
		}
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
			this.RESULT = new System.Windows.Forms.TextBox();
			this.GB1 = new System.Windows.Forms.Button();
			this.GB3 = new System.Windows.Forms.Button();
			this.GB2 = new System.Windows.Forms.Button();
			this.C1 = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// RESULT
			// 
			this.RESULT.Dock = System.Windows.Forms.DockStyle.Top;
			this.RESULT.Font = new System.Drawing.Font("ＭＳ ゴシック", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.RESULT.Location = new System.Drawing.Point(0, 0);
			this.RESULT.MaxLength = 0;
			this.RESULT.Multiline = true;
			this.RESULT.Name = "RESULT";
			this.RESULT.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.RESULT.Size = new System.Drawing.Size(584, 425);
			this.RESULT.TabIndex = 0;
			// 
			// GB1
			// 
			this.GB1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.GB1.AutoSize = true;
			this.GB1.Location = new System.Drawing.Point(270, 431);
			this.GB1.Name = "GB1";
			this.GB1.Size = new System.Drawing.Size(135, 23);
			this.GB1.TabIndex = 1;
			this.GB1.Text = "バッチファイル選択＆実行";
			this.GB1.UseVisualStyleBackColor = true;
			this.GB1.Click += new System.EventHandler(this.GB1_Click);
			// 
			// GB3
			// 
			this.GB3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.GB3.AutoSize = true;
			this.GB3.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.GB3.Location = new System.Drawing.Point(472, 431);
			this.GB3.Name = "GB3";
			this.GB3.Size = new System.Drawing.Size(105, 23);
			this.GB3.TabIndex = 3;
			this.GB3.Text = "ウィンドウを閉じる";
			this.GB3.UseVisualStyleBackColor = true;
			// 
			// GB2
			// 
			this.GB2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.GB2.AutoSize = true;
			this.GB2.Location = new System.Drawing.Point(409, 431);
			this.GB2.Name = "GB2";
			this.GB2.Size = new System.Drawing.Size(60, 23);
			this.GB2.TabIndex = 2;
			this.GB2.Text = "再実行";
			this.GB2.UseVisualStyleBackColor = true;
			this.GB2.Click += new System.EventHandler(this.GB2_Click);
			// 
			// C1
			// 
			this.C1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.C1.AutoSize = true;
			this.C1.Location = new System.Drawing.Point(38, 436);
			this.C1.Name = "C1";
			this.C1.Size = new System.Drawing.Size(166, 16);
			this.C1.TabIndex = 4;
			this.C1.Text = "更新条件に関係なく全て実行";
			this.C1.UseVisualStyleBackColor = true;
			// 
			// BatchWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.GB3;
			this.ClientSize = new System.Drawing.Size(584, 461);
			this.Controls.Add(this.C1);
			this.Controls.Add(this.GB2);
			this.Controls.Add(this.GB3);
			this.Controls.Add(this.GB1);
			this.Controls.Add(this.RESULT);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BatchWindow";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Wiki-HTML変換（バッチ処理）";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

	}
}
