/*
 * Checks single rules of the tray helper on the test's own thread, without Program.Main: the
 * settings file round trip, how each transfer result maps to a row, where rows move after a
 * removal, and when the buddy picker deletes a capture. Forms here are created and shown directly,
 * so Pump runs Application.DoEvents to let their messages and callbacks through.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AccCoreLib;
using NUnit.Framework;
using TrayApplication;
using TrayApplication.API;
using TrayApplication.FormObjects;
using static Tests.Helper;

namespace Tests
{
	/// <summary>
	/// The rules the tray helper's jobs rest on, run on the test's own thread.
	/// </summary>
	[TestFixture]
	public class RuleTests
	{
		/// <summary>
		/// Each instance is a distinct session object, so a completion can be matched to the row
		/// that was added for it.
		/// </summary>
		private class Transfer : IAccFileXferSession
		{
		}

		/// <summary>
		/// Up to 200 rounds of 20 ms, about 4 s, stopping as soon as done returns true; Pump(()
		/// =&gt; false) always runs the full time.
		/// </summary>
		private static void Pump(Func<bool> done)
		{
			for (int i = 0; i < 200 && !done(); i++)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
		}

		[Test]
		public void SettingsRoundTripKeepsThePasswordOnlyUnderRememberMe()
		{
			string prefs = NewFolder();
			AolIMSettings missing = new AolIMSettings { PreferenceDirectory = prefs };
			missing.ReadXmlSettings();
			// With no settings file the expected values are 0, False and two empty strings, which
			// is why the expected text ends in two spaces.
			Assert.AreEqual("0 False  ", missing.ImageNumber + " " + missing.RememberMe + " " + missing.UserName + " " + missing.Password);
			foreach (bool remember in new[] { true, false })
			{
				new AolIMSettings { PreferenceDirectory = prefs, ImageNumber = 4, RememberMe = remember, UserName = "me", Password = "secret" }.WriteXmlSettings();
				AolIMSettings read = new AolIMSettings { PreferenceDirectory = prefs };
				read.ReadXmlSettings();
				// With RememberMe false the user name survives the round trip but the password
				// reads back empty.
				Assert.AreEqual("4 " + remember + " me " + (remember ? "secret" : ""), read.ImageNumber + " " + read.RememberMe + " " + read.UserName + " " + read.Password);
			}
		}

		[Test]
		public void TransferResultsMapToRowStatusAndMessage()
		{
			Program.FrmTransferManager = new TransferManager();
			Program.FrmTransferManager.Show();
			var cases = new[]
			{
				new { Result = AccResult.ACC_S_FILEXFER_COMPLETE, Row = "Completed " },
				new { Result = AccResult.ACCERR_FILEXFER_CANCELED, Row = "Completed " },
				new { Result = AccResult.ACCERR_FILEXFER_BUDDYDECLINED, Row = "Rejected The specified buddy rejected the invitation. resend" },
				new { Result = AccResult.ACCERR_FILEXFER_TOOBIG, Row = "Error The file being sent is larger than AIM allows. resend" },
				new { Result = AccResult.ACCERR_SIGNON_FAILED, Row = "Error The file transfer could not be completed because of an error.\nPlease try again. If this error continues please consult support. resend" },
			};
			foreach (var c in cases)
			{
				Transfer transfer = new Transfer();
				Program.FrmTransferManager.AddFileTransfer("alice", "/tmp/a.png", transfer);
				// Calls the private completion handler directly with the session and the result;
				// the row's text is status, message and " resend" when the link shows. Cancelled
				// is expected to read as Completed with no message.
				Invoke(Program.FrmTransferManager.AIMApi, "session_OnFileXferComplete", null, transfer, null, c.Result);
				FileTransferControl row = (FileTransferControl)Program.FrmTransferManager.pnl_Container.Controls.Cast<Control>().Last();
				Assert.AreEqual(c.Row, Field<Label>(row, "lbl_Status").Text + " " + Field<Label>(row, "lbl_Error").Text + (row.lnk_resend.Visible ? " resend" : ""), c.Result.ToString());
			}
			// CloseFrm is set before Close, since the tray tests show the window's own close
			// button only hides it.
			Program.FrmTransferManager.CloseFrm = true;
			Program.FrmTransferManager.Close();
		}

		[Test]
		public void RemoveTransferMovesTheRowsBelowUp()
		{
			TransferManager manager = new TransferManager();
			for (int i = 0; i < 4; i++)
				manager.AddFileTransfer("user" + i, "/tmp/a.png", new Transfer());
			FileTransferControl second = (FileTransferControl)manager.pnl_Container.Controls[1];
			manager.RemoveTransfer(second);
			// Removing the same row twice is expected to change nothing more. Rows sit 53 pixels
			// apart, so user2 moves up from 106 to 53 and user3 from 159 to 106.
			manager.RemoveTransfer(second);
			Assert.AreEqual("user0@0 user2@53 user3@106", string.Join(" ", manager.pnl_Container.Controls.Cast<Control>().Select(r => Field<Label>(r, "lbl_User").Text + "@" + r.Top)));
			manager.Dispose();
		}

		[Test]
		public void BuddySelectorDeletesTheCaptureUnlessClosedWithOK()
		{
			Network();
			string prefs = NewFolder();
			new Form().Dispose();
			AimApi api = new AimApi(new AolIMSettings(), delegate { });
			// LogIn returns at once, and the sign-on completes only while messages are pumped.
			Assert.IsTrue(api.LogIn("me", "secret"));
			Pump(() => api.IsLoggedIn);
			foreach (bool send in new[] { false, true })
			{
				string capture = Capture(prefs, "SnagItCapture0.png");
				BuddySelector picker = new BuddySelector(api, capture, Package);
				picker.Show();
				// Gives the picker the full pump time to load before it is sent or closed.
				Pump(() => false);
				if (send)
					Find<Button>(picker, "btn_Send").PerformClick();
				else
					picker.Close();
				// The capture is expected to remain only after Send; a plain close deletes it.
				Assert.AreEqual(send, File.Exists(capture));
			}
		}
	}
}
