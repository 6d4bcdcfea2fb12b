namespace Peltavia.View
{
    partial class DiNotifyIcon
    {
        /// <summary> 
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.NotifyIcon notifyIcon;

        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;

        private System.Windows.Forms.ToolStripMenuItem exitMenuItem;

        private System.Windows.Forms.ToolStripMenuItem downloadMenuItem;

        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem displaySettingMenuItem;
        private System.Windows.Forms.ToolStripMenuItem loginItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem helpMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true、破棄しない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            if (null != this.standByIcon)
            {
                this.standByIcon.Dispose();
                this.standByIcon = null;
            }

            if (null != this.receivingIcons)
            {
                foreach (var record in this.receivingIcons)
                {
                    record.Dispose();
                }

                this.receivingIcons.Clear();
                this.receivingIcons = null;
            }

            if (null != this.errorIcon)
            {
                this.errorIcon.Dispose();
                this.errorIcon = null;
            }

            if (null != this.unlinkIcon)
            {
                this.unlinkIcon.Dispose();
                this.unlinkIcon = null;
            }

            base.Dispose(disposing);
        }

        #region コンポーネント デザイナーで生成されたコード

        /// <summary> 
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(DiNotifyIcon));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.downloadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.displaySettingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loginItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.helpMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();

            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            resources.ApplyResources(this.notifyIcon, "notifyIcon");

            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(
                new System.Windows.Forms.ToolStripItem[]
                {
                    this.downloadMenuItem,
                    this.toolStripSeparator1,
                    this.displaySettingMenuItem,
                    this.loginItem,
                    this.toolStripSeparator2,
                    this.helpMenuItem,
                    this.aboutMenuItem,
                    this.toolStripSeparator3,
                    this.exitMenuItem,
                });
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.ShowImageMargin = false;
            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");

            // 
            // downloadMenuItem
            // 
            this.downloadMenuItem.Name = "downloadMenuItem";
            resources.ApplyResources(this.downloadMenuItem, "downloadMenuItem");

            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");

            // 
            // displaySettingMenuItem
            // 
            this.displaySettingMenuItem.Name = "displaySettingMenuItem";
            resources.ApplyResources(this.displaySettingMenuItem, "displaySettingMenuItem");

            // 
            // loginItem
            // 
            this.loginItem.Name = "loginItem";
            resources.ApplyResources(this.loginItem, "loginItem");

            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");

            // 
            // helpMenuItem
            // 
            this.helpMenuItem.Name = "helpMenuItem";
            resources.ApplyResources(this.helpMenuItem, "helpMenuItem");

            // 
            // aboutMenuItem
            // 
            this.aboutMenuItem.Name = "aboutMenuItem";
            resources.ApplyResources(this.aboutMenuItem, "aboutMenuItem");

            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");

            // 
            // exitMenuItem
            // 
            this.exitMenuItem.Name = "exitMenuItem";
            resources.ApplyResources(this.exitMenuItem, "exitMenuItem");
            this.contextMenuStrip.ResumeLayout(false);
        }

        #endregion
    }
}
