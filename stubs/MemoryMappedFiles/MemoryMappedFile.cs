// Stand-in for Windows named shared memory (System.IO.MemoryMappedFiles), compiled only where the
// OS is not Windows: Mono keeps named maps inside one process, so a worker could not open its
// parent's map. Here a named map is a file named after the map in one temporary folder that every
// process sees; the creator's Dispose removes it. Only the members the code calls.
using System.IO;

namespace System.IO.MemoryMappedFiles
{
    public class MemoryMappedFile : IDisposable
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "backend-shm");
        private readonly string _path;
        private readonly bool _created;

        private MemoryMappedFile(string path, bool created)
        {
            _path = path;
            _created = created;
        }

        public static MemoryMappedFile CreateOrOpen(string mapName, long capacity)
        {
            return CreateOrOpen(mapName, capacity, MemoryMappedFileAccess.ReadWrite);
        }

        public static MemoryMappedFile CreateOrOpen(string mapName, long capacity, MemoryMappedFileAccess access)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, mapName);
            if (File.Exists(path))
            {
                return new MemoryMappedFile(path, false);
            }
            using (FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
            {
                fs.SetLength(capacity);
            }
            return new MemoryMappedFile(path, true);
        }

        public static MemoryMappedFile OpenExisting(string mapName, MemoryMappedFileRights desiredAccessRights)
        {
            string path = Path.Combine(Folder, mapName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Unable to find the specified file.", mapName);
            }
            return new MemoryMappedFile(path, false);
        }

        public MemoryMappedViewStream CreateViewStream()
        {
            return new MemoryMappedViewStream(_path, FileAccess.ReadWrite);
        }

        /// <summary>Offset 0 and size 0 view the whole map, as the callers use it.</summary>
        public MemoryMappedViewStream CreateViewStream(long offset, long size, MemoryMappedFileAccess access)
        {
            return new MemoryMappedViewStream(_path, access == MemoryMappedFileAccess.Read ? FileAccess.Read : FileAccess.ReadWrite);
        }

        public void Dispose()
        {
            if (_created)
            {
                File.Delete(_path);
            }
        }
    }

    public sealed class MemoryMappedViewStream : FileStream
    {
        internal MemoryMappedViewStream(string path, FileAccess access)
            : base(path, FileMode.Open, access, FileShare.ReadWrite | FileShare.Delete)
        {
        }

        /// <summary>A map holds what is written at once: callers never flush their writers.</summary>
        public override void Write(byte[] array, int offset, int count)
        {
            base.Write(array, offset, count);
            Flush();
        }
    }
}
