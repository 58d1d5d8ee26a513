/*
 * Group plus family and person counts; NameWithCount shows their sum, so "Choir" with 3 families
 * and 5 persons gives "Choir (8)".
 */
using System;

using SQLite;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class GroupWithCount : Group
    {
        public int FamilyCount { get; set; } = 0;
        public int PersonCount { get; set; } = 0;

        public String NameWithCount
        {
            get
            {
                return $"{Name} ({FamilyCount + PersonCount})";
            }
        }
    }
}
