/*
 * A bordered row that shows one file transfer: the contact's name, the file's name cut from the
 * end of its path, a progress bar, a status label and a red error line. Whenever a session is
 * given, at construction or after a resend, UpdateFileSession puts the row back to zero progress,
 * Initializing and no error. Any positive progress also sets the status to Sending. Both links
 * call the transfer manager held by Program: one passes the name, path and current session to
 * resend, the other passes this row to remove.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AccCoreLib;

namespace TrayApplication
{
	/// <summary>
	/// One 53-pixel row of the transfer manager: the contact, the file, its progress, its status
	/// and the error message, with links to resend a failed transfer and to remove the row.
	/// </summary>
	public class FileTransferControl : UserControl
	{
		public enum TransferStatus
		{
			Initializing,
			Sending,
			Completed,
			Error,
			Rejected
		}

		private IContainer components;

		private Label lbl_User;

		private Label lbl_File;

		private ProgressBar pb_Progress;

		private Label lbl_Status;

		private Label lbl_Error;

		public LinkLabel lnk_resend;

		private LinkLabel lnk_remove;

		private string _userName;

		private string _fileLocation;

		private IAccFileXferSession _fileSession;

		public IAccFileXferSession FileSession
		{
			get
			{
				return _fileSession;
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
			lbl_User = new Label();
			lbl_File = new Label();
			pb_Progress = new ProgressBar();
			lbl_Status = new Label();
			lbl_Error = new Label();
			lnk_resend = new LinkLabel();
			lnk_remove = new LinkLabel();
			SuspendLayout();
			lbl_User.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
			lbl_User.Location = new Point(5, 3);
			lbl_User.Size = new Size(100, 14);
			lbl_File.Location = new Point(105, 3);
			lbl_File.Size = new Size(130, 14);
			lbl_File.AutoEllipsis = true;
			pb_Progress.Location = new Point(5, 20);
			pb_Progress.Size = new Size(230, 12);
			lbl_Status.Location = new Point(240, 19);
			lbl_Status.Size = new Size(85, 14);
			lbl_Error.ForeColor = Color.Red;
			lbl_Error.Location = new Point(5, 36);
			lbl_Error.Size = new Size(320, 14);
			lbl_Error.AutoEllipsis = true;
			lnk_resend.AutoSize = true;
			lnk_resend.Location = new Point(235, 3);
			lnk_resend.Text = "Resend";
			lnk_resend.Visible = false;
			lnk_resend.LinkClicked += new LinkLabelLinkClickedEventHandler(lnk_resend_LinkClicked);
			lnk_remove.AutoSize = true;
			lnk_remove.Location = new Point(280, 3);
			lnk_remove.Text = "Remove";
			lnk_remove.LinkClicked += new LinkLabelLinkClickedEventHandler(lnk_remove_LinkClicked);
			Controls.Add(lbl_User);
			Controls.Add(lbl_File);
			Controls.Add(pb_Progress);
			Controls.Add(lbl_Status);
			Controls.Add(lbl_Error);
			Controls.Add(lnk_resend);
			Controls.Add(lnk_remove);
			BorderStyle = BorderStyle.FixedSingle;
			Name = "FileTransferControl";
			Size = new Size(332, 53);
			ResumeLayout(false);
		}

		public FileTransferControl(string UserName, string FileLocation, IAccFileXferSession FileSession)
		{
			InitializeComponent();
			_userName = UserName;
			_fileLocation = FileLocation;
			lbl_User.Text = UserName;
			// For "C:\dir\pic.png" the last backslash is found and "pic.png" is shown; a path with
			// no separator gives index -1, so the whole path is shown.
			lbl_File.Text = FileLocation.Substring(FileLocation.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
			UpdateFileSession(FileSession);
		}

		/// <summary>
		/// A resend swaps the new session in, and the row starts over.
		/// </summary>
		public void UpdateFileSession(IAccFileXferSession FileSession)
		{
			_fileSession = FileSession;
			UpdateProgressBar(0);
			UpdateStatus(TransferStatus.Initializing);
			SetErrorMessage("");
		}

		public void UpdateProgressBar(int Value)
		{
			// 150 shows as 100 and -5 as 0, because ProgressBar throws for a value outside its
			// default 0 to 100 range.
			pb_Progress.Value = Math.Max(0, Math.Min(100, Value));
			// This tests the raw value, so a value of zero leaves the status as it is, such as
			// Initializing after a reset.
			if (Value > 0)
			{
				UpdateStatus(TransferStatus.Sending);
			}
		}

		public void UpdateStatus(TransferStatus Status)
		{
			lbl_Status.Text = Status.ToString();
			lnk_resend.Visible = Status == TransferStatus.Error || Status == TransferStatus.Rejected;
		}

		public void SetErrorMessage(string ErrorMessage)
		{
			lbl_Error.Text = ErrorMessage;
		}

		private void lnk_resend_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Program.FrmTransferManager.ResendTransfer(_userName, _fileLocation, _fileSession);
		}

		private void lnk_remove_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Program.FrmTransferManager.RemoveTransfer(this);
		}
	}
}
