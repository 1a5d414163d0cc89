namespace SydeRio.OfflineTOTP
{
    partial class EnrollOfflineTotpForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.totpQrCode = new System.Windows.Forms.PictureBox();
            this.totpCodeInputBox = new System.Windows.Forms.TextBox();
            this.totpCodeInputLabel = new System.Windows.Forms.Label();
            this.totpCodeSubmitButton = new System.Windows.Forms.Button();
            this.totpQrDescription = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.closeDialog = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.totpQrCode)).BeginInit();
            this.SuspendLayout();
            // 
            // totpQrCode
            // 
            this.totpQrCode.Location = new System.Drawing.Point(201, 136);
            this.totpQrCode.Name = "totpQrCode";
            this.totpQrCode.Size = new System.Drawing.Size(224, 224);
            this.totpQrCode.TabIndex = 16;
            this.totpQrCode.TabStop = false;
            // 
            // totpCodeInputBox
            // 
            this.totpCodeInputBox.Location = new System.Drawing.Point(494, 220);
            this.totpCodeInputBox.Name = "totpCodeInputBox";
            this.totpCodeInputBox.Size = new System.Drawing.Size(149, 20);
            this.totpCodeInputBox.TabIndex = 17;
            // 
            // totpCodeInputLabel
            // 
            this.totpCodeInputLabel.AutoSize = true;
            this.totpCodeInputLabel.Location = new System.Drawing.Point(537, 192);
            this.totpCodeInputLabel.Name = "totpCodeInputLabel";
            this.totpCodeInputLabel.Size = new System.Drawing.Size(62, 13);
            this.totpCodeInputLabel.TabIndex = 18;
            this.totpCodeInputLabel.Text = "6 digit code";
            // 
            // totpCodeSubmitButton
            // 
            this.totpCodeSubmitButton.BackColor = System.Drawing.Color.Orange;
            this.totpCodeSubmitButton.Location = new System.Drawing.Point(494, 257);
            this.totpCodeSubmitButton.Name = "totpCodeSubmitButton";
            this.totpCodeSubmitButton.Size = new System.Drawing.Size(149, 23);
            this.totpCodeSubmitButton.TabIndex = 19;
            this.totpCodeSubmitButton.Text = "Activate Offline Login";
            this.totpCodeSubmitButton.UseVisualStyleBackColor = false;
            this.totpCodeSubmitButton.Click += new System.EventHandler(this.totpCodeSubmitButton_Click);
            // 
            // totpQrDescription
            // 
            this.totpQrDescription.AutoSize = true;
            this.totpQrDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.totpQrDescription.Location = new System.Drawing.Point(180, 9);
            this.totpQrDescription.Name = "totpQrDescription";
            this.totpQrDescription.Size = new System.Drawing.Size(440, 18);
            this.totpQrDescription.TabIndex = 20;
            this.totpQrDescription.Text = "Scan the QR code with any TOTP app to begin activation:\r\n";
            this.totpQrDescription.Click += new System.EventHandler(this.totpQrDescription_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(151, 85);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(569, 15);
            this.label1.TabIndex = 21;
            this.label1.Text = "Open any TOTP app and scan the below QR Code and enter the 6 digit code in the box" +
    " on the right side.";
            // 
            // closeDialog
            // 
            this.closeDialog.BackColor = System.Drawing.Color.Orange;
            this.closeDialog.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.closeDialog.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.closeDialog.Location = new System.Drawing.Point(737, 9);
            this.closeDialog.Name = "closeDialog";
            this.closeDialog.Size = new System.Drawing.Size(35, 28);
            this.closeDialog.TabIndex = 22;
            this.closeDialog.Text = "X";
            this.closeDialog.UseVisualStyleBackColor = false;
            this.closeDialog.Click += new System.EventHandler(this.closeDialog_Click);
            // 
            // EnrollOfflineTotpForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(784, 411);
            this.Controls.Add(this.closeDialog);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.totpQrDescription);
            this.Controls.Add(this.totpCodeSubmitButton);
            this.Controls.Add(this.totpCodeInputLabel);
            this.Controls.Add(this.totpCodeInputBox);
            this.Controls.Add(this.totpQrCode);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EnrollOfflineTotpForm";
            this.Text = "Enroll Offline TOTP Authenticator";
            this.Load += new System.EventHandler(this.EnrollOfflineTotpForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.totpQrCode)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox totpQrCode;
        private System.Windows.Forms.TextBox totpCodeInputBox;
        private System.Windows.Forms.Label totpCodeInputLabel;
        private System.Windows.Forms.Button totpCodeSubmitButton;
        private System.Windows.Forms.Label totpQrDescription;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button closeDialog;
    }
}
