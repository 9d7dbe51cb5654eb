using System;
using ADODB;
using CDO;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;

namespace ExchangeBackup
{
	/// <summary>
	/// MailBoxFolderRestorer
	/// </summary>
	public class MailBoxFolderRestorer : IRestorer
	{

		#region IRestorer 成员
		private Session _session;
		private Metadata _metadata;
		private string _backupPath;
		private string _folderPath;


		public MailBoxFolderRestorer()
		{
		}

		public event RestorerItemFailedEventHandler RestoreItemFailed;
		protected void OnItemFailed(RestorerItemFailedEventArgs e)
		{
			if (this.RestoreItemFailed != null)
			{
				this.RestoreItemFailed(this, e);
			}
		}

		#endregion
		public void Init(string backupPath, Metadata metadata, Session session)
		{
			this._backupPath = backupPath;
			this._metadata = metadata;
			this._session = session;
			this._folderPath = "";
			string href =this._metadata.Href;
			string[] parts =href.Split('/');
			if (parts[1].IndexOf("@")>0)
			{
				string domain = parts[1].Substring(parts[1].IndexOf("@") + 1);
				parts[1]= parts[1].Substring(0,parts[1].IndexOf("@"));
				this._folderPath = string.Format("file://./backofficestorage/{0}/MBX/{1}",domain,string.Join("/",parts,1,parts.Length-1));
			}
			else
			{
				// Without an "@" after the first character, Href is appended to the store path as
				// is.
				this._folderPath = this._session.MailBoxStorePath + this._metadata.Href;
			}
		}

		public void Restore(RestoreMode mode)
		{
			ADODB.Connection connection = new ConnectionClass();
			try
			{
				connection.Provider = "ExoleDb.DataSource";
				connection.Open(this._folderPath, this._session.User, this._session.Password, 0);

				#region Clear folder
				// Overwrite first deletes every visible child, folders included. A failure here is
				// reported once and restoring continues.
				if (RestoreMode.Overwrite == mode)
				{
					ADODB.Recordset recFind = new RecordsetClass();
					ADODB.Record recFolder = new RecordClass();
					try
					{
						string szQuery = "";
						szQuery += " SELECT \"DAV:href\"";
						szQuery += " FROM \"" + this._folderPath + "\"";
						szQuery += " WHERE \"DAV:ishidden\" = False";
						recFind.Open(szQuery, connection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockUnspecified, 0);

						recFolder.Open(this._folderPath, connection, ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenSource, null, null);
						if (!recFind.EOF)
						{
							recFind.MoveFirst();
							while (!recFind.EOF)
							{
								recFolder.DeleteRecord(recFind.Fields[0].Value.ToString(), false);
								recFind.MoveNext();
							}
						}
					}
					catch (Exception ex)
					{
						RestorerItemFailedEventArgs failEvent = new RestorerItemFailedEventArgs(this._folderPath, ex);
						this.OnItemFailed(failEvent);
					}
					finally
					{
						System.Runtime.InteropServices.Marshal.ReleaseComObject(recFind);
						if (System.Convert.ToInt32(ObjectStateEnum.adStateOpen) == System.Convert.ToInt32(recFolder.State))
							recFolder.Close();
						System.Runtime.InteropServices.Marshal.ReleaseComObject(recFolder);
					}
				}
				#endregion

				CDO.Folder folder = new CDO.FolderClass();
				// Sorting gives a fixed restore order. The metadata file matches the pattern and
				// is skipped below.
				string[] files = Directory.GetFiles(this._backupPath, "*.item.rbexag");
				Array.Sort(files);
				foreach (string file in files)
				{
					string itemName = file.Substring(file.LastIndexOf(Path.DirectorySeparatorChar) + 1);
					// Removes the 12 characters of ".item.rbexag". Example: "msg.EML.item.rbexag"
					// becomes "msg.EML".
					itemName = itemName.Substring(0, itemName.Length - 12);
					if (String.Compare(Configuration.MetaDataFileName, itemName, true) == 0)
						continue;

					CDO.IDataSource ds = null;
					string uri = this._folderPath + itemName;
					// If the item opens at the target it is skipped; continue still runs finally,
					// which releases it. Any open error counts as missing.
					if (RestoreMode.OnlyMissed == mode)
					{
						CDO.IItem item = null;
						try
						{
							item = new CDO.ItemClass();
							item.DataSource.Open(uri, connection, ConnectModeEnum.adModeRead,
								RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenSource, null, null);
							continue;
						}
						catch
						{

						}
						finally
						{
							if (item != null)
								System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
						}
					}

					try
					{
						// adCreateOverwrite replaces an item of the same name.
						ds = RestoreManager.RestoreItem(System.IO.File.OpenRead(file));
						ds.SaveTo(
							uri,
							connection,
							ConnectModeEnum.adModeWrite, RecordCreateOptionsEnum.adCreateOverwrite,
							RecordOpenOptionsEnum.adOpenSource, null, null);
						CDO.IItem itemx;
						itemx=(IItem)ds;
						// Group members are not carried by SaveTo. They are set over WebDAV from
						// the metadata stored in the same file.
						if( itemx.ContentClass =="urn:content-classes:group")
						{

							WebDavProp wDProp=new WebDavProp(uri,new System.Net.NetworkCredential(_session.User,_session.Password,_session.Domain));
							
							Metadata groupMetaData=RestoreManager.GetMetadataFromZip(System.IO.File.OpenRead(file));
							string members= groupMetaData.GetProperty("http://schemas.microsoft.com/mapi/dlmembers");
								wDProp.SetResponseXml(uri,"dlmembers",members);

						}
					}
					catch (Exception ex)
					{
						// Per-item failures are reported under the item name and the loop
						// continues.
						RestorerItemFailedEventArgs failEvent = new RestorerItemFailedEventArgs(itemName, ex);
						this.OnItemFailed(failEvent);
					}
					finally
					{
						if (ds != null)
							System.Runtime.InteropServices.Marshal.ReleaseComObject(ds);
					}
				}
			}
			catch (Exception ex)
			{
				// Connection failures are reported, not thrown.
				RestorerItemFailedEventArgs failEvent = new RestorerItemFailedEventArgs(this._folderPath, ex);
				this.OnItemFailed(failEvent);
			}
			finally
			{
				if (System.Convert.ToInt32(ObjectStateEnum.adStateOpen) == connection.State)
					connection.Close();
				System.Runtime.InteropServices.Marshal.ReleaseComObject(connection);
			}
		}

