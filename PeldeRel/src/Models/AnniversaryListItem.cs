using Xamarin.Forms;

using SQLite;

using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class AnniversaryListItem
    {   // refers to the family in question
		//  with its anniversary names in the text string

        public Family Family { get; set; }
        public string AnniversaryNamesFormatted { get; set; } = null;
        public string AccessibilityAnniversaryDateNamesFormatted { get; set; } = null;

        public AnniversaryListItem()
        {
        }
    }
}
