/*
 * Shows a modal picker of the signed-in user's online contacts, grouped under their groups, and
 * sends one prepared file to each contact chosen. On load it asks the AimApi for groups and then
 * buddies, builds one top-level node per group and one child node per non-offline buddy in that
 * group, and picks an icon for each status. Send calls AimApi.SendFile once per selected contact
 * and closes with OK. Any other close deletes the file, so the file belongs to this dialog until
 * it is sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TrayApplication.API;

namespace TrayApplication.FormObjects
{
    public class BuddySelector : Form
    {
		private IContainer components;

		private TreeViewMultipleSelect tv_BuddyList;

		private Button btn_Send;

		private Button btn_Cancel;

		private Label label1;

		private Label lbl_LogIn;

		private AimApi _api;

		private string _fileLocation;

		private string _packageDir;
		
		private string _userName;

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
			ComponentResourceManager resources = new ComponentResourceManager(typeof(BuddySelector));
			btn_Send = new Button();
			btn_Cancel = new Button();
			label1 = new Label();
			lbl_LogIn = new Label();
			tv_BuddyList = new TreeViewMultipleSelect();
			SuspendLayout();
			btn_Send.Location = new System.Drawing.Point(103, 264);
			btn_Send.Name = "btn_Send";
			btn_Send.Size = new System.Drawing.Size(61, 23);
			btn_Send.TabIndex = 1;
			btn_Send.Text = "Send";
			btn_Send.UseVisualStyleBackColor = true;
			btn_Send.Click += new EventHandler(btn_Send_Click);
			btn_Cancel.DialogResult = DialogResult.Cancel;
			btn_Cancel.Location = new System.Drawing.Point(167, 264);
			btn_Cancel.Name = "btn_Cancel";
			btn_Cancel.Size = new System.Drawing.Size(61, 23);
			btn_Cancel.TabIndex = 2;
			btn_Cancel.Text = "Cancel";
			btn_Cancel.UseVisualStyleBackColor = true;
			btn_Cancel.Click += new EventHandler(btn_Cancel_Click);
			label1.AutoSize = true;
			label1.Location = new System.Drawing.Point(9, 27);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(78, 13);
			label1.TabIndex = 3;
			label1.Text = "AIM Buddy List";
			lbl_LogIn.AutoSize = true;
			lbl_LogIn.Location = new System.Drawing.Point(9, 7);
			lbl_LogIn.Name = "lbl_LogIn";
			lbl_LogIn.Size = new System.Drawing.Size(71, 13);
			lbl_LogIn.TabIndex = 4;
			lbl_LogIn.Text = "Logged in as:";
			tv_BuddyList.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			tv_BuddyList.HideSelection = false;
			tv_BuddyList.ItemHeight = 17;
			tv_BuddyList.Location = new System.Drawing.Point(11, 43);
			tv_BuddyList.Name = "tv_BuddyList";
			tv_BuddyList.SelectedNodes = (System.Collections.ArrayList)resources.GetObject("tv_BuddyList.SelectedNodes");
			tv_BuddyList.Size = new System.Drawing.Size(216, 212);
			tv_BuddyList.TabIndex = 0;
			AcceptButton = btn_Send;
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = btn_Cancel;
			ClientSize = new System.Drawing.Size(239, 296);
			Controls.Add(lbl_LogIn);
			Controls.Add(tv_BuddyList);
			Controls.Add(label1);
			Controls.Add(btn_Cancel);
			Controls.Add(btn_Send);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "BuddySelector";
			ShowIcon = false;
			ShowInTaskbar = false;
			SizeGripStyle = SizeGripStyle.Hide;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Send To";
			Load += new EventHandler(BuddySelector_Load);
			FormClosed += new FormClosedEventHandler(BuddySelector_FormClosed);
			ResumeLayout(false);
			PerformLayout();
		}

		public BuddySelector(AimApi Api, string FileLocation, string PackageDirectory)
		{
			InitializeComponent();
			_api = Api;
			_fileLocation = FileLocation;
			_packageDir = PackageDirectory;
			// The user name is read only once here, so the label does not follow a later change of
			// account.
			_userName = Api.UserName;
			lbl_LogIn.Text = lbl_LogIn.Text + " " + _userName;
		}

		private void BuddySelector_Load(object sender, EventArgs e)
		{
			List<Buddy> buddies;
			ImageList imageList = new ImageList();
			// These images must stay in this order, because the node image indices below are
			// positions in this list. The list keeps its own copies of the icons, and frees them when
			// the dialog closes.
			foreach (string name in new[] { "BuddyOnline.ico", "BuddyAwayMsg.ico", "BuddyOffline.ico", "BuddyIdle.ico", "Unkown.ico", "BuddyGroup.ico" })
			{
				using (Icon icon = new Icon(Path.Combine(_packageDir, name)))
				{
					imageList.Images.Add(icon);
				}
			}
			tv_BuddyList.ImageList = imageList;
			List<string> groups;
			if (!_api.GetGroups(out groups))
			{
				MessageBox.Show("An error occured while trying to retrieve your groups.", "AIM Output Accessory Error");
				Close();
				return;
			}
			if (!_api.GetBuddies(out buddies))
			{
				MessageBox.Show("An error occured while trying to retrieve your contacts.", "AIM Output Accessory Error");
				Close();
				return;
			}
			foreach (string group in groups)
			{
				// Group names serve as both key and text. Buddies are matched to a group by
				// comparing Buddy.Group with the node text, so a buddy whose group is not in this
				// list is never shown.
				tv_BuddyList.Nodes.Add(group, group, 5, 5);
			}
			foreach (TreeNode node in tv_BuddyList.Nodes)
			{
				foreach (Buddy buddy in buddies)
				{
					// Offline buddies are left out, and a status other than the four handled below
					// is skipped without a node.
					if (buddy.Group != node.Text || buddy.Status == AccCoreLib.AccUserState.AccUserState_Offline)
					{
						continue;
					}
					if (buddy.Status == AccCoreLib.AccUserState.AccUserState_Away)
					{
						node.Nodes.Add(buddy.Name, buddy.Name, 1, 1);
					}
					else if (buddy.Status == AccCoreLib.AccUserState.AccUserState_Online)
					{
						node.Nodes.Add(buddy.Name, buddy.Name, 0, 0);
					}
					else if (buddy.Status == AccCoreLib.AccUserState.AccUserState_Idle)
					{
						node.Nodes.Add(buddy.Name, buddy.Name, 3, 3);
					}
					else if (buddy.Status == AccCoreLib.AccUserState.AccUserState_Unknown)
					{
						node.Nodes.Add(buddy.Name, buddy.Name, 4, 4);
					}
				}
				node.Expand();
			}
		}

		private void btn_Send_Click(object sender, EventArgs e)
		{
			bool onlyContacts = true;
			// Buddies sit at level 1 under their group node, so any level-0 group in the selection
			// rejects the whole send. With nothing selected the loop leaves onlyContacts true, so
			// no file is sent, yet the dialog still closes with OK and keeps the file.
			foreach (TreeNode selectedNode in tv_BuddyList.SelectedNodes)
			{
				if (selectedNode.Level == 1)
				{
					continue;
				}
				onlyContacts = false;
				break;
			}
			if (!onlyContacts)
			{
				MessageBox.Show("Please verify you have selected only friends.", "AIM Output Accessory Error");
				return;
			}
			foreach (TreeNode treeNode in tv_BuddyList.SelectedNodes)
			{
				_api.SendFile(treeNode.Text, _fileLocation);
			}
			DialogResult = DialogResult.OK;
			Close();
		}

		private void btn_Cancel_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void BuddySelector_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Any close without OK, such as Cancel, deletes the file passed in. Disposing the
			// image list here releases the icon copies it made at load.
			if (DialogResult.OK != DialogResult)
			{
				File.Delete(_fileLocation);
			}
			tv_BuddyList.ImageList.Dispose();
		}
	}
}
