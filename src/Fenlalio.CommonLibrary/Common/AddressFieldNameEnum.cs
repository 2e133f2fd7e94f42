/*
 * Names an address field; To is the only name, holding the recipient.
 */
namespace Fenlalio.CommonLibrary.Common
{
    public enum AddressFieldNameEnum
    {
        To
    }
}
