/*
 * Client application names; the name's text fills a request's ApplicationName.
 */
namespace Fenlalio.CommonLibrary.Common
{
    public enum ApplicationNamesEnum
    {
        PassiveClient
    }
}
