// STAND-IN for the chat service's client library (AccCoreLib) and its server, which can't be had.
// Only what the project calls. It does the real work on a stand-in network: the folder that the
// environment variable ACC_NETWORK names, in plain text:
//   accounts.txt          one account a line: "screenname password state" (online, away, idle, offline)
//   <screenname>.buddies  one contact a line: "group<TAB>contact"
//   inbox/<screenname>/   where files sent to that account land
// Events come later, posted to the SynchronizationContext current when the AccSession was made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AccCoreLib
{
	public enum AccResult
	{
		ACC_S_DONE, ACC_S_PARTIAL_RESPONSE, ACC_S_FILEXFER_COMPLETE, ACCERR_SIGNON_FAILED,
		ACCERR_FILEXFER_TOOBIG, ACCERR_FILEXFER_CANCELED, ACCERR_FILEXFER_NOTAFILE, ACCERR_FILEXFER_BADFILE,
		ACCERR_FILEXFER_BANNED, ACCERR_FILEXFER_BUSY, ACCERR_FILEXFER_NOTSIGNED, ACCERR_FILEXFER_HOSTERROR,
		ACCERR_FILEXFER_TIMEOUT, ACCERR_FILEXFER_DISABLED, ACCERR_FILEXFER_UNAVAILABLE, ACCERR_FILEXFER_RESTRICTED,
		ACCERR_FILEXFER_NOSUCHFILE, ACCERR_FILEXFER_READERROR, ACCERR_FILEXFER_DENIED, ACCERR_FILEXFER_NONETWORK,
		ACCERR_FILEXFER_DISKFULL, ACCERR_FILEXFER_CONNECTFAILED, ACCERR_FILEXFER_CONNECTLOST, ACCERR_FILEXFER_BUDDYBLOCKED,
		ACCERR_FILEXFER_BUDDYLACKCAP, ACCERR_FILEXFER_BUDDYOFFLINE, ACCERR_FILEXFER_BUDDYSAFECHAT, ACCERR_FILEXFER_BUDDYISBOT,
		ACCERR_FILEXFER_BUDDYDECLINED, ACCERR_FILEXFER_BUDDYNOTHERE, ACCERR_FILEXFER_SECURITY_FAILED,
		ACCERR_FILEXFER_SECURITY_FAILED_RETRY, ACCERR_FILEXFER_BUDDYBUSY, ACCERR_FILEXFER_TIMEDOUT, ACCERR_FILEXFER_EXPIRED,
		ACCERR_FILEXFER_CANCELED_HOSTDOWN, ACCERR_CERT_BADSIG, ACCERR_CERT_EXPIRED, ACCERR_CERT_UNKNOW_ISSUER,
		ACCERR_CERT_CHAINING, ACCERR_CERT_USAGE, ACCERR_CERT_REVOKED, ACCERR_HARDWARE_IN_USE, ACCERR_PLUGIN_VETO,
		ACCERR_PLUGIN_HANDLED, ACCERR_LICENSE_INVALID_HOSTKEY, ACCERR_LICENSE_HIT_MAXIMUMS, ACCERR_LICENSE_EXPIRED,
		ACCERR_LICENSE_SUSPENDED, ACCERR_LICENSE_INVALID_KEY
	}

	public enum AccUserState { AccUserState_Unknown, AccUserState_Online, AccUserState_Away, AccUserState_Idle, AccUserState_Offline }
	public enum AccUserProp { ACCUP_USERSTATE }
	public enum AccSessionState { ACCS_DISCONNECTED, ACCS_ONLINE, ACCS_ONLYACC }
	public enum AccSessionProp { ACCSSP_LOCKED }
	public enum AccSecondarySessionState { ACCSSS_ENDED }
	public enum AccBuddyListProp { ACCBLP_LOADED }
	public enum AccFileXferProp { ACCFXP_SOFAR, ACCFXP_TOTALSIZE }
	public enum AccInstanceProp { ACCINP_ISCOLLECTOR }

	public interface IAccUser { string Name { get; } object get_Property(AccUserProp Property); }
	public interface IAccGroup { string Name { get; } int BuddyCount { get; } IAccUser GetBuddyByIndex(int Index); }
	public interface IAccBuddyList { int GroupCount { get; } IAccGroup GetGroupByIndex(int Index); }
	public interface IAccSecondarySession { }
	public interface IAccFileXferSession : IAccSecondarySession { }
	public interface IAccFileXfer { object get_Property(AccFileXferProp Property); }
	public interface IAccInstance { }
	public interface IAccFileXferManager
	{
		IAccFileXferSession Send(string User, string File, string Message, int Flags);
	}

	public delegate void StateChangeHandler(AccSession session, AccSessionState State, AccResult hr);
	public delegate void BuddyListChangeHandler(AccSession session, IAccBuddyList BuddyList, AccBuddyListProp Property);
	public delegate void SecStateChangeHandler(AccSession session, IAccSecondarySession piSecSession, AccSecondarySessionState State, AccResult hr);
	public delegate void FileXferProgressHandler(AccSession session, IAccFileXferSession fileXferSession, IAccFileXfer fileXfer);
	public delegate void FileXferCompleteHandler(AccSession session, IAccFileXferSession fileXferSession, IAccFileXfer fileXfer, AccResult hr);
	public delegate void InstanceChangeHandler(AccSession session, IAccInstance oldInstance, IAccInstance newInstance, AccInstanceProp prop);

	public class AccSession : IAccFileXferManager
	{
		private readonly SynchronizationContext _context = SynchronizationContext.Current ?? new SynchronizationContext();
		private readonly Dictionary<AccSessionProp, object> _properties = new Dictionary<AccSessionProp, object>();
		private Contacts _buddyList;

		public event StateChangeHandler OnStateChange;
		public event BuddyListChangeHandler OnBuddyListChange;
		public event SecStateChangeHandler OnSecStateChange;
		public event FileXferProgressHandler OnFileXferProgress;
		public event FileXferCompleteHandler OnFileXferComplete;
		public event InstanceChangeHandler OnInstanceChange;

		public string Identity { get; set; }
		public IAccBuddyList BuddyList { get { return _buddyList; } }
		public object OtherInstances { get { return new IAccInstance[0]; } }
		public void set_Property(AccSessionProp Property, object Value) { _properties[Property] = Value; }
		public object GetSecondaryManager(int Type) { return this; }

		private static string Network
		{
			get
			{
				string dir = Environment.GetEnvironmentVariable("ACC_NETWORK");
				if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
					throw new COMException("No stand-in network: set ACC_NETWORK to its folder.", -2147467259);
				return dir;
			}
		}

		private static Dictionary<string, string[]> Accounts()
		{
			var accounts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
			foreach (string line in File.ReadAllLines(Path.Combine(Network, "accounts.txt")))
			{
				string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 3)
					accounts[parts[0]] = parts;
			}
			return accounts;
		}

		private static AccUserState StateOf(string name)
		{
			string[] account;
			if (!Accounts().TryGetValue(name, out account))
				return AccUserState.AccUserState_Unknown;
			switch (account[2].ToLowerInvariant())
			{
				case "online": return AccUserState.AccUserState_Online;
				case "away": return AccUserState.AccUserState_Away;
				case "idle": return AccUserState.AccUserState_Idle;
				default: return AccUserState.AccUserState_Offline;
			}
		}

		// Runs the step on the session's thread a little later, as a reply from the server would.
		private void Later(Action step)
		{
			ThreadPool.QueueUserWorkItem(delegate
			{
				Thread.Sleep(100);
				_context.Post(delegate { step(); }, null);
			});
		}

		public void SignOn(string Password)
		{
			string[] account;
			bool known = Accounts().TryGetValue(Identity ?? "", out account) && account[1] == Password;
			Later(delegate
			{
				if (!known)
				{
					if (OnStateChange != null) OnStateChange(this, AccSessionState.ACCS_DISCONNECTED, AccResult.ACCERR_SIGNON_FAILED);
					return;
				}
				_buddyList = new Contacts(Identity);
				if (OnStateChange != null) OnStateChange(this, AccSessionState.ACCS_ONLINE, AccResult.ACC_S_DONE);
				if (OnBuddyListChange != null) OnBuddyListChange(this, _buddyList, AccBuddyListProp.ACCBLP_LOADED);
			});
		}

		public void SignOff()
		{
			Later(delegate { if (OnStateChange != null) OnStateChange(this, AccSessionState.ACCS_DISCONNECTED, AccResult.ACC_S_DONE); });
		}

		public IAccFileXferSession Send(string User, string File, string Message, int Flags)
		{
			AccUserState state = StateOf(User);
			if (state == AccUserState.AccUserState_Unknown)
				throw new COMException("The user has no account.", -2147220895);
			var transfer = new FileXfer(File, Path.Combine(Path.Combine(Network, "inbox"), User));
			Later(delegate { Step(transfer, state == AccUserState.AccUserState_Offline); });
			return transfer;
		}

		// Copies one chunk a step and reports it; an offline recipient gets nothing.
		private void Step(FileXfer transfer, bool offline)
		{
			AccResult hr = AccResult.ACCERR_FILEXFER_BUDDYOFFLINE;
			if (!offline)
			{
				try
				{
					if (transfer.CopyChunk())
					{
						if (OnFileXferProgress != null) OnFileXferProgress(this, transfer, transfer);
						Later(delegate { Step(transfer, false); });
						return;
					}
					hr = AccResult.ACC_S_FILEXFER_COMPLETE;
				}
				catch (IOException)
				{
					hr = AccResult.ACCERR_FILEXFER_READERROR;
				}
			}
			if (OnSecStateChange != null) OnSecStateChange(this, transfer, AccSecondarySessionState.ACCSSS_ENDED, hr);
			if (OnFileXferComplete != null) OnFileXferComplete(this, transfer, transfer, hr);
		}

		private class FileXfer : IAccFileXferSession, IAccFileXfer
		{
			private const int Chunks = 4;
			private readonly string _source;
			private readonly string _target;
			private byte[] _data;
			private long _soFar;

			public FileXfer(string source, string inbox)
			{
				_source = source;
				_target = Path.Combine(inbox, source.Substring(source.LastIndexOfAny(new[] { '\\', '/' }) + 1));
			}

			// Appends the next chunk to the target; false once the whole file is there.
			public bool CopyChunk()
			{
				if (_data == null)
				{
					_data = File.ReadAllBytes(_source);
					Directory.CreateDirectory(Path.GetDirectoryName(_target));
					File.WriteAllBytes(_target, new byte[0]);
				}
				if (_soFar >= _data.Length)
					return false;
				int size = (int)Math.Min(_data.Length - _soFar, _data.Length / Chunks + 1);
				using (var stream = new FileStream(_target, FileMode.Append))
					stream.Write(_data, (int)_soFar, size);
				_soFar += size;
				return true;
			}

			public object get_Property(AccFileXferProp Property)
			{
				return Property == AccFileXferProp.ACCFXP_SOFAR ? (decimal)_soFar : (decimal)_data.Length;
			}
		}

		private class Contacts : IAccBuddyList
		{
			private readonly List<Group> _groups = new List<Group>();

			public Contacts(string owner)
			{
				string file = Path.Combine(Network, owner + ".buddies");
				foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
				{
					string[] parts = line.Split('\t');
					if (parts.Length != 2)
						continue;
					Group group = _groups.Find(g => g.Name == parts[0]);
					if (group == null)
						_groups.Add(group = new Group(parts[0]));
					group.Buddies.Add(new User(parts[1]));
				}
			}

			public int GroupCount { get { return _groups.Count; } }
			public IAccGroup GetGroupByIndex(int Index) { return _groups[Index]; }
		}

		private class Group : IAccGroup
		{
			public readonly List<User> Buddies = new List<User>();
			public Group(string name) { Name = name; }
			public string Name { get; private set; }
			public int BuddyCount { get { return Buddies.Count; } }
			public IAccUser GetBuddyByIndex(int Index) { return Buddies[Index]; }
		}

		private class User : IAccUser
		{
			public User(string name) { Name = name; }
			public string Name { get; private set; }
			public object get_Property(AccUserProp Property) { return StateOf(Name); }
		}
	}
}
