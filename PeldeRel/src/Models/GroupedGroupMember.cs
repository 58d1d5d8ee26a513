/*
 * Named observable collection of group members.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PeldeRel.Models
{
    public class GroupedGroupMember : ObservableCollection<GroupMember>
    {
        public String Name { get; set; }

        public GroupedGroupMember() : base()
        {
        }

        /// <summary>
        /// Adds items one at a time, so observers receive one change notification per member.
        /// </summary>
        public void AddRange(IEnumerable<GroupMember> groupMembers)
        {
            foreach (var groupMember in groupMembers)
            {
                Add(groupMember);
            }
        }
    }
}
