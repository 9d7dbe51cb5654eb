/*
 * Backs up one mailbox folder to files under storePath, one file per item plus a metadata file
 * written once. Backup prepares the directory, opens an ExOLEDB connection with the session
 * credentials, lists the folder's content classes, then queries and saves each class's items
 * through BackupManager.BackupItem. Progress goes into the shared Session after every row. A
 * failed item raises BackupItemFailed and the loop moves on. An OutOfMemoryException switches to
 * SecBackup, which reruns the failing class and every later one with the third GetFolderQuery
 * argument set to true, using Backup's still-open connection.
 */
using System;
using ADODB;
using CDO;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;

namespace ExchangeBackup
{
	/// <summary>
	/// MailBoxFolderBackuper
	/// </summary>
	/// 
	public class MailBoxFolderBackuper : IBackuper
	{
		public MailBoxFolderBackuper()
		{
		}

		#region IBackuper 成员
		public event BackuperItemFailedEventHandler BackupItemFailed;
		protected void OnItemFailed(BackuperItemFailedEventArgs e)
		{
			if (this.BackupItemFailed != null)
			{
				this.BackupItemFailed(this, e);
			}
		}

		/// <summary>
		/// Errors inside one item are reported and skipped, but any other failure is reported under
		/// the folder path and rethrown as BackupException.
		/// </summary>
		public void Backup(IDirectory backupItem, string storePath, BackupMode mode)
		{
			ADODB.Connection connection = new ConnectionClass();
			ADODB.Recordset rs = new RecordsetClass();

			// conLength and curConCount count content classes; itemLength and curCount count rows
			// and saved items within the current class. All are doubles so the progress ratios
			// below divide as floating point.
			double conLength = 0;
			double curConCount = 0;

			double itemLength = 0;
			double curCount = 0;

			// Remembers the class being processed so the out-of-memory handler knows where to
			// resume.
			string errContentClass = "";
			string[] contentClasses = new string[0];
			System.IO.DirectoryInfo di = null;
			try
			{
				di = new DirectoryInfo(storePath);
				if (!di.Exists)
				{
					di.Create();
				}
				else
				{
					// In Overwrite mode an existing directory is deleted with all its files and
					// recreated empty; any other mode keeps earlier files.
					if (mode == BackupMode.Overwrite)
					{
						di.Delete(true);
						di.Create();
					}
				}

				if (!System.IO.File.Exists(di.FullName + Configuration.MetaDataFileName + ".rbexag") || mode == BackupMode.Overwrite)
				{
					using (System.IO.Stream stream = System.IO.File.Create(di.FullName + Configuration.MetaDataFileName + ".rbexag"))
					{
						Metadata.MetadataSerializer.Serialize(stream, backupItem.Metadata);
					}
				}

				connection.Provider = "ExoleDb.DataSource";
				connection.Open(backupItem.Path, backupItem.Session.User, backupItem.Session.Password, 0);

				// These classes are the unit of progress: SubObjectCount is set to their number.
				contentClasses = GetFolderContentClasses(connection, backupItem.Path);
				conLength = contentClasses.Length;
				backupItem.Session.SubObjectCount = conLength;

				foreach (string conClass in contentClasses)
				{
					errContentClass = conClass;
					string szQuery = BackupManager.GetFolderQuery(backupItem.Path, conClass, false);

					rs.Open(szQuery, connection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockUnspecified, 0);
					// An empty result from the normal query does not end the class: SecBackup runs
					// the other query form for it before the class is counted as done.
					if (rs.EOF)
					{
						rs.Close();
						this.SecBackup(backupItem, mode, connection, errContentClass, curConCount, conLength, di);
						curConCount++;
					}
					else
					{
						// The recordset is forward-only, so rows are counted by walking it once
						// and then calling MoveFirst to read it again.
						itemLength = 0;
						rs.MoveFirst();
						while (!rs.EOF)
						{
							itemLength++;
							rs.MoveNext();
						}

						rs.MoveFirst();
						while (!rs.EOF)
						{
							string strHref = rs.Fields[0].Value.ToString();
							string strItemType = rs.Fields[1].Value.ToString();
							// The file name is the last segment of the item's href appended to the
							// directory's full name.
							string fileName = di.FullName + strHref.Substring(strHref.LastIndexOf("/") + 1);
							fileName += ".item";

							CDO.IItem item = null;
							try
							{
								// Names longer than 248 characters are replaced by a numbered
								// "longitem" name. The counter lives in the Session, so it keeps
								// rising across folders backed up in the same session.
								if (fileName.Length > 248)
								{
									fileName = di.FullName + "longitem" + backupItem.Session.LongItemCount + ".EML.item";
									backupItem.Session.LongItemCount ++;
								}
								// Outside Overwrite mode an item whose file already exists is left
								// alone and is not opened.
								if (mode == BackupMode.Overwrite || !System.IO.File.Exists(fileName + ".rbexag"))
								{
									item=new CDO.ItemClass();
									item.DataSource.Open(strHref, connection, ConnectModeEnum.adModeRead,
										RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenSource, null, null);

									FileStream file = System.IO.File.Create(fileName + ".rbexag");
									try
									{
										BackupManager.BackupItem(item, conClass, strItemType, rs.Fields, file, backupItem.Session);
										curCount++;
									}
									finally
									{
										if (file != null)
											((IDisposable)file).Dispose();
									}
								}
							}
							catch (Exception ex)
							{
								// A partial file is deleted because its existence alone would make
								// a later non-Overwrite run skip the item.
								if (System.IO.File.Exists(fileName + ".rbexag"))
								{
									System.IO.File.Delete(fileName + ".rbexag");
								}
								BackuperItemFailedEventArgs failEvent = new BackuperItemFailedEventArgs(strHref, ex);
								this.OnItemFailed(failEvent);
							}
							finally
							{
								if (item != null)
									System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
								// Advancing in finally keeps the loop moving after a failed item;
								// without it the same row would be retried forever.
								rs.MoveNext();

							}

							// Example: two classes and four rows in the first; after three saved
							// items SubObjectDoneCount is 0 + 3/4 = 0.75. ObjectDoneCount grows by
							// 1/2/4 = 0.125 for each row, saved, skipped or failed.
							if (itemLength > 0)
							{
								backupItem.Session.SubObjectDoneCount = curConCount + curCount / itemLength;
								backupItem.Session.ObjectDoneCount = backupItem.Session.ObjectDoneCount + 1 / conLength / itemLength;

							}
						}
						rs.Close();
						curCount = 0;
						curConCount++;
					}
				}
			}
			catch (System.OutOfMemoryException)
			{
				backupItem.Session.hasBackupWarning=true;
				string BackupWarning="System.Memory.OutofMemoryException in backing up " + backupItem.Path;
				BackupWarning+="retrying backup with minimized objects.";
				backupItem.Session.BackupWarningMessage=BackupWarning;
				// The class that ran out of memory is retried first, then each class after it in
				// the array; classes before it are not repeated.
				this.SecBackup(backupItem, mode, connection, errContentClass, curConCount, conLength, di);
				curCount = 0;
				curConCount++;
				for (int i = Array.IndexOf(contentClasses, errContentClass) + 1; i < contentClasses.Length; i++)
				{
					this.SecBackup(backupItem, mode, connection, contentClasses[i], curConCount, conLength, di);
					curConCount++;
				}
			}
			catch (Exception ex)
			{
				BackuperItemFailedEventArgs failEvent = new BackuperItemFailedEventArgs(backupItem.Path, ex);
				this.OnItemFailed(failEvent);

				throw new BackupException("Failed to backup " + backupItem.Path, ex);
			}
			finally
			{
				// Connection and recordset are closed only when open, then their COM references
				// are released.
				if (System.Convert.ToInt32(ObjectStateEnum.adStateOpen) == connection.State)
					connection.Close();

				if (System.Convert.ToInt32(ObjectStateEnum.adStateOpen) == rs.State)
					rs.Close();

				System.Runtime.InteropServices.Marshal.ReleaseComObject(connection);
				System.Runtime.InteropServices.Marshal.ReleaseComObject(rs);
			}
		}

