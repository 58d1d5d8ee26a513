/*
 * Staff member status codes; Active is 1, Deleted is 99, and 0 is unnamed.
 */
namespace PeldeRel.Models
{
    public enum StaffMemberStatusTypes
    {
        Active = 1,
        Deleted = 99
    }
}
