using System;
using Xamarin.Forms;

namespace TouchTracking
{
    /// <summary>
    /// One touch event: which finger (Id), what happened (Type), where in the view
    /// (Location, device-independent units) and whether the finger is still down.
    /// </summary>
    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact)
        {
            Id = id;
            Type = type;
            Location = location;
            IsInContact = isInContact;
        }

        public long Id { private set; get; }

        public TouchActionType Type { private set; get; }

        public Point Location { private set; get; }

        public bool IsInContact { private set; get; }
    }
}
