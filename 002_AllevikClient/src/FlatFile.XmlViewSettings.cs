/*
 * Writes a view's settings as XML using short attribute and element names, and writes indexer
 * lists in either XML or JSON form. WriteGeneralDataAsync puts the id, name and optional flags as
 * attributes on the element the caller has already opened, then adds a columns child with one c
 * element per view column. Each column's indexers are written through the XML overload of
 * WriteIndexersAsync. Flags are written only when true, so a missing attribute stands for false.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client
{
    public static partial class FlatFile
    {
        /// <summary>
        /// The caller must have opened the element and written no content into it yet, because
        /// XmlWriter accepts attributes only before child content; that is why every attribute here
        /// comes before the columns element.
        /// </summary>
        private static async Task WriteGeneralDataAsync(XmlWriter writer, IViewBase view)
        {
            await writer.WriteAttributeStringAsync(null, "i", null, Allevik.Entities.Extensions.SerializeValue(view.Id)).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "n", null, view.Name).ConfigureAwait(false);
            if (view.Monitor) await writer.WriteAttributeStringAsync(null, "m", null, "1").ConfigureAwait(false);
            // A negative index means unsorted, and then neither s nor d is written: index -1
            // writes nothing, while index 2 sorted descending writes s="2" d="1".
            if (view.SortColumnIndex >= 0)
            {
                await writer.WriteAttributeStringAsync(null, "s", null, view.SortColumnIndex.ToString()).ConfigureAwait(false);
                if (view.SortDescending) await writer.WriteAttributeStringAsync(null, "d", null, "1").ConfigureAwait(false);
            }

            await writer.WriteStartElementAsync(null, "columns", null).ConfigureAwait(false);
            foreach (var viewColumn in view.ViewColumns)
            {
                await writer.WriteStartElementAsync(null, "c", null).ConfigureAwait(false);
                await writer.WriteAttributeStringAsync(null, "p", null, viewColumn.Property.Name).ConfigureAwait(false);
                await writer.WriteAttributeStringAsync(null, "w", null, viewColumn.Width.ToString()).ConfigureAwait(false);
                if (viewColumn.IsVisible) await writer.WriteAttributeStringAsync(null, "v", null, "1").ConfigureAwait(false);
                // Indexers become i children of this c element, written before it closes.
                await WriteIndexersAsync(writer, viewColumn.Indexers, "i").ConfigureAwait(false);
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }
            await writer.WriteEndElementAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// When the array is null or empty, nothing is written, not even the property name;
        /// otherwise this writes an array of {v, t} objects, each pairing the serialized value with
        /// the full name of its runtime type.
        /// </summary>
        private static async Task WriteIndexersAsync(JsonTextWriter writer, object[] indexers, string propertyName)
        {
            if (indexers?.Any() == true)
            {
                await writer.WritePropertyNameAsync(propertyName).ConfigureAwait(false);
                await writer.WriteStartArrayAsync().ConfigureAwait(false);
                foreach (var indexer in indexers)
                {
                    await writer.WriteStartObjectAsync().ConfigureAwait(false);
                    await writer.WritePropertyNameAsync("v").ConfigureAwait(false);
                    await writer.WriteValueAsync(indexer.SerializeValue()).ConfigureAwait(false);
                    await writer.WritePropertyNameAsync("t").ConfigureAwait(false);
                    await writer.WriteValueAsync(indexer.GetType().FullName).ConfigureAwait(false);
                    await writer.WriteEndObjectAsync().ConfigureAwait(false);
                }
                await writer.WriteEndArrayAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The indexer elements have no wrapper, so they sit directly inside the caller's open
        /// element; a null or empty array adds nothing.
        /// </summary>
        private static async Task WriteIndexersAsync(XmlWriter writer, object[] indexers, string elementName)
        {
            if (indexers != null)
            {
                foreach (var indexer in indexers)
                {
                    await writer.WriteStartElementAsync(null, elementName, null).ConfigureAwait(false);
                    await writer.WriteAttributeStringAsync(null, "v", null, indexer.SerializeValue()).ConfigureAwait(false);
                    await writer.WriteAttributeStringAsync(null, "t", null, indexer.GetType().FullName).ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
