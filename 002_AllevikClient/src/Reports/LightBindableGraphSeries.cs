/*
 * Groups a named series of data points with a numeric total and a raw typed total, all assigned
 * only inside this assembly.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Allevik.Client.Reports
{
    public class LightBindableGraphSeries : ILightBindableGraphSeries, IWrapped<LightBindableGraphSeries>
    {
        public IReadOnlyList<ILightBindableGraphDataPoint> DataPoints { get; internal set; }
        public string Name { get; internal set; }
        public double TotalValue { get; internal set; }
        public object TypedTotalValue { get; internal set; }

        /// <summary>
        /// The series wraps itself.
        /// </summary>
        public LightBindableGraphSeries WrapTarget { get { return this; } }
    }
}
