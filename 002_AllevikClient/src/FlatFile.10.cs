/*
 * Writes client view settings out as key-compact markup. A graph configuration becomes one JSON
 * object with one- to three-letter keys, and a view's filters become nested XML elements. The
 * writers take an already-open writer and only append to it, so the caller owns opening and
 * closing the surrounding document. Each awaited write uses ConfigureAwait(false), so
 * continuations do not return to a captured synchronization context.
 */
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client
{
    public static partial class FlatFile
    {
    /// <summary>
    /// JSON counterpart of WriteBindableGraphConfigurationAsync using the same keys, so both formats load through
    /// the same key names. A null configuration writes no object, so the caller must write any
    /// placeholder (such as a JSON null) itself.
    /// </summary>
    public static async Task WriteJsonObjectAsync(JsonTextWriter writer, IBindableGraphConfiguration bindableGraphConfiguration)
    {
      if (bindableGraphConfiguration == null)
      {
        return;
      }

      await writer.WriteStartObjectAsync().ConfigureAwait(false);
      await writer.WritePropertyNameAsync("i").ConfigureAwait(false);
      await writer.WriteValueAsync(bindableGraphConfiguration.Id).ConfigureAwait(false);
      await writer.WritePropertyNameAsync("n").ConfigureAwait(false);
      await writer.WriteValueAsync(bindableGraphConfiguration.Name).ConfigureAwait(false);
      await writer.WritePropertyNameAsync("c").ConfigureAwait(false);
      await writer.WriteValueAsync(bindableGraphConfiguration.ChartType).ConfigureAwait(false);

      // Boolean flags are written only when true, and as the string "1" rather than a JSON
      // boolean, so a false flag leaves its key out of the object altogether.
      if (bindableGraphConfiguration.MultipleSeries)
      {
        await writer.WritePropertyNameAsync("m").ConfigureAwait(false);
        await writer.WriteValueAsync("1").ConfigureAwait(false);
      }

      if (bindableGraphConfiguration.StackSeries)
      {
        await writer.WritePropertyNameAsync("s").ConfigureAwait(false);
        await writer.WriteValueAsync("1").ConfigureAwait(false);
      }

      await writer.WritePropertyNameAsync("a").ConfigureAwait(false);
      await writer.WriteValueAsync(bindableGraphConfiguration.AggregationChoicePropertyName).ConfigureAwait(false);
      await writer.WritePropertyNameAsync("dc").ConfigureAwait(false);
      await writer.WriteValueAsync(bindableGraphConfiguration.CategoryDelineationPropertyName).ConfigureAwait(false);
      await writer.WritePropertyNameAsync("ds").ConfigureAwait(false);
      await writer.WriteValueAsync(bindableGraphConfiguration.SeriesDelineationPropertyName).ConfigureAwait(false);
      // The indexer lists follow the scalar properties under the keys "ai", "dci" and "dsi", each
      // beside the property-name key it extends: "a", "dc" and "ds".
      await WriteIndexersAsync(writer, bindableGraphConfiguration.AggregationChoiceIndexers, "ai").ConfigureAwait(false);
      await WriteIndexersAsync(writer, bindableGraphConfiguration.CategoryDelineationIndexers, "dci").ConfigureAwait(false);
      await WriteIndexersAsync(writer, bindableGraphConfiguration.SeriesDelineationIndexers, "dsi").ConfigureAwait(false);
      await writer.WriteEndObjectAsync().ConfigureAwait(false);
    }

        static async Task WriteTableViewConfigurationAsync(JsonTextWriter writer, Views.IViewBase view)
        {
           

            foreach (var c in view.AsEnumerable())
            {
            
            } 
             
        }

        /// <summary>
        /// Emits one "filter" element per view filter, each holding one "avf" element per
        /// attribute-value pair. A filter with no pairs still produces an empty "filter" element,
        /// and a view with no filters writes nothing.
        /// </summary>
        private static async Task WriteFiltersAsync<TEntity>(XmlWriter writer, IView<TEntity> view) where TEntity : class, IViewEntityBase
        {
            foreach (var filter in view.Filters)
            {
                // Null prefix and namespace arguments give unqualified element names, so the
                // result contains plain "filter" and "avf" tags.
                await writer.WriteStartElementAsync(null, "filter", null).ConfigureAwait(false);
                foreach (var avFilter in filter.AttributeValueFilters)
                {
                    await writer.WriteStartElementAsync(null, "avf", null).ConfigureAwait(false);
                    await writer.WriteAttributeStringAsync(null, "k", null, avFilter.Key).ConfigureAwait(false);
                    await writer.WriteAttributeStringAsync(null, "v", null, avFilter.Value).ConfigureAwait(false);
                    // Equality is stored as "1" or "0" rather than "true"/"false".
                    await writer.WriteAttributeStringAsync(null, "eq", null, avFilter.IsEqual ? "1" : "0").ConfigureAwait(false);
                    // This closes the "avf" element. The end call after the inner loop closes the
                    // enclosing "filter", so the two must stay paired in this order.
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }
        }
    }
}