		/// <summary>
		/// Same per-item loop as Backup for a single content class. curConCount and conLength come
		/// from the caller so progress continues its count; the caller increments curConCount
		/// afterwards. Errors here are reported through BackupItemFailed and never thrown.
		/// </summary>
		public void SecBackup(IDirectory backupItem, BackupMode mode, ADODB.Connection connection, string contentClass, double curConCount, double conLength, System.IO.DirectoryInfo di)
		{


			double itemLength = 0;
			double curCount = 0;
			ADODB.Recordset rs = new RecordsetClass();
			try
			{
				string szQuery = BackupManager.GetFolderQuery(backupItem.Path, contentClass, true);
				rs.Open(szQuery, connection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockUnspecified, 0);

				// A class with no rows returns at once and changes no progress values.
				if (rs.EOF)
				{
					rs.Close();
					return;
				}

				itemLength = 0;
				rs.MoveFirst();
				while (!rs.EOF)
				{
					itemLength++;
					rs.MoveNext();
				}

				rs.MoveFirst();
				while (!rs.EOF)
				{
					string strHref = rs.Fields[0].Value.ToString();
					string strItemType = rs.Fields[1].Value.ToString();
					string fileName = di.FullName + strHref.Substring(strHref.LastIndexOf("/") + 1);
					fileName += ".item";

					CDO.IItem item = null;
					try
					{
						if (fileName.Length > 248)
						{
							fileName = di.FullName + "longitem" + backupItem.Session.LongItemCount + ".EML.item";
							backupItem.Session.LongItemCount ++;
						}
						if (mode == BackupMode.Overwrite || !System.IO.File.Exists(fileName + ".rbexag"))
						{
						item=new CDO.ItemClass();
							item.DataSource.Open(strHref, connection, ConnectModeEnum.adModeRead,
								RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenSource, null, null);

							FileStream file = System.IO.File.Create(fileName + ".rbexag");
							try
							{
								BackupManager.BackupItem(item, contentClass, strItemType, rs.Fields, file, backupItem.Session);
								curCount = curCount + 1;
							}
							finally
							{
								if (file != null)
									((IDisposable)file).Dispose();
							}

						}
					}
					catch (Exception ex)
					{
						if (System.IO.File.Exists(fileName + ".rbexag"))
							System.IO.File.Delete(fileName + ".rbexag");
						BackuperItemFailedEventArgs failEvent = new BackuperItemFailedEventArgs(strHref, ex);
						this.OnItemFailed(failEvent);
					}
					finally
					{
						if (item != null)
							System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
						rs.MoveNext();

					}

					if (itemLength > 0)
					{
						backupItem.Session.SubObjectDoneCount = curConCount + curCount / itemLength;
						backupItem.Session.ObjectDoneCount = backupItem.Session.ObjectDoneCount + 1 / conLength / itemLength;

					}
				}
				rs.Close();
			}
			catch (Exception ex)
			{
				BackuperItemFailedEventArgs failEvent = new BackuperItemFailedEventArgs(backupItem.Path, ex);
				this.OnItemFailed(failEvent);
			}
			finally
			{
				if (System.Convert.ToInt32(ObjectStateEnum.adStateOpen) == rs.State)
					rs.Close();

				System.Runtime.InteropServices.Marshal.ReleaseComObject(rs);
			}
		}

