/*
 * Runs as a tray window that takes file-send requests, gets the user signed in through AimApi, and
 * lists each transfer as a 53-pixel row in pnl_Container. SendFile and ResendTransfer store the
 * pending file in fields, and for a resend also the target and the old session. They then either
 * call LogInCallBack at once when already logged in or start a login, guarded by _processingLogIn.
 * LogInCallBack, which is also given to AimApi as its callback, then opens the contact picker or
 * resends. Other code reports progress and status to a row by its transfer session, and closing
 * the window only hides it unless _close was set first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AccCoreLib;
using TrayApplication.API;
using TrayApplication.FormObjects;

namespace TrayApplication
{
    public class TransferManager : Form
    {
        public delegate void SendFileDelegate(string FilePath, string SettingsPath, string DirectoryPath);

        private const int WM_COPYDATA = 74;

        [DllImport("hhctrl.ocx", SetLastError = true, EntryPoint = "HtmlHelp")]
        private static extern IntPtr HtmlHelp(IntPtr hWndCaller, string helpFile, uint command, int data);

        private IContainer components;

        private ContextMenuStrip contextMenuStrip1;

        private NotifyIcon trayIcon;

        private ToolStripMenuItem showTransfersToolStripMenuItem;

        private ToolStripMenuItem exitToolStripMenuItem;

        public Panel pnl_Container;

        /// <summary>
        /// Set to true only just before Close() when the program should really quit. While it is
        /// false, FormClosing turns every close into a hide.
        /// </summary>
        private bool _close;

        private AimApi _aimApi;

        private AolIMSettings _settings;

        private string _fileLocation;

        private string _dirPath;

        private string _name;

        /// <summary>
        /// Non-null from ResendTransfer until the next LogInCallBack. It marks a pending resend and
        /// identifies the row whose session gets replaced.
        /// </summary>
        private IAccFileXferSession _fileSession;

        private ToolStripMenuItem HelpToolStripMenuItem;

        private ToolStripSeparator toolStripSeparator2;

        private ToolStripSeparator toolStripSeparator1;

        private ToolStripMenuItem optionsToolStripMenuItem;

        private Button btn_close;

        private Button btn_Help;

        /// <summary>
        /// Set when a login starts and cleared only by LogInCallBack. While it is set, SendFile and
        /// ResendTransfer refuse new requests.
        /// </summary>
        private bool _processingLogIn;

        public LogIn logInDialog;

        public AimApi AIMApi
        {
            get
            {
                return _aimApi;
            }
            set
            {
                _aimApi = value;
            }
        }

        public AolIMSettings Settings
        {
            get
            {
                return _settings;
            }
            set
            {
                _settings = value;
            }
        }

        public bool ProcessingLogIn
        {
            get
            {
                return _processingLogIn;
            }
            set
            {
                _processingLogIn = value;
            }
        }

        public bool CloseFrm
        {
            get
            {
                return _close;
            }
            set
            {
                _close = value;
            }
        }

        public TransferManager()
        {
            InitializeComponent();
            _settings = new AolIMSettings();
            // LogInCallBack is given to AimApi here as its callback, and this form also calls it
            // directly when already signed in.
            _aimApi = new AimApi(_settings, LogInCallBack);
        }

        private void trayIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Setting TopMost on and then off around Show brings the window to the front without
            // leaving it always on top.
            TopMost = true;
            Show();
            TopMost = false;
            WindowState = FormWindowState.Normal;
        }

        private void showTransfersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            TopMost = true;
            Show();
            TopMost = false;
            WindowState = FormWindowState.Normal;
        }

        private void TransferManager_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_close)
            {
                Hide();
                e.Cancel = true;
            }
            else
            {
                // On a real exit, PNG files in the preference directory are deleted. This is
                // skipped while the directory is an empty string.
                if (_settings.PreferenceDirectory != "")
                {
                    foreach (string file in Directory.GetFiles(_settings.PreferenceDirectory, "*.png"))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        private void optionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Options dialog = new Options(_settings);
            Show();
            dialog.ShowDialog();
            dialog.Dispose();
        }

        private void HelpToolStripMenuItem_Click(object sender, EventArgs e)
        {
            IntPtr handle = Handle;
            // _dirPath is set only by SendFile, so help is unavailable until a send request has
            // arrived.
            if (!string.IsNullOrEmpty(_dirPath))
            {
                // Command 0 asks HTML Help to display the file's default topic.
                HtmlHelp(handle, _dirPath + "\\AIMOutputHelp.chm", 0, 0);
            }
            else
            {
                MessageBox.Show("Unable to locate the help file.", "AIM Output Accessory Error");
            }
        }

        private void btn_close_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btn_Help_Click(object sender, EventArgs e)
        {
            HelpToolStripMenuItem_Click(sender, e);
        }

        public void AddFileTransfer(string UserName, string FileLocation, IAccFileXferSession FileSession)
        {
            // The scroll position is reset first because child positions in an auto-scrolling
            // panel are relative to the current scroll offset. Scrolled to the top, 53 × count is
            // an absolute position, so with three rows present the new row goes at 159.
            pnl_Container.AutoScrollPosition = new Point(0, 0);
            FileTransferControl newControl = new FileTransferControl(UserName, FileLocation, FileSession);
            int rowHeight = 53;
            int count = pnl_Container.Controls.Count;
            newControl.Top = rowHeight * count;
            pnl_Container.Controls.Add(newControl);
        }

        public void UpdateTransferProgress(IAccFileXferSession FileSession, int Value)
        {
            // Rows are matched by session reference, and every matching row is updated, not only
            // the first.
            foreach (FileTransferControl row in pnl_Container.Controls)
            {
                if (row.FileSession != FileSession)
                {
                    continue;
                }
                row.UpdateProgressBar(Value);
            }
        }


        public void AddBadFileTransfer(string UserName, string FileLocation, FileTransferControl.TransferStatus Status, string ErrorMessage)
        {
            pnl_Container.AutoScrollPosition = new Point(0, 0);
            // A failed send gets a row with no session, so updates matched by session never reach
            // it, and its resend link is hidden.
            FileTransferControl newControl = new FileTransferControl(UserName, FileLocation, null);
            int rowHeight = 53;
            int count = pnl_Container.Controls.Count;
            newControl.Top = rowHeight * count;
            newControl.UpdateStatus(Status);
            newControl.SetErrorMessage(ErrorMessage);
            newControl.lnk_resend.Visible = false;
            pnl_Container.Controls.Add(newControl);
        }

        public void UpdateTransferStatus(IAccSecondarySession FileSession, FileTransferControl.TransferStatus Status, string ErrorMessage)
        {
            foreach (FileTransferControl row in pnl_Container.Controls)
            {
                if (row.FileSession != FileSession)
                {
                    continue;
                }
                row.UpdateStatus(Status);
                row.SetErrorMessage(ErrorMessage);
            }
        }

        public void RemoveTransfer(FileTransferControl FileTransferCont)
        {
            // Rows after the removed one move up by one row height so the list stays packed. For
            // example, removing index 1 of four rows moves the rows at 106 and 159 to 53 and 106.
            // A control that is not in the panel is ignored.
            int index = pnl_Container.Controls.IndexOf(FileTransferCont);
            if (index >= 0)
            {
                for (int i = index + 1; i < pnl_Container.Controls.Count; i++)
                {
                    Control item = pnl_Container.Controls[i];
                    item.Top = item.Top - 53;
                }
                pnl_Container.Controls.RemoveAt(index);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Confirmation is asked only when transfers are listed, and any answer other than No
            // goes ahead with the exit.
            if (pnl_Container.Controls.Count == 0 || MessageBox.Show("Closing the AIM output accessory program will cause you to lose all of your transfers. Do you want to continue?", "AIM Output Accessory", MessageBoxButtons.YesNo) != DialogResult.No)
            {
                _close = true;
                Close();
            }
        }

        public void SendFile(string FilePath, string SettingsPath, string DirectoryPath)
        {
            _fileLocation = FilePath;
            _dirPath = DirectoryPath;
            _settings.PreferenceDirectory = SettingsPath;
            // Settings are reloaded from the given directory on every request, so the RememberMe
            // check below sees the stored choice.
            _settings.ReadXmlSettings();
            if (!_processingLogIn)
            {
                if (_aimApi.IsLoggedIn)
                {
                    LogInCallBack();
                }
                else
                {
                    _processingLogIn = true;
                    // A silent login is tried only when the user chose to be remembered. If it is
                    // skipped or fails, the login dialog is shown instead.
                    if (!_settings.RememberMe || !_aimApi.LogIn())
                    {
                        LogIn logIn = new LogIn(_aimApi, _fileLocation);
                        logInDialog = logIn;
                        if (_settings.RememberMe)
                        {
                            logIn.RememberMe = true;
                        }
                        Show();
                        DialogResult dialogResult = logIn.ShowDialog();
                        // Cancelling with no transfers listed quits the program. Otherwise a
                        // changed RememberMe choice is saved, but only when the dialog was not
                        // cancelled.
                        if (dialogResult != DialogResult.Cancel || pnl_Container.Controls.Count != 0)
                        {
                            if (_settings.RememberMe != logIn.RememberMe && dialogResult != DialogResult.Cancel)
                            {
                                _settings.RememberMe = logIn.RememberMe;
                                _settings.WriteXmlSettings();
                            }
                        }
                        else
                        {
                            _close = true;
                            Close();
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("Unable to send the file since you are in the processing of logging in.", "AIM Output Accessory Error");
            }
        }

        /// <summary>
        /// Shows the login dialog again with its error displayed and no file attached, using the
        /// same cancel and RememberMe rules as SendFile.
        /// </summary>
        public void RetryLogin()
        {
            LogIn logIn = new LogIn(_aimApi)
            {
                ShowError = true
            };
            Show();
            DialogResult dialogResult = logIn.ShowDialog();
            if (dialogResult != DialogResult.Cancel || pnl_Container.Controls.Count != 0)
            {
                if (_settings.RememberMe != logIn.RememberMe && dialogResult != DialogResult.Cancel)
                {
                    _settings.RememberMe = logIn.RememberMe;
                    _settings.WriteXmlSettings();
                }
            }
            else
            {
                _close = true;
                Close();
            }
        }

        /// <summary>
        /// With a pending resend, this sends the file again to the stored name and puts the new
        /// session into the row that held the old one, so later updates by session reach that row.
        /// Otherwise it opens the contact picker for the stored file, with _dirPath as the folder
        /// it loads its icons from.
        /// </summary>
        private void LogInCallBack()
        {
            _processingLogIn = false;
            if (_fileSession != null)
            {
                IAccFileXferSession fileSession = null;
                _aimApi.SendFile(_name, _fileLocation, ref fileSession);
                foreach (FileTransferControl row in pnl_Container.Controls)
                {
                    if (row.FileSession != _fileSession)
                    {
                        continue;
                    }
                    row.UpdateFileSession(fileSession);
                    break;
                }
                // Clearing the pending session, even when its row was removed meanwhile, makes the
                // next login callback open the picker instead of resending.
                _fileSession = null;
            }
            else
            {
                TopMost = true;
                BuddySelector buddySelector = new BuddySelector(_aimApi, _fileLocation, _dirPath);
                Show();
                TopMost = false;
                buddySelector.ShowDialog();
            }
        }

        /// <summary>
        /// Returns false only when a login is already under way. True means the request was taken,
        /// not that the file was sent.
        /// </summary>
        public bool ResendTransfer(string Name, string FileLocation, IAccFileXferSession Session)
        {
            if (!_processingLogIn)
            {
                _fileSession = Session;
                _name = Name;
                _fileLocation = FileLocation;
                if (_aimApi.IsLoggedIn)
                {
                    LogInCallBack();
                }
                else
                {
                    _processingLogIn = true;
                    // Unlike SendFile, a silent login is tried whenever a user name is stored, and
                    // cancelling the dialog never quits the program.
                    if (_settings.UserName == "" || !_aimApi.LogIn())
                    {
                        LogIn logIn = new LogIn(_aimApi);
                        Show();
                        DialogResult dialogResult = logIn.ShowDialog();
                        if (_settings.RememberMe != logIn.RememberMe && dialogResult != DialogResult.Cancel)
                        {
                            _settings.RememberMe = logIn.RememberMe;
                            _settings.WriteXmlSettings();
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("Unable to resend the file since you are in the processing of logging in.", "AIM Output Accessory Error");
                return false;
            }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
                // Mono's NotifyIcon does not join the container it is given, so it is taken down
                // here; left to its finalizer, it hangs or crashes the exit.
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The tray icon is made visible here, so it shows in the tray as soon as the form is
        /// built, even while the window stays hidden.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TransferManager));
            contextMenuStrip1 = new ContextMenuStrip(components);
            showTransfersToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            optionsToolStripMenuItem = new ToolStripMenuItem();
            HelpToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            exitToolStripMenuItem = new ToolStripMenuItem();
            trayIcon = new NotifyIcon(components);
            pnl_Container = new Panel();
            btn_close = new Button();
            btn_Help = new Button();
            contextMenuStrip1.SuspendLayout();
            SuspendLayout();
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { showTransfersToolStripMenuItem, toolStripSeparator2, optionsToolStripMenuItem, HelpToolStripMenuItem, toolStripSeparator1, exitToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(161, 104);
            showTransfersToolStripMenuItem.Name = "showTransfersToolStripMenuItem";
            showTransfersToolStripMenuItem.Size = new Size(160, 22);
            showTransfersToolStripMenuItem.Text = "Show Transfers";
            showTransfersToolStripMenuItem.Click += showTransfersToolStripMenuItem_Click;
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(157, 6);
            optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            optionsToolStripMenuItem.Size = new Size(160, 22);
            optionsToolStripMenuItem.Text = "Options...";
            optionsToolStripMenuItem.Click += optionsToolStripMenuItem_Click;
            HelpToolStripMenuItem.Name = "HelpToolStripMenuItem";
            HelpToolStripMenuItem.Size = new Size(160, 22);
            HelpToolStripMenuItem.Text = "Help";
            HelpToolStripMenuItem.Click += HelpToolStripMenuItem_Click;
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(157, 6);
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Size = new Size(160, 22);
            exitToolStripMenuItem.Text = "Exit";
            exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
            trayIcon.ContextMenuStrip = contextMenuStrip1;
            trayIcon.Icon = (Icon)resources.GetObject("trayIcon.Icon");
            trayIcon.Text = "SnagIt AIM Transfer Manager";
            trayIcon.Visible = true;
            trayIcon.MouseDoubleClick += trayIcon_MouseDoubleClick;
            pnl_Container.AutoScroll = true;
            pnl_Container.BackColor = Color.White;
            pnl_Container.Location = new Point(-1, -1);
            pnl_Container.Name = "pnl_Container";
            pnl_Container.Size = new Size(350, 269);
            pnl_Container.TabIndex = 1;
            btn_close.Location = new Point(186, 274);
            btn_close.Name = "btn_close";
            btn_close.Size = new Size(75, 23);
            btn_close.TabIndex = 2;
            btn_close.Text = "Close";
            btn_close.UseVisualStyleBackColor = true;
            btn_close.Click += btn_close_Click;
            btn_Help.Location = new Point(264, 274);
            btn_Help.Name = "btn_Help";
            btn_Help.Size = new Size(75, 23);
            btn_Help.TabIndex = 3;
            btn_Help.Text = "Help";
            btn_Help.UseVisualStyleBackColor = true;
            btn_Help.Click += btn_Help_Click;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(348, 304);
            Controls.Add(btn_Help);
            Controls.Add(btn_close);
            Controls.Add(pnl_Container);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "TransferManager";
            Text = "AIM Transfer Manager";
            FormClosing += new FormClosingEventHandler(TransferManager_FormClosing);
            contextMenuStrip1.ResumeLayout(false);
            ResumeLayout(false);
        }

    }
}
