namespace VALMELIN {
    partial class DatePickerEx {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            if(disposing) {
                mWin?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.Btn = new System.Windows.Forms.Button();
            this.TY = new System.Windows.Forms.TextBox();
            this.L1 = new System.Windows.Forms.Label();
            this.TM = new System.Windows.Forms.TextBox();
            this.L2 = new System.Windows.Forms.Label();
            this.TD = new System.Windows.Forms.TextBox();
            this.L3 = new System.Windows.Forms.Label();
            this.SuspendLayout();

            // Btn
            this.Btn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.Btn.Location = new System.Drawing.Point(131, 3);
            this.Btn.Name = "Btn";
            this.Btn.Size = new System.Drawing.Size(20, 20);
            this.Btn.TabIndex = 3;
            this.Btn.Text = "▼";
            this.Btn.UseVisualStyleBackColor = true;
            this.Btn.Click += new System.EventHandler(this.OnClick);

            // TY
            this.TY.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TY.Font = new System.Drawing.Font("ＭＳ ゴシック",12F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,128);
            this.TY.Location = new System.Drawing.Point(3,5);
            this.TY.Name = "TY";
            this.TY.Size = new System.Drawing.Size(35,16);
            this.TY.TabIndex = 0;
            this.TY.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;

            // L1
            this.L1.Font = new System.Drawing.Font("ＭＳ ゴシック",12F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,128);
            this.L1.Location = new System.Drawing.Point(37,5);
            this.L1.Name = "L1";
            this.L1.Size = new System.Drawing.Size(20,20);
            this.L1.TabIndex = 4;
            this.L1.Text = "年";

            // TM
            this.TM.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TM.Font = new System.Drawing.Font("ＭＳ ゴシック",12F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,128);
            this.TM.Location = new System.Drawing.Point(57,5);
            this.TM.Name = "TM";
            this.TM.Size = new System.Drawing.Size(18,16);
            this.TM.TabIndex = 1;
            this.TM.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;

            // L2
            this.L2.Font = new System.Drawing.Font("ＭＳ ゴシック",12F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,128);
            this.L2.Location = new System.Drawing.Point(72,5);
            this.L2.Name = "L2";
            this.L2.Size = new System.Drawing.Size(20,20);
            this.L2.TabIndex = 5;
            this.L2.Text = "月";

            // TD
            this.TD.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TD.Font = new System.Drawing.Font("ＭＳ ゴシック",12F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,128);
            this.TD.Location = new System.Drawing.Point(91,5);
            this.TD.Name = "TD";
            this.TD.Size = new System.Drawing.Size(20,16);
            this.TD.TabIndex = 2;
            this.TD.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;

            // L3
            this.L3.Font = new System.Drawing.Font("ＭＳ ゴシック",12F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,128);
            this.L3.Location = new System.Drawing.Point(109,5);
            this.L3.Name = "L3";
            this.L3.Size = new System.Drawing.Size(20,20);
            this.L3.TabIndex = 6;
            this.L3.Text = "日";

            // DatePickerEx
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F,12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.TD);
            this.Controls.Add(this.TM);
            this.Controls.Add(this.TY);
            this.Controls.Add(this.L3);
            this.Controls.Add(this.L2);
            this.Controls.Add(this.L1);
            this.Controls.Add(this.Btn);
            this.Name = "DatePickerEx";
            this.Size = new System.Drawing.Size(160,29);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
