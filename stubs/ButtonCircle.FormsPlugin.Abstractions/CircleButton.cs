// Stand-in for ButtonCircle.FormsPlugin (a round button). The app sets only Button members
// (CornerRadius gives the round shape), so this is a plain Button.
using Xamarin.Forms;

namespace ButtonCircle.FormsPlugin.Abstractions
{
    public class CircleButton : Button
    {
    }
}
