/*
 * Wraps one address-list entry in the directory so the backup tree can walk it. Open binds to the
 * entry with the session credentials, copies a fixed set of attributes into Metadata, and releases
 * the binding at once; any failure there is rethrown as DirectoryOpenException. GetDirectories
 * then returns an AddressLists collection that rebinds to the same path to find child lists, and
 * it throws unless Open has succeeded.
 */
using System;
using System.DirectoryServices;

using CDO;
using ADODB;

namespace ExchangeBackup
{
	public class AddressList : IDirectory
	{
		private string _path = null;
		private string _name = null;
		private bool _isOpened = false;
		private Session _session = null;
		private DirectoryEntry _addressList = null;
		private IDirectory _parent = null;
		private Metadata _metadata = null;

		public AddressList(string addrPath, Session session, IDirectory parent)
		{
			_path = addrPath;
			_session = session;
			_parent = parent;
			_name = _path.Substring(0, _path.IndexOf(","));
			_name = _name.Substring(10);
		}

		~AddressList()
		{	
			if (_addressList != null)
			{
				_addressList.Close();
			}
		}

		#region IDirectory 成员
		public void Open()
		{
			_isOpened = false;
			try
			{
				_addressList = new DirectoryEntry(_path, _session.User, _session.Password, AuthenticationTypes.Secure);
				FillMetadata();
				// The entry is closed and dropped as soon as its metadata is read, so after a
				// successful Open the finalizer has nothing to close.
				_addressList.Close();
				_addressList = null;

				_isOpened = true;
			}
			catch (Exception e)
			{
				throw new DirectoryOpenException("Failed to open AddressList", _path, e);
			}
		}

		public IDirectories GetDirectories()
		{
			if (!_isOpened)
			{
				throw new DirectoryNotOpenException("AddressList directory is not opened", _path, null);
			}
			// The new collection receives this list as parent, so each child list it yields links
			// its metadata to this one.
			return new AddressLists(_path, _session, this);
		}

		public IDirectory Parent
		{
			get{return _parent;}
		}

		public string Path
		{
			get{return _path;}
		}

		public string Name
		{
			get{return _name;}
		}

		public Session Session
		{
			get{return _session;}
		}

		public Metadata Metadata
		{
			get{return _metadata;}
		}

		#endregion

		private void FillMetadata()
		{
			_metadata = new Metadata();
			if (_parent != null)
			{
				_metadata.Parent = _parent.Metadata;
			}
			_metadata.ContentType = "AddressList";
			string _AddrListPath = "";
			_AddrListPath = _addressList.Path;
			_AddrListPath = _AddrListPath.Substring(7, _AddrListPath.Length - _session.AdressListStorePath.Length - 1);
			_metadata.Href = _AddrListPath;

			System.Collections.ArrayList properties = new System.Collections.ArrayList();
			// Only these five attributes are kept; every other attribute of the entry is ignored.
			foreach (string name in _addressList.Properties.PropertyNames)
			{
				switch (name)
				{
					case "displayName":
					case "purportedSearch":
					case "adminDescription":
					case "systemFlags":
					case "msExchPurportedSearchUI":
						properties.Add(new MetadataProperty(name,_addressList.Properties[name].Value));
						break;
					default:
						break;
				}
			}
			_metadata.Properties = (MetadataProperty[])properties.ToArray(typeof(MetadataProperty));
		}

	}
}