		public Metadata Metadata
		{
			get { return this._metadata; }
		}

		/// <summary>
		/// Access denied throws. Any other COM error is read as the folder not existing.
		/// </summary>
		public bool DirectoryExist()
		{
			CDO.Folder folder = new CDO.FolderClass();
			try
			{
				folder.DataSource.Open(this._folderPath, null, ConnectModeEnum.adModeRead, RecordCreateOptionsEnum.adFailIfNotExists,
				RecordOpenOptionsEnum.adOpenSource, this._session.User, this._session.Password);
			}
			catch (System.UnauthorizedAccessException ex)
			{
				throw new DirectoryOpenException("Failed to open directory: AccessDenied", this._folderPath, ex);
			}
			catch (COMException)
			{
				return false;
			}
			finally
			{
				Marshal.ReleaseComObject(folder);
			}
			return true;
		}


		/// <summary>
		/// Creates the folder and copies only content class, comment, hidden flag and Outlook
		/// folder class. Hidden is written only when true.
		/// </summary>
		public void CreateDirectory()
		{
			ADODB.Connection connection = new ConnectionClass();
			ADODB.Record record = new RecordClass();
			try
			{
				connection.Provider = "ExoleDb.DataSource";
				connection.Open(this._folderPath, this._session.User, this._session.Password, 0);
				record.Open(this._folderPath, connection,
					ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adCreateCollection,
					RecordOpenOptionsEnum.adOpenSource, null, null);
				foreach (MetadataProperty prop in this._metadata.Properties)
				{
					switch (prop.Name)
					{
						case "DAV:contentclass":
							record.Fields["DAV:contentclass"].Value = prop.Value;
							break;
						case "DAV:comment":
							record.Fields["DAV:comment"].Value = prop.Value;
							break;
						case "DAV:ishidden":
							if (!Convert.ToBoolean(prop.Value))
								continue;
							record.Fields["DAV:ishidden"].Value = true;
							break;
						case "http://schemas.microsoft.com/exchange/outlookfolderclass":
							record.Fields[prop.Name].Value = prop.Value;
							break;
					}
				}
				record.Fields.Update();
			}
			catch (Exception ex)
			{
				throw new RestorerCreateDirectoryException("Failed to create MailBoxFolder", this._folderPath, ex);
			}
			finally
			{
				if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == connection.State)
					connection.Close();

				if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == Convert.ToInt32(record.State))
					record.Close();

				System.Runtime.InteropServices.Marshal.ReleaseComObject(connection);
				System.Runtime.InteropServices.Marshal.ReleaseComObject(record);
			}
		}
	}
}
