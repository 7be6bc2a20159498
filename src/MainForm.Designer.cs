namespace Updater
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
            this.components = new System.ComponentModel.Container();
            this.picConnection = new System.Windows.Forms.PictureBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.prgFiles = new System.Windows.Forms.ProgressBar();
            this.lstFiles = new System.Windows.Forms.ListView();
            this.imgFiles = new System.Windows.Forms.ImageList(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.picConnection)).BeginInit();
            this.SuspendLayout();
            // 
            // picConnection
            // 
            this.picConnection.Location = new System.Drawing.Point(12, 12);
            this.picConnection.Name = "picConnection";
            this.picConnection.Size = new System.Drawing.Size(16, 16);
            this.picConnection.TabStop = false;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(34, 12);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(338, 16);
            // 
            // prgFiles
            // 
            this.prgFiles.Location = new System.Drawing.Point(12, 34);
            this.prgFiles.Name = "prgFiles";
            this.prgFiles.Size = new System.Drawing.Size(360, 16);
            // 
            // lstFiles
            // 
            this.lstFiles.Location = new System.Drawing.Point(12, 56);
            this.lstFiles.Name = "lstFiles";
            this.lstFiles.Size = new System.Drawing.Size(360, 190);
            this.lstFiles.SmallImageList = this.imgFiles;
            this.lstFiles.View = System.Windows.Forms.View.List;
            // 
            // imgFiles
            // 
            this.imgFiles.Images.Add(global::Updater.Properties.Resources.Files_Add_File_icon);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(384, 258);
            this.Controls.Add(this.picConnection);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.prgFiles);
            this.Controls.Add(this.lstFiles);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = global::Updater.Properties.Resources.txtUpdater;
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.picConnection)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox picConnection;
        internal System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ProgressBar prgFiles;
        private System.Windows.Forms.ListView lstFiles;
        private System.Windows.Forms.ImageList imgFiles;
    }
}
