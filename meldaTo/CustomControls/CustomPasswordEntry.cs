/*
 * Subclasses the Xamarin.Forms Entry without adding behavior; the constructor is empty.
 */
using Xamarin.Forms;

namespace meldaTo.CustomControls
{
    public class CustomPasswordEntry : Entry
    {
        public CustomPasswordEntry()
        {
        }
    }
}
