/*
 * Node kinds: an admin node or a marketplace node, as configured.
 */
namespace Fenlalio.CommonLibrary.Common
{
    public enum NodeTypeEnum
    {
        Admin, Marketplace
    }
}
