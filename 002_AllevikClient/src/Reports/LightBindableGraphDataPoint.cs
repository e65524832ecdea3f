/*
 * Holds one graph point's name, raw typed value and numeric value, settable only inside this
 * assembly.
 */
using System.Linq.Expressions;

namespace Allevik.Client.Reports
{
    public class LightBindableGraphDataPoint : ILightBindableGraphDataPoint, IWrapped<LightBindableGraphDataPoint>
    {
        public string Name { get; internal set; }
        public object TypedValue { get; internal set; }
        public double Value { get; internal set; }

        public LightBindableGraphDataPoint WrapTarget
        {
            get
            {
                // The point is its own wrap target.
                return this;
            }
        }
    }
}
