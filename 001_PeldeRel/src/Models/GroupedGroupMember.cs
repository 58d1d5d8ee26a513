using System;
using System.Collections.ObjectModel;

namespace PeldeRel.Models
{
    public class GroupedGroupMember : ObservableCollection<GroupMember>
    {
        public String Name { get; set; }

        public GroupedGroupMember() : base()
        {
        }
    }
}
