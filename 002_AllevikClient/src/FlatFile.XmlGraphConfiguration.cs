/*
 * Serializes a bindable graph configuration as a single XML element named by the caller, using
 * short attribute keys for its id, name, chart type, flags and property names. The three indexer
 * collections are then handed to WriteIndexersAsync with the keys ai, dci and dsi, and the element
 * is closed. A null configuration writes nothing.
 */
namespace Allevik.Client
{
  using System;
  using System.Xml;
  using System.Threading.Tasks;
  using Newtonsoft.Json;
  using Allevik.Entities;
  using Reports;

  public static partial class FlatFile
  {
    public static async Task WriteBindableGraphConfigurationAsync(XmlWriter writer, IBindableGraphConfiguration bindableGraphConfiguration, string elementName)
    {
      // Returning before the start element is written leaves the writer untouched, so no empty
      // element appears for a missing configuration.
      if (bindableGraphConfiguration == null)
      {
        return;
      }

      await writer.WriteStartElementAsync(null, elementName, null).ConfigureAwait(false);
      await writer.WriteAttributeStringAsync(null, "i", null, bindableGraphConfiguration.Id.SerializeValue()).ConfigureAwait(false);
      await writer.WriteAttributeStringAsync(null, "n", null, bindableGraphConfiguration.Name).ConfigureAwait(false);
      await writer.WriteAttributeStringAsync(null, "c", null, bindableGraphConfiguration.ChartType).ConfigureAwait(false);

      // The flags are written only when true, as "1"; an absent attribute therefore means false.
      if (bindableGraphConfiguration.MultipleSeries)
      {
        await writer.WriteAttributeStringAsync(null, "m", null, "1").ConfigureAwait(false);
      }

      if (bindableGraphConfiguration.StackSeries)
      {
        await writer.WriteAttributeStringAsync(null, "s", null, "1").ConfigureAwait(false);
      }

      await writer.WriteAttributeStringAsync(null, "a", null, bindableGraphConfiguration.AggregationChoicePropertyName).ConfigureAwait(false);
      await writer.WriteAttributeStringAsync(null, "dc", null, bindableGraphConfiguration.CategoryDelineationPropertyName).ConfigureAwait(false);
      await writer.WriteAttributeStringAsync(null, "ds", null, bindableGraphConfiguration.SeriesDelineationPropertyName).ConfigureAwait(false);
      await WriteIndexersAsync(writer, bindableGraphConfiguration.AggregationChoiceIndexers, "ai").ConfigureAwait(false);
      await WriteIndexersAsync(writer, bindableGraphConfiguration.CategoryDelineationIndexers, "dci").ConfigureAwait(false);
      await WriteIndexersAsync(writer, bindableGraphConfiguration.SeriesDelineationIndexers, "dsi").ConfigureAwait(false);
      // Closes the element opened at the start, returning the writer to the caller's nesting
      // level.
      await writer.WriteEndElementAsync().ConfigureAwait(false);
    }
  }
}