		/// <summary>
		/// Groups the folder's non-folder, non-hidden items by DAV:contentclass and returns the
		/// class of each group from the second column. No rows gives an empty array.
		/// </summary>
		private string[] GetFolderContentClasses(Connection connection, string backupPath)
		{
			string sqlText = "";
			sqlText += " SELECT \"DAV:visiblecount\", \"DAV:contentclass\"";
			sqlText += " FROM \"" + backupPath + "\"";
			sqlText += " WHERE \"DAV:isfolder\" = False AND \"DAV:ishidden\" = False";
			sqlText += " GROUP BY \"DAV:contentclass\"" ; 
			
			
			ArrayList al = new ArrayList();

			Recordset rs = new RecordsetClass();
			try
			{
				rs.Open(sqlText, connection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockUnspecified, 0);
				if (!rs.EOF)
				{
					rs.MoveFirst();
					while (!rs.EOF)
					{
						al.Add(rs.Fields[1].Value.ToString());
						rs.MoveNext();
					}
				}
			}
			finally
			{
				if (System.Convert.ToInt32(ObjectStateEnum.adStateOpen) == rs.State)
					rs.Close();
				System.Runtime.InteropServices.Marshal.ReleaseComObject(rs);
			}

			return (string[])al.ToArray(typeof(string));
		}
		#endregion
	}
}
