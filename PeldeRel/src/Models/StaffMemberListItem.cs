/*
 * Wraps a single StaffMember for list binding; the reference is set once in the constructor.
 */
using Xamarin.Forms;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class StaffMemberListItem
    {
        public StaffMember StaffMember { get; private set; }

        public StaffMemberListItem(StaffMember staffMember)
        {
            this.StaffMember = staffMember;
        }
    }
}
