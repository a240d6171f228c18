using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using TrayApplication;

namespace Tests
{
	/// <summary>
	/// Runs the tray helper through Program.Main on a thread of its own, and reaches its windows.
	/// </summary>
	public static class Helper
	{
		public static readonly string Package = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../bin")) + "/";

		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "aim-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// A stand-in network: me/secret with alice (online), bob (away), ghost (no account),
		/// carol (idle) and dave (offline).
		/// </summary>
		public static string Network()
		{
			string dir = NewFolder();
			File.WriteAllText(Path.Combine(dir, "accounts.txt"), "me secret online\nalice a online\nbob b away\ncarol c idle\ndave d offline\n");
			File.WriteAllText(Path.Combine(dir, "me.buddies"), "Friends\talice\nFriends\tbob\nFriends\tghost\nWork\tcarol\nWork\tdave\n");
			Environment.SetEnvironmentVariable("ACC_NETWORK", dir);
			return dir;
		}

		public static void SetState(string network, string user, string state)
		{
			string file = Path.Combine(network, "accounts.txt");
			string[] lines = File.ReadAllLines(file);
			for (int i = 0; i < lines.Length; i++)
				if (lines[i].StartsWith(user + " "))
					lines[i] = string.Join(" ", lines[i].Split(' ')[0], lines[i].Split(' ')[1], state);
			File.WriteAllLines(file, lines);
		}

		public static string Capture(string folder, string name)
		{
			string file = Path.Combine(folder, name);
			using (Bitmap bitmap = new Bitmap(40, 30))
			using (FileStream stream = File.Create(file))
				bitmap.Save(stream, ImageFormat.Png);
			return file;
		}

		/// <summary>
		/// Runs the helper on this thread, as its own Main does, while the steps drive it from
		/// another; then ends the helper with a "close" hand-over unless the steps ended it.
		/// </summary>
		public static void Run(Action steps, params string[] args)
		{
			Exception failure = null;
			bool ended = false;
			Program.FrmTransferManager = null;
			Thread driver = new Thread(() =>
			{
				try
				{
					Wait(() => Program.FrmTransferManager != null && Program.FrmTransferManager.IsHandleCreated, false);
					steps();
				}
				catch (Exception e)
				{
					failure = e;
				}
				// A dialog left open keeps the helper from closing, so each is closed first.
				for (int i = 0; i < 20 && !ended; i++)
				{
					try
					{
						UI(() => Application.OpenForms.Cast<Form>().Where(f => f != Program.FrmTransferManager).ToList().ForEach(f => f.Close()));
					}
					catch (Exception)
					{
					}
					Program.HandOver(new[] { "close" }, 1000);
					Thread.Sleep(500);
				}
			});
			driver.Start();
			Program.Main(args);
			ended = true;
			driver.Join();
			if (failure != null)
				throw new Exception(failure.Message, failure);
		}

		public static T UI<T>(Func<T> read)
		{
			return (T)Program.FrmTransferManager.Invoke(read);
		}

		public static void UI(Action act)
		{
			Program.FrmTransferManager.Invoke(act);
		}

		/// <summary>For a click that opens a modal dialog: it runs on the helper's thread, unwaited.</summary>
		public static void Click(Action act)
		{
			Program.FrmTransferManager.BeginInvoke(act);
		}

		public static void Wait(Func<bool> condition, bool onHelper = true)
		{
			for (int i = 0; i < 200; i++)
			{
				if (onHelper ? UI(condition) : condition())
					return;
				Thread.Sleep(50);
			}
			Assert.Fail("timed out");
		}

		public static T Dialog<T>(string text = null) where T : Form
		{
			T found = null;
			Wait(() =>
			{
				foreach (Form form in Application.OpenForms)
					if (form is T && form.Visible && (text == null || form.Text == text))
						found = (T)form;
				return found != null;
			});
			return found;
		}

		public static T Find<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls.Find(name, true)[0];
		}

		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		public static void Invoke(object owner, string method, params object[] args)
		{
			owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
		}

		public static void ClickLink(LinkLabel link)
		{
			Invoke(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
		}

		[DllImport("libc")]
		private static extern int dup(int fd);

		[DllImport("libc")]
		private static extern int dup2(int fd, int fd2);

		/// <summary>What the native stand-ins print while the action runs.</summary>
		public static string NativeOutput(Action act)
		{
			string log = Path.GetTempFileName();
			int saved = dup(1);
			using (FileStream file = new FileStream(log, FileMode.Create))
			{
				dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
				try
				{
					act();
				}
				finally
				{
					dup2(saved, 1);
				}
			}
			return File.ReadAllText(log);
		}
	}
}
