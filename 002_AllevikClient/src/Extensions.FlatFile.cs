/*
 * Saves a client proxy's views to XML or JSON and loads them back. Loading creates a fresh proxy
 * from its configuration. Each saved entry names a view by the assembly-qualified name of its
 * dynamic target type. The loader restores that view's predicate through a reflection-closed
 * generic call to ReadPredicateDefinition, adds its graph configuration, and then hands the view's
 * own data to Extensions.LoadXmlAsync or LoadJsonAsync. Saving walks clientProxy.Views and writes
 * each view's type, predicate and first graph configuration, then lets the view write its data, so
 * the XML and JSON paths mirror each other step for step.
 */
using Valdeno.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Allevik.Client.Reports;
using Allevik.Client.Sources;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Client.Views.Sources;
using Allevik.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Client
{
    /// <summary>
    /// Provides flat file operations for Allevik.
    /// <para/>
    /// The supported file formats are XML and JSON.
    /// </summary>
    public static partial class FlatFile
    {
        #region XML

        /// <summary>
        /// Loads a <see cref="ClientProxy"/> and its client hierarchy from XML in a <paramref name="fileAccessor"/>.
        /// </summary>
        /// <param name="fileAccessor">The <see cref="FileAccessorBase"/> that will supply the file stream used to load the client hierarchy.</param>
        /// <param name="transactor">The <see cref="Transactor"/> used with the client hierarchy.</param>
        /// <param name="config">The <see cref="ClientProxyConfiguration"/> of the <see cref="ClientProxy"/> that hosts the client hierarchy.</param>
        public static async Task<LoadedClientProxy> LoadXmlAsync(FileAccessorBase fileAccessor, Transactor transactor, ClientProxyConfiguration config)
        {
            // Arguments are checked before the accessor is asked for a stream, so a null argument
            // fails without opening anything.
            Requires.NotNull(fileAccessor, nameof(fileAccessor));
            Requires.NotNull(transactor, nameof(transactor));
            Requires.NotNull(config, nameof(config));
            // XElement.LoadAsync reads the whole tree into memory before LoadAsync runs, and the
            // reader needs Async = true for its async reads to be allowed. The stream and reader
            // are disposed only after the proxy has been fully built.
            using (var stream = await fileAccessor.TryOpenForLoadAsync().Caf())
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { Async = true }))
                    return await LoadAsync(await XElement.LoadAsync(reader, LoadOptions.None, CancellationToken.None).Caf(), transactor, config).Caf();
        }

        /// </summary>
        /// <param name="localDatabaseXml">The <see cref="XElement"/> containing the local databases.</param>
        /// <param name="transactor">The <see cref="Transactor"/> used with the client hierarchy.</param>
        /// <param name="config">The <see cref="ClientProxyConfiguration"/> of the <see cref="ClientProxy"/> that hosts the client hierarchy.</param>
        public static async Task<LoadedClientProxy> LoadAsync(XElement localDatabaseXml, Transactor transactor, ClientProxyConfiguration config)
        {
            // A new proxy is created on every call, and the saved state is applied to it, not to
            // an existing proxy.
            var clientProxy = config.Create();
            // Every name is qualified with LocalDatabaseXmlNamespaceUri, which matches what
            // SaveAsync writes. Elements in any other namespace are not found by Elements or
            // Element.
            var xLocalDatabase = XName.Get("localDatabase", LocalDatabaseXmlNamespaceUri);
            var xView = XName.Get("view", LocalDatabaseXmlNamespaceUri);
            var xType = XName.Get("type", LocalDatabaseXmlNamespaceUri);
            var xPredicate = XName.Get("predicate", LocalDatabaseXmlNamespaceUri);
            var xBgc = XName.Get("bindableGraphConfiguration", LocalDatabaseXmlNamespaceUri);
            // The predicate's entity type is only known at run time through
            // view.DynamicTargetType, so the XElement overload is found by reflection and closed
            // later with MakeGenericMethod. Single throws unless exactly one declared overload
            // takes an XElement first.
            var readPredicateDefinition = typeof(FlatFile).GetTypeInfo().GetDeclaredMethods(nameof(ReadPredicateDefinition)).Single(method => method.GetParameters()[0].ParameterType == typeof(XElement));
            // Each localDatabase child describes one view, in the order SaveAsync wrote them, and
            // the views are loaded one after another.
            foreach (var xml in localDatabaseXml.Elements(xLocalDatabase)) {
                // The type child holds an assembly-qualified name that Type.GetType resolves. If
                // an entry has no type child, Element returns null and reading Value throws.
                var view = clientProxy.Views[Type.GetType(xml.Element(xType).Value)];
                var predicateXml = xml.Element(xPredicate);
                // With no predicate element, the view keeps whatever predicate the configured
                // proxy gave it.
                if (predicateXml != null) {
                    // Invoke is given a null target because the method is static. Exceptions
                    // thrown inside it come back wrapped in TargetInvocationException.
                    var viewPredicate = (IPredicateDefinition)readPredicateDefinition.MakeGenericMethod(view.DynamicTargetType).Invoke(null, new object[] { predicateXml });
                    // A null result also leaves the existing predicate in place.
                    if (viewPredicate != null)
                        view.Predicate = viewPredicate;
                }
                // The configuration is added to the collection, not swapped in for it. Since
                // saving writes only FirstBindableGraphConfiguration, at most one configuration
                // per view is carried through a save and load.
                var viewBgc = ReadBindableGraphConfiguration(clientProxy, xml.Element(xBgc));
                if (viewBgc != null)
                    view.BindableGraphConfigurations.Add(viewBgc);
                // The same type name picks the view's local database from view.LocalDatabases.
                var localDatabase = view.LocalDatabases[Type.GetType(xml.Element(xType).Value)];
                // Each view's data load is awaited before the next entry is read, so errors stop
                // the loop at the failing entry.
                await Extensions.LoadXmlAsync(view, localDatabase, transactor, xml.Element(xView)).Caf();
            }
            // Only a proxy that got through every entry is wrapped and returned.
            return new LoadedClientProxy(clientProxy);
        }

        /// <summary>
        /// Saves the client hierarchy of a <paramref name="clientProxy"/> as XML using an <paramref name="writer"/>.
        /// </summary>
        /// <param name="writer">The <see cref="XmlWriter"/> be used to save the client hierarchy.</param>
        /// <param name="clientProxy">The <see cref="IClientProxy"/> that is the root of the client hierarchy to be saved.</param>
        /// <param name="backgroundSave">Specifies whether or not the client hierarchy should be saved in the background.</param>
        public static async Task SaveAsync(XmlWriter writer, IClientProxy clientProxy, bool backgroundSave = false)
        {
            // Both arguments must be non-null. backgroundSave is only passed on to each view's
            // SaveXmlAsync.
            Requires.NotNull(writer, nameof(writer));
            Requires.NotNull(clientProxy, nameof(clientProxy));
            // The declaration is written as a processing instruction, and its encoding text is
            // fixed to utf-8 whatever encoding the writer uses.
            writer.WriteProcessingInstruction("xml", @"version=""1.0"" encoding=""utf-8""");
            // This root element is what LoadAsync receives as localDatabaseXml. The method closes
            // it but does not flush the writer, which stays owned by the caller.
            writer.WriteStartElement(null, "localDatabases", LocalDatabaseXmlNamespaceUri);
            // Inside each entry the order is type, predicate, graph configuration, then view data.
            // The loader finds these children by name, not by position.
            foreach (var item in clientProxy.Views) {
                writer.WriteStartElement(null, "localDatabase", LocalDatabaseXmlNamespaceUri);
                var view = item.Value;
                // The assembly-qualified name is stored so that Type.GetType can resolve it again
                // while loading.
                await writer.WriteElementStringAsync(null, "type", LocalDatabaseXmlNamespaceUri, view.DynamicTargetType.AssemblyQualifiedName).Caf();
                await WritePredicateDefinitionAsync(writer, view).Caf();
                await WriteBindableGraphConfigurationAsync(writer, view.FirstBindableGraphConfiguration, "bindableGraphConfiguration").Caf();
                // The proxy supplies the local database matching the view's key, and the view
                // writes its own data inside the same localDatabase element.
                await view.SaveXmlAsync(writer, clientProxy.GetLocalDatabase(item.Key, view), backgroundSave, null).Caf();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Each indexer becomes one element carrying v, its serialized value, and t, the
        /// assembly-qualified name of its runtime type. For example, two indexers with elementName
        /// "ai" give two ai elements. An empty array writes nothing.
        /// </summary>
        static async Task WriteIndexersAsync(XmlWriter writer, object[] indexers, string elementName)
        {
            foreach (var indexer in indexers) {
                writer.WriteStartElement(null, elementName, LocalDatabaseXmlNamespaceUri);
                await writer.WriteAttributeStringAsync(null, "v", null, indexer.SerializeValue()).Caf();
                await writer.WriteAttributeStringAsync(null, "t", null, indexer.GetType().AssemblyQualifiedName).Caf();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// The view's indexers are written as i elements, and nothing is written when Indexers is
        /// null.
        /// </summary>
        static async Task WriteGeneralDataAsync(XmlWriter writer, IViewBase view)
        {
            if (view.Indexers != null)
                await WriteIndexersAsync(writer, view.Indexers, "i").Caf();
        }

        /// <summary>
        /// The method is generic over TEntity so that the predicate can be cast to
        /// PredicateDefinition&lt;TEntity&gt; to reach its typed filters.
        /// </summary>
        static async Task WritePredicateDefinitionAsync<TEntity>(XmlWriter writer, IView<TEntity> view)
            where TEntity : class, IViewEntityBase
        {
            // With no predicate, no predicate element is written, and loading then leaves the
            // view's default predicate alone.
            if (view.Predicate == null)
                return;
            writer.WriteStartElement(null, "predicate", LocalDatabaseXmlNamespaceUri);
            if (view.Predicate.Syntax != null)
                writer.WriteAttributeString(null, "s", null, (string)view.Predicate.Syntax);
            // Each filter element records the property name as p and the numeric Operation as f,
            // then its value in a form chosen by the operation's flags.
            if (view.Predicate.Filters != null)
                foreach (var filter in ((PredicateDefinition<TEntity>)view.Predicate).Filters) {
                    var op = filter.Operation;
                    var propertyType = filter.Property.PropertyType;
                    var value = filter.Value;
                    writer.WriteStartElement(null, "f", LocalDatabaseXmlNamespaceUri);
                    writer.WriteAttributeString(null, "p", null, filter.Property.Name);
                    writer.WriteAttributeString(null, "f", null, ((int)filter.Operation).ToString());
                    // Operation is tested as flags in a fixed order: Indexers, then Indices, then
                    // Values, then a single value. Only the first match is written, so an
                    // operation with both the Indexers and Values bits is written as indexed value
                    // filters.
                    if ((op & FilterOperation.Indexers) > 0) {
                        foreach (var indexedValue in ((AttributeValueFilter[])value))
                            WriteIndexedValueFilter(writer, indexedValue);
                    }
                    else if ((op & FilterOperation.Indices) > 0) {
                        foreach (var indexedValue in ((AttributeValueFilter[])value))
                            WriteIndexedIndexFilter(writer, indexedValue);
                    }
                    else if ((op & FilterOperation.Values) > 0) {
                        // For Values, the value is treated as an array. Each element becomes a
                        // separate v child, serialized by SerializeOwner against the filter
                        // property's type.
                        foreach (var val in (Array)value)
                            await writer.WriteElementStringAsync(null, "v", LocalDatabaseXmlNamespaceUri, SerializeOwner(val, propertyType)).Caf();
                    }
                    else if (value != null)
                        writer.WriteAttributeString(null, "v", null, SerializeOwner(value, propertyType));
                    // A single value goes into a v attribute. When the value is null, the filter
                    // element closes with only its p and f attributes.
                    writer.WriteEndElement();
                }
            writer.WriteEndElement();
        }

        /// <summary>
        /// A null configuration writes nothing, so the loader finds no bindableGraphConfiguration
        /// element for that view.
        /// </summary>
        static async Task WriteBindableGraphConfigurationAsync(XmlWriter writer, IBindableGraphConfiguration bindableGraphConfiguration, string elementName)
        {
            if (bindableGraphConfiguration == null)
                return;
            writer.WriteStartElement(null, elementName, LocalDatabaseXmlNamespaceUri);
            writer.WriteAttributeString(null, "i", null, bindableGraphConfiguration.Id.SerializeValue());
            writer.WriteAttributeString(null, "n", null, bindableGraphConfiguration.Name);
            writer.WriteAttributeString(null, "c", null, bindableGraphConfiguration.ChartType);
            // The m and s attributes appear only when their flag is true, so a missing attribute
            // stands for false.
            if (bindableGraphConfiguration.MultipleSeries)
                writer.WriteAttributeString(null, "m", null, true.SerializeValue());
            if (bindableGraphConfiguration.StackSeries)
                writer.WriteAttributeString(null, "s", null, true.SerializeValue());
            writer.WriteAttributeString(null, "a", null, bindableGraphConfiguration.AggregationChoicePropertyName);
            writer.WriteAttributeString(null, "dc", null, bindableGraphConfiguration.CategoryDelineationPropertyName);
            writer.WriteAttributeString(null, "ds", null, bindableGraphConfiguration.SeriesDelineationPropertyName);
            // Each of the three indexer lists is written under its own element name (ai, dci or
            // dsi) through the same indexer writer, and only when the list is non-null.
            if (bindableGraphConfiguration.AggregationChoiceIndexers != null)
                await WriteIndexersAsync(writer, bindableGraphConfiguration.AggregationChoiceIndexers, "ai").Caf();
            if (bindableGraphConfiguration.CategoryDelineationIndexers != null)
                await WriteIndexersAsync(writer, bindableGraphConfiguration.CategoryDelineationIndexers, "dci").Caf();
            if (bindableGraphConfiguration.SeriesDelineationIndexers != null)
                await WriteIndexersAsync(writer, bindableGraphConfiguration.SeriesDelineationIndexers, "dsi").Caf();
            writer.WriteEndElement();
        }

        #endregion XML

        #region JSON

        /// <summary>
        /// Loads a <see cref="ClientProxy"/> and its client hierarchy from JSON in a <paramref name="fileAccessor"/>.
        /// </summary>
        /// <param name="fileAccessor">The <see cref="FileAccessorBase"/> that will supply the file stream used to load the client hierarchy.</param>
        /// <param name="transactor">The <see cref="Transactor"/> used with the client hierarchy.</param>
        /// <param name="config">The <see cref="ClientProxyConfiguration"/> of the <see cref="ClientProxy"/> that hosts the client hierarchy.</param>
        public static async Task<LoadedClientProxy> LoadJsonAsync(FileAccessorBase fileAccessor, Transactor transactor, ClientProxyConfiguration config)
        {
            // The same argument checks run here as on the XML path, before any stream is opened.
            Requires.NotNull(fileAccessor, nameof(fileAccessor));
            Requires.NotNull(transactor, nameof(transactor));
            Requires.NotNull(config, nameof(config));
            // The whole document is parsed into a JToken, and only its db property is passed on. A
            // document with no db property passes null, and db.Children() then throws.
            using (var stream = await fileAccessor.TryOpenForLoadAsync().Caf()) {
                using (var streamReader = new StreamReader(stream))
                    using (var reader = new JsonTextReader(streamReader))
                        return await LoadAsync((await JToken.ReadFromAsync(reader).Caf())["db"], transactor, config).Caf();
            }
        }

        /// <summary>
        /// Loads a <see cref="ClientProxy"/> and its client hierarchy from the JSON of its local databases.
        /// </summary>
        /// <param name="db">The <see cref="JToken"/> containing the local databases.</param>
        /// <param name="transactor">The <see cref="Transactor"/> used with the client hierarchy.</param>
        /// <param name="config">The <see cref="ClientProxyConfiguration"/> of the <see cref="ClientProxy"/> that hosts the client hierarchy.</param>
        public static async Task<LoadedClientProxy> LoadAsync(JToken db, Transactor transactor, ClientProxyConfiguration config)
        {
            // As with XML, a new proxy is created and the saved views are applied to it.
            var clientProxy = config.Create();
            // This picks the JToken overload of ReadPredicateDefinition, so it can be closed over
            // each view's runtime entity type.
            var readPredicateDefinition = typeof(FlatFile).GetTypeInfo().GetDeclaredMethods(nameof(ReadPredicateDefinition)).Single(method => method.GetParameters()[0].ParameterType == typeof(JToken));
            // Each child of the db array is one view object written by the JSON SaveAsync.
            foreach (var jl in db.Children()) {
                var view = clientProxy.Views[Type.GetType(jl["type"].Value<string>())];
                // The predicate property is absent when the view had no predicate at save time,
                // and the configured default then stays.
                var predicateJson = jl["predicate"];
                if (predicateJson != null) {
                    var viewPredicate = (IPredicateDefinition)readPredicateDefinition.MakeGenericMethod(view.DynamicTargetType).Invoke(null, new object[] { predicateJson });
                    if (viewPredicate != null)
                        view.Predicate = viewPredicate;
                }
                // Like the XML path, a non-null configuration is added rather than replacing the
                // existing ones.
                var viewBgc = ReadBindableGraphConfiguration(clientProxy, jl["bindableGraphConfiguration"]);
                if (viewBgc != null)
                    view.BindableGraphConfigurations.Add(viewBgc);
                var localDatabase = view.LocalDatabases[Type.GetType(jl["type"].Value<string>())];
                // The token under view is handed to the view's own JSON loader, together with the
                // local database chosen by type.
                await Extensions.LoadJsonAsync(view, localDatabase, transactor, jl["view"]).Caf();
            }
            return new LoadedClientProxy(clientProxy);
        }

        /// <summary>
        /// Saves the client hierarchy of a <paramref name="clientProxy"/> as JSON using a <paramref name="writer"/>.
        /// </summary>
        /// <param name="writer">The <see cref="JsonTextWriter"/> be used to save the client hierarchy.</param>
        /// <param name="clientProxy">The <see cref="IClientProxy"/> that is the root of the client hierarchy to be saved.</param>
        /// <param name="backgroundSave">Specifies whether or not the client hierarchy should be saved in the background.</param>
        public static async Task SaveAsync(JsonTextWriter writer, IClientProxy clientProxy, bool backgroundSave = false)
        {
            // The output has the shape {"db":[{ "type": ..., optional "predicate", optional
            // "bindableGraphConfiguration", then the view's own properties }]}, which is the shape
            // LoadJsonAsync reads.
            Requires.NotNull(writer, nameof(writer));
            Requires.NotNull(clientProxy, nameof(clientProxy));
            await writer.WriteStartObjectAsync().Caf();
            await writer.WritePropertyNameAsync("db").Caf();
            await writer.WriteStartArrayAsync().Caf();
            // Views are written in the proxy's enumeration order, one object each, and every write
            // is awaited before the next.
            foreach (var item in clientProxy.Views) {
                await writer.WriteStartObjectAsync().Caf();
                var view = item.Value;
                await writer.WritePropertyNameAsync("type").Caf();
                await writer.WriteValueAsync(view.DynamicTargetType.AssemblyQualifiedName).Caf();
                await WritePredicateDefinitionAsync(writer, view).Caf();
                await WriteBindableGraphConfigurationAsync(writer, view.FirstBindableGraphConfiguration, "bindableGraphConfiguration").Caf();
                // The view writes its own properties into the object that is still open, and that
                // object is closed only after this returns.
                await view.SaveJsonAsync(writer, clientProxy.GetLocalDatabase(item.Key, view), backgroundSave, null).Caf();
                await writer.WriteEndObjectAsync().Caf();
            }
            await writer.WriteEndArrayAsync().Caf();
            await writer.WriteEndObjectAsync().Caf();
        }

        /// <summary>
        /// Unlike the XML form, the indexers go under a single named property holding an array of
        /// {v, t} objects. An empty list still writes the property with an empty array.
        /// </summary>
        static async Task WriteIndexersAsync(JsonTextWriter writer, object[] indexers, string propertyName)
        {
            await writer.WritePropertyNameAsync(propertyName).Caf();
            await writer.WriteStartArrayAsync().Caf();
            foreach (var indexer in indexers) {
                await writer.WriteStartObjectAsync().Caf();
                await writer.WritePropertyNameAsync("v").Caf();
                await writer.WriteValueAsync(indexer.SerializeValue()).Caf();
                await writer.WritePropertyNameAsync("t").Caf();
                await writer.WriteValueAsync(indexer.GetType().AssemblyQualifiedName).Caf();
                await writer.WriteEndObjectAsync().Caf();
            }
            await writer.WriteEndArrayAsync().Caf();
        }

        /// <summary>
        /// The view's indexers are written under the property i, and no property is written when
        /// Indexers is null.
        /// </summary>
        static async Task WriteGeneralDataAsync(JsonTextWriter writer, IViewBase view)
        {
            if (view.Indexers != null)
                await WriteIndexersAsync(writer, view.Indexers, "i").Caf();
        }

        /// <summary>
        /// The predicate becomes an object with an optional s for the syntax and an optional f
        /// array of filters. It is omitted entirely when there is no predicate.
        /// </summary>
        static async Task WritePredicateDefinitionAsync<TEntity>(JsonTextWriter writer, IView<TEntity> view)
            where TEntity : class, IViewEntityBase
        {
            if (view.Predicate == null)
                return;
            await writer.WritePropertyNameAsync("predicate").Caf();
            await writer.WriteStartObjectAsync().Caf();
            if (view.Predicate.Syntax != null) {
                await writer.WritePropertyNameAsync("s").Caf();
                await writer.WriteValueAsync((string)view.Predicate.Syntax).Caf();
            }
            if (view.Predicate.Filters != null) {
                await writer.WritePropertyNameAsync("f").Caf();
                await writer.WriteStartArrayAsync().Caf();
                foreach (var filter in ((PredicateDefinition<TEntity>)view.Predicate).Filters) {
                    var op = filter.Operation;
                    var propertyType = filter.Property.PropertyType;
                    var value = filter.Value;
                    await writer.WriteStartObjectAsync().Caf();
                    await writer.WritePropertyNameAsync("p").Caf();
                    await writer.WriteValueAsync(filter.Property.Name).Caf();
                    await writer.WritePropertyNameAsync("f").Caf();
                    // The operation is written as a JSON number here, while the XML form stores
                    // its decimal text in an attribute.
                    await writer.WriteValueAsync((int)filter.Operation).Caf();
                    // The same flag order as the XML writer applies: Indexers, then Indices, then
                    // Values, then a single value. Each filter gets exactly one v property.
                    if ((op & FilterOperation.Indexers) > 0) {
                        await writer.WritePropertyNameAsync("v").Caf();
                        await writer.WriteStartArrayAsync().Caf();
                        foreach (var indexedValue in ((AttributeValueFilter[])value))
                            await WriteIndexedValueFilterAsync(writer, indexedValue).Caf();
                        await writer.WriteEndArrayAsync().Caf();
                    }
                    else if ((op & FilterOperation.Indices) > 0) {
                        await writer.WritePropertyNameAsync("v").Caf();
                        await writer.WriteStartArrayAsync().Caf();
                        foreach (var indexedValue in ((AttributeValueFilter[])value))
                            await WriteIndexedIndexFilterAsync(writer, indexedValue);
                        await writer.WriteEndArrayAsync().Caf();
                    }
                    else if ((op & FilterOperation.Values) > 0) {
                        await writer.WritePropertyNameAsync("v").Caf();
                        await writer.WriteStartArrayAsync().Caf();
                        // Every array element is serialized with SerializeOwner against the
                        // property type and written as a string entry of v.
                        foreach (var val in (Array)value)
                            await writer.WriteValueAsync(SerializeOwner(val, propertyType)).Caf();
                        await writer.WriteEndArrayAsync().Caf();
                    }
                    else {
                        // Unlike XML, a single value always gets a v property, and a null value is
                        // written as JSON null.
                        await writer.WritePropertyNameAsync("v").Caf();
                        if (value != null)
                            await writer.WriteValueAsync(SerializeOwner(value, propertyType)).Caf();
                        else
                            await writer.WriteNullAsync().Caf();
                    }
                    await writer.WriteEndObjectAsync().Caf();
                }
                await writer.WriteEndArrayAsync().Caf();
            }
            // This closes the predicate object. The property f is present only when Filters was
            // non-null.
            await writer.WriteEndObjectAsync().Caf();
        }

        #endregion JSON
    }
}
