/*
 * Drives backups of a directory tree and writes single items into zip archives. Backup and
 * ExBackup walk the tree recursively, open each node, pick a backuper from the node's metadata
 * content type and forward that backuper's failures through BackupItemFailed; ExBackup also keeps
 * progress counters on the shared Session. BackupItem packs an item's content stream and its
 * serialized metadata into two zip entries, taking properties from given fields, a MAPI property
 * query or the item itself. GetFolderQuery builds the query text that selects items and properties
 * from a folder.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;

using ADODB;
using CDO;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;


namespace ExchangeBackup
{
	/// <summary>
	/// 备份管理
	/// </summary>
	public class BackupManager
	{
		private BackuperItemFailedEventHandler itemFailedHandler;
		private bool userCancel;
		private string _vdObjectStr = "";

		public event BackuperItemFailedEventHandler BackupItemFailed;

		public BackupManager()
		{
			// One handler instance is reused so it can be removed from each backuper with -= after
			// use.
			this.itemFailedHandler = new BackuperItemFailedEventHandler(backuper_BackupItemFailed);
		}

		/// <summary>
		/// 备份某个Iltem(需要备份的Item).backupPath成为备份目录的第一级目录，然后Item名字作为一级目录，下一级是backuPath加上按MAP协议解析的值作为目录名的目录。依此类推
		/// </summary>
		/// <param name="backupPath"></param>
		/// <param name="backupItem"></param>
		public void Backup(string backupPath, IDirectory backupItem, BackupMode mode, string BackupType)
		{
			userCancel = false;

			BackupRecursiveProc(backupPath, backupItem, mode, BackupType);
		}

		private void BackupRecursiveProc(string currentLevelPath, IDirectory backupItem, BackupMode mode, string BackupType)
		{
			try
			{
				
				// Each level adds the item's name and a separator, so child items land in nested
				// folders under the backup root.
				string itemPath = currentLevelPath + backupItem.Name + Path.DirectorySeparatorChar;
				backupItem.Open();
				// GetBackuper returns null for an unknown content type; the subscription then
				// throws and the catch below reports the item.
				IBackuper backuper = GetBackuper(backupItem.Metadata);
				backuper.BackupItemFailed += this.itemFailedHandler;
				backuper.Backup(backupItem, itemPath, mode);
				backuper.BackupItemFailed -= this.itemFailedHandler;
					
				// Only the "All" type descends into children; any other value backs up just this
				// item.
				if(BackupType=="All")
				{
					foreach (IDirectory directory in backupItem.GetDirectories())
					{
						BackupRecursiveProc(itemPath, directory, mode, BackupType);
					}
				}
				
			}
			catch (Exception e)
			{
				// 不向上抛异常，不影响子项备份
				// a BackupException is reported by its backuper already
				if (!(e is BackupException))
					OnItemFailed(new BackuperItemFailedEventArgs(backupItem.Path, e));
			}
			
		}

		public void ExBackup(string backupPath, IDirectory backupItem, BackupMode mode)
		{
			string rootPath = "";
			userCancel = false;

			rootPath = backupItem.Name;

			ExBackupRecursiveProc(backupPath, backupItem, mode, rootPath, "");
		}

		private void ExBackupRecursiveProc(string currentLevelPath, IDirectory backupItem, BackupMode mode, string rootPath, string SubPath)
		{
			int objcount = 1;
			try
			{
				// These session counters are reset for every node, so they describe only the item
				// being processed.
				backupItem.Session.CBackupObject = rootPath;
				backupItem.Session.SubObjectCount = 1;
				backupItem.Session.SubObjectDoneCount = 0;
				backupItem.Session.LongItemCount = 0;
				string itemPath = currentLevelPath + Path.DirectorySeparatorChar;
				backupItem.Open();
				IDirectories dir =backupItem.GetDirectories();
				System.Collections.IEnumerator subitems = dir.GetEnumerator();
				// While ObjectSet is 0 the children are counted, plus one for the node itself, and
				// added to ObjectCount; setting it to 2 stops later nodes from counting again.
				// Reset rewinds the enumerator so the loop below can reuse it.
				if (backupItem.Session.ObjectSet == 0) //all master-subfolders default=0
				{
					while(subitems.MoveNext())
					{
						objcount ++;
					}
					subitems.Reset();
					backupItem.Session.ObjectCount = backupItem.Session.ObjectCount + objcount;
					backupItem.Session.ObjectSet = 2;
				}
				IBackuper backuper = GetBackuper(backupItem.Metadata);
				backuper.BackupItemFailed += this.itemFailedHandler;
				backuper.Backup(backupItem, itemPath, mode);
				backuper.BackupItemFailed -= this.itemFailedHandler;
				if (backupItem.Session.SubObjectDoneCount == 0)
				{
					backupItem.Session.SubObjectDoneCount = 1;
				}
				if(backupItem.Session.ObjectSet == 2)
				{
					if (backupItem.Session.ObjectDoneCount == 0)
					{ 
						backupItem.Session.ObjectDoneCount = backupItem.Session.ObjectDoneCount + 1;
					}
					// SubPath is counted as done when it is not contained in the last recorded
					// path: the root's empty SubPath is always found, while "\A" and then "\A\B"
					// are each new and each add one.
					if (_vdObjectStr.IndexOf(SubPath) < 0)  // all master-subfolders progress calculation
					{
						backupItem.Session.ObjectDoneCount = backupItem.Session.ObjectDoneCount + 1;
						_vdObjectStr = SubPath;
					}
				}
				while(subitems.MoveNext())
				{
					backupItem.Session.LongItemCount = 0;
					IDirectory item = subitems.Current as IDirectory;
					// rootPath and SubPath grow by a backslash and the child name at each level.
					ExBackupRecursiveProc(itemPath + Path.DirectorySeparatorChar + item.Name, item, mode, rootPath + "\\" + item.Name, SubPath + "\\" + item.Name);
				}
			}
			catch (Exception e)
			{
				// 不向上抛异常
				// a BackupException is reported by its backuper already
				if (!(e is BackupException))
					OnItemFailed(new BackuperItemFailedEventArgs(backupItem.Path, e));
			}	
		}

		protected void OnItemFailed(BackuperItemFailedEventArgs e)
		{
			if (BackupItemFailed != null)
			{
				BackupItemFailed(this, e);
			}
		}

		private void backuper_BackupItemFailed(object sender, BackuperItemFailedEventArgs e)
		{
			OnItemFailed(e);
		}

		private static IBackuper GetBackuper(Metadata metadata)
		{
			IBackuper backuper = null;
			switch (metadata.ContentType)
			{
				case "PublicFolder":
					backuper = new PublicFolderBackuper();
					break;
				case "MailBox":
					backuper = new MailBoxBackuper();
					break;
				case "MailBoxFolder":
					backuper = new MailBoxFolderBackuper();
					break;
				case "AddressList":
					backuper = new AddressListBackuper();
					break;
				default:
					break;
			}
			return backuper;
		}

		public static void BackupItem(IItem item, string contentClass, string mapiClass, Fields itemFields, System.IO.Stream destination, Session session)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (item.IsCollection)
			{
				throw new ArgumentException("Cannot be a collection", "item");
			}
			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}
			string path = item.DataSource.SourceURL;
			string filename = item.DisplayName;
			ZipConstants.DefaultCodePage = 866;
			try
			{
				Metadata metadata = new Metadata();
				ArrayList metaProps = new ArrayList();
				DateTime modifyTime = System.DateTime.Now;
				metadata.ContentClass = contentClass;
				metadata.MapiClass = mapiClass;
				int errflag;
				if (itemFields != null)
				{
					errflag = 0;
					
					foreach (ADODB.Field field in itemFields)
					{
						// The first two given fields are skipped and later ones are kept unless
						// null. After the loop errflag equals the field count, so a set of exactly
						// two fields falls back to copying the item's own fields except the
						// message class and content class.
						if (errflag++ >= 2)
						{
							if (DBNull.Value != field.Value)
							{
								metaProps.Add(new MetadataProperty(field.Name, field.Value));
							}
						}
					}
				    if (errflag == 2)
					{
						foreach(ADODB.Field field in item.Fields)
						{
							if(field.Name != "http://schemas.microsoft.com/exchange/outlookmessageclass" && field.Name != "DAV:contentclass")
							{
								metaProps.Add(new MetadataProperty(field.Name, field.Value));
							}
						}
					}

				}
				else
				{
					// create new fields from corresponding MAPI properties
					ICollection fields = GetItemFields(item, contentClass);
					metaProps.AddRange(fields);
				}
				// Distribution lists also store their member list, fetched as XML over WebDAV with
				// the session credentials.
				if (contentClass == "urn:content-classes:group")
				{
					WebDavProp prop = new WebDavProp("", new NetworkCredential(session.User, session.Password, session.Domain));
					string xml = prop.GetResponseXml(item.DisplayName, item.ParentURL, "dlmembers");
					metaProps.Add(new MetadataProperty("http://schemas.microsoft.com/mapi/dlmembers", xml));
				}
				metadata.Properties = (MetadataProperty[])metaProps.ToArray(typeof(MetadataProperty));

				MemoryStream metadataStream = new MemoryStream();
				Metadata.MetadataSerializer.Serialize(metadataStream, metadata);
				// Trimming capacity to the length makes GetBuffer return only the serialized
				// bytes, which the metadata entry's size and CRC depend on.
				metadataStream.Capacity = Convert.ToInt32(metadataStream.Length);

				ZipOutputStream zip = new ZipOutputStream(destination);
				// Compression level [0.0;9.0]
				zip.SetLevel(6);

				// Item
				ADODB.Stream itemStream = item.GetStream();
				// The whole item stream is read into memory so its size and CRC can be set on the
				// zip entry before it is written.
				byte[] buffer = (byte[]) itemStream.Read(itemStream.Size);
				itemStream.Close();
				System.Runtime.InteropServices.Marshal.ReleaseComObject(itemStream);

				Crc32 crc32 = new Crc32();

				// Entry order is fixed: the item body, named by its display name, comes first and
				// the metadata file second.
				ZipEntry entry = new ZipEntry(filename);
				entry.DateTime = modifyTime;
				entry.Size = buffer.Length;
				crc32.Reset();
				crc32.Update(buffer);
				entry.Crc = crc32.Value;

				zip.PutNextEntry(entry);
				zip.Write(buffer, 0, buffer.Length);

				// Metadata
				entry = new ZipEntry(Configuration.MetaDataFileName);
				buffer = metadataStream.GetBuffer();
				entry.DateTime = System.DateTime.Now;
				entry.Size = buffer.Length;
				crc32.Reset();
				crc32.Update(buffer);
				entry.Crc = crc32.Value;

				zip.PutNextEntry(entry);
				zip.Write(buffer, 0, buffer.Length);
				zip.Finish();
				zip.Close();
			}
			catch (Exception e)
			{
				// Every failure inside the block is rethrown as BackupOperationException carrying
				// the item's source URL.
				throw new BackupOperationException("Failed to backup item:"+e.Message, path, e);
			}
		}

		private static ArrayList GetItemFields(IItem item, string contentClass)
		{
			string[] props = null;
			// Journal, task and note items are read through a MAPI property query; any other class
			// copies all of the item's fields, null values included.
			switch (contentClass)
			{
				case "urn:content-classes:activity":
					props = MAPIProperties.Journal.Properties;
					break;
				case "urn:content-classes:task":
					props = MAPIProperties.Task.Properties;
					break;
				case "urn:content-classes:note":
					props = MAPIProperties.Note.Properties;
					break;
				default:
				{
					ArrayList returnfields = new ArrayList();
					foreach (ADODB.Field field in item.Fields)
					{
						returnfields.Add(new MetadataProperty(field.Name, field.Value));
					}
					return returnfields;
				}
			}
			return GetMapiItemProperties(item, props);
		}

		private static ArrayList GetMapiItemProperties(IItem item, string[] MapiProps)
		{
			ADODB.Recordset rec = new ADODB.RecordsetClass();
			string Query = "";
			ArrayList itemProps = new ArrayList();

			Query += "SELECT ";
			Query += "\"" + String.Join("\", \"", MapiProps) + "\"";
			Query += " FROM \"" + item.ParentURL + "\"";
			// Single quotes in the display name are doubled so the name stays one string literal
			// in the WHERE clause.
			string displayName = item.DisplayName == null ? null : item.DisplayName.Replace("'", "''");
			Query += " WHERE \"DAV:displayname\"='" + displayName + "'";
			try
			{
				rec.Open(Query, item.DataSource.ActiveConnection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
				// Only the first matching row is read, and its null fields are dropped.
				if (!rec.EOF)
				{
					rec.MoveFirst();
					foreach (ADODB.Field itemField in rec.Fields)
					{
						if (DBNull.Value != itemField.Value)
						{
							itemProps.Add(new MetadataProperty(itemField.Name, itemField.Value));
						}
					}
				}
			}
			finally
			{
				// The recordset is closed only if Open left it in the open state, and the COM
				// object is released either way.
				if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == rec.State)
					rec.Close();
				System.Runtime.InteropServices.Marshal.ReleaseComObject(rec);
			}
			return itemProps;
		}

		public static string GetFolderQuery(string folderPath, string contentClass, bool minMessage)
		{
			string[] props = MAPIProperties.GetPropertiesByContentClass(contentClass, minMessage);

			string Query = "";
			Query += " SELECT \"DAV:href\", \"http://schemas.microsoft.com/exchange/outlookmessageclass\"";
			// props may be null, in which case only href and message class are selected.
			if (props != null)
			{
				Query += ", \"" + String.Join("\", \"", props) + "\"";
			}
			Query += " FROM \"" + folderPath + "\"";
			Query += " WHERE \"DAV:isfolder\" = False AND \"DAV:ishidden\" = False";
			string escapedContentClass = contentClass == null ? null : contentClass.Replace("'", "''");
			Query += " AND \"DAV:contentclass\" = '" + escapedContentClass + "'";
			// Appointment queries add a filter on instancetype, keeping values below 2.
			if (contentClass == "urn:content-classes:appointment")
			{
				Query += " AND \"urn:schemas:calendar:instancetype\" < 2";
			}
			return Query;
		}
	}
}
