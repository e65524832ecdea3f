/*
 * Writes a graph configuration as one compact JSON object with short property keys. The id, name
 * and chart type are always written. The two series flags appear only when true. Each of the three
 * property names is followed by its indexers, which WriteIndexersAsync writes under the name's key
 * plus "i". A null configuration writes nothing.
 */
namespace Allevik.Client
{
    using System;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Allevik.Entities;

    public static partial class FlatFile
    {
        
        #region Methods

        /// <summary>
        /// The writer must already sit where a JSON value may go, such as after a property name or
        /// inside an array. A null configuration emits no token at all, not even a JSON null.
        /// </summary>
        static async Task WriteBindableGraphConfigurationAsync(JsonTextWriter writer, Reports.IBindableGraphConfiguration bindableGraphConfiguration)
        {
            if (bindableGraphConfiguration != null)
            {
                await writer.WriteStartObjectAsync().ConfigureAwait(false);

                await writer.WritePropertyNameAsync("i").ConfigureAwait(false);
                await writer.WriteValueAsync(bindableGraphConfiguration.Id.SerializeValue()).ConfigureAwait(false);

                await writer.WritePropertyNameAsync("n").ConfigureAwait(false);
                await writer.WriteValueAsync(bindableGraphConfiguration.Name).ConfigureAwait(false);

                await writer.WritePropertyNameAsync("c").ConfigureAwait(false);
                await writer.WriteValueAsync(bindableGraphConfiguration.ChartType).ConfigureAwait(false);

                // A false flag omits the key entirely rather than writing 0, so only a present "m"
                // or "s" with value 1 means true.
                if (bindableGraphConfiguration.MultipleSeries)
                {
                    await writer.WritePropertyNameAsync("m").ConfigureAwait(false);
                    await writer.WriteValueAsync(1).ConfigureAwait(false);
                }

                if (bindableGraphConfiguration.StackSeries)
                {
                    await writer.WritePropertyNameAsync("s").ConfigureAwait(false);
                    await writer.WriteValueAsync(1).ConfigureAwait(false);
                }

                await writer.WritePropertyNameAsync("a").ConfigureAwait(false);
                await writer.WriteValueAsync(bindableGraphConfiguration.AggregationChoicePropertyName).ConfigureAwait(false);
                // Each indexer group uses its name's key plus "i" ("a" → "ai", "dc" → "dci", "ds"
                // → "dsi"), so its key stays next to the property name it belongs to.
                await WriteIndexersAsync(writer, bindableGraphConfiguration.AggregationChoiceIndexers, "ai").ConfigureAwait(false);

                await writer.WritePropertyNameAsync("dc").ConfigureAwait(false);
                await writer.WriteValueAsync(bindableGraphConfiguration.CategoryDelineationPropertyName).ConfigureAwait(false);
                await WriteIndexersAsync(writer, bindableGraphConfiguration.CategoryDelineationIndexers, "dci").ConfigureAwait(false);

                await writer.WritePropertyNameAsync("ds").ConfigureAwait(false);
                await writer.WriteValueAsync(bindableGraphConfiguration.SeriesDelineationPropertyName).ConfigureAwait(false);
                await WriteIndexersAsync(writer, bindableGraphConfiguration.SeriesDelineationIndexers, "dsi").ConfigureAwait(false);
                 
                // Ends the object opened above; if a write in between throws, the object stays
                // unclosed.
                await writer.WriteEndObjectAsync().ConfigureAwait(false);
            }
        }

        #endregion
    }
}
