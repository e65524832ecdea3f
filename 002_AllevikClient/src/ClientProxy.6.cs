/*
 * Splits board views by monitor flag and visible entity count, and builds a cached, localized list
 * of timing display modes for binding. Each mode is wrapped through WrapBindableInt32Entity, so
 * that delegate must be set before BindableTimingDisplayModes is first read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

using Allevik.Client.Localization;
using Allevik.Client.Views;

namespace Allevik.Client
{
    public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
    {
        // Wrapping

        public Func<IBindableInt32Entity, IBindableInt32Entity> WrapBindableInt32Entity { get; set; }


        // Views & Filtering

        public IEnumerable<IViewBoard> Boards => _boardsById.Values;
        public IEnumerable<IViewBoard> ActiveBoards => _boardsById.Values.Where(v => !v.Monitor);
        /// <summary>
        /// Monitor boards are split between this and EmptyMonitorBoards by whether
        /// VisibleEntityCount is zero.
        /// </summary>
        public IEnumerable<IViewBoard> MonitorBoards => _boardsById.Values.Where(v => v.Monitor && v.VisibleEntityCount > 0);
        public IEnumerable<IViewBoard> EmptyMonitorBoards => _boardsById.Values.Where(v => v.Monitor && v.VisibleEntityCount == 0);


        private readonly object _bindableTimingDisplayModesLock = new object();

        private IEnumerable<IBindableInt32Entity> _bindableTimingDisplayModes;

        public IEnumerable<IBindableInt32Entity> BindableTimingDisplayModes
        {
            get
            {
                // The lock lets concurrent first reads build the list only once.
                lock (_bindableTimingDisplayModesLock)
                {
                    if (_bindableTimingDisplayModes != null) return _bindableTimingDisplayModes;

                    // An enum's public static fields are its members. The resource key is
                    // "TimingDisplayMode" plus the member name. ToList stores a finished list, so
                    // later reads never rerun the reflection or the sorting.
                    return _bindableTimingDisplayModes = typeof(TimingDisplayMode)
                        .GetTypeInfo()
                        .DeclaredFields
                        .Where(f => f.IsPublic && f.IsStatic)
                        .Select(f => (TimingDisplayMode)f.GetValue(null))
                        .Select(tdm => WrapBindableInt32Entity(new BindableInt32Entity((int)tdm, Text.ResourceManager.GetString($"TimingDisplayMode{tdm.ToString()}"))))
                        .OrderBy(b => b.Name)
                        .ToList();
                }
            }
        }

        private IBindableInt32Entity _visibleTimingDisplayMode;

        public IBindableInt32Entity VisibleTimingDisplayMode
        {
            get
            {
                // A null result is not cached, so a failed lookup is retried on each read.
                if (_visibleTimingDisplayMode != null) return _visibleTimingDisplayMode;

                // Matches on the numeric value of the configured mode.
                return _visibleTimingDisplayMode = BindableTimingDisplayModes.SingleOrDefault(tdm => tdm.Id == (int)config.TimingDisplayMode);
            }
        }
    }
}
