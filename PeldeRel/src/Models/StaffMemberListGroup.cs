/*
 * Observable list of staff items grouped under a name and a short name.
 */
using System.Collections.ObjectModel;

namespace PeldeRel.Models
{
    public class StaffMemberListGroup : ObservableCollection<StaffMemberListItem>
    {
        public string Name { get; private set; }
        public string ShortName { get; private set; }
        public int HeightRequest { get; private set; }

        public StaffMemberListGroup(string name, string shortName)
        {
            Name = name;
            ShortName = shortName;
            // A null or empty name gives a zero header height; otherwise the app supplies the
            // height.
            HeightRequest = string.IsNullOrEmpty(name) ? 0 : App.ListViewHeaderHeightRequest();
        }
    }
}
