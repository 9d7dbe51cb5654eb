/*
 * Enumerable collection of directories, indexed by path string, exposing a parent directory.
 */
using System.Collections.Generic;
using System.Collections;

namespace ExchangeBackup
{
    public interface IDirectories : IEnumerable
    {
        IDirectory this[string path] { get;}
        IDirectory Parent { get; }

    }
}
