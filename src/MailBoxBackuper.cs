using System;
using System.IO;
using ADODB;
using CDO;

namespace ExchangeBackup
{
	/// <summary>
	/// Implementation of some standard backup operations.
	/// </summary>
	public class MailBoxBackuper : IBackuper
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MailBoxBackuper"/> class.
		/// </summary>
		public MailBoxBackuper()
		{
		}


		/// <summary>
		/// Occurs when backup of specific item is failed.
		/// </summary>
		public event BackuperItemFailedEventHandler BackupItemFailed;

		/// <summary>
		/// Raises the <see cref="BackupItemFailed"/> event.
		/// </summary>
		/// <param name="e">An <see cref="BackuperItemFailedEventArgs"/> that contains the event data.</param>
		protected void OnItemFailed(BackuperItemFailedEventArgs e) 
		{
			if (BackupItemFailed != null)
			{
				BackupItemFailed(this, e);
			}
		}

		#region IBackuper Members

		/// <summary>
		/// Makes backup of a specific mail box or a public folder to file system.
		/// </summary>
		/// <param name="backupItem">Mailbox ot PublicFolder to back up.</param>
		/// <param name="storePath">Local file system path to store backup.</param>
		/// <param name="mode">overwrite mode</param>
		public void Backup(IDirectory backupItem, string storePath, BackupMode mode)
		{
			if (backupItem == null)
			{
				throw new ArgumentNullException("backupItem");
			}
			if (storePath == null)
			{
				throw new ArgumentNullException("storePath");
			}
		
			DirectoryInfo localStore;
			try
			{
				// The DirectoryInfo constructor rejects malformed paths. That error is rethrown as
				// an ArgumentException that names storePath.
				localStore = new DirectoryInfo(storePath);
			}
			catch(Exception ex)
			{
				throw new ArgumentException(storePath + " is not valid directory path", "storePath", ex);
			}

		
			try
			{
				if (localStore.Exists == false)
				{
					localStore.Create();
				}
				else if (mode == BackupMode.Overwrite)
				{
					// Overwrite deletes the existing backup tree recursively, so nothing from an
					// earlier run stays under storePath.
					localStore.Delete(true);
					localStore.Create();
				}
				
				// The file name is appended to FullName with no separator. The file lands inside
				// localStore only when storePath ends with a separator or MetaDataFileName starts
				// with one. An existing metadata file is kept unless mode is Overwrite.
				if (File.Exists(localStore.FullName + Configuration.MetaDataFileName + ".rbexag") == false || mode == BackupMode.Overwrite)
				{
					using (System.IO.Stream stream = File.Create(localStore.FullName + Configuration.MetaDataFileName + ".rbexag"))
					{
						Metadata.MetadataSerializer.Serialize(stream, backupItem.Metadata);
					}
				}

			}
			catch (Exception ex)
			{
				// Failures after the argument checks are reported through BackupItemFailed, not
				// thrown. With no subscriber they are dropped.
				BackuperItemFailedEventArgs e = new BackuperItemFailedEventArgs(localStore.FullName + Configuration.MetaDataFileName, ex);
				this.OnItemFailed(e);
			}

		}

		#endregion

	}
}
