/*
 * Observable collection of birthday items tagged with a month name and number, both set only
 * through the constructor.
 */
using System.Collections.ObjectModel;

namespace PeldeRel.Models
{
    public class BirthdayListGroup : ObservableCollection<BirthdayListItem>
    {
        public string MonthName { get; private set; }
        public int Month { get; private set; }

        public BirthdayListGroup(string monthName, int month)
        {
            MonthName = monthName;
            Month = month;
        }
    }
}
