/*
 * Whether a notice company's interest is full or partial.
 */
namespace Fenlalio.CommonLibrary.Entities
{
    public enum InterestTypeEnum
    {
        FullInterest,
        PartialInterest
    }
}
