/*
 * Holds one menu entry's id, title and page type, with the page type defaulting to
 * MemberDashboardPage unless assigned.
 */
using System;

namespace PeldeRel.Pages
{
    public class MenuPageMenuItem
    {
        public MenuPageMenuItem()
        {
            TargetType = typeof(MemberDashboardPage);
        }
        public int Id { get; set; }

        public string Title { get; set; }

        public Type TargetType { get; set; }
    }
}
