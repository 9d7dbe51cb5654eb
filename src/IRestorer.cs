/*
 * Restore contract: Init takes a backup path, metadata and session, Restore runs in one of three
 * modes, and failures surface through an event.
 */
namespace ExchangeBackup
{
    public enum RestoreMode
    {
        Append,
        Overwrite,
        OnlyMissed
    }
    public interface IRestorer
    {
        event RestorerItemFailedEventHandler RestoreItemFailed;
        void Restore(RestoreMode mode);
        void Init(string backupPath, Metadata metadata, Session session);
        bool DirectoryExist();
        void CreateDirectory();
        Metadata Metadata { get; }
    }
}
