/*
 * Wraps one Person for list display; the reference is fixed once constructed.
 */
using Xamarin.Forms;

using Microsoft.AppCenter.Crashes;

namespace PeldeRel.Models
{
    public class BirthdayListItem
    {
        public Person Person { get; private set; }

        public BirthdayListItem(Person person)
        {
            this.Person = person;
        }
    }
}
