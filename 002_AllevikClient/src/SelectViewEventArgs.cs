using System;
using Allevik.Client.Views;

namespace Allevik.Client
{
    /// <summary>
    /// Asks the program to show a view, such as the one opened for a new enumerated attribute.
    /// </summary>
    public class SelectViewEventArgs : EventArgs
    {
        public SelectViewEventArgs(IViewBase view)
        {
            View = view;
        }

        public IViewBase View { get; }
    }
}
