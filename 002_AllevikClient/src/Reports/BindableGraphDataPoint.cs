using System;
using System.ComponentModel;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Reports
{
    /// <summary>
    /// One value of a BindableGraphSeries; like the series it is never changed once built.
    /// </summary>
    public class BindableGraphDataPoint<TEntity> : IBindableGraphDataPoint<TEntity>, IWrapped<BindableGraphDataPoint<TEntity>>, IDisposable, INotifyPropertyChanged
        where TEntity : class, IViewEntityBase
    {
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public string Name { get; internal set; }
        public object TypedValue { get; internal set; }
        public double Value { get; internal set; }
        public BindableGraphDataPoint<TEntity> WrapTarget => this;

        public void Dispose()
        {
        }
    }
}
