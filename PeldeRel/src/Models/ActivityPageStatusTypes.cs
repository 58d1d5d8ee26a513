/*
 * Activity page status codes; Deleted is 99, not the next value after Active's 1.
 */
namespace PeldeRel.Models
{
    public enum ActivityPageStatusTypes
    {
        Active = 1,
        Deleted = 99
    }
}
