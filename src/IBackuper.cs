/*
 * Contract for backing up a directory to a store path, in append or overwrite mode, with a failure
 * event.
 */
namespace ExchangeBackup
{
    public enum BackupMode
    {
        Append,
        Overwrite
    }
    public interface IBackuper
    {
        void Backup(IDirectory backupItem, string storePath, BackupMode mode);
        event BackuperItemFailedEventHandler BackupItemFailed;
    }
}
