/*
 * Holds one user's credentials and store connections, and runs backup, restore and folder-listing
 * jobs against them. Open must succeed first. It connects to the public-folder store, reads a home
 * mailbox database from the LDAP directory and resolves the address-list container path; until
 * then most paths and connections are null. Public members then hand out paths, per-mailbox
 * connections and folder collections built from these fields. Backup, restore and child-node
 * listing each run either on the caller's thread or on their own background thread. Results, error
 * flags and messages are left in fields that callers poll through the running-state and status
 * properties.
 */
using System;
using ADODB;
using ExchangeBackup;
using System.Collections;
using System.Threading;
using System.DirectoryServices;


namespace ExchangeBackup
{
	public class Session
	{
		private string _user;
		private string _password;
		private string _domain;
		private string _fqdn;
		/// <summary>
		/// Latest error text. Job starts and GetNodeCol clear it, failure handlers and catch blocks
		/// append to it, and Open assigns it several times.
		/// </summary>
		private string _SessError;
		
		private PublicFolders _publicFolders;
		private MailBoxes _mailBoxes;
		/// <summary>
		/// Set true only as the last step of Open, so an exception anywhere in Open leaves it
		/// false.
		/// </summary>
		private bool _isOpened = false;
		private string _storePath = null;
		private string _addressListStorePath = null;

		private BackupManager bm;
		private RestoreManager rm;

		/// <summary>
		/// Opened once in Open and handed to every caller of PublicFolderConnection and of
		/// GetConnectwion for public-folder paths. Mailbox connections are instead opened fresh per
		/// request.
		/// </summary>
		private Connection _publicFoldersConnection;
		private Connection _mailBoxConnection;

		private string _publicFoldersPath;
		private string _homemdb;

		//Backup Variables
		
		private string _CurNodeType = "";
		/// <summary>
		/// These fields carry the arguments of GetChildNodes, initiateBackup and initiateRestore to
		/// the parameterless ThreadStart methods. Each new job overwrites them.
		/// </summary>
		private string _CurNodeName = "";
		private string _CurSaveNode = "";
		private string _BackupPath = "";
		private string _RestorePath = "";
		private string _CBackupObject = "";
		
		/// <summary>
		/// Progress counters. initiateBackup resets them to zero; otherwise they change only
		/// through their public setters.
		/// </summary>
		private double _ObjectCount = 0;
		private double _ObjectDoneCount = 0;
		private double _SubObjectCount = 0;
		private double _SubObjectDoneCount = 0;
		
		private int _ObjectSet = 0;

		private bool _backupRunning = false;
		private bool _backupSucc = false;
		private bool _restoreSucc = false;
      
		private Thread backupThread;
		private Thread restoreThread;
		private Thread procThread;
		
		private bool _rerrors = false;
		private bool _berrors = false;

		private string _rerrmess = "";
		private string _berrmess = "";

		private bool _bwarn = false;
		private string _bwarnmess = "";

		/// <summary>
		/// Created once and passed by reference to every ClientIntr.checkNode call, both threaded
		/// and synchronous. It is also exposed as StoredArray.
		/// </summary>
		private ArrayList tempStor;
		private string[] retNodeList;
		private long lngLongItemCount = 0;
		/// <summary>
		/// The failure handlers are attached once here, so every backup and restore run through bm
		/// and rm reports into this session's error fields.
		/// </summary>
		public Session()
		{
			tempStor = new ArrayList();
			bm = new BackupManager();
			bm.BackupItemFailed += new BackuperItemFailedEventHandler(bm_CurBackupItemFailed);
			rm = new RestoreManager();
			rm.RestoreItemFailed += new RestorerItemFailedEventHandler(rm_RestoreItemFailed);
			rm.CreateDirectoryFailed += new RestorerItemFailedEventHandler(rm_CreateDirectoryFailed);

		}

		#region Public Functions

