/*
 * Declares an empty ContentPage subclass that adds no members or behavior.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SolneTec
{
    public class ContentPageBase : ContentPage
    {

    }
}
