/*
 * Wraps one Exchange public folder reached through an opened Session. The constructor validates
 * the path and derives the folder name. Open reads the folder through CDO and captures its fields
 * into a Metadata object, and GetDirectories hands out the child folders. Open must succeed before
 * GetDirectories, and the Metadata property stays null until then. Each folder's metadata links to
 * its parent's, so a chain of folders yields a chain of metadata.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using ADODB;
using CDO;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	public class PublicFolder: IDirectory
	{
		string		_path;
		string		_name;

		Session		_session;

		CDO.IFolder _folder;
		bool		_isOpened = false;

		IDirectory	_parent;

		Metadata	_metadata;

		public PublicFolder(string folderPath, Session session, IDirectory parent)
		{
			if(folderPath == null)
			{
				throw new ArgumentNullException("folderPath");
			}

			if(session == null)
			{
				throw new ArgumentNullException("session");
			}

			if(session.IsOpened == false)
			{
				throw new ArgumentException("Session is not opened", "session");
			}

			if(session.GetResourceTypeByPath(folderPath) != "PublicFolder")
			{
				throw new ArgumentException(folderPath + " is not a Public Folder", "folderPath");
			}

			this._path = folderPath;
			
			// For a path ending in a slash the last split element is empty, so the name is the
			// next-to-last segment: ".../Public Folders/Sales/" gives "Sales".
			string[] arr = _path.Split('/');
			this._name = arr[arr.Length - 2];

			this._session = session;

			this._parent = parent;
		}

		public void Open()
		{
			_folder = new CDO.FolderClass();
			
			CDO.IDataSource iFolder = (CDO.IDataSource) _folder;

			try
			{
				// Reset first so that a failed reopen leaves the folder marked as not opened.
				_isOpened = false;

				iFolder.Open(_path, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists,ADODB.RecordOpenOptionsEnum.adOpenSource, _session.User, _session.Password);

				FillMetadata();

				_isOpened = true;
			}
			catch(Exception e)
			{
				throw new DirectoryOpenException("Failed to open public folder", _path, e);
			}

			finally
			{
				Marshal.ReleaseComObject(_folder);
				Marshal.ReleaseComObject(iFolder);
			}
		}

		public IDirectories GetDirectories()
		{
			if(_isOpened == false)
			{
				throw new DirectoryNotOpenException("Public folder is not opened", _path);
			}

			return new PublicFolders(_path, _session, this);
		}

		public string Path
		{
			get{return _path;}
		}

		public string Name
		{
			get{return _name;}
		}

		public IDirectory Parent
		{
			get{return _parent;}
		}

		public Metadata Metadata
		{
			get{return _metadata;}
		}

		public Session Session
		{
			get{return _session;}
		}

		private void FillMetadata()
		{
			_metadata = new Metadata();

			if(_parent != null)
			{
				// The parent's metadata is only set once the parent has been opened; otherwise
				// this link is null.
				_metadata.Parent = _parent.Metadata;
			}

			_metadata.ContentType = "PublicFolder";

			// The offset of 15 stops one short of the 16-character "/public folders/", so Href
			// keeps a leading slash: ".../Public Folders/Sales/" yields "/Sales/". The search
			// ignores case.
			_metadata.Href = _path.Substring(_path.ToLower().IndexOf("/public folders/") + 15);

			ArrayList fieldList = new ArrayList();
			// Every field the data source exposes is copied as a name/value pair, without
			// filtering.
			foreach(ADODB.Field field in _folder.Fields)
			{
				fieldList.Add(new MetadataProperty(field.Name, field.Value));
			}
			_metadata.Properties = (MetadataProperty[])fieldList.ToArray(typeof(MetadataProperty));
		}
	}
}