		public void Open(string fqdn, string domain, string user, string password)
		{
			if (domain == null)
			{
				throw new ArgumentNullException("domain");
			}
			if (user == null)
			{
				throw new ArgumentNullException("user");
			}
			if (password == null)
			{
				throw new ArgumentNullException("password");
			}

			_fqdn = fqdn;
			// Until the public-folder connection opens, _domain holds the fqdn, so the
			// public-folder path is built from the fqdn.
			_domain = fqdn;
			_user = user;
			_password = password;
			// State is reset before connecting, so a failed Open leaves the session unopened with
			// no store paths, even if it was open before.
			_isOpened = false;
			_storePath = null;
			_addressListStorePath = null;
			try
			{
				_publicFoldersPath = @"file://./backofficestorage/" + _domain + @"/public folders/";
				_publicFoldersConnection = new ConnectionClass();
				_publicFoldersConnection.Provider = "ExoleDb.DataSource";
				_publicFoldersConnection.Open(_publicFoldersPath, _user, _password, 0);
				//user name in this form 'User@Domain'
			}
			catch(System.Runtime.InteropServices.COMException e)
			{
				_SessError = "Failed to connect to Exchange Server, " + e.Message;
				throw new LogonException("Failed to connect to Exchange Server", e);
			}
			_domain = domain;  //Take up FQ Domain from here as it is required for backup of address book and HomeMDB.

			try
			{
				// Takes the homeMDB of whichever user object with that attribute the search
				// returns first. If nothing matches, the null result throws inside this try and
				// becomes a LogonException.
				using (DirectoryEntry adObj = new DirectoryEntry("LDAP://" + _domain, _user, _password))
				using (DirectorySearcher adsrc = new DirectorySearcher(adObj, "(&(objectClass=user)(homeMDB=*))"))
				{
					SearchResult sr = adsrc.FindOne();
					_homemdb = sr.Properties["homemdb"][0].ToString();
				}
			}
			catch (Exception e)
			{
				_SessError = "Failed to connect to Exchange Server, " + e.Message;
				throw new LogonException("Failed to connect to Exchange Server", e);
			}

			_storePath = @"file://./backofficestorage/" + _domain.ToLower() + "/";
			// Builds the base DN from the dotted domain. For example, "a.b.c" gives
			// "DC=a,DC=b,DC=c".
			string temptext = "DC=" + string.Join(",DC=", _domain.Split('.'));
			_addressListStorePath = string.Format(@"LDAP://CN={0},CN={1},CN={2},{3}","microsoft exchange","services","configuration",temptext);
			_SessError = _addressListStorePath;
			DirectoryEntry adslEntry = new DirectoryEntry(_addressListStorePath,_user, _password, AuthenticationTypes.Secure );
			DirectoryEntry parentEntry = adslEntry;
			bool succ = false;
			// Descends two levels: first to the organization container among the configuration
			// children, then to its address lists container. Each child passed over is closed, and
			// a parent is closed once a child replaces it.
			foreach( DirectoryEntry temp in adslEntry.Children)
			{
				if(temp.SchemaClassName == "msExchOrganizationContainer" )
				{
					adslEntry = temp;
					break;
				}
				temp.Close();
			}
			if(parentEntry != adslEntry) parentEntry.Close();
			parentEntry = adslEntry;
			foreach(DirectoryEntry temp in adslEntry.Children)
			{
				if(temp.Name == "CN=Address Lists Container")
				{
					adslEntry = temp;
					succ = true;
					break;
				}
				temp.Close();
			}
			if(parentEntry != adslEntry) parentEntry.Close();
			// If the address lists container is not found, the path stays at the configuration
			// path formatted above.
			if(succ)
			{
				_addressListStorePath = adslEntry.Path;
			}
			adslEntry.Close();
			_isOpened = true;
		}

		public bool IsOpened
		{
			get{return _isOpened;}
		}
		public string SessionError
		{
			get{return _SessError;}
			set{_SessError = value;}
		}

