namespace Allevik.Client.Reports
{
    /// <summary>
    /// A running total kept by reference in the graph's dictionaries, so it can be added to in place.
    /// </summary>
    internal class AggregateValue
    {
        public double Value;
    }
}
