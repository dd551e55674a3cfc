using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MSIAfterburnerRemoteServer
{
    partial class MSIAfterburnerRemoteServer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        public NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem toolStripMenuItemSecurity;
        private ToolStripTextBox toolStripTextBoxSecurityKey;
        private ToolStripMenuItem toolStripMenuItemPort;
        private ToolStripTextBox toolStripTextBoxAddress;
        private ToolStripTextBox toolStripTextBoxPort;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem toolStripMenuItemRestart;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem toolStripMenuItemAbout;
        private ToolStripMenuItem toolStripMenuItemExit;
        private ToolStripMenuItem toolStripMenuItemMonitorOnly;
        private ToolStripMenuItem toolStripMenuItemUseRealtimeOCValues;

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

        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MSIAfterburnerRemoteServer));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemSecurity = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemMonitorOnly = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripTextBoxSecurityKey = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripMenuItemPort = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripTextBoxAddress = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripTextBoxPort = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripMenuItemUseRealtimeOCValues = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemRestart = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "MSI Afterburner Remote Server";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseClick += new MouseEventHandler(this.notifyIcon_MouseClick);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.BackColor = System.Drawing.SystemColors.Window;
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemSecurity,
            this.toolStripMenuItemPort,
            this.toolStripSeparator2,
            this.toolStripMenuItemRestart,
            this.toolStripSeparator1,
            this.toolStripMenuItemAbout,
            this.toolStripMenuItemExit});
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(153, 148);
            // 
            // toolStripMenuItemSecurity
            // 
            this.toolStripMenuItemSecurity.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemMonitorOnly,
            this.toolStripTextBoxSecurityKey});
            this.toolStripMenuItemSecurity.Image = global::MSIAfterburnerRemoteServer.Properties.Resources.key;
            this.toolStripMenuItemSecurity.Name = "toolStripMenuItemSecurity";
            this.toolStripMenuItemSecurity.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemSecurity.Text = "Security";
            // 
            // toolStripMenuItemMonitorOnly
            // 
            this.toolStripMenuItemMonitorOnly.Name = "toolStripMenuItemMonitorOnly";
            this.toolStripMenuItemMonitorOnly.Size = new System.Drawing.Size(210, 22);
            this.toolStripMenuItemMonitorOnly.Text = "Monitor Only";
            this.toolStripMenuItemMonitorOnly.ToolTipText = "Disable remote overclocking capabilities";
            this.toolStripMenuItemMonitorOnly.Click += new System.EventHandler(this.toolStripMenuItemMonitorOnly_Click);
            // 
            // toolStripTextBoxSecurityKey
            // 
            this.toolStripTextBoxSecurityKey.BackColor = System.Drawing.SystemColors.Window;
            this.toolStripTextBoxSecurityKey.ForeColor = System.Drawing.SystemColors.WindowText;
            this.toolStripTextBoxSecurityKey.MaxLength = 64;
            this.toolStripTextBoxSecurityKey.Name = "toolStripTextBoxSecurityKey";
            this.toolStripTextBoxSecurityKey.Size = new System.Drawing.Size(150, 23);
            this.toolStripTextBoxSecurityKey.ToolTipText = "Enter the security key for validating remote clients";
            this.toolStripTextBoxSecurityKey.LostFocus += new System.EventHandler(this.toolStripTextBoxSecurityKey_LostFocus);
            // 
            // toolStripMenuItemPort
            // 
            this.toolStripMenuItemPort.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripTextBoxAddress,
            this.toolStripTextBoxPort,
            this.toolStripMenuItemUseRealtimeOCValues});
            this.toolStripMenuItemPort.Image = global::MSIAfterburnerRemoteServer.Properties.Resources.server_connect;
            this.toolStripMenuItemPort.Name = "toolStripMenuItemPort";
            this.toolStripMenuItemPort.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemPort.Text = "HTTP Listener";
            // 
            // toolStripTextBoxAddress
            // 
            this.toolStripTextBoxAddress.Name = "toolStripTextBoxAddress";
            this.toolStripTextBoxAddress.Size = new System.Drawing.Size(100, 23);
            this.toolStripTextBoxAddress.ToolTipText = "Enter the IP Address to listen on";
            this.toolStripTextBoxAddress.LostFocus += new System.EventHandler(this.toolStripTextBoxAddress_LostFocus);
            // 
            // toolStripTextBoxPort
            // 
            this.toolStripTextBoxPort.Name = "toolStripTextBoxPort";
            this.toolStripTextBoxPort.Size = new System.Drawing.Size(100, 23);
            this.toolStripTextBoxPort.ToolTipText = "Enter the port number to listen on";
            this.toolStripTextBoxPort.LostFocus += new System.EventHandler(this.toolStripTextBoxPort_LostFocus);
            // 
            // toolStripMenuItemUseRealtimeOCValues
            // 
            this.toolStripMenuItemUseRealtimeOCValues.Name = "toolStripMenuItemUseRealtimeOCValues";
            this.toolStripMenuItemUseRealtimeOCValues.Size = new System.Drawing.Size(200, 22);
            this.toolStripMenuItemUseRealtimeOCValues.Text = "Use real-time OC values";
            this.toolStripMenuItemUseRealtimeOCValues.ToolTipText = "Foce Afterburner to query hardware for latest values before returning response to" +
                " mobile client.";
            this.toolStripMenuItemUseRealtimeOCValues.Click += new System.EventHandler(this.toolStripMenuItemUseRealtimeOCValues_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(149, 6);
            // 
            // toolStripMenuItemRestart
            // 
            this.toolStripMenuItemRestart.Image = global::MSIAfterburnerRemoteServer.Properties.Resources.server_go;
            this.toolStripMenuItemRestart.Name = "toolStripMenuItemRestart";
            this.toolStripMenuItemRestart.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemRestart.Text = "Restart Server";
            this.toolStripMenuItemRestart.ToolTipText = "Restart HTTP Listener to apply IP address and/or port changes";
            this.toolStripMenuItemRestart.Click += new System.EventHandler(this.toolStripMenuItemRestart_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(149, 6);
            // 
            // toolStripMenuItemAbout
            // 
            this.toolStripMenuItemAbout.Image = global::MSIAfterburnerRemoteServer.Properties.Resources.info;
            this.toolStripMenuItemAbout.Name = "toolStripMenuItemAbout";
            this.toolStripMenuItemAbout.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemAbout.Text = "About";
            this.toolStripMenuItemAbout.Click += new System.EventHandler(this.toolStripMenuItemAbout_Click);
            // 
            // toolStripMenuItemExit
            // 
            this.toolStripMenuItemExit.Image = global::MSIAfterburnerRemoteServer.Properties.Resources.door_in;
            this.toolStripMenuItemExit.Name = "toolStripMenuItemExit";
            this.toolStripMenuItemExit.Size = new System.Drawing.Size(152, 22);
            this.toolStripMenuItemExit.Text = "Exit";
            this.toolStripMenuItemExit.ToolTipText = "Stop HTTP Listener and exit MSI Afterburner Remote Server";
            this.toolStripMenuItemExit.Click += new System.EventHandler(this.toolStripMenuItemExit_Click);
            // 
            // MSIAfterburnerRemoteServer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MSIAfterburnerRemoteServer";
            this.Opacity = 0;
            this.ShowInTaskbar = false;
            this.Text = "MSI Afterburner Remote Server";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
