/*
 * Display entry for one group member: a name, Family and Person references with an IsPerson flag,
 * and a leader flag.
 */
using System;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
	public class GroupMember
	{
        public String Name { get; set; } = null;
        public Boolean IsPerson { get; set; } = false;
        public Family Family { get; set; } = null;
        public Person Person { get; set; } = null;
        public Boolean IsGroupLeader { get; set; } = false;
    }
}
