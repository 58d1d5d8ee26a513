/*
 * Group status codes with no zero member, so default(GroupStatusTypes) names neither value.
 */
namespace PeldeRel.Models
{
    public enum GroupStatusTypes
    {
        Active = 1,
        Deleted = 99
    }
}
