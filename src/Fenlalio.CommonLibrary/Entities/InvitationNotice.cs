/*
 * A notice kind; SerializeToXml uses this type's name as the root element.
 */
namespace Fenlalio.CommonLibrary.Entities
{
    public class InvitationNotice : Notice
    {
    }
}