		public bool isBackupRunning
		{
			get{return backupThreadState();}
		}
		
		public bool hasBackupWarning
		{
			get{return _bwarn;}
			set{_bwarn = value;}
		}
		public string BackupWarningMessage
		{
			get{return _bwarnmess;}
			set{_bwarnmess = value;}
		}

		public bool hasRestoreErrors
		{
			get{return _rerrors;}
			set{_rerrors = value;}
		}
		public string RestoreErrorMessage
		{
			get{return _rerrmess;}
			set{_rerrmess = value;}
		}

		public bool hasBackupErrors
		{
			get{return _berrors;}
			set{_berrors = value;}
		}
		public string BackupErrorMessage
		{
			get{return _berrmess;}
			set{_berrmess = value;}
		}
		public string CBackupObject
		{
			get{return _CBackupObject;}
			set{_CBackupObject = value;}
		}
		public double ObjectCount
		{
			get{return _ObjectCount;}
			set{_ObjectCount = value;}
		}
		public double ObjectDoneCount
		{
			get{return _ObjectDoneCount;}
			set{_ObjectDoneCount = value;}
		}
		public int ObjectSet
		{
			get{return _ObjectSet;}
			set{_ObjectSet = value;}
		}
		
		public double SubObjectCount
		{
			get{return _SubObjectCount;}
			set{_SubObjectCount = value;}
		}
		public double SubObjectDoneCount
		{
			get{return _SubObjectDoneCount;}
			set{_SubObjectDoneCount = value;}
		}
		
		/// <summary>
		/// False from initiateBackup until the thread finishes; afterwards it reflects that run's
		/// outcome.
		/// </summary>
		public bool isBackupSuccess
		{
			get{return _backupSucc;}
		}
		
		public bool isRestoreRunning
		{
			get{return restoreThreadState();}
		}
		
		public bool isRestoreSuccess
		{
			get{return _restoreSucc;}
		}
		
		public bool isProcessRunning
		{
			get{return procThreadState();}
		}

		public long LongItemCount
		{
			get{return lngLongItemCount;}
			set{lngLongItemCount = value;}
		}
		/// <summary>
		/// Keeps the previous list until the GetChildNodes thread assigns a new one, so it is
		/// current only once isProcessRunning is false.
		/// </summary>
		public string[] getNodeList
		{
			get{return retNodeList;}
		}
		public void Close()
		{
			//Currently Nothing Present
		}



		/// <summary>
		/// Null before Open has set the domain. Otherwise it is the public folders root under the
		/// fqdn, without a trailing slash.
		/// </summary>
		public string PublicStorePath
		{
			get	
			{
				if (_domain != null)
				{
					return @"file://./backofficestorage/"+ _fqdn + "/Public Folders";
				}
				return null;
			}
		}
		
		public string MailBoxStorePath
		{
			get	
			{
				if(_domain != null)
				{
					return @"file://./backofficestorage/" + _domain + "/MBX";
				}
				return null;
			}
		}
		
		public string AdressListStorePath
		{
			get	{return _addressListStorePath;}
		}
		
		/// <summary>
		/// The segment after the store prefix is taken as the domain and the next one as the store
		/// kind. For example, ".../backofficestorage/dom/MBX/user1/Inbox" lowercases to segments
		/// dom, mbx, user1, so a new connection is opened on dom/mbx/user1. Public-folder paths
		/// reuse the shared connection, and any other kind gives null.
		/// </summary>
		public Connection GetConnectwion(string sourcePath)
		{
			if ( _domain == null)
			{
				return null;
			}
			
			string storePath = @"file://./backofficestorage/" ;
			string lowercase = sourcePath.ToLower();
			if(!lowercase.StartsWith(storePath))
			{
				return null;
			}

			lowercase = lowercase.Substring(storePath.Length, lowercase.Length - storePath.Length);
			string[] segments = lowercase.Split(@"/".ToCharArray());

			switch(segments[1])
			{
				case "public folders":
				return _publicFoldersConnection;

				case "mbx":
				Connection conn;
				string mailboxPath = storePath + segments[0] + "/mbx/" + segments[2];
				conn = new ConnectionClass();
				conn.Provider = "ExoleDb.DataSource";
				// Each mbx call opens a new connection that is returned to the caller. Nothing
				// here keeps or closes it.
				conn.Open(mailboxPath, _user, _password, 0);
				return conn;
			}
			return null;
		}

