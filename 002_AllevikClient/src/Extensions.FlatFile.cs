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
        /// <summary>
        /// The XML namespace URI used for reading and writing the elements of local databases.
        /// </summary>
        public const string LocalDatabaseXmlNamespaceUri = "http://schemas.valdeno.com/allevik/localDatabase/v1.0";

        #region XML

        /// <summary>
        /// Loads a <see cref="ClientProxy"/> and its client hierarchy from XML in a <paramref name="fileAccessor"/>.
        /// </summary>
        /// <param name="fileAccessor">The <see cref="FileAccessorBase"/> that will supply the file stream used to load the client hierarchy.</param>
        /// <param name="transactor">The <see cref="Transactor"/> used with the client hierarchy.</param>
        /// <param name="config">The <see cref="ClientProxyConfiguration"/> of the <see cref="ClientProxy"/> that hosts the client hierarchy.</param>
        public static async Task<LoadedClientProxy> LoadXmlAsync(FileAccessorBase fileAccessor, Transactor transactor, ClientProxyConfiguration config)
        {
            Requires.NotNull(fileAccessor, nameof(fileAccessor));
            Requires.NotNull(transactor, nameof(transactor));
            Requires.NotNull(config, nameof(config));
            using (var stream = await fileAccessor.TryOpenForLoadAsync().Caf())
                using (var reader = XmlReader.Create(stream))
                    return await LoadAsync(await XElement.LoadAsync(reader, LoadOptions.None, CancellationToken.None).Caf(), transactor, config).Caf();
        }

        /// <summary>
        /// Each element stores a serialized value in "v" and the assembly-qualified name of its
        /// type in "t". If "t" cannot be resolved, Type.GetType returns null and the value is
        /// deserialized without a type.
        /// </summary>
        static object[] ReadIndexers(IEnumerable<XElement> elements) =>
            elements.Select(
                element =>
                    Allevik.Entities.Extensions.DeserializeValue(
                        element.Attribute(XName.Get("v")).Value,
                        Type.GetType(element.Attribute(XName.Get("t")).Value)))
                    .ToArray();

        /// <summary>
        /// Loads a <see cref="ClientProxy"/> and its client hierarchy from the XML of its local databases.
        /// </summary>
        /// <param name="localDatabaseXml">The <see cref="XElement"/> containing the local databases.</param>
        /// <param name="transactor">The <see cref="Transactor"/> used with the client hierarchy.</param>
        /// <param name="config">The <see cref="ClientProxyConfiguration"/> of the <see cref="ClientProxy"/> that hosts the client hierarchy.</param>
        public static async Task<LoadedClientProxy> LoadAsync(XElement localDatabaseXml, Transactor transactor, ClientProxyConfiguration config)
        {
            var clientProxy = config.Create();
            var xLocalDatabase = XName.Get("localDatabase", LocalDatabaseXmlNamespaceUri);
            var xView = XName.Get("view", LocalDatabaseXmlNamespaceUri);
            var xType = XName.Get("type", LocalDatabaseXmlNamespaceUri);
            var xPredicate = XName.Get("predicate", LocalDatabaseXmlNamespaceUri);
            var xBgc = XName.Get("bindableGraphConfiguration", LocalDatabaseXmlNamespaceUri);
            // Two private overloads share this name, one for XElement and one for JToken. The
            // match on the first parameter's type picks the XML one, and Single throws if the
            // overloads ever become ambiguous.
            var readPredicateDefinition = typeof(FlatFile).GetTypeInfo().GetDeclaredMethods(nameof(ReadPredicateDefinition)).Single(method => method.GetParameters()[0].ParameterType == typeof(XElement));
            foreach (var xml in localDatabaseXml.Elements(xLocalDatabase)) {
                // The stored type resolves both the view and, below, its local database. A null
                // from Type.GetType would fail at this lookup.
                var view = clientProxy.Views[Type.GetType(xml.Element(xType).Value)];
                var predicateXml = xml.Element(xPredicate);
                if (predicateXml != null) {
                    // ReadPredicateDefinition is generic in the entity type, which is only known
                    // at run time from the view, so the method is closed over
                    // view.DynamicTargetType by reflection and invoked. A null result means the
                    // element held neither filters nor syntax, and the view keeps its current
                    // predicate.
                    var viewPredicate = (IPredicateDefinition)readPredicateDefinition.MakeGenericMethod(view.DynamicTargetType).Invoke(null, new object[] { predicateXml });
                    if (viewPredicate != null)
                        view.Predicate = viewPredicate;
                }
                var viewBgc = ReadBindableGraphConfiguration(clientProxy, xml.Element(xBgc));
                if (viewBgc != null)
                    view.BindableGraphConfigurations.Add(viewBgc);
                var localDatabase = view.LocalDatabases[Type.GetType(xml.Element(xType).Value)];
                await Extensions.LoadXmlAsync(view, localDatabase, transactor, xml.Element(xView)).Caf();
            }
            return new LoadedClientProxy(clientProxy);
        }

        /// <summary>
        /// This rebuilds a view predicate from the "predicate" element written by
        /// WritePredicateDefinitionAsync. Each "f" child becomes one filter on the property named
        /// in "p", which may be a deep property path.
        /// </summary>
        static PredicateDefinition<TEntity> ReadPredicateDefinition<TEntity>(XElement predicateXml)
            where TEntity : class, IViewEntityBase
        {
            var xFilter = XName.Get("f");
            var xIndexer = XName.Get("i");
            var xValue = XName.Get("v");
            var xSyntax = predicateXml.Attribute(XName.Get("s"));
            var filters = new List<Filter<TEntity>>();
            // Filter elements live in the local database namespace, while their attributes ("p",
            // "f", "v", "i") are unqualified. The writer produces exactly this mix, so a namespace
            // change on either side breaks loading.
            foreach (var xFilter2 in predicateXml.Elements(XName.Get("f", LocalDatabaseXmlNamespaceUri))) {
                var propertyInfo = typeof(TEntity).GetDeepRuntimeProperty(xFilter2.Attribute(XName.Get("p")).Value);
                // A Nullable<T> property is unwrapped to T so that a single value deserializes as
                // the underlying type.
                var pt = propertyInfo.PropertyType;
                if (pt.GetTypeInfo().IsGenericType && pt.GetGenericTypeDefinition() == typeof(Nullable<>))
                    pt = pt.GenericTypeArguments[0];
                FilterOperation op;
                // The writer always stores the operation as its integer value, but a name is
                // accepted too. A combined flags name such as "A, B" is handled by Enum.Parse.
                var opString = xFilter2.Attribute(xFilter).Value;
                if (int.TryParse(opString, out var opInt))
                    op = (FilterOperation)opInt;
                else
                    op = (FilterOperation)Enum.Parse(typeof(FilterOperation), opString);
                object value = null;
                // The Indexers flag is tested before Indices and Values, so an operation that
                // carries several of these flags is read as an indexer filter. The writer tests
                // the flags in the same order, and the two must stay in step for a round trip to
                // work.
                if ((op & FilterOperation.Indexers) > 0) {
                    var indexedValues = new List<AttributeValueFilter>();
                    foreach (var xIndexedValue in xFilter2.Elements(XName.Get("f", LocalDatabaseXmlNamespaceUri))) {
                        FilterOperation iop;
                        var opString2 = xIndexedValue.Attribute(xFilter).Value;
                        if (int.TryParse(opString2, out var opInt2))
                            iop = (FilterOperation)opInt2;
                        else
                            iop = (FilterOperation)Enum.Parse(typeof(FilterOperation), opString2);
                        object iv = null;
                        if ((iop & FilterOperation.Values) > 0) {
                            var values = new List<Guid>();
                            foreach (var xIv in xIndexedValue.Elements(XName.Get("v", LocalDatabaseXmlNamespaceUri)))
                                values.Add(Allevik.Entities.Extensions.DeserializeValue<Guid>(xIv.Value));
                            iv = values.ToArray();
                        }
                        else if (xIndexedValue.Attribute(xValue) != null)
                            iv = Allevik.Entities.Extensions.DeserializeValue<Guid>(xIndexedValue.Attribute(xValue).Value);
                        // The indexer id in "i" is always a Guid. In this branch, nested values
                        // are also Guids: an array when the Values flag is set, otherwise an
                        // optional single "v" attribute.
                        indexedValues.Add(new AttributeValueFilter(Allevik.Entities.Extensions.DeserializeValue<Guid>(xIndexedValue.Attribute(xIndexer).Value), iop, iv));
                    }
                    value = indexedValues.ToArray();
                }
                else if ((op & FilterOperation.Indices) > 0) {
                    var indexedValues = new List<AttributeValueFilter>();
                    foreach (var xIndexedValue in xFilter2.Elements(XName.Get("f", LocalDatabaseXmlNamespaceUri))) {
                        // Unlike the indexer branch, the nested operation here accepts only an
                        // enum name. A numeric string still parses, because Enum.Parse accepts
                        // digits, but this differs from the branch above.
                        var iop = (FilterOperation)Enum.Parse(typeof(FilterOperation), xIndexedValue.Attribute(xFilter).Value);
                        object iv = null;
                        if ((iop & FilterOperation.Values) > 0) {
                            var values = new List<string>();
                            foreach (var xIv in xIndexedValue.Elements(XName.Get("v", LocalDatabaseXmlNamespaceUri)))
                                values.Add(xIv.Value);
                            iv = values.ToArray();
                        }
                        else if (xIndexedValue.Attribute(xValue) != null)
                            iv = xIndexedValue.Attribute(xValue).Value;
                        // Nested values here stay raw strings. Only the indexer id is converted to
                        // a Guid.
                        indexedValues.Add(new AttributeValueFilter(Allevik.Entities.Extensions.DeserializeValue<Guid>(xIndexedValue.Attribute(xIndexer).Value), iop, iv));
                    }
                    value = indexedValues.ToArray();
                }
                else {
                    if ((op & FilterOperation.Values) > 0) {
                        var vs = xFilter2.Elements(XName.Get("v", LocalDatabaseXmlNamespaceUri));
                        // The array element type is the declared property type, nullable included,
                        // so each value is deserialized as that type. The single-value branch
                        // below uses the unwrapped type pt instead. For example, an int? property
                        // with three "v" children yields an int?[3].
                        value = Array.CreateInstance(propertyInfo.PropertyType, vs.Count());
                        // The index starts at -1 and is pre-incremented, so the first value lands
                        // at slot 0.
                        var i = -1;
                        foreach (var v in vs)
                            ((Array)value).SetValue(Allevik.Entities.Extensions.DeserializeValue(v.Value, propertyInfo.PropertyType), ++i);
                    }
                    else if (xFilter2.Attribute(xValue) != null)
                        value = Allevik.Entities.Extensions.DeserializeValue(xFilter2.Attribute(xValue).Value, pt);
                }
                filters.Add(new Filter<TEntity>(propertyInfo, op, value));
            }
            // An empty predicate element with no syntax attribute yields null rather than an empty
            // definition. An empty filter list is passed on as null, not as an empty list.
            if (filters.Count > 0 || xSyntax != null)
                return new PredicateDefinition<TEntity>(filters.Count > 0 ? filters.ToList() : null, xSyntax?.Value);
            return null;
        }

        /// <summary>
        /// Flags "m" and "s" are true whenever the attribute is present, whatever its value, which
        /// matches the writer, which emits them only when the flag is set. The "a", "dc" and "ds"
        /// attributes must be present here. The JSON reader treats them as optional.
        /// </summary>
        static IBindableGraphConfiguration ReadBindableGraphConfiguration(IClientProxy clientProxy, XElement bindableGraphConfigurationXml)
        {
            if (bindableGraphConfigurationXml == null)
                return null;
            return
                clientProxy.WrapTarget.WrapBindableGraphConfiguration(new BindableGraphConfiguration {
                    Id = Allevik.Entities.Extensions.DeserializeValue<Guid>(bindableGraphConfigurationXml.Attribute(XName.Get("i")).Value),
                    Name = bindableGraphConfigurationXml.Attribute(XName.Get("n")).Value,
                    ChartType = bindableGraphConfigurationXml.Attribute(XName.Get("c")).Value,
                    MultipleSeries = bindableGraphConfigurationXml.Attribute(XName.Get("m")) != null,
                    StackSeries = bindableGraphConfigurationXml.Attribute(XName.Get("s")) != null,
                    AggregationChoicePropertyName = bindableGraphConfigurationXml.Attribute(XName.Get("a")).Value,
                    CategoryDelineationPropertyName = bindableGraphConfigurationXml.Attribute(XName.Get("dc")).Value,
                    SeriesDelineationPropertyName = bindableGraphConfigurationXml.Attribute(XName.Get("ds")).Value,
                    AggregationChoiceIndexers = ReadIndexers(bindableGraphConfigurationXml.Elements(XName.Get("ai", LocalDatabaseXmlNamespaceUri))),
                    CategoryDelineationIndexers = ReadIndexers(bindableGraphConfigurationXml.Elements(XName.Get("dci", LocalDatabaseXmlNamespaceUri))),
                    SeriesDelineationIndexers = ReadIndexers(bindableGraphConfigurationXml.Elements(XName.Get("dsi", LocalDatabaseXmlNamespaceUri))),
                });
        }

        /// <summary>
        /// Saves the file <see cref="Stream"/> and the client hierarchy of a <paramref name="clientProxy"/> as XML using a <paramref name="fileAccessor"/>.
        /// </summary>
        /// <param name="fileAccessor">The <see cref="FileAccessorBase"/> that will supply the file stream used to save the client hierarchy.</param>
        /// <param name="clientProxy">The <see cref="IClientProxy"/> that is the root of the client hierarchy to be saved.</param>
        /// <param name="backgroundSave">Specifies whether or not the client hierarchy should be saved in the background.</param>
        public static async Task SaveAsXmlAsync(FileAccessorBase fileAccessor, IClientProxy clientProxy, bool backgroundSave = false)
        {
            Requires.NotNull(fileAccessor, nameof(fileAccessor));
            Requires.NotNull(clientProxy, nameof(clientProxy));
            var symLink = fileAccessor.SymbolicLink;
            var appConfigFile = fileAccessor.ApplicationConfigurationFile;
            // The application configuration file stream is opened and locked before the data file
            // and is held until the data has been written. The configuration document is saved
            // into this stream only after that.
            using (var stream = (appConfigFile != null) ? await appConfigFile.TryLockStreamAndOpenAsync().Caf() : default(Stream)) {
                using (var fileStreamProvider = await fileAccessor.TryLockStreamAndOpenAsync().Caf())
                    using (var stream2 = new MemoryStream()) {
                        // The whole document is first rendered into memory, so a failure while
                        // serializing leaves the target file as it was. The XmlWriter is disposed
                        // before copying, which flushes its buffered output into the memory
                        // stream.
                        using (var writer = XmlWriter.Create(stream2, backgroundSave ? XmlWriterSettingsExtensions.BackgroundSave : XmlWriterSettingsExtensions.UserInterface))
                            await SaveAsync(writer, clientProxy, backgroundSave).Caf();
                        if (fileStreamProvider.Stream.CanWrite) {
                            // The stream is truncated before the copy so that a shorter document
                            // leaves no stale bytes from the previous file at its end.
                            fileStreamProvider.Stream.SetLength(0L);
                            stream2.WriteTo(fileStreamProvider.Stream);
                        }
                        else if (symLink != null) {
                            using (var fileStream = await symLink.TryLockStreamAndOpenAsync().Caf()) {
                                fileStream.Stream.SetLength(0L);
                                stream2.WriteTo(fileStream.Stream);
                            }
                        }
                    }
                if (stream != null) {
                    var appConfigurationDocument = fileAccessor.ApplicationConfigurationDocument;
                    if (appConfigurationDocument != null)
                        await appConfigurationDocument.SaveAsync(stream, SaveOptions.OmitDuplicateNamespaces, CancellationToken.None).Caf();
                }
            }
        }

        /// <summary>
        /// Saves the client hierarchy of a <paramref name="clientProxy"/> as XML using an <paramref name="writer"/>.
        /// </summary>
        /// <param name="writer">The <see cref="XmlWriter"/> be used to save the client hierarchy.</param>
        /// <param name="clientProxy">The <see cref="IClientProxy"/> that is the root of the client hierarchy to be saved.</param>
        /// <param name="backgroundSave">Specifies whether or not the client hierarchy should be saved in the background.</param>
        public static async Task SaveAsync(XmlWriter writer, IClientProxy clientProxy, bool backgroundSave = false)
        {
            Requires.NotNull(writer, nameof(writer));
            Requires.NotNull(clientProxy, nameof(clientProxy));
            // The declaration is written as a processing instruction. The writer settings chosen
            // by the caller decide whether XmlWriter adds its own declaration as well.
            writer.WriteProcessingInstruction("xml", @"version=""1.0"" encoding=""utf-8""");
            // The document shape is localDatabases, then one localDatabase per view holding type,
            // an optional predicate, an optional bindableGraphConfiguration and the view element.
            // The loaders read these children by name, so their order does not matter.
            writer.WriteStartElement(null, "localDatabases", LocalDatabaseXmlNamespaceUri);
            foreach (var item in clientProxy.Views) {
                writer.WriteStartElement(null, "localDatabase", LocalDatabaseXmlNamespaceUri);
                var view = item.Value;
                // The assembly-qualified name is written so that Type.GetType can resolve the
                // view's type on load. Renaming or moving that type makes older files fail to
                // load.
                await writer.WriteElementStringAsync(null, "type", LocalDatabaseXmlNamespaceUri, view.DynamicTargetType.AssemblyQualifiedName).Caf();
                await WritePredicateDefinitionAsync(writer, view).Caf();
                // Only the first graph configuration is saved. On load, it is added to the view's
                // configurations.
                await WriteBindableGraphConfigurationAsync(writer, view.FirstBindableGraphConfiguration, "bindableGraphConfiguration").Caf();
                await view.SaveXmlAsync(writer, clientProxy.GetLocalDatabase(item.Key, view), backgroundSave, null).Caf();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// One element per indexer holds the value and its runtime type, so ReadIndexers can
        /// restore the exact type. A null entry would throw on SerializeValue.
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
        /// Indexers are written under the element or property name "i". The loaders do not read
        /// this name back.
        /// </summary>
        static async Task WriteGeneralDataAsync(XmlWriter writer, IViewBase view)
        {
            if (view.Indexers != null)
                await WriteIndexersAsync(writer, view.Indexers, "i").Caf();
        }

        static async Task WritePredicateDefinitionAsync<TEntity>(XmlWriter writer, IView<TEntity> view)
            where TEntity : class, IViewEntityBase
        {
            if (view.Predicate == null)
                return;
            writer.WriteStartElement(null, "predicate", LocalDatabaseXmlNamespaceUri);
            if (view.Predicate.Syntax != null)
                writer.WriteAttributeString(null, "s", null, (string)view.Predicate.Syntax);
            // Filters are cast to the concrete PredicateDefinition, so a predicate of another
            // implementation fails here.
            if (view.Predicate.Filters != null)
                foreach (var filter in ((PredicateDefinition<TEntity>)view.Predicate).Filters) {
                    var op = filter.Operation;
                    var propertyType = filter.Property.PropertyType;
                    var value = filter.Value;
                    writer.WriteStartElement(null, "f", LocalDatabaseXmlNamespaceUri);
                    writer.WriteAttributeString(null, "p", null, filter.Property.Name);
                    // The operation is stored as its integer value. Renumbering FilterOperation
                    // members changes the meaning of saved files.
                    writer.WriteAttributeString(null, "f", null, ((int)filter.Operation).ToString());
                    if ((op & FilterOperation.Indexers) > 0) {
                        foreach (var indexedValue in ((AttributeValueFilter[])value))
                            WriteIndexedValueFilter(writer, indexedValue);
                    }
                    else if ((op & FilterOperation.Indices) > 0) {
                        foreach (var indexedValue in ((AttributeValueFilter[])value))
                            WriteIndexedIndexFilter(writer, indexedValue);
                    }
                    else if ((op & FilterOperation.Values) > 0) {
                        foreach (var val in (Array)value)
                            await writer.WriteElementStringAsync(null, "v", LocalDatabaseXmlNamespaceUri, SerializeOwner(val, propertyType)).Caf();
                    }
                    else if (value != null)
                        writer.WriteAttributeString(null, "v", null, SerializeOwner(value, propertyType));
                    writer.WriteEndElement();
                }
            writer.WriteEndElement();
        }

        static async Task WriteBindableGraphConfigurationAsync(XmlWriter writer, IBindableGraphConfiguration bindableGraphConfiguration, string elementName)
        {
            if (bindableGraphConfiguration == null)
                return;
            writer.WriteStartElement(null, elementName, LocalDatabaseXmlNamespaceUri);
            writer.WriteAttributeString(null, "i", null, bindableGraphConfiguration.Id.SerializeValue());
            writer.WriteAttributeString(null, "n", null, bindableGraphConfiguration.Name);
            writer.WriteAttributeString(null, "c", null, bindableGraphConfiguration.ChartType);
            // Boolean flags are written only when true. The reader treats presence as true.
            if (bindableGraphConfiguration.MultipleSeries)
                writer.WriteAttributeString(null, "m", null, true.SerializeValue());
            if (bindableGraphConfiguration.StackSeries)
                writer.WriteAttributeString(null, "s", null, true.SerializeValue());
            writer.WriteAttributeString(null, "a", null, bindableGraphConfiguration.AggregationChoicePropertyName);
            writer.WriteAttributeString(null, "dc", null, bindableGraphConfiguration.CategoryDelineationPropertyName);
            writer.WriteAttributeString(null, "ds", null, bindableGraphConfiguration.SeriesDelineationPropertyName);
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
            Requires.NotNull(fileAccessor, nameof(fileAccessor));
            Requires.NotNull(transactor, nameof(transactor));
            Requires.NotNull(config, nameof(config));
            // The root must be an object with a "db" array. If "db" is missing, the indexer
            // returns null and LoadAsync fails on it.
            using (var stream = await fileAccessor.TryOpenForLoadAsync().Caf()) {
                using (var streamReader = new StreamReader(stream))
                    using (var reader = new JsonTextReader(streamReader))
                        return await LoadAsync((await JToken.ReadFromAsync(reader).Caf())["db"], transactor, config).Caf();
            }
        }

        /// <summary>
        /// A missing property gives an empty array rather than null, so graph configurations read
        /// from JSON never carry null indexer arrays.
        /// </summary>
        static object[] ReadIndexers(JToken i) =>
            (i?.Children() ?? Enumerable.Empty<JToken>())
            .Select(j => Allevik.Entities.Extensions.DeserializeValue(j["v"].Value<string>(), Type.GetType(j["t"].Value<string>())))
            .ToArray();

        /// <summary>
        /// Loads a <see cref="ClientProxy"/> and its client hierarchy from the JSON of its local databases.
        /// </summary>
        /// <param name="db">The <see cref="JToken"/> containing the local databases.</param>
        /// <param name="transactor">The <see cref="Transactor"/> used with the client hierarchy.</param>
        /// <param name="config">The <see cref="ClientProxyConfiguration"/> of the <see cref="ClientProxy"/> that hosts the client hierarchy.</param>
        public static async Task<LoadedClientProxy> LoadAsync(JToken db, Transactor transactor, ClientProxyConfiguration config)
        {
            var clientProxy = config.Create();
            // This picks the JToken overload of ReadPredicateDefinition. The XML loader picks the
            // other overload by the same name, so both overloads must keep distinct first
            // parameter types.
            var readPredicateDefinition = typeof(FlatFile).GetTypeInfo().GetDeclaredMethods(nameof(ReadPredicateDefinition)).Single(method => method.GetParameters()[0].ParameterType == typeof(JToken));
            foreach (var jl in db.Children()) {
                var view = clientProxy.Views[Type.GetType(jl["type"].Value<string>())];
                var predicateJson = jl["predicate"];
                if (predicateJson != null) {
                    var viewPredicate = (IPredicateDefinition)readPredicateDefinition.MakeGenericMethod(view.DynamicTargetType).Invoke(null, new object[] { predicateJson });
                    if (viewPredicate != null)
                        view.Predicate = viewPredicate;
                }
                var viewBgc = ReadBindableGraphConfiguration(clientProxy, jl["bindableGraphConfiguration"]);
                if (viewBgc != null)
                    view.BindableGraphConfigurations.Add(viewBgc);
                var localDatabase = view.LocalDatabases[Type.GetType(jl["type"].Value<string>())];
                await Extensions.LoadJsonAsync(view, localDatabase, transactor, jl["view"]).Caf();
            }
            return new LoadedClientProxy(clientProxy);
        }

        static PredicateDefinition<TEntity> ReadPredicateDefinition<TEntity>(JToken p)
            where TEntity : class, IViewEntityBase
        {
            string syntax = null;
            // The syntax is optional. A predicate object that has neither "s" nor "f" yields null.
            if (p["s"] != null)
                syntax = p["s"].Value<string>();
            var filters = new List<Filter<TEntity>>();
            if (p["f"] != null) {
                foreach (var jf in p["f"].Children()) {
                    var propertyInfo = typeof(TEntity).GetDeepRuntimeProperty(jf["p"].Value<string>());
                    var pt = propertyInfo.PropertyType;
                    if (pt.GetTypeInfo().IsGenericType && pt.GetGenericTypeDefinition() == typeof(Nullable<>))
                        pt = pt.GenericTypeArguments[0];
                    FilterOperation op;
                    var fop = jf["f"];
                    // The writer emits the operation as a JSON integer. A string is parsed as an
                    // enum name.
                    if (fop.Type == JTokenType.Integer)
                        op = (FilterOperation)fop.Value<int>();
                    else
                        op = (FilterOperation)Enum.Parse(typeof(FilterOperation), fop.Value<string>());
                    object value = null;
                    if ((op & FilterOperation.Indexers) > 0) {
                        var indexedValues = new List<AttributeValueFilter>();
                        foreach (var iv in jf["v"].Children()) {
                            var opString = iv["f"];
                            FilterOperation iop;
                            if (opString.Type == JTokenType.Integer)
                                iop = (FilterOperation)opString.Value<int>();
                            else
                                iop = (FilterOperation)Enum.Parse(typeof(FilterOperation), opString.Value<string>());
                            object iv2 = null;
                            if ((iop & FilterOperation.Values) > 0) {
                                var values = new List<Guid>();
                                foreach (var jv in iv["v"].Children())
                                    values.Add(Allevik.Entities.Extensions.DeserializeValue<Guid>(jv.Value<string>()));
                                iv2 = values.ToArray();
                            }
                            else if (iv["v"] != null)
                                iv2 = Allevik.Entities.Extensions.DeserializeValue<Guid>(iv["v"].Value<string>());
                            indexedValues.Add(new AttributeValueFilter(Allevik.Entities.Extensions.DeserializeValue<Guid>(iv["i"].Value<string>()), iop, iv2));
                        }
                        value = indexedValues.ToArray();
                    }
                    else if ((op & FilterOperation.Indices) > 0) {
                        var indexedValues = new List<AttributeValueFilter>();
                        foreach (var iv in jf["v"].Children()) {
                            // Here the operation must be a JSON string. An integer token is
                            // converted to its digits, which Enum.Parse also accepts.
                            var iop = (FilterOperation)Enum.Parse(typeof(FilterOperation), iv["f"].Value<string>());
                            object iv2 = null;
                            if ((iop & FilterOperation.Values) > 0) {
                                var values = new List<string>();
                                foreach (var jv in iv["v"].Children())
                                    values.Add(jv.Value<string>());
                                iv2 = values.ToArray();
                            }
                            else if (iv["v"] != null)
                                iv2 = iv["v"].Value<string>();
                            indexedValues.Add(new AttributeValueFilter(Allevik.Entities.Extensions.DeserializeValue<Guid>(iv["i"].Value<string>()), iop, iv2));
                        }
                        value = indexedValues.ToArray();
                    }
                    else {
                        if ((op & FilterOperation.Values) > 0) {
                            var vs = jf["v"].Children();
                            value = Array.CreateInstance(propertyInfo.PropertyType, vs.Count());
                            var i = -1;
                            foreach (var jv in vs)
                                ((Array)value).SetValue(Allevik.Entities.Extensions.DeserializeValue(jv.Value<string>(), propertyInfo.PropertyType), ++i);
                        }
                        else if (jf["v"] != null)
                            value = Allevik.Entities.Extensions.DeserializeValue(jf["v"].Value<string>(), pt);
                    }
                    filters.Add(new Filter<TEntity>(propertyInfo, op, value));
                }
            }
            if (filters.Count > 0 || syntax != null)
                return new PredicateDefinition<TEntity>(filters.Count > 0 ? filters.ToList() : null, syntax);
            return null;
        }

        static IBindableGraphConfiguration ReadBindableGraphConfiguration(IClientProxy clientProxy, JToken bgc)
        {
            if (bgc == null)
                return null;
            return
                clientProxy.WrapTarget.WrapBindableGraphConfiguration(new BindableGraphConfiguration {
                    Id = Allevik.Entities.Extensions.DeserializeValue<Guid>(bgc["i"].Value<string>()),
                    Name = bgc["n"].Value<string>(),
                    ChartType = bgc["c"].Value<string>(),
                    MultipleSeries = bgc["m"] != null,
                    StackSeries = bgc["s"] != null,
                    AggregationChoicePropertyName = bgc["a"]?.Value<string>(),
                    AggregationChoiceIndexers = ReadIndexers(bgc["ai"]),
                    CategoryDelineationPropertyName = bgc["dc"]?.Value<string>(),
                    CategoryDelineationIndexers = ReadIndexers(bgc["dci"]),
                    SeriesDelineationPropertyName = bgc["ds"]?.Value<string>(),
                    SeriesDelineationIndexers = ReadIndexers(bgc["dsi"]),
                });
        }

        /// <summary>
        /// Saves the file <see cref="Stream"/> and the client hierarchy of a <paramref name="clientProxy"/> as JSON using a <paramref name="fileAccessor"/>.
        /// </summary>
        /// <param name="fileAccessor">The <see cref="FileAccessorBase"/> that will supply the file stream used to save the client hierarchy.</param>
        /// <param name="clientProxy">The <see cref="IClientProxy"/> that is the root of the client hierarchy to be saved.</param>
        /// <param name="backgroundSave">Specifies whether or not the client hierarchy should be saved in the background.</param>
        public static async Task SaveAsJsonAsync(FileAccessorBase fileAccessor, IClientProxy clientProxy, bool backgroundSave = false)
        {
            Requires.NotNull(fileAccessor, nameof(fileAccessor));
            Requires.NotNull(clientProxy, nameof(clientProxy));
            using (var fileStreamProvider = await fileAccessor.TryLockStreamAndOpenAsync().Caf())
                using (var stream2 = new MemoryStream())
                    using (var streamWriter = new StreamWriter(stream2))
                        using (var writer = new JsonTextWriter(streamWriter)) {
                            // Buffering in memory keeps the file untouched when serialization
                            // fails. The flush below is needed before copying, because the
                            // JsonTextWriter and StreamWriter hold buffered text.
                            writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                            await SaveAsync(writer, clientProxy, backgroundSave).Caf();
                            await writer.FlushAsync().Caf();
                            // This mirrors the XML save: truncate and overwrite the file, or write
                            // through the symbolic link if the file is read-only.
                            if (fileStreamProvider.Stream.CanWrite) {
                                fileStreamProvider.Stream.SetLength(0L);
                                stream2.WriteTo(fileStreamProvider.Stream);
                            }
                            else {
                                var symLink = fileAccessor.SymbolicLink;
                                if (symLink != null) {
                                    using (var fileStream = await symLink.TryLockStreamAndOpenAsync().Caf()) {
                                        fileStream.Stream.SetLength(0L);
                                        stream2.WriteTo(fileStream.Stream);
                                    }
                                }
                            }
                        }
        }

        /// <summary>
        /// Saves the client hierarchy of a <paramref name="clientProxy"/> as JSON using a <paramref name="writer"/>.
        /// </summary>
        /// <param name="writer">The <see cref="JsonTextWriter"/> be used to save the client hierarchy.</param>
        /// <param name="clientProxy">The <see cref="IClientProxy"/> that is the root of the client hierarchy to be saved.</param>
        /// <param name="backgroundSave">Specifies whether or not the client hierarchy should be saved in the background.</param>
        public static async Task SaveAsync(JsonTextWriter writer, IClientProxy clientProxy, bool backgroundSave = false)
        {
            Requires.NotNull(writer, nameof(writer));
            Requires.NotNull(clientProxy, nameof(clientProxy));
            // The shape is { "db": [ { "type", "predicate"?, "bindableGraphConfiguration"?, view
            // data } ] }, and each view's data is written as properties of the same object.
            await writer.WriteStartObjectAsync().Caf();
            await writer.WritePropertyNameAsync("db").Caf();
            await writer.WriteStartArrayAsync().Caf();
            foreach (var item in clientProxy.Views) {
                await writer.WriteStartObjectAsync().Caf();
                var view = item.Value;
                await writer.WritePropertyNameAsync("type").Caf();
                await writer.WriteValueAsync(view.DynamicTargetType.AssemblyQualifiedName).Caf();
                await WritePredicateDefinitionAsync(writer, view).Caf();
                await WriteBindableGraphConfigurationAsync(writer, view.FirstBindableGraphConfiguration, "bindableGraphConfiguration").Caf();
                await view.SaveJsonAsync(writer, clientProxy.GetLocalDatabase(item.Key, view), backgroundSave, null).Caf();
                await writer.WriteEndObjectAsync().Caf();
            }
            await writer.WriteEndArrayAsync().Caf();
            await writer.WriteEndObjectAsync().Caf();
        }

        static async Task WriteIndexersAsync(JsonTextWriter writer, object[] indexers, string propertyName)
        {
            // The property is always written, even for an empty array. Callers skip it when the
            // indexers are null.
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

        static async Task WriteGeneralDataAsync(JsonTextWriter writer, IViewBase view)
        {
            if (view.Indexers != null)
                await WriteIndexersAsync(writer, view.Indexers, "i").Caf();
        }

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
                    await writer.WriteValueAsync((int)filter.Operation).Caf();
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
                        foreach (var val in (Array)value)
                            await writer.WriteValueAsync(SerializeOwner(val, propertyType)).Caf();
                        await writer.WriteEndArrayAsync().Caf();
                    }
                    else {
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
            await writer.WriteEndObjectAsync().Caf();
        }

        #endregion JSON
    }
}
