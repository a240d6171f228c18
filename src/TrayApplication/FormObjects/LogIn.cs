/*
 * A fixed dialog that fills in the saved screen name and Remember me setting from the transfer
 * manager's settings, then starts a sign-on with what was typed. ShowError lets a caller show the
 * failure line when the dialog is opened again. A close that is not OK clears the manager's
 * ProcessingLogIn flag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TrayApplication.API;

namespace TrayApplication.FormObjects
{
	/// <summary>
	/// Asks for the screen name and password and starts the sign-on. Any close without OK
	/// abandons the login and deletes the capture it was opened for, if any.
	/// </summary>
	public class LogIn : Form
	{
		private IContainer components;

		private Label lbl_Error;

		private Label lbl_ScreenName;

		private TextBox txt_ScreenName;

		private Label lbl_Password;

		private TextBox txt_Password;

		private CheckBox chk_RememberMe;

		private Button btn_SignOn;

		private Button btn_Cancel;

		private AimApi _api;

		private string _fileLocation;

		public bool RememberMe
		{
			get
			{
				return chk_RememberMe.Checked;
			}
			set
			{
				chk_RememberMe.Checked = value;
			}
		}

		public bool ShowError
		{
			set
			{
				lbl_Error.Visible = value;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			lbl_Error = new Label();
			lbl_ScreenName = new Label();
			txt_ScreenName = new TextBox();
			lbl_Password = new Label();
			txt_Password = new TextBox();
			chk_RememberMe = new CheckBox();
			btn_SignOn = new Button();
			btn_Cancel = new Button();
			SuspendLayout();
			lbl_Error.ForeColor = Color.Red;
			lbl_Error.Location = new Point(9, 7);
			lbl_Error.Size = new Size(220, 28);
			lbl_Error.Text = "Sign on failed. Please check your screen name and password.";
			lbl_Error.Visible = false;
			lbl_ScreenName.AutoSize = true;
			lbl_ScreenName.Location = new Point(9, 40);
			lbl_ScreenName.Text = "Screen Name:";
			txt_ScreenName.Location = new Point(12, 56);
			txt_ScreenName.Name = "txt_ScreenName";
			txt_ScreenName.Size = new Size(216, 20);
			txt_ScreenName.TabIndex = 0;
			lbl_Password.AutoSize = true;
			lbl_Password.Location = new Point(9, 83);
			lbl_Password.Text = "Password:";
			txt_Password.Location = new Point(12, 99);
			txt_Password.Name = "txt_Password";
			txt_Password.PasswordChar = '*';
			txt_Password.Size = new Size(216, 20);
			txt_Password.TabIndex = 1;
			chk_RememberMe.AutoSize = true;
			chk_RememberMe.Location = new Point(12, 126);
			chk_RememberMe.Name = "chk_RememberMe";
			chk_RememberMe.TabIndex = 2;
			chk_RememberMe.Text = "Remember me";
			btn_SignOn.Location = new Point(103, 154);
			btn_SignOn.Name = "btn_SignOn";
			btn_SignOn.Size = new Size(61, 23);
			btn_SignOn.TabIndex = 3;
			btn_SignOn.Text = "Sign On";
			btn_SignOn.Click += new EventHandler(btn_SignOn_Click);
			btn_Cancel.DialogResult = DialogResult.Cancel;
			btn_Cancel.Location = new Point(167, 154);
			btn_Cancel.Name = "btn_Cancel";
			btn_Cancel.Size = new Size(61, 23);
			btn_Cancel.TabIndex = 4;
			btn_Cancel.Text = "Cancel";
			AcceptButton = btn_SignOn;
			CancelButton = btn_Cancel;
			ClientSize = new Size(239, 186);
			Controls.Add(lbl_Error);
			Controls.Add(lbl_ScreenName);
			Controls.Add(txt_ScreenName);
			Controls.Add(lbl_Password);
			Controls.Add(txt_Password);
			Controls.Add(chk_RememberMe);
			Controls.Add(btn_SignOn);
			Controls.Add(btn_Cancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "LogIn";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "AIM Sign On";
			FormClosed += new FormClosedEventHandler(LogIn_FormClosed);
			ResumeLayout(false);
			PerformLayout();
		}

		public LogIn(AimApi Api) : this(Api, null)
		{
		}

		public LogIn(AimApi Api, string fileLocation)
		{
			InitializeComponent();
			_api = Api;
			_fileLocation = fileLocation;
			// This reads the manager's settings, so Program.FrmTransferManager must be set before
			// this form is created.
			txt_ScreenName.Text = Program.FrmTransferManager.Settings.UserName;
			chk_RememberMe.Checked = Program.FrmTransferManager.Settings.RememberMe;
		}

		private void btn_SignOn_Click(object sender, EventArgs e)
		{
			// The result of the sign-on comes later, through the session's events.
			_api.LogIn(txt_ScreenName.Text, txt_Password.Text);
			// This is set before Close so that the FormClosed handler sees OK and leaves the flag
			// and the file alone.
			DialogResult = DialogResult.OK;
			Close();
		}

		private void LogIn_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Cancel, the Escape key and the close box all abandon the login.
			if (DialogResult.OK != DialogResult)
			{
				Program.FrmTransferManager.ProcessingLogIn = false;
				// With the one-argument constructor the location is null, and no file is deleted.
				if (!string.IsNullOrEmpty(_fileLocation))
				{
					File.Delete(_fileLocation);
				}
			}
		}
	}
}
