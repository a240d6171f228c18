/*
 * Runs the whole tray helper through Helper.Run for each test: the steps drive it from another
 * thread through UI, Click and Dialog, and captures arrive through Program.HandOver as a capture
 * path, a preference folder and a package folder, or as "close". Network writes accounts and buddy
 * lists to a temp folder named by ACC_NETWORK, SetState changes a user's presence in the middle of
 * a test, and delivered files are checked under that folder's inbox. The transfer window's rows
 * are compared as one string built by Rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;
using TrayApplication;
using TrayApplication.API;
using TrayApplication.FormObjects;
using static Tests.Helper;

namespace Tests
{
	/// <summary>
	/// The tray helper's jobs, each run through Program.Main and a hand-over over its pipe.
	/// </summary>
	[TestFixture]
	public class TrayJobsTests
	{
		/// <summary>
		/// Waits for a visible log-in dialog, then fills it and clicks on the helper's thread,
		/// where its controls belong.
		/// </summary>
		private static void SignOn(string user, string password)
		{
			LogIn dialog = Dialog<LogIn>();
			UI(() =>
			{
				Find<TextBox>(dialog, "txt_ScreenName").Text = user;
				Find<TextBox>(dialog, "txt_Password").Text = password;
				Find<Button>(dialog, "btn_SignOn").PerformClick();
			});
		}

		/// <summary>
		/// Nodes.Find matches node keys, so each buddy node's key must be the screen name; a
		/// missing name throws before anything is sent.
		/// </summary>
		private static void Send(BuddySelector picker, params string[] names)
		{
			UI(() =>
			{
				TreeViewMultipleSelect tree = Find<TreeViewMultipleSelect>(picker, "tv_BuddyList");
				// The whole selection is set at once so that both recipients go in one send.
				tree.SelectedNodes = new System.Collections.ArrayList(names.Select(n => tree.Nodes.Find(n, true)[0]).ToArray());
				Find<Button>(picker, "btn_Send").PerformClick();
			});
		}

		private static string Rows()
		{
			return UI(() => string.Join("|", Program.FrmTransferManager.pnl_Container.Controls.Cast<Control>().Select(row =>
				Field<Label>(row, "lbl_User").Text + " " + Field<Label>(row, "lbl_Status").Text + " " + Field<Label>(row, "lbl_Error").Text
				+ (((FileTransferControl)row).lnk_resend.Visible ? " resend" : "") + " @" + row.Top)));
		}

		/// <summary>
		/// Called only inside UI or Click, so the menu is read on the helper's thread.
		/// </summary>
		private static ToolStripItem MenuItem(string text)
		{
			return Field<NotifyIcon>(Program.FrmTransferManager, "trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
		}

		private static void RememberMe(string prefs)
		{
			// Stored credentials make the helper sign on by itself, so these tests go straight to
			// the buddy picker without a log-in dialog.
			new AolIMSettings { PreferenceDirectory = prefs, RememberMe = true, UserName = "me", Password = "secret" }.WriteXmlSettings();
		}

		[Test]
		public void BareStartShowsTheTrayMenuAndTheWindowOnlyHides()
		{
			Run(() =>
			{
				TransferManager manager = Program.FrmTransferManager;
				// The two empty texts are menu separators.
				Assert.AreEqual("Show Transfers,,Options...,Help,,Exit", UI(() => string.Join(",", Field<NotifyIcon>(manager, "trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text))));
				Assert.IsFalse(UI(() => manager.Visible));
				UI(() => MenuItem("Show Transfers").PerformClick());
				Assert.IsTrue(UI(() => manager.Visible));
				UI(() => Find<Button>(manager, "btn_close").PerformClick());
				// The close button is expected to hide the window, not dispose it, so the tray
				// icon can show it again.
				Assert.IsFalse(UI(() => manager.Visible || manager.IsDisposed));
				// The double-click handler is called with null arguments, so it must not depend on
				// them.
				UI(() => Invoke(manager, "trayIcon_MouseDoubleClick", null, null));
				Assert.IsTrue(UI(() => manager.Visible));
			});
		}

		[Test]
		public void HandedOverCaptureIsSentToTwoContactsAndExitAsksFirst()
		{
			string network = Network(), prefs = NewFolder();
			string capture = Capture(prefs, "SnagItCapture0.png");
			Run(() =>
			{
				Assert.IsTrue(Program.HandOver(new[] { capture, prefs, Package }, 5000));
				SignOn("me", "secret");
				BuddySelector picker = Dialog<BuddySelector>();
				// Image indexes follow presence: online 0, away 1, idle 3, no account 4; dave, who
				// is offline, is expected not to be listed at all.
				Assert.AreEqual("Friends: alice0 bob1 ghost4|Work: carol3", UI(() => string.Join("|", Find<TreeView>(picker, "tv_BuddyList").Nodes.Cast<TreeNode>().Select(g =>
					g.Text + ":" + string.Concat(g.Nodes.Cast<TreeNode>().Select(n => " " + n.Text + n.ImageIndex))))));
				Send(picker, "alice", "carol");
				// Each recipient gets a row, 53 pixels below the one before.
				Wait(() => Rows() == "alice Completed  @0|carol Completed  @53");
				foreach (string user in new[] { "alice", "carol" })
					CollectionAssert.AreEqual(File.ReadAllBytes(capture), File.ReadAllBytes(Path.Combine(network, "inbox", user, "SnagItCapture0.png")));
				// Exit opens a modal question, so the click is posted unwaited; answering Yes ends
				// the helper, and the capture is then expected to be gone.
				Click(() => MenuItem("Exit").PerformClick());
				Form question = Dialog<Form>("AIM Output Accessory");
				UI(() => question.DialogResult = DialogResult.Yes);
			});
			Assert.IsFalse(File.Exists(capture));
		}

		[Test]
		public void WrongPasswordBringsTheLogInBackWithItsError()
		{
			Network();
			string prefs = NewFolder();
			Run(() =>
			{
				Program.HandOver(new[] { Capture(prefs, "SnagItCapture0.png"), prefs, Package }, 5000);
				SignOn("me", "wrong");
				// The log-in dialog comes back with its error label visible, and the same dialog
				// type then accepts the right password.
				Wait(() => Application.OpenForms.OfType<LogIn>().Any(d => d.Visible && Field<Label>(d, "lbl_Error").Visible));
				SignOn("me", "secret");
				BuddySelector picker = Dialog<BuddySelector>();
				Assert.AreEqual("Logged in as: me", UI(() => Field<Label>(picker, "lbl_LogIn").Text));
				UI(() => picker.Close());
			});
		}

		[Test]
		public void OfflineAndUnknownRecipientsFailResendAndRemoveWork()
		{
			string network = Network(), prefs = NewFolder();
			RememberMe(prefs);
			Run(() =>
			{
				Program.HandOver(new[] { Capture(prefs, "SnagItCapture3.png"), prefs, Package }, 5000);
				BuddySelector picker = Dialog<BuddySelector>();
				// alice goes offline only after the picker has listed her as online, so the
				// failure comes from the send itself.
				SetState(network, "alice", "offline");
				Send(picker, "alice", "ghost");
				// ghost's row shows no resend link, while alice's does.
				Wait(() => Rows() == "alice Error The specified buddy is not online. resend @0|ghost Error User is not capable of receiving files. @53");
				SetState(network, "alice", "online");
				FileTransferControl first = UI(() => (FileTransferControl)Program.FrmTransferManager.pnl_Container.Controls[0]);
				UI(() => ClickLink(first.lnk_resend));
				// The resend reuses alice's row at @0 rather than adding a new one.
				Wait(() => Rows() == "alice Completed  @0|ghost Error User is not capable of receiving files. @53");
				Assert.IsTrue(File.Exists(Path.Combine(network, "inbox", "alice", "SnagItCapture3.png")));
				UI(() => ClickLink(Field<LinkLabel>(first, "lnk_remove")));
				// Removing the first row moves ghost's row up to @0.
				Assert.AreEqual("ghost Error User is not capable of receiving files. @0", Rows());
				// A resend whose row is removed before the sign-on completes leaves no resend pending.
				Program.HandOver(new[] { Capture(prefs, "SnagItCapture4.png"), prefs, Package }, 5000);
				picker = Dialog<BuddySelector>();
				SetState(network, "alice", "offline");
				Send(picker, "alice");
				// The new alice row sits below ghost's, at @53.
				Wait(() => Rows().EndsWith("alice Error The specified buddy is not online. resend @53"));
				UI(() => Program.FrmTransferManager.AIMApi.LogOut());
				Wait(() => !Program.FrmTransferManager.AIMApi.IsLoggedIn);
				FileTransferControl second = UI(() => (FileTransferControl)Program.FrmTransferManager.pnl_Container.Controls[1]);
				// Both clicks go in one call, so the remove runs before the sign-on started by the
				// resend can complete.
				UI(() => { ClickLink(second.lnk_resend); ClickLink(Field<LinkLabel>(second, "lnk_remove")); });
				Wait(() => Program.FrmTransferManager.AIMApi.IsLoggedIn);
				// A further hand-over must still reach a fresh picker once the sign-on has
				// finished.
				Program.HandOver(new[] { Capture(prefs, "SnagItCapture5.png"), prefs, Package }, 5000);
				BuddySelector next = Dialog<BuddySelector>();
				UI(() => next.Close());
			});
		}

		[Test]
		public void OptionsFromTheTrayMenuWriteTheSettingsFile()
		{
			string prefs = NewFolder();
			Run(() =>
			{
				// No hand-over sets the preference folder, so it is set on the helper's thread
				// before the Options dialog is opened.
				UI(() => Program.FrmTransferManager.Settings.PreferenceDirectory = prefs);
				Click(() => MenuItem("Options...").PerformClick());
				Options options = Dialog<Options>();
				UI(() =>
				{
					Find<CheckBox>(options, "chk_RememberMe").Checked = true;
					Find<NumericUpDown>(options, "num_ImageNumber").Value = 7;
					Find<Button>(options, "btn_OK").PerformClick();
				});
			});
			// Read back after the helper has ended, from the file the OK button wrote.
			AolIMSettings stored = new AolIMSettings { PreferenceDirectory = prefs };
			stored.ReadXmlSettings();
			Assert.IsTrue(stored.RememberMe);
			Assert.AreEqual(7, stored.ImageNumber);
		}

		[Test]
		public void HelpNeedsASendFirstThenAsksTheViewer()
		{
			Network();
			string prefs = NewFolder();
			RememberMe(prefs);
			Run(() =>
			{
				// Before any hand-over the helper has no package folder, so Help shows an error
				// dialog instead of the viewer.
				Click(() => MenuItem("Help").PerformClick());
				Form error = Dialog<Form>("AIM Output Accessory Error");
				UI(() => error.DialogResult = DialogResult.OK);
				Program.HandOver(new[] { Capture(prefs, "SnagItCapture0.png"), prefs, Package }, 5000);
				BuddySelector picker = Dialog<BuddySelector>();
				UI(() => picker.Close());
				string shown = NativeOutput(() => UI(() => Find<Button>(Program.FrmTransferManager, "btn_Help").PerformClick()));
				// Package already ends in a slash, so the expected path holds two of them.
				StringAssert.Contains("HtmlHelp: showing " + Package + "/AIMOutputHelp.chm", shown);
			});
		}

		[Test]
		public void CloseHandOverEndsTheHelperAndDeletesCaptures()
		{
			string prefs = NewFolder();
			string capture = Capture(prefs, "SnagItCapture0.png");
			Run(() =>
			{
				UI(() => Program.FrmTransferManager.Settings.PreferenceDirectory = prefs);
				// HandOver returns true once the helper accepts the message; the close is expected
				// to delete captures in the preference folder that was set above.
				Assert.IsTrue(Program.HandOver(new[] { "close" }, 5000));
			});
			Assert.IsFalse(File.Exists(capture));
		}

		[Test]
		public void CancellingTheFirstLogInEndsTheHelper()
		{
			Network();
			string prefs = NewFolder();
			string capture = Capture(prefs, "SnagItCapture0.png");
			Run(() =>
			{
				LogIn dialog = Dialog<LogIn>();
				UI(() => Find<Button>(dialog, "btn_Cancel").PerformClick());
			}, capture, prefs, Package);
			Assert.IsFalse(File.Exists(capture));
		}
	}
}
