// Stand-in for CDO for Exchange 2000/2003 (CDO) and the CDOEXM interface that ExchangeBackup casts to:
// plain classes with the members it calls, over the store on disk (Store.cs).
using System;
using System.IO;
using ADODB;
using ExchangeStubs;

namespace CDO
{
	public interface IDataSource
	{
		void Open(string SourceURL, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password);
		void SaveTo(string SourceURL, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password);
		string SourceURL { get; }
		object ActiveConnection { get; }
	}

	public interface IItem
	{
		IDataSource DataSource { get; }
		string DisplayName { get; }
		string ParentURL { get; }
		Fields Fields { get; }
		string ContentClass { get; set; }
		bool IsCollection { get; }
		ADODB.Stream GetStream();
	}

	public interface IFolder
	{
		IDataSource DataSource { get; }
		string DisplayName { get; }
		Fields Fields { get; }
	}

	/// <summary>
	/// An item or a folder of the store; a new one is saved with SaveTo.
	/// </summary>
	public class Item : IItem, IDataSource
	{
		private string _url;
		private string _path;
		private object _connection;
		private Fields _fields = new Fields((string)null);
		private ADODB.Stream _stream = new ADODB.Stream(new byte[0]);

		public IDataSource DataSource
		{
			get{return this;}
		}

		/// <summary>
		/// This stub ignores Mode, CreateOptions, Options, UserName and Password and only checks
		/// that the URL resolves to something in the store. CDO's Open uses them for access mode,
		/// creation and credentials.
		/// </summary>
		public void Open(string SourceURL, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			string path = Store.Resolve(SourceURL);
			if (!Store.Exists(path))
			{
				throw Store.Fail("Nothing at " + SourceURL);
			}
			_url = SourceURL;
			_path = path;
			_connection = ActiveConnection;
			_fields = new Fields(SourceURL, path);
			_stream = new ADODB.Stream(File.Exists(path) ? File.ReadAllBytes(path) : new byte[0]);
		}

		/// <summary>
		/// Of the create options, only adCreateOverwrite is looked at here, and Mode, Options,
		/// UserName and Password are ignored. CDO's SaveTo honours them.
		/// </summary>
		public void SaveTo(string SourceURL, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			string path = Store.Resolve(SourceURL);
			if (!Directory.Exists(Path.GetDirectoryName(path)))
			{
				throw Store.Fail("No folder for " + SourceURL);
			}
			if (Store.Exists(path))
			{
				if (CreateOptions != RecordCreateOptionsEnum.adCreateOverwrite)
				{
					throw Store.Fail("Already exists: " + SourceURL);
				}
				Store.Delete(path);
			}
			File.WriteAllBytes(path, _stream.Content);
			_fields.Save(path, new System.Collections.Specialized.OrderedDictionary());
			_url = SourceURL;
			_path = path;
			_connection = ActiveConnection;
		}

		public string SourceURL
		{
			get{return _url;}
		}

		public object ActiveConnection
		{
			get{return _connection;}
		}

		public string DisplayName
		{
			get{return Path.GetFileName(_path);}
		}

		public string ParentURL
		{
			get
			{
				string url = _url.TrimEnd('/');
				return url.Substring(0, url.LastIndexOf('/'));
			}
		}

		public Fields Fields
		{
			get{return _fields;}
		}

		public string ContentClass
		{
			get{return Convert.ToString(_fields["DAV:contentclass"].Value);}
			set{_fields["DAV:contentclass"].Value = value;}
		}

		public bool IsCollection
		{
			get{return Directory.Exists(_path);}
		}

		public ADODB.Stream GetStream()
		{
			_stream.Close();
			return _stream;
		}
	}

	public class ItemClass : Item
	{
	}

	public class Folder : Item, IFolder
	{
	}

	public class FolderClass : Folder
	{
	}

	/// <summary>
	/// A mailbox user: opened as MAILTO:alias@domain, found in the store's domain/MBX/alias.
	/// </summary>
	public class PersonClass : IDataSource
	{
		private string _baseFolder = "";

		public void Open(string SourceURL, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			string address = SourceURL.Substring(SourceURL.IndexOf(':') + 1);
			string url = Store.Prefix + address.Substring(address.IndexOf('@') + 1) + "/MBX/" + address.Substring(0, address.IndexOf('@'));
			if (!Directory.Exists(Store.Resolve(url)))
			{
				throw Store.Fail("No mailbox for " + address);
			}
			_baseFolder = url;
		}

		public void SaveTo(string SourceURL, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			throw Store.Fail("A person is saved in Active Directory, not in the store");
		}

		public string SourceURL
		{
			get{return _baseFolder;}
		}

		public object ActiveConnection
		{
			get{return null;}
		}

		public string BaseFolder
		{
			get{return _baseFolder;}
		}

		public string RootFolder
		{
			get{return _baseFolder + "/";}
		}
	}
}

namespace CDOEXM
{
	public interface IMailboxStore
	{
		void CreateMailbox(string HomeMDBURL);
	}
}
