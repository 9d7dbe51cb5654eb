/*
 * Wraps one folder inside a mailbox, addressed by its full '/'-separated store path. Open reads
 * the folder through CDO with the session's user and password and builds metadata from its fields.
 * GetDirectories then lists subfolders under the same path, and only after Open has succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using CDO;

namespace ExchangeBackup
{
	/// <summary>
	/// Represents a folder inside a mailbox.
	/// </summary>
	public class MailBoxFolder : IDirectory
	{
		private string _path;
		private string _name;
		private bool _isOpened;
		private Session _session;
		private IFolder _folder;
		private IDirectory _parent;
		private Metadata _metadata;
		
		/// <summary>
		/// The session must report folderPath as a MailBoxFolder resource. Name is the
		/// second-to-last '/' segment because the path is expected to end with '/': a/b/Inbox/
		/// gives Inbox.
		/// </summary>
		public MailBoxFolder(string folderPath, Session session, IDirectory parent)
		{
			if (folderPath == null)
			{
				throw new ArgumentNullException("folderPath");
			}
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}

			if (session.IsOpened == false)
			{
				throw new ArgumentException("Session is not opened", "session");
			}
			
			if("MailBoxFolder" != session.GetResourceTypeByPath(folderPath)) 
			{
				throw new ArgumentException(folderPath + " is not a MailBox Folder", "folderPath");
			}

			_path = folderPath;

			string[] arrPath = _path.Split('/');
      
			_name = arrPath[arrPath.Length - 2];


			_session = session;
			_parent = parent;
		}
		
		#region IDirectory Members

		/// <summary>
		/// Opens this mailbox folder.
		/// </summary>
		public void Open()
		{
			_folder = new FolderClass();
			IDataSource dataSource = (IDataSource)_folder;
			
			// Cleared first, so a failed reopen leaves the folder unopened.
			_isOpened = false;
			try
			{
				dataSource.Open(_path , null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource, _session.User, _session.Password);
				// FillMetadata reads _folder, so it must run here, before the finally block
				// releases the COM object.
				FillMetadata();
				_isOpened = true;
			}
			catch (Exception e)
			{
				throw new DirectoryOpenException("Failed to open mailbox folder", _path, e);
			}
			finally
			{
				Marshal.ReleaseComObject(_folder);
				Marshal.ReleaseComObject(dataSource);
			}

		}

		public IDirectories GetDirectories()
		{
			if (!_isOpened)
			{
				throw new DirectoryNotOpenException("Mailbox folder is not opened", _path);
			}

			return new MailBoxFolders(_path, _session, this);
		}

		/// <summary>
		/// Gets path of server mailbox folder.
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
			_metadata = new Metadata();

      if (_parent != null)
			{
				_metadata.Parent = _parent.Metadata;
			}

			_metadata.ContentType = "MailBoxFolder";
			_metadata.DisplayName = _folder.DisplayName;

			string[] arrTmpPath = _path.Split('/');

			if (string.Compare(arrTmpPath[4], _session.Domain, true) != 0)
			{
				arrTmpPath[6] = arrTmpPath[6] + "@" + arrTmpPath[4];
				_metadata.Href = "/" + String.Join(@"/", arrTmpPath, 6, arrTmpPath.Length - 6);
			}
			else
			{
				_metadata.Href = _path.Substring(_path.IndexOf("/MBX/") + 4);
			}


			ArrayList metadataProps = new ArrayList();
			bool isPropFound;

			// Only these four fields become metadata properties; the folder class and content
			// class are also copied into their own Metadata properties.
			foreach (ADODB.Field mailBoxProp in _folder.Fields)
			{
				isPropFound = false;

				switch (mailBoxProp.Name)
				{
					case "http://schemas.microsoft.com/exchange/outlookfolderclass":
						isPropFound = true;
						_metadata.MapiClass = mailBoxProp.Value.ToString();
						break;

					case "DAV:contentclass":
						isPropFound = true;
						_metadata.ContentClass = mailBoxProp.Value.ToString();
						break;

					case "DAV:ishidden":
						isPropFound = true;
						break;

					case "DAV:comment":
						isPropFound = true;
						break;
				}

				if (isPropFound) metadataProps.Add(new MetadataProperty(mailBoxProp.Name, mailBoxProp.Value.ToString()));
			}

			_metadata.Properties = (MetadataProperty[])metadataProps.ToArray(typeof(MetadataProperty));
		}
	}
}
