/*
 * Pairs a family id with its last name, nothing more.
 */
using System;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class FamilyIdInfo
    {
        public Guid FamilyId { get; set; }
        public String LastName { get; set; }
    }
}
