/*
 * Builds a series that never changes once made: the constructor copies the given points into an
 * observable collection and exposes it only read-only, next to the name and the total as a number
 * and as a typed value. The change event drops its subscribers, and disposing the series disposes
 * each of its points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Reports
{
    /// <summary>
    /// One row of a BindableGraph. The graph builds new series on each render rather than changing
    /// these, so no property change is ever raised.
    /// </summary>
    public class BindableGraphSeries<TEntity> : IBindableGraphSeries<TEntity>, IWrapped<BindableGraphSeries<TEntity>>, IDisposable, INotifyPropertyChanged
        where TEntity : class, IViewEntityBase
    {
        /// <summary>
        /// Internal, so only this assembly builds series.
        /// </summary>
        internal BindableGraphSeries(string name, double totalValue, object typedTotalValue, IEnumerable<IBindableGraphDataPoint<TEntity>> dataPoints)
        {
            Name = name;
            TotalValue = totalValue;
            TypedTotalValue = typedTotalValue;
            // The points are enumerated once into a new collection here, so later changes to the
            // source sequence do not reach the series.
            DataPoints = new ReadOnlyObservableCollection<IBindableGraphDataPoint<TEntity>>(new ObservableCollection<IBindableGraphDataPoint<TEntity>>(dataPoints));
        }

        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public ReadOnlyObservableCollection<IBindableGraphDataPoint<TEntity>> DataPoints { get; }
        public string Name { get; }
        public double TotalValue { get; }
        public object TypedTotalValue { get; }
        public BindableGraphSeries<TEntity> WrapTarget => this;

        public void Dispose()
        {
            foreach (var dataPoint in DataPoints)
                dataPoint.Dispose();
        }
    }
}