		public string GetResourceTypeByPath(string resourcePath)
		{
			if (resourcePath == null || resourcePath == ""){throw new ArgumentNullException(resourcePath);}
			
			string parentPath = ""; 
			string tempstring = "";	
			
			int slashthreepos = resourcePath.IndexOf("/./",0); //Nodename has / in between
			if (slashthreepos >=0)
			{
				parentPath = resourcePath.Substring(0,slashthreepos);
				tempstring = parentPath + resourcePath.Substring(slashthreepos+2,resourcePath.Length-slashthreepos-2);
			}
			else
			{
				tempstring = resourcePath.ToLower();
				if(tempstring.IndexOf("mbx/",0) >= 0)
				{
					return "MailBoxFolder";
				}
				else if(tempstring.IndexOf("public folders/",0) >= 0)
				{
					return "PublicFolder";
				}
				else if(tempstring.IndexOf("adr//",0) >= 0) // this is ohk as live connection is used for exchange
				{
					return "AddressList";
				}
			}

			Uri link;
			
			string urlLower = tempstring.ToLower();
			try
			{
				link = new Uri(urlLower);
			}
			catch (UriFormatException ex )
			{
				throw new FormatException(resourcePath + "is not valid URI path", ex);
			}

			if (!link.AbsolutePath.EndsWith(@"/"))
			{
				throw new FormatException(resourcePath+"is not a folder");
			}
			
			if(link.Segments.Length < 4) 
			{
				throw new FormatException(resourcePath+"is too small");
			}
			
			switch (link.Segments[2])
			{
				case "mbx/":
					if (link.Segments.Length > 4)
					{
						return "MailBoxFolder";
					}
					else
					{
						return "MailBox";
					}
				case "public%20folders/":
					return "PublicFolder";
				case "adr/":
					return "AddressList";
			}
			throw new FormatException(resourcePath + "is not valid Exchanger Server resource path");
		}

		public Connection PublicFolderConnection
		{
			get{return _publicFoldersConnection;}
		}
		
		/// <summary>
		/// Opens a fresh connection on every call and overwrites _mailBoxConnection with it.
		/// Earlier connections stay reachable only through the references already returned.
		/// </summary>
		public Connection MailBoxConnection(string mailBoxName)
		{
			_mailBoxConnection = new ConnectionClass();
			_mailBoxConnection.Provider = "ExoleDb.DataSource";
			string mailboxPath = MailBoxStorePath + @"/" + mailBoxName;
			_mailBoxConnection.Open(mailboxPath, _user, _password, 0);
			return _mailBoxConnection;
		}

		/// <summary>
		/// Each access builds a new, uncached collection rooted at the public-folders path with no
		/// parent.
		/// </summary>
		public PublicFolders PublicFolders
		{
			get {return new PublicFolders(_publicFoldersPath, this, null);}
		}
		
		public MailBoxes MailBoxes
		{
			get {return new MailBoxes(this);}
		}
		
		public AddressLists GetAdressLists()
		{
			return new AddressLists(AdressListStorePath, this, null);
		}
		
		/// <summary>
		/// Any exception is caught: its message goes to SessionError and a one-element placeholder
		/// array is returned. Callers can tell a failure from a real list only through
		/// SessionError.
		/// </summary>
		public string[] GetNodes(string strNodeType, string strNodeName)
		{		
			try
			{
				return ClientIntr.getNodes( strNodeType, strNodeName, this );
			}
			catch(Exception e)
			{
				_SessError = e.Message;
				return new string[] {"Error in Opening Object"};
			} 
		}

