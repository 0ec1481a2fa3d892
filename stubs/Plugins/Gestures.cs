// Stands in for the MR.Gestures gesture library: only its long-press arguments are named.
using System;

namespace MR.Gestures
{
    public class LongPressEventArgs : EventArgs
    {
    }
}
