/*
 * Lists and opens the child folders under one public-folder path of a Session, each as a
 * PublicFolder. The indexer opens a single named subpath as a CDO item over the session's shared
 * public-folder connection, and returns it only when it is a collection. Enumeration opens its own
 * ExOLEDB connection with the session's credentials and queries every folder href under the path.
 * It rebuilds the list on each GetEnumerator call. Both give each folder this object's parent
 * rather than this object.
 */
using System;
using System.Collections;
using ADODB;

namespace ExchangeBackup{

	public class PublicFolders : IDirectories, IEnumerable
	{
		private ArrayList _items;
		private string _path;
		private Session _session;
		private IDirectory _parent;

		public PublicFolders(string path, Session session, IDirectory parent)
		{
			_path = path;
			_session = session;
			_parent = parent;
			
		}

		#region IDirectories Members

		public int Count
		{
			get 
			{
				return 0;
			}
		}

		public IDirectory this[string path]
		{
			get
			{
				// The relative path is appended and a slash is added if missing. For example, a
				// base ending in "public folders/" plus "Sales" gives ".../public folders/Sales/".
				string BSPath = _path + path;

				if (!BSPath.EndsWith(@"/")){
					BSPath += "/";
				}
				CDO.IItem item = new CDO.ItemClass();
				CDO.IDataSource dataSource = (CDO.IDataSource)item;
				object isConnectedObj = _session.PublicFolderConnection;
				// adFailIfNotExists makes Open throw for a missing path instead of creating it, so
				// only existing items reach the collection check.
				dataSource.Open(BSPath, isConnectedObj, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource,
					null ,null);
				if (item.IsCollection)
				{
					return new PublicFolder(BSPath, _session, _parent);
				}
				else
				{
					throw new InvalidCastException(BSPath + " is not a folder");
				}
			}
		}

		public IDirectory Parent
		{
			get
			{
				return _parent;
			}
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			FillFolders();
			return _items.GetEnumerator();
		}

		#endregion


		private void FillFolders()
		{
			string path = _path;
			// The connection opens on the path without its trailing slash, while the FROM clause
			// below keeps the slash-terminated _path.
			if (path.EndsWith("/"))
			{
				path = path.Substring(0, path.Length - 1);
			}
			ADODB.Connection conn = new ADODB.Connection();
			ADODB.Recordset rset = new ADODB.Recordset();
			_items = new ArrayList();
			try
			{
				conn.Provider = "ExoleDb.DataSource";
				conn.Open(path, _session.User, _session.Password, 0);
				string sqlString = "";
				sqlString += " SELECT \"DAV:href\"";
				sqlString += " FROM \""+  _path +"\""; 
				sqlString += " WHERE \"DAV:isfolder\" = true";

				rset.Open(sqlString, conn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockUnspecified, 0);
				if (!rset.EOF)
				{
					rset.MoveFirst();
					while (!rset.EOF)
					{
						PublicFolder folder = new PublicFolder(rset.Fields[0].Value.ToString() + @"/", _session, _parent);
						_items.Add(folder);	
						rset.MoveNext();
					}
				}
			}
			catch (Exception)
			{
				_items.Clear();
				throw;
			}
			finally
			{
                // Both COM objects are closed if open and released whether the query succeeded or
                // threw, after the list was emptied on failure.
                if ((int)ObjectStateEnum.adStateOpen == conn.State)
                {
                    conn.Close();
                }
				if((int)ObjectStateEnum.adStateOpen == rset.State)
				{
					rset.Close();
				}
				System.Runtime.InteropServices.Marshal.ReleaseComObject(conn);
				System.Runtime.InteropServices.Marshal.ReleaseComObject(rset);
			}
		}
	}
}
