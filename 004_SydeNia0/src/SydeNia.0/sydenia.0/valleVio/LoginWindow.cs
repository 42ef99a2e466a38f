/*
 * Shows a fixed-size window for browser-based login. On construction it registers a connection
 * request with the core and records both request ids on it, so the core's polling can find them.
 * It opens the login page in the browser and shows the same URL as a QR code for a phone. Closing
 * the window clears the core's pending request, which ends polling.
 */
using ValsaRix.DataModels;
using System;
using System.Drawing;
using System.Windows.Forms;
using QRCoder;
using System.Diagnostics;

namespace dorvezo.valleVio
{
    public class LoginWindow : Form
    {

        private Guid cnxRequestId;
        private Label label1;
        private Label label2;
        private PictureBox QRPictureBox;

        /// <summary>
        /// The field initializer runs before the constructor body, so the client-chosen RequestId
        /// already exists when the request is sent.
        /// </summary>
        AppConnectionRequest ap = new AppConnectionRequest()
        {
            RequestId = Guid.NewGuid(),
            MachineName = Environment.MachineName,
            OS = Environment.OSVersion.VersionString
        };

        public LoginWindow(valleVioCore core)
        {
            InitializeComponent();
            Core = core;

            // Two ids result: the Guid the server returns and the client's own RequestId. Polling
            // needs both; only the client id goes into the URL.
            cnxRequestId = Core.CreateAppConnectionRequest(ap);
            Core.ConnectionRequest = cnxRequestId;
            Core.ConnectionRequestId = ap.RequestId;
            var url = "https://www.musicstudio.example/appconnection/" + Core.ConnectionRequestId.ToString();
            
            Process.Start(url);

            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            var payload = url;
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            Bitmap qrCodeImage = qrCode.GetGraphic(5);
            QRPictureBox.Image = qrCodeImage;
        }

        public valleVioCore Core { get; set; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            Core.ConnectionRequest = null;
        }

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
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.QRPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.QRPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Font = new System.Drawing.Font("Segoe UI", 20F);
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(5, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(331, 37);
            this.label1.TabIndex = 1;
            this.label1.Text = "Connect to selbevex central";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Font = new System.Drawing.Font("Segoe UI Light", 16F);
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Location = new System.Drawing.Point(8, 91);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(326, 150);
            this.label2.TabIndex = 2;
            this.label2.Text = "A browser will have opened.\r\nLog in to connect.\r\n\r\nAlternatively scan this QR cod" +
    "e \r\nwith your mobile and log in there.\r\n";
            // 
            // QRPictureBox
            // 
            this.QRPictureBox.Location = new System.Drawing.Point(13, 255);
            this.QRPictureBox.Name = "QRPictureBox";
            this.QRPictureBox.Size = new System.Drawing.Size(328, 328);
            this.QRPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.QRPictureBox.TabIndex = 3;
            this.QRPictureBox.TabStop = false;
            // 
            // LoginWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.ClientSize = new System.Drawing.Size(353, 606);
            this.Controls.Add(this.QRPictureBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "LoginWindow";
            this.Text = "Log in to selbevex";
            ((System.ComponentModel.ISupportInitialize)(this.QRPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
