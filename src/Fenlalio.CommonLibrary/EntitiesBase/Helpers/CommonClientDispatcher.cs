using System.Text;
using AlneDex.Archive.Client;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Fenlalio.CommonLibrary.EntitiesBase.Helpers
{
    public static class CommonClientDispatcher
    {
        /// <summary>
        /// Stores the item's content in the archive and puts the archive's file id in its place.
        /// The item keeps its old content type as OriginalContentType. Throws
        /// ArchiveClientException when the archive cannot store it.
        /// </summary>
        public static void StoreContentData(OutboxItem item)
        {
            var fileId = new ClientArchive().StoreNIEData(Encoding.UTF8.GetBytes(item.ContentData));
            item.OriginalContentType = item.ContentType;
            item.ContentType = ContentTypeEnum.NffStream;
            item.ContentData = fileId;
        }
    }
}
