// Stand-in for the archive client (a remote archive not available here). It keeps each file in
// Folder, named by its file id.
using System;
using System.IO;

namespace AlneDex.Archive.Client
{
    using AlneDex.Archive.Client.Exceptions;

    public class ClientArchive
    {
        public static string Folder { get; set; } = Path.Combine(Path.GetTempPath(), "ClientArchive");

        public string StoreNIEData(byte[] data)
        {
            var fileId = Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(Path.Combine(Folder, fileId), data);
            }
            catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException)
            {
                throw new ArchiveClientException("Could not store the file in the archive: " + exc.Message, exc);
            }

            return fileId;
        }

        /// <summary>
        /// Returns the file's bytes, or null when the archive has no such file.
        /// </summary>
        public byte[] RetrieveNIEData(string fileId)
        {
            var path = Path.Combine(Folder, fileId);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}

namespace AlneDex.Archive.Client.Exceptions
{
    public class ArchiveClientException : Exception
    {
        public ArchiveClientException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
