/*
 * Pairs a Group with one preformatted string of person names.
 */
using System;

using Xamarin.Forms;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class GroupWithPersonNames
    {
        public Group Group { get; set; } = null;
        public String PersonNames { get; set; } = null;
    }
}
