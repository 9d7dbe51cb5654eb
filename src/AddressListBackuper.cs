/*
 * Writes the metadata of one directory item into a folder on disk, creating or resetting that
 * folder according to the backup mode. Null or invalid arguments are thrown to the caller, while
 * any failure while touching the file system is reported through BackupItemFailed instead.
 */
using System;
using System.IO;

using ADODB;
using CDO;

namespace ExchangeBackup
{
	public class AddressListBackuper : IBackuper
	{
		public event BackuperItemFailedEventHandler BackupItemFailed;

		protected void OnItemFailed(BackuperItemFailedEventArgs e)
		{
			if (BackupItemFailed != null)
			{
				BackupItemFailed(this, e);
			}
		}

		public AddressListBackuper()
		{
		}

		#region IBackuper 成员

		public void Backup(IDirectory backupItem, string storePath, BackupMode mode)
		{
			if(backupItem==null)
			{
				throw new ArgumentNullException("backupItem");
			}
			if(storePath==null)
			{
				throw new ArgumentNullException("storePath");
			}

			DirectoryInfo dir;
			try
			{
				dir = new DirectoryInfo(storePath);
			}
			catch (Exception e)
			{
				throw new ArgumentException(storePath+" is not valid directory path", "storePath", e);
			}

			try
			{
				if (!dir.Exists)
				{
					dir.Create();
				}
				else if (mode == BackupMode.Overwrite)
				{
					// Overwrite empties the target by deleting the whole folder tree and
					// recreating it.
					dir.Delete(true);
					dir.Create();
				}
				// In other modes an existing metadata file is left untouched, so a repeated backup
				// keeps the file already there.
				if (
				   !File.Exists( dir.FullName + Configuration.MetaDataFileName + ".rbexag" ) ||
				   mode == BackupMode.Overwrite
				   )
				{
					using (System.IO.Stream stream = File.Create(dir.FullName + Configuration.MetaDataFileName + ".rbexag"))
					{
						Metadata.MetadataSerializer.Serialize(stream, backupItem.Metadata);
					}				
				}
  
			}
			catch (Exception e)
			{
				BackuperItemFailedEventArgs arg = new BackuperItemFailedEventArgs(backupItem.Path, e);
				OnItemFailed(arg);
			}
		}
		#endregion

	}
}
