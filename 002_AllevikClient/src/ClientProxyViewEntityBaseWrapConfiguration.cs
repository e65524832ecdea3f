using Allevik.Client.Reports;
using Allevik.Client.Views.Entities;
using System;

namespace Allevik.Client
{
    /// <summary>
    /// Used with WrapViewEntityBaseConfiguration
    /// </summary>
    /// <typeparam name="TEntity">View entity type</typeparam>
    public class ClientProxyViewEntityBaseWrapConfiguration<TEntity>
        where TEntity : class, IViewEntityBase
    {
        /// <summary>
        /// Wraps BindableGraphDataPoint
        /// </summary>
        /// <example>point => new BindableGraphDataPointEx(point)</example>
        public Func<BindableGraphDataPoint<TEntity>, IBindableGraphDataPoint<TEntity>> WrapBindableGraphDataPoint { get; set; }

        /// <summary>
        /// Wraps BindableGraph
        /// </summary>
        /// <example>point => new BindableGraphEx(point)</example>
        public Func<BindableGraph<TEntity>, IBindableGraph<TEntity>> WrapBindableGraph { get; set; }

        /// <summary>
        /// Wraps BindableGraphSeries
        /// </summary>
        /// <example>point => new BindableGraphSeriesEx(point)</example>
        public Func<BindableGraphSeries<TEntity>, IBindableGraphSeries<TEntity>> WrapBindableGraphSeries { get; set; }
    }
}
