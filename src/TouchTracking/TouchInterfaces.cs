/*
 * Declares the handler signature that receives TouchActionEventArgs, and the touch phases: enter,
 * press, move, release, exit, cancel.
 */
using Xamarin.Forms;

//==============================================
// Xamarin Touch Library:  public interface
//==============================================

namespace TouchTracking
{
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);

    public enum TouchActionType
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Exited,
        Cancelled
    }
}
