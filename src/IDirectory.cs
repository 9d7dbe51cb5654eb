/*
 * Declares a browsable folder node with its parent, children, path, session and metadata.
 */
namespace ExchangeBackup
{
    public interface IDirectory
    {
        void Open();
        IDirectories GetDirectories();
        IDirectory Parent { get;}

        string Path { get; }
        string Name { get; }
        Session Session { get; }
        Metadata Metadata { get; }

    }
}
