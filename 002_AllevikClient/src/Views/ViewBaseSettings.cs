using System;

namespace Allevik.Client.Views
{
    /// <summary>
    /// The stored settings of a view; an empty Id gets a new one when the view is created.
    /// </summary>
    public class ViewBaseSettings
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Monitor { get; set; }
        public int SortColumnIndex { get; set; } = -1;
        public bool SortDescending { get; set; }
    }
}
