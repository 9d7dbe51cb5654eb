/*
 * Lists the subfolders under one Exchange path as MailBoxFolder objects. The indexer opens a
 * single child path and accepts it only if it is a collection. Enumeration runs a fresh ExOLEDB
 * query each time, using the session's user and password, and rebuilds the list.
 */
using System;
using System.Collections;
using ADODB;
using System.Web;
using System.Runtime.InteropServices;

namespace ExchangeBackup
{
	/// <summary>
	/// MailBoxFolders
	/// </summary>
	public class MailBoxFolders : IDirectories, System.Collections.IEnumerable
	{
		#region IDirectories 成员
		private ArrayList _items;
		private string _path;
		private Session _session;
		private IDirectory _parent;

		public MailBoxFolders(string path, Session session, IDirectory parent)
		{
			this._path = path;
			this._session = session;
			this._parent = parent;
		}

		public int Count
		{
			get { return 0; }
		}

		public IDirectory this[string path]
		{
			get
			{
				// The key is appended directly to the stored path, so it must carry any separator
				// the store needs.
				string urlitem = this._path + path;
				CDO.IItem item = new CDO.ItemClass();
				CDO.IDataSource ds = (CDO.IDataSource)item;
				try
				{
					ds.Open(urlitem, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists,
						ADODB.RecordOpenOptionsEnum.adOpenSource, this._session.User, this._session.Password);
					// A non-folder item throws InvalidCastException; the COM item is released on
					// either outcome.
					if (item.IsCollection)
					{
						return new MailBoxFolder(urlitem, this._session, this._parent);
					}
					else
					{
						throw new System.InvalidCastException(urlitem + " is not a folder");
					}
				}
				finally
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
				}
			}
		}

		public IDirectory Parent
		{
			get { return this._parent; }
		}

		/// <summary>
		/// _items is only assigned in FillFolders, so every enumeration reconnects and reloads the
		/// list.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator()
		{
			this.FillFolders();
			return this._items.GetEnumerator();
		}

		private void FillFolders()
		{
			string path = this._path;
			// The trailing slash is trimmed only for the connection string; the query still uses
			// the stored path.
			if (path.EndsWith("/"))
			{
				path = path.Substring(0, path.Length - 1);
			}
			ADODB.Connection connection = new ConnectionClass();
			ADODB.Recordset rs = new RecordsetClass();
			try
			{
				connection.Provider = "ExoleDb.DataSource";
				connection.Open(path, this._session.User, this._session.Password, 0);

				this._items = new ArrayList();
				string strSql = "";
				strSql += " SELECT \"DAV:href\"";
				strSql += " FROM \"" + this._path + "\"";
				strSql += " WHERE \"DAV:isfolder\" = true";
				rs.Open(strSql, connection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockUnspecified, 0);
				if (!rs.EOF)
				{
					rs.MoveFirst();
					while (!rs.EOF)
					{
						// A slash is added to each child href, and every child receives this
						// collection's parent rather than this folder.
						MailBoxFolder item = new MailBoxFolder(rs.Fields[0].Value.ToString() + "/", this._session, this._parent);
						this._items.Add(item);
						rs.MoveNext();
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the list is cleared and the error is rethrown as a plain Exception
				// carrying the original's text.
				if (this._items != null)
					this._items.Clear();
				throw new System.Exception(ex.ToString());
			}
			finally
			{
				if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == connection.State)
					connection.Close();
				if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == rs.State)
					rs.Close();

				System.Runtime.InteropServices.Marshal.ReleaseComObject(connection);
				System.Runtime.InteropServices.Marshal.ReleaseComObject(rs);
			}
		}

		#endregion

	}
}
