using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace TrayApplication
{
	/// <summary>
	/// Start of the tray helper. Only one helper runs: a launch first offers its arguments (three
	/// paths, or "close") to the running helper over a named pipe and exits when one answers.
	/// Otherwise it becomes the helper, with only the tray icon showing.
	/// </summary>
	public static class Program
	{
		private const string PipeName = "AIMTrayApplication";

		public static TransferManager FrmTransferManager;

		private static NamedPipeServerStream _pipe;

		private static readonly object PipeLock = new object();

		[STAThread]
		public static void Main(string[] args)
		{
			// The plug-in starts the helper bare and hands it the capture 500 ms later, so a launch
			// with arguments waits a while for the helper to come up.
			if (HandOver(args, args.Length == 0 ? 200 : 5000))
			{
				return;
			}
			Application.EnableVisualStyles();
			FrmTransferManager = new TransferManager();
			IntPtr handle = FrmTransferManager.Handle;
			FrmTransferManager.FormClosed += delegate { Application.ExitThread(); };
			Thread listener = new Thread(Listen);
			listener.IsBackground = true;
			listener.Start(FrmTransferManager);
			Pass(args);
			Application.Run();
			// Stops listening, so that a later launch starts a helper of its own.
			lock (PipeLock)
			{
				if (_pipe != null)
				{
					_pipe.Dispose();
				}
			}
			FrmTransferManager.AIMApi.LogOut();
		}

		/// <summary>
		/// Writes the arguments, one a line, to the running helper; false when none answers.
		/// </summary>
		public static bool HandOver(string[] args, int timeout)
		{
			using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
			{
				try
				{
					pipe.Connect(timeout);
				}
				catch (TimeoutException)
				{
					return false;
				}
				StreamWriter writer = new StreamWriter(pipe);
				foreach (string arg in args)
				{
					writer.WriteLine(arg);
				}
				writer.Flush();
				return true;
			}
		}

		private static void Listen(object manager)
		{
			try
			{
				while (true)
				{
					lock (PipeLock)
					{
						if (((Form)manager).IsDisposed)
						{
							return;
						}
						_pipe = new NamedPipeServerStream(PipeName, PipeDirection.In);
					}
					using (_pipe)
					{
						_pipe.WaitForConnection();
						List<string> args = new List<string>();
						StreamReader reader = new StreamReader(_pipe);
						for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
						{
							args.Add(line);
						}
						Pass(args.ToArray());
					}
				}
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Hands a launch's arguments to the transfer manager's thread.
		/// </summary>
		private static void Pass(string[] args)
		{
			if (args.Length == 3)
			{
				FrmTransferManager.BeginInvoke(new TransferManager.SendFileDelegate(FrmTransferManager.SendFile), args[0], args[1], args[2]);
			}
			else if (args.Length == 1 && args[0] == "close")
			{
				FrmTransferManager.BeginInvoke(new MethodInvoker(delegate
				{
					FrmTransferManager.CloseFrm = true;
					FrmTransferManager.Close();
				}));
			}
		}
	}
}
