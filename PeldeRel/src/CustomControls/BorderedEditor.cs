/*
 * An Editor subclass that adds nothing: its constructor is empty.
 */
using Xamarin.Forms;

namespace PeldeRel.CustomControls
{
    public class BorderedEditor : Editor
    {
        public BorderedEditor()
        {

        }
    }
}
