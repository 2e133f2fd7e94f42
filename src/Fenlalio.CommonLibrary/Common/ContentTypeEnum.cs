/*
 * Content kinds; NffStream marks content moved to the archive, whose data is then a file id.
 */
namespace Fenlalio.CommonLibrary.Common
{
    public enum ContentTypeEnum
    {
        Text, EmailLegacy, NffStream
    }
}
