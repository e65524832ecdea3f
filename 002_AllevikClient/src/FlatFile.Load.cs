/*
 * Loads a saved local database from JSON or XML text into a connected client proxy, and saves one
 * back in either format. Both load entry points read the whole file through the file accessor and
 * put its lock back as they found it. They then parse the text and hand the root to Load, which
 * fills the configuration, applies the stored frame, chains transactors, creates the proxy, and
 * restores default views, graph configurations and saved views. The view, predicate, indexer and
 * graph-configuration readers come in XML and JSON pairs that map the same short names to the same
 * settings. Saving runs inside the entity access lock and serializes fully into a memory stream
 * before anything is copied to the accessor's write stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client
{
    public static partial class FlatFile
    {
        /// <summary>
        /// The XML namespace URI used for reading and writing the elements of local databases.
        /// </summary>
        public const string LocalDatabaseXmlNamespaceUri = "http://schemas.valdeno.com/allevik/localDatabase/v1.0";

        #region Loading

        /// <summary>
        /// The JSON root must be an object, because the cast to JObject throws otherwise. Reading
        /// and parsing happen before Load's try block, so a malformed file surfaces as the reader's
        /// own exception, not as the wrapped load error.
        /// </summary>
        public static async Task<LoadedClientProxy> LoadJsonAsync(FileAccessorBase fileAccessor, Transactor transactor, ClientProxyConfiguration config)
        {
            // Dates stay strings, as the XML loader reads them.
            var token = JToken.ReadFrom(new JsonTextReader(new StringReader(await ReadFileAsync(fileAccessor).ConfigureAwait(false))) { DateParseHandling = DateParseHandling.None });
            return await Load(config, (JObject)token, transactor).ConfigureAwait(false);
        }

        public static async Task<LoadedClientProxy> LoadXmlAsync(FileAccessorBase fileAccessor, Transactor transactor, ClientProxyConfiguration config)
        {
            // Only the root element named localDatabase in the database namespace is passed on;
            // its children are looked up with the same namespace URI.
            XDocument document = XDocument.Parse(await ReadFileAsync(fileAccessor).ConfigureAwait(false));
            return await Load(config, document.Element(XName.Get("localDatabase", LocalDatabaseXmlNamespaceUri)), transactor).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the whole file; the accessor's lock is left as it was found, as the app holds it
        /// while a database is open.
        /// </summary>
        static async Task<string> ReadFileAsync(FileAccessorBase fileAccessor)
        {
            // The lock state on entry is captured so that the finally block can restore it,
            // whether reading succeeds or throws.
            var locked = fileAccessor.IsLockAcquired;
            try
            {
                // StreamReader detects the encoding from a byte-order mark and falls back to
                // UTF-8; the whole file becomes one string before any parsing starts.
                return await new StreamReader(await fileAccessor.GetReadStreamAsync().ConfigureAwait(false)).ReadToEndAsync().ConfigureAwait(false);
            }
            finally
            {
                RestoreLock(fileAccessor, locked);
            }
        }

        /// <summary>
        /// Releasing the lock closes the streams, which writes the last block of an encrypted file.
        /// </summary>
        static void RestoreLock(FileAccessorBase fileAccessor, bool locked)
        {
            // Release always comes first, even when the lock was held on entry. The lock is then
            // taken again only if it was held: true gives release then acquire, and false gives
            // release only.
            fileAccessor.ReleaseLock();
            if (locked)
                fileAccessor.AcquireLock();
        }

        #endregion

        /// <summary>
        /// The JSON twin of the XML Load: the same steps, read from the keys the JSON writer uses.
        /// </summary>
        static async Task<LoadedClientProxy> Load(ClientProxyConfiguration config, JObject json, Transactor transactor)
        {
            // Declared outside the try so the catch block can disconnect a proxy that was created
            // before a later step failed.
            IClientProxy clientProxy = null;
            try
            {
                // "p" and "u" are required; a missing key throws, and the catch wraps that error.
                // PersonId is set here because the team agent transactor below copies it.
                config.PersonId = json["p"].Value<string>().DeserializeValue<Guid>();
                config.UserMode = (UserMode)Enum.Parse(typeof(UserMode), json["u"].Value<string>());
                // "b" is parsed in round-trip form and its kind is then forced to UTC, whatever
                // kind the parse produced.
                if (json["b"] != null)
                    config.BackgroundSaved = DateTime.SpecifyKind(DateTime.Parse(json["b"].Value<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), DateTimeKind.Utc);
                // "t" is the mode's number here and its name in XML; TryParse reads both.
                if (json["t"] != null && Enum.TryParse(json["t"].Value<string>(), out TimingDisplayMode timingDisplayMode))
                    config.TimingDisplayMode = timingDisplayMode;
                // The stored frame is applied as an initialization change set on the local
                // transactor before any other transactor is chained or the proxy exists, so the
                // proxy starts over the loaded entities.
                await transactor.ApplyChangesAsync(Frame.Deserialize(json["f"]).ToInitializationChangeSet(), false).ConfigureAwait(false);
                // A team agent transactor is connected only in Multiple mode, with parameters from
                // "ta". ConnectAsync returns the transactor that replaces the local variable, so
                // later steps build on top of it.
                if (config.UserMode == UserMode.Multiple)
                    transactor = await transactor.ConnectAsync(new TeamAgentTransactor(TeamAgentTransactorParameters.Deserialize(json["ta"]), config.TeamAgentTransactorTransportType) { PersonId = config.PersonId }).ConfigureAwait(false);
                // When "s" is absent or not an object, DatabaseSettings becomes null rather than
                // an empty dictionary.
                config.DatabaseSettings = (json["s"] as JObject)?.Properties().ToDictionary(s => s.Name, s => s.Value.Value<string>());
                if (json["pqvt"] != null)
                    config.PeriodQuickViewThrottle = json["pqvt"].Value<int>();
                // Extension transactors are connected after the team agent one, and the resulting
                // transactor is the one the proxy is created over.
                transactor = await config.ConnectExtensionTransactorsAsync(transactor).ConfigureAwait(false);
                clientProxy = await ClientProxy.CreateAsync(transactor, config).ConfigureAwait(false);
                // The remaining settings live on the proxy's wrap target, so they can only be set
                // after the proxy is created.
                var target = clientProxy.WrapTarget;
                if (json["i"] != null)
                    target.DatabaseId = json["i"].Value<string>().DeserializeValue<Guid>();
                // Absent gap detector keys leave these lists null. Day names are parsed with
                // Enum.Parse, so "Monday" gives DayOfWeek.Monday.
                target.GapDetectorIncludeDaysOfWeek = json["gdid"]?.Select(d => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), d.Value<string>())).ToList();
                // Each entry is an object with a start "s" and an end "e", for example "08:30" and
                // "17:00", which give 8h30m and 17h00m.
                target.GapDetectorIncludeTimesOfDay = json["gdit"]?.Select(t => (TimeSpan.Parse(t["s"].Value<string>()), TimeSpan.Parse(t["e"].Value<string>()))).ToList();
                if (json["a"] != null)
                {
                    // The default attribute view is built directly over target.Attributes and gets
                    // no attribute lookup, rather than being created through the proxy. Its stored
                    // name is then replaced with a fixed one.
                    var view = await ReadViewAsync<IViewAttribute>(clientProxy, json["a"], async (vs, pd) => await View<IViewAttribute>.CreateAsync(target, vs, pd, target.Attributes, null)).ConfigureAwait(false);
                    view.Name = "Default Property View";
                    target.DefaultAttributeView = view;
                }
                if (json["d"] != null)
                {
                    // The default item view differs from the attribute view in passing
                    // target.AttributesById, so its columns can resolve attributes.
                    var view = await ReadViewAsync<IViewItem>(clientProxy, json["d"], async (vs, pd) => await View<IViewItem>.CreateAsync(target, vs, pd, target.Items, target.AttributesById)).ConfigureAwait(false);
                    view.Name = "Default Work Item View";
                    target.DefaultItemView = view;
                }
                // Each pair ties a JSON key to the target collection filled from it. A missing key
                // gives an empty sequence, so that collection is left unchanged.
                foreach (var (key, configurations) in new[] { ("egc", target.EnumerationValueBindableGraphConfigurations), ("igc", target.InterestBindableGraphConfigurations), ("tgc", target.ItemBindableGraphConfigurations), ("rgc", target.PeriodBindableGraphConfigurations), ("pgc", target.PersonBindableGraphConfigurations) })
                    foreach (var bgc in json[key]?.Children() ?? Enumerable.Empty<JToken>())
                        configurations.Add(ReadBindableGraphConfiguration(clientProxy, bgc));
                // "v" is required, because Children on a missing key throws. The created views are
                // not kept here; only their create calls run.
                foreach (var viewJson in json["v"].Children())
                {
                    // The type letters a, e, i, t, r and p match the graph keys egc, igc, tgc, rgc
                    // and pgc. A view with any other letter is skipped without error.
                    switch (viewJson["t"].Value<string>())
                    {
                        case "a": await ReadViewAsync<IViewAttribute>(clientProxy, viewJson, clientProxy.CreateAttributeViewAsync).ConfigureAwait(false); break;
                        case "e": await ReadViewAsync<IViewEnumerationValue>(clientProxy, viewJson, clientProxy.CreateEnumerationValueViewAsync).ConfigureAwait(false); break;
                        case "i": await ReadViewAsync<IViewInterest>(clientProxy, viewJson, clientProxy.CreateInterestViewAsync).ConfigureAwait(false); break;
                        case "t": await ReadViewAsync<IViewItem>(clientProxy, viewJson, clientProxy.CreateItemViewAsync).ConfigureAwait(false); break;
                        case "r": await ReadViewAsync<IViewPeriod>(clientProxy, viewJson, clientProxy.CreatePeriodViewAsync).ConfigureAwait(false); break;
                        case "p": await ReadViewAsync<IViewPerson>(clientProxy, viewJson, clientProxy.CreatePersonViewAsync).ConfigureAwait(false); break;
                    }
                }
                // Views are tuned only after every view exists, and the tuning result is returned
                // alongside the proxy.
                return new LoadedClientProxy(clientProxy, await target.TuneViewsAsync().ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // A partly built proxy is disconnected with true before the error is rethrown.
                // Failures before the proxy exists have nothing to disconnect.
                if (clientProxy != null)
                    await clientProxy.DisconnectAsync(true).ConfigureAwait(false);
                throw new Exception("An error occurred while loading a JSON database", ex);
            }
        }

        /// <summary>
        /// Recreates one saved view through the given create call, then restores its columns and its
        /// last graph configuration.
        /// </summary>
        static async Task<IView<TEntity>> ReadViewAsync<TEntity>(IClientProxy clientProxy, XElement viewXml, Func<ViewBaseSettings, PredicateDefinition<TEntity>, Task<IView<TEntity>>> createViewAsync)
            where TEntity : class, IViewEntityBase
        {
            // Attributes are read by unqualified names, while child elements carry the database
            // namespace. Without "i" the id is Guid.Empty, and without "s" the sort index is -1.
            // For "m" and "d", only the attribute's presence counts, not its value.
            var iAttribute = viewXml.Attribute(XName.Get("i"));
            var sAttribute = viewXml.Attribute(XName.Get("s"));
            var predicateXml = viewXml.Element(XName.Get("predicate", LocalDatabaseXmlNamespaceUri));
            var view = await createViewAsync(new ViewBaseSettings
            {
                Id = iAttribute != null ? iAttribute.Value.DeserializeValue<Guid>() : Guid.Empty,
                Name = viewXml.Attribute(XName.Get("n")).Value,
                Monitor = viewXml.Attribute(XName.Get("m")) != null,
                SortColumnIndex = sAttribute != null ? int.Parse(sAttribute.Value) : -1,
                SortDescending = viewXml.Attribute(XName.Get("d")) != null,
            }, predicateXml != null ? ReadPredicateDefinition<TEntity>(predicateXml) : null).ConfigureAwait(false);
            // The column tuples are built lazily and enumerated once inside RestoreViewColumns. A
            // missing columns element passes null, which restores nothing.
            RestoreViewColumns(view, viewXml.Element(XName.Get("columns", LocalDatabaseXmlNamespaceUri))?.Elements(XName.Get("c", LocalDatabaseXmlNamespaceUri))
                .Select(c => (c.Attribute(XName.Get("p")).Value, ReadIndexers(c.Elements(XName.Get("i", LocalDatabaseXmlNamespaceUri))), c.Attribute(XName.Get("v")) != null, c.Attribute(XName.Get("w"))?.Value)));
            // A missing gc element gives a null graph configuration through the reader's null
            // guard.
            view.LastBindableGraphConfiguration = ReadBindableGraphConfiguration(clientProxy, viewXml.Element(XName.Get("gc", LocalDatabaseXmlNamespaceUri)));
            return view;
        }

        static async Task<IView<TEntity>> ReadViewAsync<TEntity>(IClientProxy clientProxy, JToken viewJson, Func<ViewBaseSettings, PredicateDefinition<TEntity>, Task<IView<TEntity>>> createViewAsync)
            where TEntity : class, IViewEntityBase
        {
            // Mirrors the XML reader, except that "s" is read as a JSON integer and the predicate
            // is read from "p".
            var view = await createViewAsync(new ViewBaseSettings
            {
                Id = viewJson["i"] != null ? viewJson["i"].Value<string>().DeserializeValue<Guid>() : Guid.Empty,
                Name = viewJson["n"].Value<string>(),
                Monitor = viewJson["m"] != null,
                SortColumnIndex = viewJson["s"]?.Value<int>() ?? -1,
                SortDescending = viewJson["d"] != null,
            }, viewJson["p"] != null ? ReadPredicateDefinition<TEntity>(viewJson["p"]) : null).ConfigureAwait(false);
            // Each column is an object with property "p", indexers "i", a visibility flag "v" and
            // a width "w"; a missing "c" restores nothing.
            RestoreViewColumns(view, viewJson["c"]?.Select(c => (c["p"].Value<string>(), ReadIndexers(c["i"]), c["v"] != null, c["w"]?.Value<string>())));
            view.LastBindableGraphConfiguration = ReadBindableGraphConfiguration(clientProxy, viewJson["gc"]);
            return view;
        }

        /// <summary>
        /// Moves the saved columns that still exist to the front, in their saved order, as the XML
        /// loader does for the default views; a saved sort index past the last column means no sort.
        /// </summary>
        static void RestoreViewColumns(IViewBase view, IEnumerable<(string Property, object[] Indexers, bool IsVisible, string Width)> columns)
        {
            // The sort index is checked before any column moves. With 5 columns, a saved index of
            // 7 becomes -1.
            if (view.SortColumnIndex >= view.ViewColumns.Count)
                view.SortColumnIndex = -1;
            // targetIdx counts matched saved columns, so prefIdx is the next front slot to fill.
            var targetIdx = -1;
            foreach (var c in columns ?? Enumerable.Empty<(string, object[], bool, string)>())
            {
                // A column matches on its property name and its indexers compared element by
                // element. An unmatched saved column is skipped and does not use up a slot.
                var viewColumn = view.ViewColumns.FirstOrDefault(vc => vc.Property.Name == c.Property && vc.Indexers.SequenceEqual(c.Indexers));
                if (viewColumn == null)
                    continue;
                var currentIdx = view.ViewColumns.IndexOf(viewColumn);
                // Example: the saved order is B, X, A and the view holds A, B, C, with X gone. B
                // moves from 1 to 0, giving B, A, C; X is skipped; A is already at slot 1 and
                // stays. Math.Min keeps the move target within the collection.
                var prefIdx = ++targetIdx;
                if (currentIdx != prefIdx)
                    view.WrapBaseTarget.InternalViewColumns.Move(currentIdx, Math.Min(prefIdx, view.WrapBaseTarget.InternalViewColumns.Count - 1));
                viewColumn.IsVisible = c.IsVisible;
                // Width is parsed with the current culture. A null or unparsable width leaves the
                // column's width unchanged.
                if (double.TryParse(c.Width, out double width))
                    viewColumn.Width = width;
            }
        }

        /// <summary>
        /// Each element carries a type name "t" resolved by Type.GetType, so it must be resolvable
        /// from this assembly, and a serialized value "v". No elements give an empty array, never
        /// null.
        /// </summary>
        static object[] ReadIndexers(IEnumerable<XElement> elements) =>
            elements.Select(
                element =>
                    Allevik.Entities.Extensions.DeserializeValue(
                        element.Attribute(XName.Get("v")).Value,
                        Type.GetType(element.Attribute(XName.Get("t")).Value)))
                    .ToArray();

        static PredicateDefinition<TEntity> ReadPredicateDefinition<TEntity>(XElement predicateXml)
            where TEntity : class, IViewEntityBase
        {
            // "f" is used for two things: as an unqualified attribute it holds the operation, and
            // as a namespaced element it is a nested filter.
            var xFilter = XName.Get("f");
            var xIndexer = XName.Get("i");
            var xValue = XName.Get("v");
            var xSearchText = predicateXml.Attribute(XName.Get("s"));
            var filters = new List<Filter<TEntity>>();
            foreach (var xFilter2 in predicateXml.Elements(XName.Get("f", LocalDatabaseXmlNamespaceUri))) {
                // The property path is resolved on the entity type with GetDeepRuntimeProperty.
                var propertyInfo = typeof(TEntity).GetDeepRuntimeProperty(xFilter2.Attribute(XName.Get("p")).Value);
                var pt = propertyInfo.PropertyType;
                // Nullable types are unwrapped so that a single value is deserialized as the
                // underlying type, for example int? becomes int. Arrays below still use the
                // declared type.
                if (pt.GetTypeInfo().IsGenericType && pt.GetGenericTypeDefinition() == typeof(Nullable<>))
                    pt = pt.GenericTypeArguments[0];
                FilterOperation op;
                var opString = xFilter2.Attribute(xFilter).Value;
                // The operation may be stored as a number or as enum names; Enum.Parse also
                // accepts comma-separated flag names.
                if (int.TryParse(opString, out var opInt))
                    op = (FilterOperation)opInt;
                else
                    op = (FilterOperation)Enum.Parse(typeof(FilterOperation), opString);
                object value = null;
                // Indexers is tested before Indices, so an operation with both bits takes the
                // Indexers path.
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
                        // With the Values bit, the value is a Guid array built from child v
                        // elements. Otherwise it is a single Guid from the v attribute, or null
                        // when that is absent.
                        if ((iop & FilterOperation.Values) > 0) {
                            var values = new List<Guid>();
                            foreach (var xIv in xIndexedValue.Elements(XName.Get("v", LocalDatabaseXmlNamespaceUri)))
                                values.Add(Allevik.Entities.Extensions.DeserializeValue<Guid>(xIv.Value));
                            iv = values.ToArray();
                        }
                        else if (xIndexedValue.Attribute(xValue) != null)
                            iv = Allevik.Entities.Extensions.DeserializeValue<Guid>(xIndexedValue.Attribute(xValue).Value);
                        // The "i" attribute is read as the Guid passed first to
                        // AttributeValueFilter.
                        indexedValues.Add(new AttributeValueFilter(Allevik.Entities.Extensions.DeserializeValue<Guid>(xIndexedValue.Attribute(xIndexer).Value), iop, iv));
                    }
                    value = indexedValues.ToArray();
                }
                else if ((op & FilterOperation.Indices) > 0) {
                    var indexedValues = new List<AttributeValueFilter>();
                    foreach (var xIndexedValue in xFilter2.Elements(XName.Get("f", LocalDatabaseXmlNamespaceUri))) {
                        // In the Indices branch the values stay strings instead of Guids, and the
                        // operation is parsed only through Enum.Parse.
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
                        indexedValues.Add(new AttributeValueFilter(Allevik.Entities.Extensions.DeserializeValue<Guid>(xIndexedValue.Attribute(xIndexer).Value), iop, iv));
                    }
                    value = indexedValues.ToArray();
                }
                else {
                    if ((op & FilterOperation.Values) > 0) {
                        var vs = xFilter2.Elements(XName.Get("v", LocalDatabaseXmlNamespaceUri));
                        // The element type is the declared property type, nullable included. An
                        // int? property with three v elements gives an int?[] of length 3.
                        value = Array.CreateInstance(propertyInfo.PropertyType, vs.Count());
                        // The index starts at -1 and is pre-incremented, so the first value lands
                        // at index 0.
                        var i = -1;
                        foreach (var v in vs)
                            ((Array)value).SetValue(Allevik.Entities.Extensions.DeserializeValue(v.Value, propertyInfo.PropertyType), ++i);
                    }
                    else if (xFilter2.Attribute(xValue) != null)
                        value = Allevik.Entities.Extensions.DeserializeValue(xFilter2.Attribute(xValue).Value, pt);
                }
                // Every filter element adds a filter. Its value stays null when there is neither a
                // Values bit nor a v attribute.
                filters.Add(new Filter<TEntity>(propertyInfo, op, value));
            }
            // An empty predicate element with no search text attribute yields null rather than an empty
            // definition. An empty filter list is passed on as null, not as an empty list.
            if (filters.Count > 0 || xSearchText != null)
                return new PredicateDefinition<TEntity>(filters.Count > 0 ? filters.ToList() : null, xSearchText?.Value);
            return null;
        }

        /// <summary>
        /// Unlike the JSON reader, the XML reader requires "a", "dc" and "ds" as well as "i", "n"
        /// and "c"; "m" and "s" are presence flags.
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
            // Serialization and the file write both run inside the entity access lock.
            await clientProxy.WrapTarget.LockEntityAccessAsync(async () =>
            {
                using (var stream2 = new MemoryStream()) {
                    // The XmlWriter is disposed before WriteFileAsync, which flushes all buffered
                    // output into the memory stream before it is copied.
                    using (var writer = XmlWriter.Create(stream2, new XmlWriterSettings { Async = true }))
                        await WriteLocalDatabaseAsync(writer, clientProxy, backgroundSave).ConfigureAwait(false);
                    await WriteFileAsync(fileAccessor, stream2).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The accessor's write stream truncates the file.
        /// </summary>
        static async Task WriteFileAsync(FileAccessorBase fileAccessor, MemoryStream content)
        {
            // MemoryStream.WriteTo copies the whole buffer whatever its Position is, so the stream
            // needs no rewind after writing.
            var locked = fileAccessor.IsLockAcquired;
            try {
                content.WriteTo(await fileAccessor.GetWriteStreamAsync().ConfigureAwait(false));
            }
            finally {
                RestoreLock(fileAccessor, locked);
            }
        }

        /// <summary>
        /// A missing token gives an empty array. Each child needs "t", a type name for
        /// Type.GetType, and "v", a serialized value.
        /// </summary>
        static object[] ReadIndexers(JToken i) =>
            (i?.Children() ?? Enumerable.Empty<JToken>())
            .Select(j => Allevik.Entities.Extensions.DeserializeValue(j["v"].Value<string>(), Type.GetType(j["t"].Value<string>())))
            .ToArray();

        static PredicateDefinition<TEntity> ReadPredicateDefinition<TEntity>(JToken p)
            where TEntity : class, IViewEntityBase
        {
            // Unlike the XML reader, where "s" is an attribute, the search text here is read from
            // the "s" key.
            string searchText = null;
            // The search text is optional. A predicate object that has neither "s" nor "f" yields null.
            if (p["s"] != null)
                searchText = p["s"].Value<string>();
            var filters = new List<Filter<TEntity>>();
            if (p["f"] != null) {
                foreach (var jf in p["f"].Children()) {
                    var propertyInfo = typeof(TEntity).GetDeepRuntimeProperty(jf["p"].Value<string>());
                    var pt = propertyInfo.PropertyType;
                    if (pt.GetTypeInfo().IsGenericType && pt.GetGenericTypeDefinition() == typeof(Nullable<>))
                        pt = pt.GenericTypeArguments[0];
                    FilterOperation op;
                    // The operation is read as a number when the token is a JSON integer, and
                    // parsed as enum names otherwise.
                    var fop = jf["f"];
                    if (fop.Type == JTokenType.Integer)
                        op = (FilterOperation)fop.Value<int>();
                    else
                        op = (FilterOperation)Enum.Parse(typeof(FilterOperation), fop.Value<string>());
                    object value = null;
                    if ((op & FilterOperation.Indexers) > 0) {
                        var indexedValues = new List<AttributeValueFilter>();
                        // For the indexed operations, "v" holds the array of nested filters; in
                        // the plain branch the same key holds the value or values.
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
                            // Each nested filter's "i" is read as the Guid passed first to
                            // AttributeValueFilter, as in the XML reader.
                            indexedValues.Add(new AttributeValueFilter(Allevik.Entities.Extensions.DeserializeValue<Guid>(iv["i"].Value<string>()), iop, iv2));
                        }
                        value = indexedValues.ToArray();
                    }
                    else if ((op & FilterOperation.Indices) > 0) {
                        var indexedValues = new List<AttributeValueFilter>();
                        foreach (var iv in jf["v"].Children()) {
                            // Nested operations under Indices are always parsed as strings, and
                            // their values stay strings rather than Guids.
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
                            // As in the XML reader, the array uses the declared property type; a
                            // string property with two values gives a string[] of length 2.
                            value = Array.CreateInstance(propertyInfo.PropertyType, vs.Count());
                            var i = -1;
                            foreach (var jv in vs)
                                ((Array)value).SetValue(Allevik.Entities.Extensions.DeserializeValue(jv.Value<string>(), propertyInfo.PropertyType), ++i);
                        }
                        else if (jf["v"] != null)
                            value = Allevik.Entities.Extensions.DeserializeValue(jf["v"].Value<string>(), pt);
                    }
                    // The value stays null when there is no Values bit and no "v" key.
                    filters.Add(new Filter<TEntity>(propertyInfo, op, value));
                }
            }
            if (filters.Count > 0 || searchText != null)
                return new PredicateDefinition<TEntity>(filters.Count > 0 ? filters.ToList() : null, searchText);
            return null;
        }

        /// <summary>
        /// Only "i", "n" and "c" are required here. The property names become null when absent, and
        /// missing indexer keys give empty arrays.
        /// </summary>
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
            // Serialization and the file write run inside the entity access lock, as in the XML
            // save.
            await clientProxy.WrapTarget.LockEntityAccessAsync(async () =>
            {
                // A StreamWriter built without an encoding writes UTF-8 without a byte-order mark.
                using (var stream2 = new MemoryStream())
                    using (var streamWriter = new StreamWriter(stream2))
                        using (var writer = new JsonTextWriter(streamWriter)) {
                            writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                            await clientProxy.SerializeAsync(writer, backgroundSave).ConfigureAwait(false);
                            // The flush pushes the JsonTextWriter and StreamWriter buffers into
                            // the memory stream. It is needed because the copy below happens while
                            // both writers are still open.
                            await writer.FlushAsync().ConfigureAwait(false);
                            await WriteFileAsync(fileAccessor, stream2).ConfigureAwait(false);
                        }
            }).ConfigureAwait(false);
        }
    }
}
