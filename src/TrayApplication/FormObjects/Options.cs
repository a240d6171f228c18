/*
 * A fixed dialog that copies Remember me and the image number from the given settings object when
 * it opens, and copies them back into that same object on OK before saving.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TrayApplication.API;

namespace TrayApplication.FormObjects
{
	/// <summary>
	/// Edits Remember me and the number of the next capture. OK writes the settings file; Cancel
	/// leaves both the settings and the file as they were.
	/// </summary>
	public class Options : Form
	{
		private IContainer components;

		private CheckBox chk_RememberMe;

		private Label lbl_ImageNumber;

		private NumericUpDown num_ImageNumber;

		private Button btn_OK;

		private Button btn_Cancel;

		private AolIMSettings _settings;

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
			chk_RememberMe = new CheckBox();
			lbl_ImageNumber = new Label();
			num_ImageNumber = new NumericUpDown();
			btn_OK = new Button();
			btn_Cancel = new Button();
			((ISupportInitialize)num_ImageNumber).BeginInit();
			SuspendLayout();
			chk_RememberMe.AutoSize = true;
			chk_RememberMe.Location = new Point(12, 12);
			chk_RememberMe.Name = "chk_RememberMe";
			chk_RememberMe.TabIndex = 0;
			chk_RememberMe.Text = "Remember me";
			lbl_ImageNumber.AutoSize = true;
			lbl_ImageNumber.Location = new Point(9, 42);
			lbl_ImageNumber.Text = "Next capture number:";
			num_ImageNumber.Location = new Point(140, 40);
			num_ImageNumber.Maximum = int.MaxValue;
			num_ImageNumber.Name = "num_ImageNumber";
			num_ImageNumber.Size = new Size(88, 20);
			num_ImageNumber.TabIndex = 1;
			btn_OK.Location = new Point(103, 72);
			btn_OK.Name = "btn_OK";
			btn_OK.Size = new Size(61, 23);
			btn_OK.TabIndex = 2;
			btn_OK.Text = "OK";
			btn_OK.Click += new EventHandler(btn_OK_Click);
			btn_Cancel.DialogResult = DialogResult.Cancel;
			btn_Cancel.Location = new Point(167, 72);
			btn_Cancel.Name = "btn_Cancel";
			btn_Cancel.Size = new Size(61, 23);
			btn_Cancel.TabIndex = 3;
			btn_Cancel.Text = "Cancel";
			AcceptButton = btn_OK;
			CancelButton = btn_Cancel;
			ClientSize = new Size(239, 104);
			Controls.Add(chk_RememberMe);
			Controls.Add(lbl_ImageNumber);
			Controls.Add(num_ImageNumber);
			Controls.Add(btn_OK);
			Controls.Add(btn_Cancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "Options";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "AIM Output Options";
			((ISupportInitialize)num_ImageNumber).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		public Options(AolIMSettings Settings)
		{
			InitializeComponent();
			_settings = Settings;
			chk_RememberMe.Checked = _settings.RememberMe;
			// This runs after InitializeComponent has raised Maximum to int.MaxValue; with the
			// default range of 0 to 100, a saved number above 100 or below 0 would throw here.
			num_ImageNumber.Value = _settings.ImageNumber;
		}

		private void btn_OK_Click(object sender, EventArgs e)
		{
			_settings.RememberMe = chk_RememberMe.Checked;
			// The cast cannot overflow, because the control allows only 0 to int.MaxValue.
			_settings.ImageNumber = (int)num_ImageNumber.Value;
			_settings.WriteXmlSettings();
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
