using System;
using System.Windows.Forms;

namespace YouTubeDownloader
{
    partial class frmHistory
    {
        private System.ComponentModel.IContainer components = null;
        private DataGridView gvDownloadList;
        private Button btnRemove;
        private Button btnOpenFolder;
        private Button btnCopyUrl;
        private Button btnRemoveAll;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmHistory));
            this.gvDownloadList = new System.Windows.Forms.DataGridView();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnOpenFolder = new System.Windows.Forms.Button();
            this.btnCopyUrl = new System.Windows.Forms.Button();
            this.btnRemoveAll = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.gvDownloadList)).BeginInit();
            this.SuspendLayout();
            // 
            // gvDownloadList
            // 
            this.gvDownloadList.AccessibleDescription = null;
            this.gvDownloadList.AccessibleName = null;
            this.gvDownloadList.AllowUserToAddRows = false;
            this.gvDownloadList.AllowUserToDeleteRows = false;
            this.gvDownloadList.AllowUserToResizeRows = false;
            resources.ApplyResources(this.gvDownloadList, "gvDownloadList");
            this.gvDownloadList.BackgroundColor = System.Drawing.Color.White;
            this.gvDownloadList.BackgroundImage = null;
            this.gvDownloadList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gvDownloadList.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.gvDownloadList.Font = null;
            this.gvDownloadList.MultiSelect = false;
            this.gvDownloadList.Name = "gvDownloadList";
            this.gvDownloadList.RowHeadersVisible = false;
            this.gvDownloadList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gvDownloadList.CellPainting += new System.Windows.Forms.DataGridViewCellPaintingEventHandler(this.gvDownloadList_CellPainting);
            // 
            // btnRemove
            // 
            this.btnRemove.AccessibleDescription = null;
            this.btnRemove.AccessibleName = null;
            resources.ApplyResources(this.btnRemove, "btnRemove");
            this.btnRemove.BackgroundImage = null;
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnOpenFolder
            // 
            this.btnOpenFolder.AccessibleDescription = null;
            this.btnOpenFolder.AccessibleName = null;
            resources.ApplyResources(this.btnOpenFolder, "btnOpenFolder");
            this.btnOpenFolder.BackgroundImage = null;
            this.btnOpenFolder.Name = "btnOpenFolder";
            this.btnOpenFolder.UseVisualStyleBackColor = true;
            this.btnOpenFolder.Click += new System.EventHandler(this.btnOpenFolder_Click);
            // 
            // btnCopyUrl
            // 
            this.btnCopyUrl.AccessibleDescription = null;
            this.btnCopyUrl.AccessibleName = null;
            resources.ApplyResources(this.btnCopyUrl, "btnCopyUrl");
            this.btnCopyUrl.BackgroundImage = null;
            this.btnCopyUrl.Name = "btnCopyUrl";
            this.btnCopyUrl.UseVisualStyleBackColor = true;
            this.btnCopyUrl.Click += new System.EventHandler(this.btnCopyUrl_Click);
            // 
            // btnRemoveAll
            // 
            this.btnRemoveAll.AccessibleDescription = null;
            this.btnRemoveAll.AccessibleName = null;
            resources.ApplyResources(this.btnRemoveAll, "btnRemoveAll");
            this.btnRemoveAll.BackgroundImage = null;
            this.btnRemoveAll.Name = "btnRemoveAll";
            this.btnRemoveAll.UseVisualStyleBackColor = true;
            this.btnRemoveAll.Click += new System.EventHandler(this.btnRemoveAll_Click);
            // 
            // frmHistory
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.btnOpenFolder);
            this.Controls.Add(this.btnCopyUrl);
            this.Controls.Add(this.btnRemoveAll);
            this.Controls.Add(this.gvDownloadList);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = null;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmHistory";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            ((System.ComponentModel.ISupportInitialize)(this.gvDownloadList)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
