using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Sgry.Azuki;

namespace VALMELIN
{
	partial class EditWindow
	{
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components;


        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.CommandStatus = new System.Windows.Forms.StatusStrip();
            this.Message = new System.Windows.Forms.ToolStripStatusLabel();
            this.CaretPosition = new System.Windows.Forms.ToolStripStatusLabel();
            this.StatIme = new System.Windows.Forms.ToolStripStatusLabel();
            this.StatIns = new System.Windows.Forms.ToolStripStatusLabel();
            this.StatCaps = new System.Windows.Forms.ToolStripStatusLabel();
            this.StatNum = new System.Windows.Forms.ToolStripStatusLabel();
            this.TSC = new System.Windows.Forms.ToolStripContainer();
            this.Editor = new Sgry.Azuki.WinForms.AzukiControl();
            FontInfo FontInfo1 = new Sgry.Azuki.FontInfo();
            this.CommandStatus.SuspendLayout();
            this.TSC.ContentPanel.SuspendLayout();
            this.TSC.SuspendLayout();
            this.SuspendLayout();
            // 
            // CommandStatus
            // 
            this.CommandStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.Message,
            this.CaretPosition,
            this.StatIme,
            this.StatIns,
            this.StatCaps,
            this.StatNum});
            this.CommandStatus.Location = new System.Drawing.Point(0, 538);
            this.CommandStatus.Name = "CommandStatus";
            this.CommandStatus.Padding = new System.Windows.Forms.Padding(1, 0, 16, 0);
            this.CommandStatus.ShowItemToolTips = true;
            this.CommandStatus.Size = new System.Drawing.Size(681, 24);
            this.CommandStatus.TabIndex = 0;
            // 
            // Message
            // 
            this.Message.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.Message.Name = "Message";
            this.Message.Size = new System.Drawing.Size(574, 19);
            this.Message.Spring = true;
            this.Message.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // CaretPosition
            // 
            this.CaretPosition.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.CaretPosition.Name = "CaretPosition";
            this.CaretPosition.Size = new System.Drawing.Size(4, 19);
            this.CaretPosition.ToolTipText = "キャレット位置";
            // 
            // StatIme
            // 
            this.StatIme.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.StatIme.Name = "StatIme";
            this.StatIme.Size = new System.Drawing.Size(4, 19);
            // 
            // StatIns
            // 
            this.StatIns.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.StatIns.Name = "StatIns";
            this.StatIns.Size = new System.Drawing.Size(4, 19);
            // 
            // StatCaps
            // 
            this.StatCaps.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.StatCaps.Name = "StatCaps";
            this.StatCaps.Size = new System.Drawing.Size(39, 19);
            this.StatCaps.Text = "CAPS";
            // 
            // StatNum
            // 
            this.StatNum.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.StatNum.Name = "StatNum";
            this.StatNum.Size = new System.Drawing.Size(39, 19);
            this.StatNum.Text = "NUM";
            // 
            // TSC
            // 
            // 
            // TSC.BottomToolStripPanel
            // 
            this.TSC.BottomToolStripPanel.Tag = "";
            // 
            // TSC.ContentPanel
            // 
            this.TSC.ContentPanel.Controls.Add(this.Editor);
            this.TSC.ContentPanel.Size = new System.Drawing.Size(681, 513);
            this.TSC.Dock = System.Windows.Forms.DockStyle.Fill;
            // 
            // TSC.LeftToolStripPanel
            // 
            this.TSC.LeftToolStripPanel.Tag = "";
            this.TSC.LeftToolStripPanelVisible = false;
            this.TSC.Location = new System.Drawing.Point(0, 0);
            this.TSC.Name = "TSC";
            // 
            // TSC.RightToolStripPanel
            // 
            this.TSC.RightToolStripPanel.Tag = "";
            this.TSC.RightToolStripPanelVisible = false;
            this.TSC.Size = new System.Drawing.Size(681, 538);
            this.TSC.TabIndex = 1;
            // 
            // TSC.TopToolStripPanel
            // 
            this.TSC.TopToolStripPanel.Tag = "";
            // 
            // Editor
            // 
            this.Editor.AllowDrop = true;
            this.Editor.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(250)))), ((int)(((byte)(240)))));
            this.Editor.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.Editor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Editor.DrawingOption = Sgry.Azuki.DrawingOption.DrawsFullWidthSpace | Sgry.Azuki.DrawingOption.DrawsTab | Sgry.Azuki.DrawingOption.DrawsEol | Sgry.Azuki.DrawingOption.HighlightCurrentLine | Sgry.Azuki.DrawingOption.ShowsLineNumber | Sgry.Azuki.DrawingOption.ShowsDirtBar | Sgry.Azuki.DrawingOption.HighlightsMatchedBracket;
            this.Editor.FirstVisibleLine = 0;
            this.Editor.Font = new System.Drawing.Font("MS UI Gothic", 9F);
            FontInfo1.Name = "MS UI Gothic";
            FontInfo1.Size = 9;
            FontInfo1.Style = System.Drawing.FontStyle.Regular;
            this.Editor.FontInfo = FontInfo1;
            this.Editor.ForeColor = System.Drawing.Color.Black;
            this.Editor.Location = new System.Drawing.Point(0, 0);
            this.Editor.Name = "Editor";
            this.Editor.ScrollPos = new System.Drawing.Point(0, 0);
            this.Editor.Size = new System.Drawing.Size(681, 513);
            this.Editor.TabIndex = 0;
            this.Editor.ViewWidth = 4129;
            // 
            // EditWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(681, 562);
            this.Controls.Add(this.TSC);
            this.Controls.Add(this.CommandStatus);
            this.Name = "EditWindow";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.CommandStatus.ResumeLayout(false);
            this.CommandStatus.PerformLayout();
            this.TSC.ContentPanel.ResumeLayout(false);
            this.TSC.ResumeLayout(false);
            this.TSC.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
