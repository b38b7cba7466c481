// Stand-in for XNA 3.1 storage (Microsoft.Xna.Framework.Storage): the one storage device keeps each
// container in the folder SavedGames/<name> under the working directory.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        internal StorageDevice()
        {
        }

        public bool IsConnected
        {
            get { return true; }
        }

        public StorageContainer OpenContainer(string titleName)
        {
            return new StorageContainer(Directory.CreateDirectory(Path.Combine("SavedGames", titleName)).FullName);
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private string m_Path;

        internal StorageContainer(string path)
        {
            m_Path = path;
        }

        public string Path
        {
            get { return m_Path; }
        }

        // the files are written straight to the folder: nothing to commit
        public void Dispose()
        {
        }
    }
}
