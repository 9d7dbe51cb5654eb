/*
 * Wraps one mailbox found by its email address. The constructor only validates and stores its
 * arguments. Open reads the mailbox folder path through CDO and builds metadata from the matching
 * Active Directory user. GetDirectories lists folders only after both steps succeed.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.DirectoryServices;


namespace ExchangeBackup
{
	/// <summary>
	/// Represents a user mailbox.
	/// </summary>
	public class MailBox : IDirectory
	{
		private string _path;
		private string _name;
		private string _email;
		private bool _isOpened;
		private Session _session;
		private CDO.PersonClass _person;
		private IDirectory _parent;
		private Metadata _metadata;

		public MailBox(string email, Session session, IDirectory parent)
		{
			if (email == null)
			{
				throw new ArgumentNullException("email");
			}
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}

			if (session.IsOpened == false)
			{
				throw new ArgumentException("Session is not opened", "session");
			}
			
			if(email.IndexOf("@") <=0)
			{
				throw new ArgumentException(email + " is not valid email", "email");
			}
			
			_path = null;
			_email = email;
			_name = email.Substring(0, email.IndexOf("@"));
			_session = session;
			_parent = parent;
		}
		
		#region IDirectory Members

		/// <summary>
		/// Opens this mailbox.
		/// </summary>
		public void Open()
		{
			_person = new CDO.PersonClass();
			CDO.IDataSource dataSource = _person;
			try
			{
				dataSource.Open("MAILTO:" + _email, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource, "", "");
				_path = _person.BaseFolder;
				
				// When BaseFolder is empty, the path is RootFolder cut at its last '/', so a/b/c
				// gives a/b.
				if (_path == "")
				{
					string testStr = _person.RootFolder;
					int delSl = testStr.LastIndexOf("/");

					if (delSl != 0) _path = testStr.Substring(0, delSl);
				}

				// _isOpened is set only after metadata is filled, so a failed lookup keeps
				// GetDirectories unavailable.
				FillMetadata();
				_isOpened = true;
			}
			catch (Exception e)
			{
				// Every failure, including the DirectoryOpenException from FillMetadata, is
				// wrapped again with the email as path.
				throw new DirectoryOpenException("Failed to open mailbox:" + e.ToString(), _email, e);
			}
			finally
			{
				// The COM object is released whether or not opening succeeded; only the path
				// string and the metadata are kept.
				Marshal.ReleaseComObject(_person);
				Marshal.ReleaseComObject(dataSource);
			}
		}


		

		public IDirectories GetDirectories()
		{
			if (!_isOpened)
			{
				throw new DirectoryNotOpenException("Mailbox is not opened", _email);
			}

			return new MailBoxFolders(_path, _session, this);
		}

		/// <summary>
		/// Gets the parent directory.
		/// </summary>
		/// <value>The parent directory.</value>
		public IDirectory Parent
		{
			get
			{
				return _parent;
			}
		}
		
		/// <summary>
		/// Gets path of server mailbox.
		/// </summary>
		/// <value></value>
		public string Path
		{
			get
			{
				return _path;
			}
		}

		/// <summary>
		/// Gets the mailbox name.
		/// </summary>
		/// <value></value>
		public string Name
		{
			get
			{
				return _name;
			}
		}

		/// <summary>
		/// Gets the current session.
		/// </summary>
		/// <value>The session.</value>
		public Session Session
		{
			get
			{
				return _session;
			}
		}

		/// <summary>
		/// Gets the directory metadata.
		/// </summary>
		/// <value></value>
		public Metadata Metadata
		{
			get
			{
				return _metadata;
			}
		}
		#endregion

		private void FillMetadata()
		{
			System.DirectoryServices.DirectorySearcher dirSearch = new System.DirectoryServices.DirectorySearcher();
			dirSearch.SearchRoot = _session.ActiveDirectoryObject;

			_metadata = new Metadata();

			if (_parent != null)
			{
				_metadata.Parent = _parent.Metadata;
			}

			_metadata.ContentType = "MailBox";
			
			// check domain
			if (String.Compare(_email.Substring(_email.IndexOf("@") + 1), _session.Domain, true) == 0)
			{
				_metadata.Href = _name;
			}
			else
			{
				_metadata.Href = _email;
			}
			
			// For the first matching user, only the first value of each attribute becomes a
			// metadata property.
			dirSearch.Filter = String.Format("(&(objectClass=user)(mail={0}))", _email);
			
			SearchResult res = dirSearch.FindOne();
			dirSearch.Dispose();
			ArrayList metadataProps = new ArrayList();
			if (res != null)
			{
				foreach (DictionaryEntry prop in res.Properties)
				{
					metadataProps.Add(new MetadataProperty(prop.Key.ToString(), ((ResultPropertyValueCollection)prop.Value)[0].ToString()));
				}
			}
			else
			{
				// With no matching user, Metadata stays null and Open fails.
				_metadata = null;
				throw new DirectoryOpenException("User with specified email in not found in Active Directory", _email, null);
			}

			_metadata.Properties = (MetadataProperty[])metadataProps.ToArray(typeof(MetadataProperty));
		}

	}
}
