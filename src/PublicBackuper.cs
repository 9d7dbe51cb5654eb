/*
 * Copies the items of one public folder into a local store directory, as one file per item plus
 * one serialized metadata file. Backup opens an OLE DB connection to the folder and asks
 * GetFolderContentClasses for the distinct content classes of its visible non-folder items. It
 * then backs up each class in turn, passing every item to BackupManager.BackupItem. Per-item
 * failures are raised through BackupItemFailed and the pass goes on. An existing item file is
 * skipped unless the mode is Overwrite, so an interrupted run can resume. Progress is written to
 * the Session as counters, and an OutOfMemoryException moves the remaining classes to SecBackup,
 * which repeats the same loop with a different query.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using ADODB;
using CDO;


namespace ExchangeBackup
{
	public class PublicFolderBackuper: IBackuper
	{
		public PublicFolderBackuper()
		{
			
		}

		public event BackuperItemFailedEventHandler BackupItemFailed;
		protected void OnItemFailed(BackuperItemFailedEventArgs e)
		{
			if(BackupItemFailed != null)
			{
				BackupItemFailed(this, e);
			}
		}

		/// <summary>
		/// Raises BackupItemFailed for the folder itself and then throws a BackupException. The
		/// exception is out-of-memory, which is handled by retrying instead of being thrown.
		/// </summary>
		public void Backup(IDirectory backupItem, string storePath, BackupMode mode)
		{
			ConnectionClass backUpConnection	= new ConnectionClass();
			RecordsetClass recordSet			= new RecordsetClass();

			double conLength = 0,
				   itemLength = 0,
				   itemCount = 0,
				   conCount = 0;
			
			string contentType = "";
			string[] CatArray = new string[0];

			DirectoryInfo di = null;
			FileStream fs;
			
			try
			{
				// Create store folder if it does not exist
				di = new DirectoryInfo(storePath);

				if(!di.Exists)
				{
					di.Create();
				}
				else
				{
					// In Overwrite mode an existing store directory is deleted with its contents
					// and recreated, so nothing from an earlier run survives.
					if(mode == BackupMode.Overwrite)
					{
						di.Delete(true);
						di.Create(); 
					}
				}

				// Serialize metadata
				if(!File.Exists(di.FullName + Configuration.MetaDataFileName + ".rbexag") || mode == BackupMode.Overwrite)
				{
					// The metadata file is written only when it is missing or in Overwrite mode.
					// File names are appended straight to di.FullName, so storePath needs a
					// trailing separator for them to land inside the directory.
					using(System.IO.Stream fs2 = File.Create(di.FullName + Configuration.MetaDataFileName + ".rbexag"))
					{
						Metadata.MetadataSerializer.Serialize(fs2, backupItem.Metadata);
					}
				}
				
				backUpConnection.Provider = "ExoleDb.DataSource";
				backUpConnection.Open(backupItem.Path, backupItem.Session.User , backupItem.Session.Password, 0);

				// Get folder content classes
				CatArray = GetFolderContentClasses(backUpConnection, backupItem.Path);

				conLength = CatArray.Length;
				// SubObjectCount is the number of content classes. conCount counts finished
				// classes, so the progress value below moves from 0 up to this count.
				backupItem.Session.SubObjectCount = conLength;
				// Backup folder items
				foreach (string cat in CatArray)
				{
					// Get folder contents
					string strCmd = BackupManager.GetFolderQuery(backupItem.Path, cat, false);
					// Kept outside the loop so the out-of-memory handler knows which class was in
					// progress.
					contentType = cat;
					recordSet.Open(strCmd, backUpConnection , CursorTypeEnum.adOpenForwardOnly , LockTypeEnum.adLockUnspecified, 0);
				
					// An empty result still gets a pass through SecBackup, whose query is built
					// differently, before the class is counted as done.
					if (recordSet.EOF)
					{
						recordSet.Close();
						SecBackup(backupItem, mode, backUpConnection, contentType, conCount, conLength, di );
						conCount++;
						continue;
					}

					// The forward-only recordset is walked once just to count rows and is then
					// rewound with MoveFirst for the real pass. itemLength feeds the progress
					// fractions.
					itemLength = 0;
					recordSet.MoveFirst();
					while (recordSet.EOF != true)
					{
						itemLength ++;
						recordSet.MoveNext();
					}
					//Backup Items
					recordSet.MoveFirst();
					while (recordSet.EOF != true)
					{
						string itemPath	= recordSet.Fields[0].Value.ToString();
						string itemcat	= recordSet.Fields[1].Value.ToString();
					
						// The status file is named after the item's last URL segment:
						// ".../Sales/Offer.EML" becomes "Offer.EML.item", and the file is stored
						// with ".rbexag" appended.
						string statusFile = di.FullName + itemPath.Substring(itemPath.LastIndexOf("/") + 1);
						statusFile += ".item";

						IItem item = null;
						try
						{
							// Past 248 characters the name is replaced by a numbered "longitem"
							// name. The session-wide counter keeps these names distinct, and 248
							// plus the 7-character suffix stays within 255.
							if(statusFile.Length > 248)
							{
								statusFile = di.FullName + "longitem" + backupItem.Session.LongItemCount + ".EML.item";
								backupItem.Session.LongItemCount++;
							}
							// An existing file counts as already backed up and is skipped unless
							// the mode is Overwrite.
							if(mode == BackupMode.Overwrite || !File.Exists(statusFile + ".rbexag"))
							{
						
								item = new CDO.ItemClass();
								item.DataSource.Open(itemPath, backUpConnection, ConnectModeEnum.adModeRead , RecordCreateOptionsEnum.adFailIfNotExists ,RecordOpenOptionsEnum.adOpenSource , null, null);
								
								using(fs = File.Create(statusFile + ".rbexag"))
								{
									BackupManager.BackupItem(item, cat, itemcat, recordSet.Fields, fs, backupItem.Session);
									itemCount ++;
								}
							}
						}
						catch(Exception e)
						{
							// The partial file is removed so the item is retried on the next
							// non-overwrite run instead of being skipped as done.
							if(File.Exists(statusFile + ".rbexag"))
							{
								File.Delete(statusFile + ".rbexag");
							}

							BackuperItemFailedEventArgs e2 = new BackuperItemFailedEventArgs(itemPath, e);
							OnItemFailed(e2);
						}
						finally
						{
							if(item != null)
							{
								Marshal.ReleaseComObject(item);
							}
							
							// Advancing in finally means a failed item never stalls the loop.
							recordSet.MoveNext();
						}

						// Progress moves for every row, whether it was written, skipped or failed.
						// With conCount 2 and 3 of 12 items written, SubObjectDoneCount is 2.25.
						// With 4 classes, each row adds 1/4/12 to ObjectDoneCount, so a class with
						// rows adds 0.25 in all.
						if(itemLength > 0)
						{
							backupItem.Session.SubObjectDoneCount = conCount + (itemCount / itemLength);
							backupItem.Session.ObjectDoneCount = backupItem.Session.ObjectDoneCount + (1/conLength/itemLength);
						}
					}
					recordSet.Close();
					// Reset for each class, since SubObjectDoneCount uses itemCount as a fraction
					// of the current class.
					itemCount = 0;
					conCount++;
				}
			}
			catch(OutOfMemoryException)
			{
				backupItem.Session.hasBackupWarning = true;
				
				string warningMessage = "System.Memory.OutofMemoryException in backing up " + backupItem.Path ;
				
				warningMessage += "retrying backup with minimized objects.";

				backupItem.Session.BackupWarningMessage = warningMessage;

				// The class that ran out of memory is redone from its start through SecBackup, and
				// then every later class goes through SecBackup as well. IndexOf gives -1 when no
				// class had been reached yet, so the loop then starts at the first class.
				SecBackup(backupItem, mode, backUpConnection, contentType, conCount, conLength, di );
				itemCount = 0;
				conCount++;
				for(int i = Array.IndexOf(CatArray, contentType) + 1; i < CatArray.Length; i++)
				{
					SecBackup(backupItem, mode, backUpConnection, CatArray[i], conCount, conLength, di );
					conCount++;
				}
			} 
			catch(Exception e)
			{
				BackuperItemFailedEventArgs e2 = new BackuperItemFailedEventArgs(backupItem.Path, e);
				OnItemFailed(e2);
				throw new BackupException("Failed to backup " + backupItem.Path, e);
			}
			finally
			{
				// The connection and recordset are closed only if still open, and both are
				// released in every case.
				if (backUpConnection.State == Convert.ToInt32(ObjectStateEnum.adStateOpen) )
				{
					backUpConnection.Close();
				}

				if (recordSet.State == Convert.ToInt32(ObjectStateEnum.adStateOpen) )
				{
					recordSet.Close();
				}
				
				Marshal.ReleaseComObject(backUpConnection);
				Marshal.ReleaseComObject(recordSet);
			}

		}

		/// <summary>
		/// Runs the same per-item loop as Backup for a single content class. Its query is built
		/// with a last argument of true, it borrows the caller's connection and leaves it open, and
		/// it takes curConCount as the finished-class count for progress. A failure outside any
		/// item is reported through BackupItemFailed and swallowed, so the caller can go on to the
		/// next class.
		/// </summary>
		public void SecBackup(IDirectory backupItem, BackupMode mode, Connection connection, string contentClass, double curConCount, double conLength, DirectoryInfo di)
		{
			double itemLength = 0,
				itemCount = 0;

			RecordsetClass recordSet = new RecordsetClass();

			try
			{
				FileStream fs ;

				// Get folder contents
				string strCmd = BackupManager.GetFolderQuery(backupItem.Path, contentClass, true);
				recordSet.Open(strCmd, connection, CursorTypeEnum.adOpenForwardOnly , LockTypeEnum.adLockUnspecified, 0);
				
				if (recordSet.EOF)
				{
					recordSet.Close();
					return;
				}

				itemLength = 0;
				recordSet.MoveFirst();
				while (recordSet.EOF != true)
					{
						itemLength ++;
						recordSet.MoveNext();
					}
				
				//Backup Items
				recordSet.MoveFirst();
				while (recordSet.EOF != true)
				{
					string itemPath	= recordSet.Fields[0].Value.ToString();
					string itemcat	= recordSet.Fields[1].Value.ToString();
					
					string statusFile = di.FullName + itemPath.Substring(itemPath.LastIndexOf("/") + 1);
					statusFile += ".item";

					IItem item = null;
					try
					{
						if(statusFile.Length > 248)
						{
							statusFile = di.FullName + "longitem" + backupItem.Session.LongItemCount + ".EML.item";
							backupItem.Session.LongItemCount++;
						}
						if(mode == BackupMode.Overwrite || !File.Exists(statusFile + ".rbexag"))
						{
						
							item =  new CDO.ItemClass();
							item.DataSource.Open(itemPath, connection , ConnectModeEnum.adModeRead , RecordCreateOptionsEnum.adFailIfNotExists ,RecordOpenOptionsEnum.adOpenSource , null, null);
						
							using(fs = File.Create(statusFile + ".rbexag"))
							{
								BackupManager.BackupItem(item, contentClass, itemcat, recordSet.Fields, fs, backupItem.Session);
								itemCount ++;
							}
						}
					}
					catch(Exception ex)
					{
						if(File.Exists(statusFile + ".rbexag"))
						{
							File.Delete(statusFile + ".rbexag");
						}

						BackuperItemFailedEventArgs e2 = new BackuperItemFailedEventArgs(itemPath, ex);
						OnItemFailed(e2);
					}
					finally
					{
						if(item != null)
						{
							Marshal.ReleaseComObject(item);
						}

						recordSet.MoveNext();
					}

					if(itemLength > 0)
					{
						backupItem.Session.SubObjectDoneCount = curConCount + (itemCount / itemLength);
						backupItem.Session.ObjectDoneCount = backupItem.Session.ObjectDoneCount + (1/conLength/itemLength);
					}
				}

				recordSet.Close();
			}
			catch(Exception e)
			{
				BackuperItemFailedEventArgs e2 = new BackuperItemFailedEventArgs(backupItem.Path, e);
				OnItemFailed(e2);
			}
			finally
			{
				if (recordSet.State == Convert.ToInt32(ObjectStateEnum.adStateOpen) )
				{
					recordSet.Close();
				}
				Marshal.ReleaseComObject(recordSet);
			}
		}

		/// <summary>
		/// Groups the folder's non-hidden, non-folder items by DAV:contentclass and returns one
		/// class string per group, read from the second column. A folder with no such items yields
		/// an empty array, and Backup then runs no class loop.
		/// </summary>
		private string[] GetFolderContentClasses(Connection connection, string backupPath)
		{
			string strCmd = "";
			strCmd += " SELECT \"DAV:visiblecount\", \"DAV:contentclass\"";
			strCmd += " FROM \"" + backupPath + "\"";
			strCmd += " WHERE \"DAV:isfolder\" = False AND \"DAV:ishidden\" = False" ;
			strCmd += " GROUP BY \"DAV:contentclass\"";

			ArrayList contentArrList =  new ArrayList();

			RecordsetClass recordSet = new RecordsetClass();
			try
			{
				recordSet.Open(strCmd, connection , CursorTypeEnum.adOpenForwardOnly , LockTypeEnum.adLockUnspecified, 0);

				if(recordSet.EOF != true)
				{
					recordSet.MoveFirst();
					while(recordSet.EOF != true)
					{
						string category = recordSet.Fields[1].Value.ToString();
						contentArrList.Add(category) ;
					
						recordSet.MoveNext();
					}
				}
			}
			finally
			{
				if (recordSet.State == Convert.ToInt32(ObjectStateEnum.adStateOpen) )
				{
					recordSet.Close();
				}
				Marshal.ReleaseComObject(recordSet);
			}


			string[] cats = (string[])contentArrList.ToArray(typeof(string)) ;
			return cats ;
		}
	}
}
