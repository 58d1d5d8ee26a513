/*
 * Family status codes; unlike the other status enums here, this one adds Inactive (2) before
 * Deleted (99).
 */
namespace PeldeRel.Models
{
    public enum FamilyStatusTypes
    {
        Active = 1,
        Inactive = 2,
        Deleted = 99
    }
}
