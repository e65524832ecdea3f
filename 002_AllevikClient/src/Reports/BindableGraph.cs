/*
 * Turns the results of the base graph's rendering into bindable series and data points and
 * publishes them again. A render starts on two paths: the base clearing its results when a choice
 * changes, and each applied change set, once the proxy has processed pending changes. Renders are
 * serialized by a lock, and each one replaces all four published results and raises a property
 * change for each. The subscription made in the constructor is removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Reports
{
    /// <summary>
    /// The live form of LightBindableGraph: it renders by itself whenever a choice changes and
    /// after each change to the data, and publishes the results as bindable series.
    /// </summary>
    public class BindableGraph<TEntity> : LightBindableGraph<TEntity>, IBindableGraph<TEntity> where TEntity : class, IViewEntityBase
    {
        // Set while this graph renders, so the clearing that rendering does asks for no new render.
        private static readonly AsyncLocal<bool> Rendering = new AsyncLocal<bool>();
        private readonly AsyncLock RenderLock = new AsyncLock();
        private LiveEnumerable<string> _CategoryHeaders;
        private LiveEnumerable<IBindableGraphSeries<TEntity>> _Series;
        private LiveEnumerable<IBindableGraphSeries<TEntity>> _SeriesWithTotal;
        private IBindableGraphSeries<TEntity> _TotalSeries;

        public BindableGraph(IView<TEntity> view)
            : base(view)
        {
            View.WrapTarget.ClientProxy.ChangeApplicationListener.ChangesAppliedAsync += ChangeApplicationListener_ChangesAppliedAsync;
        }

        /// <summary>
        /// Unsubscribing first stops change sets from starting renders once disposal begins.
        /// </summary>
        public override void Dispose()
        {
            View.WrapTarget.ClientProxy.ChangeApplicationListener.ChangesAppliedAsync -= ChangeApplicationListener_ChangesAppliedAsync;
            base.Dispose();
        }

        public Type AggregationType
        {
            get
            {
                // Example: a column whose property is int? gives int; no choice, or a choice that
                // is not a column, gives null.
                var type = (AggregationChoice?.WrapTarget.Reference as IViewColumn)?.Property.PropertyType;
                return type == null ? null : Nullable.GetUnderlyingType(type) ?? type;
            }
        }

        public new LiveEnumerable<string> CategoryHeaders => _CategoryHeaders;
        public new LiveEnumerable<IBindableGraphSeries<TEntity>> Series => _Series;
        public new LiveEnumerable<IBindableGraphSeries<TEntity>> SeriesWithTotal => _SeriesWithTotal;
        public new IBindableGraphSeries<TEntity> TotalSeries => _TotalSeries;
        public new BindableGraph<TEntity> WrapTarget => this;

        protected override void ClearResults()
        {
            base.ClearResults();
            // Not awaited; since the render waits on RenderLock, a clear while another render runs
            // leads to one more render after it.
            if (!Rendering.Value)
                _ = RenderAndPublishAsync();
        }

        private Task ChangeApplicationListener_ChangesAppliedAsync(object sender, ChangesAppliedEventArgs e)
        {
            // Not awaited: the views take the changes in after this handler returns.
            _ = Task.Run(async () =>
            {
                // Waiting here lets the render read the views after they have taken this change
                // in.
                await View.WrapTarget.ClientProxy.WaitForPendingChangesProcessedAsync().ConfigureAwait(false);
                await RenderAndPublishAsync().ConfigureAwait(false);
            });
            return Task.CompletedTask;
        }

        private async Task RenderAndPublishAsync()
        {
            using (await RenderLock.LockAsync().ConfigureAwait(false))
            {
                // An AsyncLocal set inside an async method flows into RenderAsync but reverts for
                // the caller when this method returns, so only clears made within this render are
                // marked.
                Rendering.Value = true;
                await RenderAsync().ConfigureAwait(false);
                var clientProxy = View.WrapTarget.ClientProxy.WrapTarget;
                // The light total series also stands in Series when series are not delineated, so
                // each light series is converted once.
                var converted = new Dictionary<ILightBindableGraphSeries, IBindableGraphSeries<TEntity>>();
                // Each data point is copied by name, typed value and value into a new bindable
                // point and wrapped.
                IBindableGraphSeries<TEntity> Convert(ILightBindableGraphSeries s) => converted.TryGetValue(s, out var c) ? c : converted[s] = WrapSeries(clientProxy, new BindableGraphSeries<TEntity>(s.Name, s.TotalValue, s.TypedTotalValue,
                    s.DataPoints.Select(p => WrapDataPoint(clientProxy, new BindableGraphDataPoint<TEntity> { Name = p.Name, TypedValue = p.TypedValue, Value = p.Value }))));
                // Materialized with ToList, so the published results do not enumerate the base
                // results again later.
                _CategoryHeaders = base.CategoryHeaders.ToList().ToLiveEnumerable();
                _TotalSeries = Convert(base.TotalSeries);
                _Series = base.Series.Select(Convert).ToList().ToLiveEnumerable();
                _SeriesWithTotal = base.SeriesWithTotal.Select(Convert).ToList().ToLiveEnumerable();
                // Raised after all four are replaced, so a listener that reads one result finds
                // the others from the same render.
                OnPropertyChanged(nameof(CategoryHeaders));
                OnPropertyChanged(nameof(TotalSeries));
                OnPropertyChanged(nameof(Series));
                OnPropertyChanged(nameof(SeriesWithTotal));
            }
        }

        /// <summary>
        /// Picks the proxy's wrapper for TEntity, and any other TEntity falls to the person
        /// wrapper. The branches are joined as object and cast at run time; the cast fits because
        /// the matching type test makes each wrapper's parameter the same type as
        /// BindableGraphSeries&lt;TEntity&gt;.
        /// </summary>
        private static IBindableGraphSeries<TEntity> WrapSeries(ClientProxy clientProxy, BindableGraphSeries<TEntity> series) =>
            ((Func<BindableGraphSeries<TEntity>, IBindableGraphSeries<TEntity>>)(
                typeof(TEntity) == typeof(IViewEnumerationValue) ? clientProxy.WrapBindableGraphSeriesOfViewEnumerationValue
                : typeof(TEntity) == typeof(IViewInterest) ? clientProxy.WrapBindableGraphSeriesOfViewInterest
                : typeof(TEntity) == typeof(IViewItem) ? clientProxy.WrapBindableGraphSeriesOfViewItem
                : typeof(TEntity) == typeof(IViewPeriod) ? clientProxy.WrapBindableGraphSeriesOfViewPeriod
                : (object)clientProxy.WrapBindableGraphSeriesOfViewPerson))(series);

        /// <summary>
        /// Chosen the same way as in WrapSeries, for data points.
        /// </summary>
        private static IBindableGraphDataPoint<TEntity> WrapDataPoint(ClientProxy clientProxy, BindableGraphDataPoint<TEntity> dataPoint) =>
            ((Func<BindableGraphDataPoint<TEntity>, IBindableGraphDataPoint<TEntity>>)(
                typeof(TEntity) == typeof(IViewEnumerationValue) ? clientProxy.WrapBindableGraphDataPointOfViewEnumerationValue
                : typeof(TEntity) == typeof(IViewInterest) ? clientProxy.WrapBindableGraphDataPointOfViewInterest
                : typeof(TEntity) == typeof(IViewItem) ? clientProxy.WrapBindableGraphDataPointOfViewItem
                : typeof(TEntity) == typeof(IViewPeriod) ? clientProxy.WrapBindableGraphDataPointOfViewPeriod
                : (object)clientProxy.WrapBindableGraphDataPointOfViewPerson))(dataPoint);

        #region Wrapping

        /// <summary>
        /// Each overload hides the base Create and wraps a new live graph with the proxy's wrapper
        /// for its entity type.
        /// </summary>
        public static new IBindableGraph<IViewEnumerationValue> Create(IView<IViewEnumerationValue> view) =>
            view.WrapTarget.ClientProxy.WrapBindableGraphOfViewEnumerationValue(new BindableGraph<IViewEnumerationValue>(view));

        public static new IBindableGraph<IViewInterest> Create(IView<IViewInterest> view) =>
            view.WrapTarget.ClientProxy.WrapBindableGraphOfViewInterest(new BindableGraph<IViewInterest>(view));

        public static new IBindableGraph<IViewItem> Create(IView<IViewItem> view) =>
            view.WrapTarget.ClientProxy.WrapBindableGraphOfViewItem(new BindableGraph<IViewItem>(view));

        public static new IBindableGraph<IViewPeriod> Create(IView<IViewPeriod> view) =>
            view.WrapTarget.ClientProxy.WrapBindableGraphOfViewPeriod(new BindableGraph<IViewPeriod>(view));

        public static new IBindableGraph<IViewPerson> Create(IView<IViewPerson> view) =>
            view.WrapTarget.ClientProxy.WrapBindableGraphOfViewPerson(new BindableGraph<IViewPerson>(view));

        #endregion
    }
}