		/// <summary>
		/// Returns at once, and the result appears in getNodeList when the thread ends. Each call
		/// replaces procThread, so isProcessRunning tracks only the latest listing.
		/// </summary>
		public void GetChildNodes(string strNodeType, string strNodeName)
		{
			_CurNodeType = strNodeType;
			_CurNodeName = strNodeName;
			procThread = new Thread(new ThreadStart(GetNodeCol));
			procThread.IsBackground = true;
			procThread.Start();
		}

		private void GetNodeCol()
		{
			_SessError = "";
			string[] retstr;
			try
			{
				retstr = ClientIntr.getNodes( _CurNodeType, _CurNodeName, this );
			}
			catch(Exception e)
			{
				_SessError = e.Message;
				retstr = new string[] {"Error in Opening Object"};
			}
			retNodeList = retstr;
		}

		/// <summary>
		/// Each failure replaces the previous item message but appends to SessionError. After a
		/// run, _rerrmess names only the last failed item while SessionError holds every message.
		/// </summary>
		private void rm_CreateDirectoryFailed(object sender, RestorerItemFailedEventArgs e)
		{
			_rerrmess = "";
			_rerrmess =  e.ItemPath +  e.Exception.Message;
			_rerrors = true;
			_SessError += e.Exception.Message;
		}

		private void rm_RestoreItemFailed(object sender, RestorerItemFailedEventArgs e)
		{			
			_rerrmess = "";
			_rerrmess = e.ItemPath +  e.Exception.Message;
			_rerrors = true;
			_SessError += e.Exception.Message;
		}

		/// <summary>
		/// Backup failures follow the same pattern with a space separator. _berrors is never reset
		/// by starting a job; only the hasBackupErrors setter clears it.
		/// </summary>
		private void bm_CurBackupItemFailed(object sender, BackuperItemFailedEventArgs e)
		{
			_berrmess = "";
			_berrmess = e.ItemPath + " " + e.Exception.Message;
			_berrors = true;
			_SessError  += " " + e.Exception.Message;
		}
		/// <summary>
		/// _restoreSucc is cleared before the thread starts, so a poll right after this call cannot
		/// see the previous run's success.
		/// </summary>
		public void initiateRestore(string strRestorePath)
		{
			_RestorePath = strRestorePath;
			restoreThread = new Thread(new ThreadStart(startRestore));
			_restoreSucc = false;
			restoreThread.IsBackground = true;
			restoreThread.Start();
		}
      
		/// <summary>
		/// Success means no error from either source: an exception out of Restore, or a failure
		/// event from rm. Those events set _rerrors on this same thread while Restore runs.
		/// </summary>
		private void startRestore()
		{
			_rerrors = false;
			_SessError = "";
			try
			{
				rm.Restore(_RestorePath, this, RestoreMode.Overwrite);
			}
			catch(Exception e)
			{
				_SessError += e.Message;
				_rerrors = true;
			}
			_restoreSucc = !_rerrors;
		}

		public void initiateBackup(string strNodeType, string strNodeName, string strSaveNode, string strBackupPath)
		{
			_CurNodeType = strNodeType;
			_CurNodeName = strNodeName;
			_CurSaveNode = strSaveNode;
			_BackupPath = strBackupPath;
			_CBackupObject = "";

			_ObjectCount = 0;
			_ObjectDoneCount = 0;
			_ObjectSet = 0;

			_SubObjectCount = 0;
			_SubObjectDoneCount = 0;
			_backupSucc = false;
		
			backupThread = new Thread(new ThreadStart(startBackup));
			backupThread.IsBackground = true;
			backupThread.Start();
		}
      
