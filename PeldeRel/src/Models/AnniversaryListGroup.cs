/*
 * Observable list of anniversary items forming one group, labelled by a month name and a month
 * number that are fixed at construction.
 */
using System.Collections.ObjectModel;

namespace PeldeRel.Models
{
    public class AnniversaryListGroup : ObservableCollection<AnniversaryListItem>
    {
        public string MonthName { get; private set; }
        public int Month { get; private set; }

        public AnniversaryListGroup(string monthName, int month)
        {
            MonthName = monthName;
            Month = month;
        }
    }
}
