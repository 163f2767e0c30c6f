namespace S1500PDFConverter
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.filePath = new System.Windows.Forms.TextBox();
            this.SetSource = new System.Windows.Forms.Button();
            this.leftPane = new System.Windows.Forms.Panel();
            this.rightPane = new System.Windows.Forms.Panel();
            this.Page = new System.Windows.Forms.Label();
            this.Gamma = new System.Windows.Forms.TrackBar();
            this.Extract = new System.Windows.Forms.Button();
            this.CreatePdfData = new System.Windows.Forms.Button();
            this.previous = new System.Windows.Forms.Button();
            this.next = new System.Windows.Forms.Button();
            this.TargetScreenHeight = new System.Windows.Forms.TextBox();
            this.TargetScreenWidth = new System.Windows.Forms.TextBox();
            this.KeepAspectRatio = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.Gamma)).BeginInit();
            this.SuspendLayout();
            // 
            // filePath
            // 
            this.filePath.Location = new System.Drawing.Point(12, 13);
            this.filePath.Name = "filePath";
            this.filePath.Size = new System.Drawing.Size(452, 19);
            this.filePath.TabIndex = 0;
            // 
            // SetSource
            // 
            this.SetSource.Location = new System.Drawing.Point(478, 9);
            this.SetSource.Name = "SetSource";
            this.SetSource.Size = new System.Drawing.Size(105, 25);
            this.SetSource.TabIndex = 1;
            this.SetSource.Text = "ソース選択";
            this.SetSource.UseVisualStyleBackColor = true;
            this.SetSource.Click += new System.EventHandler(this.SetSource_Click);
            // 
            // leftPane
            // 
            this.leftPane.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.leftPane.Location = new System.Drawing.Point(12, 37);
            this.leftPane.Name = "leftPane";
            this.leftPane.Size = new System.Drawing.Size(277, 389);
            this.leftPane.TabIndex = 2;
            this.leftPane.Visible = false;
            // 
            // rightPane
            // 
            this.rightPane.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.rightPane.Location = new System.Drawing.Point(306, 37);
            this.rightPane.Name = "rightPane";
            this.rightPane.Size = new System.Drawing.Size(277, 389);
            this.rightPane.TabIndex = 3;
            this.rightPane.Visible = false;
            // 
            // Page
            // 
            this.Page.AutoSize = true;
            this.Page.Location = new System.Drawing.Point(280, 454);
            this.Page.Name = "Page";
            this.Page.Size = new System.Drawing.Size(0, 12);
            this.Page.TabIndex = 4;
            this.Page.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Gamma
            // 
            this.Gamma.Location = new System.Drawing.Point(12, 454);
            this.Gamma.Maximum = 20;
            this.Gamma.Name = "Gamma";
            this.Gamma.Size = new System.Drawing.Size(239, 45);
            this.Gamma.TabIndex = 5;
            this.Gamma.Value = 10;
            // 
            // Extract
            // 
            this.Extract.Location = new System.Drawing.Point(411, 463);
            this.Extract.Name = "Extract";
            this.Extract.Size = new System.Drawing.Size(112, 35);
            this.Extract.TabIndex = 6;
            this.Extract.Text = "PDF解体";
            this.Extract.UseVisualStyleBackColor = true;
            this.Extract.Click += new System.EventHandler(this.Extract_Click);
            // 
            // CreatePdfData
            // 
            this.CreatePdfData.Enabled = false;
            this.CreatePdfData.Location = new System.Drawing.Point(531, 463);
            this.CreatePdfData.Name = "CreatePdfData";
            this.CreatePdfData.Size = new System.Drawing.Size(96, 34);
            this.CreatePdfData.TabIndex = 7;
            this.CreatePdfData.Text = "PDF作成";
            this.CreatePdfData.UseVisualStyleBackColor = true;
            this.CreatePdfData.Click += new System.EventHandler(this.CreatePdfData_Click);
            // 
            // previous
            // 
            this.previous.Location = new System.Drawing.Point(254, 433);
            this.previous.Name = "previous";
            this.previous.Size = new System.Drawing.Size(34, 21);
            this.previous.TabIndex = 8;
            this.previous.Text = "<";
            this.previous.UseVisualStyleBackColor = true;
            this.previous.Click += new System.EventHandler(this.previous_Click);
            // 
            // next
            // 
            this.next.Location = new System.Drawing.Point(306, 433);
            this.next.Name = "next";
            this.next.Size = new System.Drawing.Size(34, 21);
            this.next.TabIndex = 8;
            this.next.Text = ">";
            this.next.UseVisualStyleBackColor = true;
            this.next.Click += new System.EventHandler(this.next_Click);
            // 
            // TargetScreenHeight
            // 
            this.TargetScreenHeight.Location = new System.Drawing.Point(589, 197);
            this.TargetScreenHeight.Name = "TargetScreenHeight";
            this.TargetScreenHeight.Size = new System.Drawing.Size(38, 19);
            this.TargetScreenHeight.TabIndex = 9;
            this.TargetScreenHeight.Text = "1366";
            this.TargetScreenHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.TargetScreenHeight.Validating += new System.ComponentModel.CancelEventHandler(this.TargetScreenHeight_Validating);
            // 
            // TargetScreenWidth
            // 
            this.TargetScreenWidth.Location = new System.Drawing.Point(424, 433);
            this.TargetScreenWidth.Name = "TargetScreenWidth";
            this.TargetScreenWidth.Size = new System.Drawing.Size(40, 19);
            this.TargetScreenWidth.TabIndex = 10;
            this.TargetScreenWidth.Text = "768";
            this.TargetScreenWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.TargetScreenWidth.Validating += new System.ComponentModel.CancelEventHandler(this.TargetScreenWidth_Validating);
            // 
            // KeepAspectRatio
            // 
            this.KeepAspectRatio.AutoSize = true;
            this.KeepAspectRatio.Checked = true;
            this.KeepAspectRatio.CheckState = System.Windows.Forms.CheckState.Checked;
            this.KeepAspectRatio.Location = new System.Drawing.Point(503, 436);
            this.KeepAspectRatio.Name = "KeepAspectRatio";
            this.KeepAspectRatio.Size = new System.Drawing.Size(113, 16);
            this.KeepAspectRatio.TabIndex = 11;
            this.KeepAspectRatio.Text = "アスペクト比を保持";
            this.KeepAspectRatio.UseVisualStyleBackColor = true;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(641, 510);
            this.Controls.Add(this.KeepAspectRatio);
            this.Controls.Add(this.TargetScreenWidth);
            this.Controls.Add(this.TargetScreenHeight);
            this.Controls.Add(this.next);
            this.Controls.Add(this.previous);
            this.Controls.Add(this.CreatePdfData);
            this.Controls.Add(this.Extract);
            this.Controls.Add(this.Gamma);
            this.Controls.Add(this.Page);
            this.Controls.Add(this.rightPane);
            this.Controls.Add(this.leftPane);
            this.Controls.Add(this.SetSource);
            this.Controls.Add(this.filePath);
            this.Name = "MainForm";
            this.Text = "S1500 PDFConverter";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.MainForm_Paint);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseDown);
            ((System.ComponentModel.ISupportInitialize)(this.Gamma)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.TextBox filePath;
        private System.Windows.Forms.Button SetSource;
        private System.Windows.Forms.Panel leftPane;
        private System.Windows.Forms.Panel rightPane;
        private System.Windows.Forms.Label Page;
        private System.Windows.Forms.TrackBar Gamma;
        private System.Windows.Forms.Button Extract;
        private System.Windows.Forms.Button CreatePdfData;
        private System.Windows.Forms.Button previous;
        private System.Windows.Forms.Button next;
        private System.Windows.Forms.TextBox TargetScreenHeight;
        private System.Windows.Forms.TextBox TargetScreenWidth;
        private System.Windows.Forms.CheckBox KeepAspectRatio;
    }
}
