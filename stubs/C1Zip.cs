// Stand-in for ComponentOne's C1.C1Zip (no registry serves it): the members that the updater
// calls, handing on to System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    public class C1ZipFile
    {
        readonly string path;

        public C1ZipFile(string path)
        {
            this.path = path;
        }

        public C1ZipEntryCollection Entries
        {
            get { return new C1ZipEntryCollection(path); }
        }

        public static bool IsZipFile(string path)
        {
            try
            {
                using (ZipFile.OpenRead(path))
                    return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
    }

    public class C1ZipEntryCollection
    {
        readonly string path;

        internal C1ZipEntryCollection(string path)
        {
            this.path = path;
        }

        public void ExtractFolder(string folder)
        {
            ZipFile.ExtractToDirectory(path, folder);
        }
    }
}
