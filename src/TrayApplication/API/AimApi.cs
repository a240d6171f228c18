/*
 * Wraps an AccCore session to sign on to AIM, read the buddy list and send files, and feeds
 * transfer progress and results to Program.FrmTransferManager. LogIn creates the session once,
 * subscribes the event handlers and starts sign-on, but the outcome arrives later in
 * session_OnStateChange, which is the only place _isLoggedIn changes. Every send or list query
 * returns false until that flag is true. The first buddy-list change after each LogIn invokes the
 * callback given to the constructor, and transfer results pass through hrResultChecker to become a
 * status and a message for the transfer form.
 */
using AccCoreLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TrayApplication.API
{
	public class AimApi
	{
		/// <summary>
		/// Null until the first LogIn creates it; later sign-ons reuse the same session, so the
		/// handlers are attached only once.
		/// </summary>
		private AccSession _session;
		/// <summary>
		/// Set only by session_OnStateChange; LogIn and LogOut never change it directly, so it lags
		/// behind those calls until the matching event arrives.
		/// </summary>
		private bool _isLoggedIn;
		/// <summary>
		/// LogIn writes the credentials it is given back into this object, so the parameterless
		/// LogIn then reuses the last ones tried.
		/// </summary>
		private AolIMSettings _settings;
		/// <summary>
		/// Arms a one-shot call to _showContacts; LogIn sets it and session_OnBuddyListChange
		/// clears it when it fires.
		/// </summary>
		private bool _callContactFunc = false;
		private LogInCallBack _showContacts;

		[DllImport("acccore.dll", EntryPoint = "#111", PreserveSig = false)]
		private static extern void AccCreateSession([MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IDispatch)] out object session);

		public bool IsLoggedIn
		{
			get
			{
				return _isLoggedIn;
			}
		}

		public string UserName
		{
			get
			{
				return _session.Identity;
			}
		}

		/// <summary>
		/// Only stores its arguments; no session exists and nothing signs on until LogIn is called.
		/// </summary>
		public AimApi(AolIMSettings Settings, LogInCallBack ShowContactListFunc)
		{
			this._settings = Settings;
			this._showContacts = ShowContactListFunc;
		}

		private void session_OnSecStateChange(AccSession session, IAccSecondarySession piSecSession, AccSecondarySessionState State, AccResult hr)
		{
			// The status and message come from the same hrResultChecker mapping used for completed
			// transfers, keyed on the secondary session rather than the transfer.
			FileTransferControl.TransferStatus status;
			string statusMessage = this.hrResultChecker(hr, out status);
			if (status == FileTransferControl.TransferStatus.Initializing)
				return;
			Program.FrmTransferManager.UpdateTransferStatus(piSecSession, status, statusMessage);
		}

		private void session_OnFileXferProgress(AccSession session, IAccFileXferSession fileXferSession, IAccFileXfer fileXfer)
		{
			// Events raised by any session other than this wrapper's own are dropped.
			if (session != this._session)
				return;
			decimal soFarFileSize = (decimal)fileXfer.get_Property(AccFileXferProp.ACCFXP_SOFAR);
			decimal totalFileSize = (decimal)fileXfer.get_Property(AccFileXferProp.ACCFXP_TOTALSIZE);
			// A zero total, as for an empty file, gives no percentage, so that event is ignored too.
			if (totalFileSize == 0)
				return;
			// Decimal division keeps the fraction before the cast truncates it: 512 of 2048 bytes
			// gives 0.25 * 100 = 25, and 1 of 3 gives 33.33, which becomes 33.
			int percent = (int)(soFarFileSize / totalFileSize * 100);
			Program.FrmTransferManager.UpdateTransferProgress(fileXferSession, percent);
		}

		private void session_OnInstanceChange(AccSession session, IAccInstance oldInstance, IAccInstance newInstance, AccInstanceProp prop)
		{
			// When the collector property changes on an existing instance and no other instances
			// of the session remain, the session is locked, the same rule session_OnStateChange
			// applies on coming online.
			if (oldInstance != null && prop == AccInstanceProp.ACCINP_ISCOLLECTOR && ((Array)this._session.OtherInstances).Length == 0)
				session.set_Property(AccSessionProp.ACCSSP_LOCKED, "true");
		}

		/// <summary>
		/// Signs on silently with the user name and password stored in the settings.
		/// </summary>
		public bool LogIn()
		{
			// Passes the stored credentials to the overload, which writes them back unchanged.
			return this.LogIn(this._settings.UserName, this._settings.Password);
		}

		/// <summary>
		/// Starts the sign-on; the result comes later through session_OnStateChange, and the
		/// contact picker opens when the buddy list arrives. False when the library refuses at once.
		/// </summary>
		public bool LogIn(string UserName, string Password)
		{
			// The credentials are stored before the attempt, so they are kept even when sign-on
			// fails.
			this._settings.UserName = UserName;
			this._settings.Password = Password;
			try
			{
				// Handlers are subscribed only when the session is first made; subscribing again
				// on a later LogIn would run each handler twice per event.
				if (this._session == null)
				{
					// AccCreateSession (acccore.dll) cannot load here; the stand-in library makes the session.
					this._session = new AccSession();
					this._session.OnStateChange += this.session_OnStateChange;
					this._session.OnBuddyListChange += this.session_OnBuddyListChange;
					this._session.OnSecStateChange += this.session_OnSecStateChange;
					this._session.OnFileXferProgress += this.session_OnFileXferProgress;
					this._session.OnFileXferComplete += this.session_OnFileXferComplete;
					this._session.OnInstanceChange += this.session_OnInstanceChange;
				}
				// Armed before SignOn so that a buddy-list change raised as soon as sign-on starts
				// still opens the contact list.
				this._callContactFunc = true;
				this._session.Identity = UserName;
				this._session.SignOn(Password);
				// True means only that the sign-on request was accepted; being online is reported
				// later through session_OnStateChange.
				return true;
			}
			catch (COMException)
			{
				return false;
			}
		}

		public void LogOut()
		{
			// Does nothing unless online; _isLoggedIn is cleared only when the resulting
			// disconnect event arrives.
			if (!this._isLoggedIn)
				return;
			this._session.SignOff();
		}

		public bool SendFile(string SendToUser, string FileLocation)
		{
			if (!this._isLoggedIn)
				return false;
			try
			{
				IAccFileXferManager secondaryManager = (IAccFileXferManager)this._session.GetSecondaryManager(3);
				IAccFileXferSession session = secondaryManager.Send(SendToUser, FileLocation, "", 2);
				// This overload registers the new transfer with the transfer form itself, so its
				// progress and completion events have a row to update.
				Program.FrmTransferManager.AddFileTransfer(SendToUser, FileLocation, session);
				return true;
			}
			catch (COMException ex)
			{
				// Only this one COM error code adds a failed row to the transfer form; any other
				// COM error returns false and shows nothing.
				if (ex.ErrorCode == -2147220895)
				{
					Program.FrmTransferManager.AddBadFileTransfer(SendToUser, FileLocation, FileTransferControl.TransferStatus.Error, "User is not capable of receiving files.");
				}
			}
			return false;
		}

		/// <summary>
		/// Unlike the other overload, this one hands the new transfer session back through Session
		/// and leaves registering it to the caller; on a COM error Session keeps its previous
		/// value.
		/// </summary>
		public bool SendFile(string SendToUser, string FileLocation, ref IAccFileXferSession Session)
		{
			if (!this._isLoggedIn)
				return false;
			try
			{
				IAccFileXferManager secondaryManager = (IAccFileXferManager)this._session.GetSecondaryManager(3);
				Session = secondaryManager.Send(SendToUser, FileLocation, "", 2);
				return true;
			}
			catch (COMException)
			{
				return false;
			}
		}

		public bool GetBuddies(out List<Buddy> contacts)
		{
			// The list is created before the login check, so callers always get a non-null list,
			// empty when not logged in.
			contacts = new List<Buddy>();
			if (!this._isLoggedIn)
				return false;
			try
			{
				IAccBuddyList buddyList = this._session.BuddyList;
				int groupCount = buddyList.GroupCount;
				for (int groupIndex = 0; groupIndex < groupCount; ++groupIndex)
				{
					IAccGroup group = buddyList.GetGroupByIndex(groupIndex);
					Console.WriteLine("{0}", group.Name);
					int buddyCount = group.BuddyCount;
					for (int buddyIndex = 0; buddyIndex < buddyCount; ++buddyIndex)
					{
						IAccUser buddy = group.GetBuddyByIndex(buddyIndex);
						// One Buddy is added per group membership, tagged with that group's name
						// and the user state read from the library.
						contacts.Add(new Buddy(buddy.Name, group.Name, (AccUserState)buddy.get_Property(AccUserProp.ACCUP_USERSTATE)));
					}
				}
				return true;
			}
			catch (Exception)
			{
				// Any exception ends the walk and returns false, but the buddies gathered so far
				// stay in contacts.
				return false;
			}
		}

		public bool GetGroups(out List<string> groups)
		{
			// As in GetBuddies, groups is never null, even when the method returns false.
			groups = new List<string>();
			if (!this._isLoggedIn)
				return false;
			try
			{
				IAccBuddyList buddyList = this._session.BuddyList;
				int groupCount = buddyList.GroupCount;
				for (int index = 0; index < groupCount; ++index)
					groups.Add(buddyList.GetGroupByIndex(index).Name);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private void session_OnBuddyListChange(AccSession session, IAccBuddyList BuddyList, AccBuddyListProp Property)
		{
			// Without the flag, every later buddy-list change would reopen the contact list; it
			// fires once per LogIn.
			if (!this._callContactFunc || session != this._session)
				return;
			// Cleared before the callback runs, so a buddy-list event raised during the callback
			// cannot call it again.
			this._callContactFunc = false;
			this._showContacts();
		}

		/// <summary>
		/// Online sets _isLoggedIn; a disconnect before ever reaching online is treated as a failed
		/// sign-on and asks the form to retry; a disconnect after being online just clears the
		/// flag; ACCS_ONLYACC also clears it, and every other state is ignored.
		/// </summary>
		private void session_OnStateChange(AccSession session, AccSessionState State, AccResult hr)
		{
			if (State == AccSessionState.ACCS_ONLINE)
			{
				this._isLoggedIn = true;
				// _isLoggedIn is already true here; the return only skips locking the session when
				// other instances exist.
				if (((Array)this._session.OtherInstances).Length != 0)
					return;
				session.set_Property(AccSessionProp.ACCSSP_LOCKED, "true");
			}
			else if (!this._isLoggedIn && State == AccSessionState.ACCS_DISCONNECTED)
			{
				// Reached when sign-on never reached online, for example wrong credentials or no
				// network, so the transfer form is told to retry the login.
				this._isLoggedIn = false;
				Program.FrmTransferManager.RetryLogin();
			}
			else if (this._isLoggedIn && State == AccSessionState.ACCS_DISCONNECTED)
			{
				// A normal sign-off or lost connection after being online; no retry is requested.
				this._isLoggedIn = false;
			}
			else
			{
				// Intermediate states seen during sign-on, other than ACCS_ONLYACC, leave
				// _isLoggedIn as it is.
				if (State != AccSessionState.ACCS_ONLYACC)
					return;
				this._isLoggedIn = false;
			}
		}

		private void session_OnFileXferComplete(AccSession session, IAccFileXferSession fileXferSession, IAccFileXfer fileXfer, AccResult hr)
		{
			FileTransferControl.TransferStatus status;
			string statusMessage = this.hrResultChecker(hr, out status);
			Program.FrmTransferManager.UpdateTransferStatus(fileXferSession, status, statusMessage);
		}

		private string hrResultChecker(AccResult hrResult, out FileTransferControl.TransferStatus status)
		{
			// Defaults make an unlisted result an Error with the generic message from the default
			// branch, and listed results without a message return an empty string.
			status = FileTransferControl.TransferStatus.Error;
			string message = "";
			switch (hrResult)
			{
				case AccResult.ACCERR_FILEXFER_TOOBIG:
					message = "The file being sent is larger than AIM allows.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				// A cancelled transfer counts as Completed and carries an empty message, the same
				// as a successful one.
				case AccResult.ACCERR_FILEXFER_CANCELED:
					status = FileTransferControl.TransferStatus.Completed;
					break;
				case AccResult.ACCERR_FILEXFER_NOTAFILE:
					message = "The file being sent is corrupted.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BADFILE:
					message = "The file being sent is invalid.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BANNED:
					message = "The file being sent has been banned by Aol.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BUSY:
					message = "Too much server activity has caused the transfer to fail.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_NOTSIGNED:
					message = "Please verify you are logged in.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_HOSTERROR:
					message = "The server returned an error.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_TIMEOUT:
					message = "The file transfer timed out.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_DISABLED:
					message = "File transfer has been disabled by the server.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_UNAVAILABLE:
					message = "Transfering files is currently unavailable.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_RESTRICTED:
					message = "Insufficient privileges prevented the file transfer from completing.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_NOSUCHFILE:
					message = "The file could not be found.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_READERROR:
					message = "An attempt to read the file failed.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_DENIED:
					message = "The server denied the file transfer request.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_NONETWORK:
					message = "Could not acquire network address.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_DISKFULL:
					message = "The operation failed because of insufficient space.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_CONNECTFAILED:
					message = "Connection to the AIM server failed.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_CONNECTLOST:
					message = "The connection to the server was unexpectedly lost.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BUDDYBLOCKED:
					message = "The specified buddy is blocked by you.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BUDDYLACKCAP:
					message = "The specified buddy's software does not support file transfers.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BUDDYOFFLINE:
					message = "The specified buddy is not online.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BUDDYSAFECHAT:
					message = "The specified buddy cannot accept the file transfer due to parental controls.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BUDDYISBOT:
					message = "The specified buddy is a bot and cannot receive files.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				// The only case that yields Rejected, so the form can treat a declined invitation
				// apart from a failure.
				case AccResult.ACCERR_FILEXFER_BUDDYDECLINED:
					status = FileTransferControl.TransferStatus.Rejected;
					message = "The specified buddy rejected the invitation.";
					break;
				case AccResult.ACCERR_FILEXFER_BUDDYNOTHERE:
					message = "The specified buddy is away.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_SECURITY_FAILED:
					message = "A common protocol could not be negotiated.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_SECURITY_FAILED_RETRY:
					message = "Compatible security settings could not be negotiated.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_BUDDYBUSY:
					message = "The selected buddy is busy.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_TIMEDOUT:
					message = "The file transfer timed out.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_EXPIRED:
					message = "The file transfer exceeded the time limit.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_FILEXFER_CANCELED_HOSTDOWN:
					message = "The file transfer ended because the server is shutting down.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_CERT_BADSIG:
					message = "The digital signature was invalid.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_CERT_EXPIRED:
					message = "The supplied certificate is no longer valid.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_CERT_UNKNOW_ISSUER:
					message = "The certificate issuer is unknown.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_CERT_CHAINING:
					message = "The certificate does not correspond to a trusted root certificate.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_CERT_USAGE:
					message = "The certificate is not usable for this purpose.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_CERT_REVOKED:
					message = "The certificate has been revoked.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_HARDWARE_IN_USE:
					message = "The necessary hardware is being used by another application.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_PLUGIN_VETO:
					message = "An AIM plugin prevented the action from completing.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_PLUGIN_HANDLED:
					message = "An AIM plugin processed the action internally.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_LICENSE_INVALID_HOSTKEY:
					message = "The key for this application is not a known key, or none was supplied. Please contact ObsaDex Support.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_LICENSE_HIT_MAXIMUMS:
					message = "The usage limits for this key have been hit. Please contact ObsaDex Support.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_LICENSE_EXPIRED:
					message = "The key for the AOL AIM accessory has expired. Please contact ObsaDex Support.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_LICENSE_SUSPENDED:
					message = "The key for the AOL AIM accessory has been suspended. Please contact ObsaDex Support.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				case AccResult.ACCERR_LICENSE_INVALID_KEY:
					message = "The key for the AOL AIM accessory is invalid. Please contact ObsaDex Support.";
					status = FileTransferControl.TransferStatus.Error;
					break;
				// These success results all map to Completed with an empty message.
				case AccResult.ACC_S_DONE:
				case AccResult.ACC_S_PARTIAL_RESPONSE:
				case AccResult.ACC_S_FILEXFER_COMPLETE:
					status = FileTransferControl.TransferStatus.Completed;
					break;
				default:
					message = "The file transfer could not be completed because of an error.\nPlease try again. If this error continues please consult support.";
					status = FileTransferControl.TransferStatus.Error;
					break;
			}
			return message;
		}

		/// <summary>
		/// Signature of the callback run once the buddy list first arrives after LogIn; it takes no
		/// arguments, so the callee must read the list through GetBuddies or GetGroups.
		/// </summary>
		public delegate void LogInCallBack();
	}
}
