/*
 * Restores one public folder from a store directory written by the backuper. Init must be called
 * first: it supplies the backup directory, the folder's Metadata and the Session, and the other
 * methods build the target URL from the session's public store path plus Metadata.Href. Restore
 * opens a connection to the target. In Overwrite mode it first rewrites the folder's properties
 * and deletes its current contents, then recreates each item from its "*.item.rbexag" file.
 * DirectoryExist, CreateDirectory and UpdateDirectory let a caller check, create or refresh the
 * folder itself before items are restored into it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using ADODB;
using CDO;

namespace ExchangeBackup
{
	public class PublicFolderRestorer: IRestorer
	{
		Session			_session;
		Metadata		_metadata;
		string			_backupPath;

		public PublicFolderRestorer()
		{
		}

		public event RestorerItemFailedEventHandler RestoreItemFailed;
		protected void OnItemFailed(RestorerItemFailedEventArgs e)
		{
			if(RestoreItemFailed != null)
			{
				RestoreItemFailed(this, e);
			}
		}

		public void Init(string backupPath, Metadata metadata, Session session)
		{
			_backupPath = backupPath;
			_metadata   = metadata;
			_session    = session;
		}

		/// <summary>
		/// Failures are reported through RestoreItemFailed rather than thrown: per item under the
		/// item name, and for the whole folder under the target URL. An UpdateDirectory failure
		/// sits outside the inner try, so it lands in the outer catch and no items are restored.
		/// </summary>
		public void Restore(RestoreMode mode)
		{
			string target = _session.PublicStorePath + _metadata.Href;

			ConnectionClass connection = new ConnectionClass();

			try
			{
				connection.Provider = "ExoleDb.DataSource";
				connection.Open(target, _session.User, _session.Password, 0);

				// Clean up target directory
				if(RestoreMode.Overwrite == mode)
				{
					// Update properties of this Directory first
					UpdateDirectory();

					RecordsetClass recordSet = new RecordsetClass();
					RecordClass record = new RecordClass();
					try
					{
						// Lists the href of every entry directly in the target and deletes each
						// one through a record opened on the folder itself, emptying the folder
						// before items are rewritten.
						string getCmd = "";
						getCmd += " SELECT \"DAV:href\"";
						getCmd += " FROM \"" + target + "\"";

						recordSet.Open(getCmd, connection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockUnspecified, 0);
						record.Open(target, connection, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);

						if (!recordSet.EOF)
						{
							recordSet.MoveFirst();
							while (recordSet.EOF != true)
							{
								string itemPath = recordSet.Fields[0].Value.ToString();
								record.DeleteRecord(itemPath, false);
								recordSet.MoveNext();
							}
						}
					}
					catch(Exception e)
					{
						// A cleanup failure is reported but does not stop the restore; items are
						// then written over whatever remains.
						RestorerItemFailedEventArgs e2 = new RestorerItemFailedEventArgs(target, e);
						OnItemFailed(e2);
					}
					finally
					{
						Marshal.ReleaseComObject(recordSet);
						if(Convert.ToInt32(ObjectStateEnum.adStateOpen) == Convert.ToInt32(record.State))
						{
							record.Close();
						}
						Marshal.ReleaseComObject(record);
					}
				}

				// Restore all *.item files
				string[] itemFiles = Directory.GetFiles(_backupPath, "*.item.rbexag");

				foreach(string itemFile in itemFiles)
				{
					string itemName = itemFile.Substring(itemFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);

					// Strips the directory and the 12-character ".item.rbexag" suffix:
					// "Offer.EML.item.rbexag" becomes "Offer.EML", which is then appended to the
					// target to form the item's URL.
					itemName = itemName.Substring(0, itemName.Length - 12);
					
									// A name that matches the metadata file name, ignoring case,
									// is not an item and is skipped.
									if(String.Compare(Configuration.MetaDataFileName, itemName, true) == 0)
					{
						continue;
					}

					CDO.IDataSource item = null;
					string itemUri = target + itemName;

					// In OnlyMissed mode, an item that opens successfully already exists and is
					// skipped; the finally still releases it when continue runs. An open failure
					// is swallowed and means the item is restored.
					if(mode == RestoreMode.OnlyMissed)
					{
						IItem existingItem = null;
						try
						{
							existingItem = new CDO.ItemClass();
							existingItem.DataSource.Open(itemUri, connection, ConnectModeEnum.adModeRead , RecordCreateOptionsEnum.adFailIfNotExists ,RecordOpenOptionsEnum.adOpenSource , null, null);
							continue;
						}
						catch
						{
						}
						finally
						{
							if(existingItem != null)
							{
								Marshal.ReleaseComObject(existingItem);
							}
						}
					}

					try
					{
						// The item is rebuilt from its backup file and saved with
						// adCreateOverwrite, which replaces any item at the same URL.
						item = RestoreManager.RestoreItem(File.OpenRead(itemFile));
						
						item.SaveTo(itemUri, connection, ADODB.ConnectModeEnum.adModeWrite, ADODB.RecordCreateOptionsEnum.adCreateOverwrite, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);

						// Modify group memebers
						if(((IItem)item).ContentClass == "urn:content-classes:group")
						{
							// Get metadata for this item.
							WebDavProp prop = new WebDavProp(itemUri, new System.Net.NetworkCredential(_session.User, _session.Password, _session.Domain));

							// For distribution lists, the member list is read from the metadata
							// stored in the same backup file, which is opened a second time. It is
							// written to the saved item over WebDAV as the dlmembers property,
							// after SaveTo has created the item.
							Metadata mdata = RestoreManager.GetMetadataFromZip(File.OpenRead(itemFile));
							string members = mdata.GetProperty("http://schemas.microsoft.com/mapi/dlmembers");

							prop.SetResponseXml(itemUri, "dlmembers", members);
						}
					}
					catch(Exception e)
					{
						RestorerItemFailedEventArgs e2 = new RestorerItemFailedEventArgs(itemName, e);
						OnItemFailed(e2);
					}
					finally
					{
						if(item != null)
						{
							Marshal.ReleaseComObject(item);
						}
					}
				}			
			}
			catch(Exception e)
			{
				RestorerItemFailedEventArgs e2 = new RestorerItemFailedEventArgs(target, e);
				OnItemFailed(e2);
			}
			finally
			{
				if (connection.State == Convert.ToInt32(ObjectStateEnum.adStateOpen) )
				{
					connection.Close();
				}
				Marshal.ReleaseComObject(connection);
			}
		}

		public Metadata Metadata
		{
			get{return _metadata;}
		}

		/// <summary>
		/// Opens the folder through the session's shared PublicFolderConnection. A COMException
		/// means the folder is absent or unreachable, and its text is kept in SessionError. Any
		/// other exception propagates.
		/// </summary>
		public bool DirectoryExist()
		{
			CDO.Folder folder = new CDO.FolderClass();
			CDO.IDataSource iFolder = (CDO.IDataSource) folder;

			try
			{
				iFolder.Open(_session.PublicStorePath + _metadata.Href, _session.PublicFolderConnection, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
			}
            catch(System.Runtime.InteropServices.COMException ce)
            {
				_session.SessionError = ce.ToString();
                return false;
            }
			finally
			{
				Marshal.ReleaseComObject(folder);
			}
            return true;
		}

		/// <summary>
		/// Creates the folder as a collection and copies only six of the saved properties, ignoring
		/// the rest; Fields.Update commits them in one step. Any failure is rethrown as
		/// RestorerCreateDirectoryException.
		/// </summary>
		public void CreateDirectory()
		{
			string directoryUri = _session.PublicStorePath + _metadata.Href;

			ConnectionClass connection = new ConnectionClass();

			ADODB.Record record =  new ADODB.RecordClass();
			
			try
			{
				connection.Provider = "ExoleDb.DataSource";
				connection.Open(directoryUri, _session.User, _session.Password, 0);

				record.Open(directoryUri, connection, ADODB.ConnectModeEnum.adModeReadWrite
					, ADODB.RecordCreateOptionsEnum.adCreateCollection, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);

				foreach(MetadataProperty property in _metadata.Properties)
				{
					switch(property.Name)
					{
						case "http://schemas.microsoft.com/exchange/outlookfolderclass":
							record.Fields[property.Name].Value = property.Value;
							break;

						case "http://schemas.microsoft.com/exchange/ntsecuritydescriptor":
							record.Fields[property.Name].Value = property.Value;
							break;

						case "http://schemas.microsoft.com/exchange/adminfolderdescription":
							record.Fields[property.Name].Value = property.Value;
							break;

						case "DAV:contentclass":
							record.Fields["DAV:contentclass"].Value = property.Value;
							break;

						case "DAV:comment":
							record.Fields["DAV:comment"].Value = property.Value;
							break;

						case "DAV:ishidden":
							// The hidden flag is only ever set, never cleared: a saved false
							// leaves the new folder's default in place.
							if(Convert.ToBoolean(property.Value))
							{
								record.Fields["DAV:ishidden"].Value = true;
							}
							break;
					}
				}

				record.Fields.Update();
			}
			catch(Exception e)
			{
				throw new RestorerCreateDirectoryException("Failed to create public folder", directoryUri, e);
			}
			finally
			{
				if(connection.State == Convert.ToInt32(ObjectStateEnum.adStateOpen))
				{
					connection.Close();
				}

				if(Convert.ToInt32(ObjectStateEnum.adStateOpen) == Convert.ToInt32(record.State))
				{
					record.Close();
				}

				Marshal.ReleaseComObject(connection);
				Marshal.ReleaseComObject(record);
			}
		}

		/// <summary>
		/// Copies the same six properties as CreateDirectory, but the folder must already exist,
		/// and the record is opened with the session credentials. A failure throws the same
		/// exception type with its own message.
		/// </summary>
		public void UpdateDirectory()
		{
			string directoryUri = _session.PublicStorePath + _metadata.Href;

			ConnectionClass connection = new ConnectionClass();

			ADODB.Record record =  new ADODB.RecordClass();
			
			try
			{
				connection.Provider = "ExoleDb.DataSource";
				connection.Open(directoryUri, _session.User, _session.Password, 0);
                
				record.Open(directoryUri, connection, ADODB.ConnectModeEnum.adModeReadWrite
					, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource, _session.User, _session.Password);

				foreach(MetadataProperty property in _metadata.Properties)
				{
					switch(property.Name)
					{
						case "http://schemas.microsoft.com/exchange/outlookfolderclass":
							record.Fields[property.Name].Value = property.Value;
							break;

						case "http://schemas.microsoft.com/exchange/ntsecuritydescriptor":
							record.Fields[property.Name].Value = property.Value;
							break;

						case "http://schemas.microsoft.com/exchange/adminfolderdescription":
							record.Fields[property.Name].Value = property.Value;
							break;

						case "DAV:contentclass":
							record.Fields["DAV:contentclass"].Value = property.Value;
							break;

						case "DAV:comment":
							record.Fields["DAV:comment"].Value = property.Value;
							break;

						case "DAV:ishidden":
							if(Convert.ToBoolean(property.Value))
							{
								record.Fields["DAV:ishidden"].Value = true;
							}
							break;
					}
				}

				record.Fields.Update();
			}
			catch(Exception e)
			{
				throw new RestorerCreateDirectoryException("Failed to update a public folder's properties", directoryUri, e);
			}
			finally
			{
				if(connection.State == (int)ObjectStateEnum.adStateOpen)
				{
					connection.Close();
				}

				if(Convert.ToInt32(ObjectStateEnum.adStateOpen) == Convert.ToInt32(record.State))
				{
					record.Close();
				}

				Marshal.ReleaseComObject(connection);
				Marshal.ReleaseComObject(record);
			}
		}
	}
}
