using System;

namespace Allevik.Client
{
    /// <summary>
    /// When the user came back (UTC).
    /// </summary>
    public class UserReturnedEventArgs : EventArgs
    {
        public UserReturnedEventArgs(DateTime returned)
        {
            Returned = returned;
        }

        public DateTime Returned { get; }
    }
}