		/// <summary>
		/// Success is just checkNode's return value. Failure events from bm set _berrors but do not
		/// change _backupSucc.
		/// </summary>
		private void startBackup()
		{	
			_SessError = "";
			bool retB;
			try
			{
				retB = ClientIntr.checkNode( _CurNodeType, _CurNodeName, _CurSaveNode, this, ref tempStor, bm, _BackupPath );
			}
			catch(Exception e)
			{
				_SessError += e.Message;
				retB = false;
			}
			_backupSucc = retB;
		}

		/// <summary>
		/// True only while the thread is alive. A thread that was never created, is unstarted, or
		/// has finished gives false.
		/// </summary>
		private bool backupThreadState()
		{
			bool rtB = false;
			if(backupThread == null)
			{
				return false;
			}
			if( ((backupThread.ThreadState & ThreadState.Unstarted) != 0) || ((backupThread.ThreadState & ThreadState.Stopped) != 0) )
			{
				rtB = false;
			}
			if( backupThread.IsAlive ) 
			{
				rtB = true;
			}
			return rtB; 
		}

		private bool restoreThreadState()
		{
			bool rtB = false;
			if(restoreThread == null)
			{
				return false;
			}
			if( ((restoreThread.ThreadState & ThreadState.Unstarted) != 0) || ((restoreThread.ThreadState & ThreadState.Stopped) != 0) )
			{
				rtB = false;
			}
			if( restoreThread.IsAlive ) 
			{
				rtB = true;
			}
			return rtB; 
		}

		private bool procThreadState()
		{
			bool rtB = false;
			if(procThread == null)
			{
				return false;
			}
			if( ((procThread.ThreadState & ThreadState.Unstarted) != 0) || ((procThread.ThreadState & ThreadState.Stopped) != 0) )
			{
				rtB = false;
			}
			if( procThread.IsAlive ) 
			{
				rtB = true;
			}
			return rtB; 
		}

		/// <summary>
		/// Abort raises ThreadAbortException in the backup thread, and Join blocks the caller until
		/// that thread has ended.
		/// </summary>
		public void cancelBackup()
		{
			if(backupThread != null && backupThread.IsAlive) 
			{
				backupThread.Abort();
				backupThread.Join();
			}	
		}

		public void cancelRestore()
		{
			if(restoreThread != null && restoreThread.IsAlive) 
			{
				restoreThread.Abort();
				restoreThread.Join();
			}	
		}
		
		/// <summary>
		/// Synchronous counterpart of initiateBackup. It runs on the caller's thread, shares
		/// tempStor and bm, and leaves the progress counters and _backupSucc untouched.
		/// </summary>
		public bool startBackup(string strNodeType, string strNodeName, string strSaveNode, string strBackupPath)
		{
			_SessError = "";
			try
			{
				return (ClientIntr.checkNode( strNodeType, strNodeName, strSaveNode, this, ref tempStor, bm, strBackupPath ));
			}
			catch(Exception e)
			{
				_SessError += e.Message;
				return false;
			}
		}

		/// <summary>
		/// Runs on the caller's thread. It returns false if Restore threw or any restore or
		/// directory failure event fired during the run.
		/// </summary>
		public bool startRestore(string strRestorePath)
		{
			_rerrors = false;
			_SessError = "";
			try
			{	
				rm.Restore(strRestorePath, this, RestoreMode.Overwrite);
			}
			catch(Exception e)
			{
				_SessError += e.Message;
				_rerrors = true;
			}
			return !_rerrors;
		}

		public DirectoryEntry ActiveDirectoryObject
		{
			get
			{
				// Each access creates a new DirectoryEntry on the domain root with secure
				// authentication; the caller owns it.
				return new DirectoryEntry("LDAP://" + _domain, _user, _password, AuthenticationTypes.Secure);
			}
		}

		public string Domain
		{
			get	{return _domain;}
		}

		public string HomeMDB
		{
			get{return _homemdb;}
		}
		
		public string User
		{
			get {return _user;}
		}
		public string Password
		{
			get{return _password;}
		}
		public ArrayList StoredArray
		{
			get{return tempStor;}
		}
		#endregion
		
   
	}
}
