/*
 * Rebuilds a client proxy from a local database XML element. It reads the person, user mode and
 * optional settings into the configuration and replays the stored frame into the transactor as an
 * initialization change set. In multi-user mode it chains a team agent transactor, then connects
 * extension transactors. ClientProxy.CreateAsync receives the final transactor and the filled
 * configuration, so every config assignment has to come before that call. Afterwards the database
 * id, gap detector filters, the two default views, the bindable graph configurations and the saved
 * views are applied to the proxy's WrapTarget. TuneViewsAsync runs last.
 */
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Allevik.Client
{

    /// <summary>
    /// Flat file loader
    /// </summary>
    public static partial class FlatFile
    {

        /// <summary>
        /// The transactor parameter is reassigned as it gets wrapped, so each later step works on
        /// the outermost transactor built so far, not the one the caller passed in.
        /// </summary>
        static async Task<LoadedClientProxy> Load(ClientProxyConfiguration config, XElement localDatabaseXml, Transactor transactor)
        {
            // Declared outside the try so the catch block can tell whether a proxy already exists.
            IClientProxy clientProxy = null;
            try
            {
                // The p and u attributes are required: if either is missing, Attribute returns
                // null and reading Value throws. Enum.Parse is case-sensitive here and throws on
                // an unknown mode name, and the catch block below wraps both failures.
                config.PersonId = Allevik.Entities.Extensions.DeserializeValue<Guid>(localDatabaseXml.Attribute(XName.Get("p")).Value);
                config.UserMode = (UserMode)Enum.Parse(typeof(UserMode), localDatabaseXml.Attribute(XName.Get("u")).Value);
                XAttribute bAttribute;
                // The b attribute is optional. DateTime.SpecifyKind only relabels the kind as Utc
                // and does not shift the clock value, so whatever time the round-trip parse
                // produced is kept as is.
                if ((bAttribute = localDatabaseXml.Attribute(XName.Get("b"))) != null)
                    config.BackgroundSaved = DateTime.SpecifyKind(DateTime.Parse(bAttribute.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), DateTimeKind.Utc);
                XAttribute tAttribute;
                // An unrecognised t value is ignored and the configuration keeps its existing
                // TimingDisplayMode. Enum.TryParse also accepts numeric strings such as "1".
                if ((tAttribute = localDatabaseXml.Attribute(XName.Get("t"))) != null && Enum.TryParse<TimingDisplayMode>(tAttribute.Value, out TimingDisplayMode timingDisplayMode))
                    config.TimingDisplayMode = timingDisplayMode;
                // The stored frame is applied to the plain local transactor before any team agent
                // or extension transactor wraps it.
                await transactor.ApplyChangesAsync(Frame.Deserialize(localDatabaseXml.Element(XName.Get("frame", Frame.XmlNamespaceUri))).ToInitializationChangeSet(), false).ConfigureAwait(continueOnCapturedContext: false);
                // Only Multiple mode connects a team agent. ConnectAsync returns a new transactor
                // that replaces the local variable, so extension transactors are connected on top
                // of it.
                if (config.UserMode == UserMode.Multiple)
                {
                    var teamAgentTransactor = new TeamAgentTransactor(TeamAgentTransactorParameters.Deserialize(localDatabaseXml.Element(XName.Get("teamAgentParameters", TeamAgentTransactorParameters.XmlNamespaceUri))), config.TeamAgentTransactorTransportType)
                    {
                        PersonId = config.PersonId
                    };
                    transactor = await transactor.ConnectAsync(teamAgentTransactor).ConfigureAwait(continueOnCapturedContext: false);
                }
                // An absent settings element sets DatabaseSettings to null and overwrites any
                // earlier value. Each s child needs k and v attributes, and a repeated k makes
                // ToDictionary throw.
                config.DatabaseSettings = localDatabaseXml.Element(XName.Get("settings", LocalDatabaseXmlNamespaceUri))?.Elements(XName.Get("s", LocalDatabaseXmlNamespaceUri)).ToDictionary(s => s.Attribute(XName.Get("k")).Value, s => s.Attribute(XName.Get("v")).Value);
                XAttribute periodQuickViewThrottleAtt;
                // A pqvt value that is not an integer is skipped, leaving the configured throttle
                // unchanged.
                if ((periodQuickViewThrottleAtt = localDatabaseXml.Attribute(XName.Get("pqvt"))) != null && int.TryParse(periodQuickViewThrottleAtt.Value, out int periodQuickViewThrottle))
                    config.PeriodQuickViewThrottle = periodQuickViewThrottle;
                // Extension transactors form the outermost layer, and the proxy is created on top
                // of that layer.
                transactor = await config.ConnectExtensionTransactorsAsync(transactor).ConfigureAwait(continueOnCapturedContext: false);
                clientProxy = await ClientProxy.CreateAsync(transactor, config).ConfigureAwait(continueOnCapturedContext: false);
                XAttribute oAttribute;
                // The i attribute is applied to the already-created proxy's WrapTarget rather than
                // to the configuration.
                if ((oAttribute = localDatabaseXml.Attribute(XName.Get("i"))) != null)
                    clientProxy.WrapTarget.DatabaseId = Allevik.Entities.Extensions.DeserializeValue<Guid>(oAttribute.Value);
                XElement ddiwXml;
                // If the element is absent, the property is set to null explicitly. If the element
                // is present but has no children, the property gets an empty list, so the two
                // cases stay distinct. Each child's text is a DayOfWeek name such as "Monday".
                if ((ddiwXml = localDatabaseXml.Element(XName.Get("gapDetectorIncludeDaysOfWeek", LocalDatabaseXmlNamespaceUri))) != null)
                {
                    var list = new List<DayOfWeek>();
                    foreach (var eXml in ddiwXml.Elements())
                        list.Add((DayOfWeek)Enum.Parse(typeof(DayOfWeek), eXml.Value));
                    clientProxy.WrapTarget.GapDetectorIncludeDaysOfWeek = list;
                }
                else
                    clientProxy.WrapTarget.GapDetectorIncludeDaysOfWeek = null;
                XElement ditodXml;
                // Each child needs both s and e attributes, which TimeSpan.Parse turns into times
                // of day: s="08:30" with e="17:00" gives the pair (8h30m, 17h). A missing
                // attribute throws.
                if ((ditodXml = localDatabaseXml.Element(XName.Get("gapDetectorIncludeTimesOfDay", LocalDatabaseXmlNamespaceUri))) != null)
                {
                    var list = new List<(TimeSpan Start, TimeSpan End)>();
                    foreach (var eXml in ditodXml.Elements())
                        list.Add((TimeSpan.Parse(eXml.Attribute(XName.Get("s")).Value), TimeSpan.Parse(eXml.Attribute(XName.Get("e")).Value)));
                    clientProxy.WrapTarget.GapDetectorIncludeTimesOfDay = list;
                }
                else
                    clientProxy.WrapTarget.GapDetectorIncludeTimesOfDay = null;
                XElement daXml;
                // The optional a element holds the default attribute view. Its n attribute is
                // required, although the name is replaced before the view is stored.
                if ((daXml = localDatabaseXml.Element(XName.Get("a", LocalDatabaseXmlNamespaceUri))) != null)
                {
                    var dvs = new ViewBaseSettings
                    {
                        Name = daXml.Attribute(XName.Get("n")).Value,
                    };
                    XAttribute iAttribute;
                    if ((iAttribute = daXml.Attribute(XName.Get("i"))) != null)
                        dvs.Id = Allevik.Entities.Extensions.DeserializeValue<Guid>(iAttribute.Value);
                    XAttribute sAttribute;
                    // The sort column comes from s. Only the presence of d matters for descending
                    // order, and its value is never read.
                    if ((sAttribute = daXml.Attribute(XName.Get("s"))) != null)
                    {
                        dvs.SortColumnIndex = int.Parse(sAttribute.Value);
                        dvs.SortDescending = daXml.Attribute(XName.Get("d")) != null;
                    }
                    XElement predicateXml;
                    // The predicate is optional. This view is built over WrapTarget.Attributes
                    // with null as the final argument, whereas the item view below passes
                    // AttributesById.
                    var view = await View<IViewAttribute>.CreateAsync(clientProxy.WrapTarget, dvs, (predicateXml = daXml.Element(XName.Get("predicate", LocalDatabaseXmlNamespaceUri))) != null ? ReadPredicateDefinition<IViewAttribute>(predicateXml) : null, clientProxy.WrapTarget.Attributes, null).ConfigureAwait(continueOnCapturedContext: false);
                    // A stored sort index can point past the current columns. For example, index 7
                    // with five columns is reset to -1.
                    if (view.SortColumnIndex >= view.ViewColumns.Count)
                        view.SortColumnIndex = -1;
                    XElement acsXml;
                    if ((acsXml = daXml.Element(XName.Get("columns", LocalDatabaseXmlNamespaceUri))) != null)
                    {
                        // targetIdx advances only for saved columns that still match a view
                        // column, so unknown entries leave no gaps. Saved A, X (unknown), B puts A
                        // at position 0 and B at position 1. Listed columns are pulled to the
                        // front in file order.
                        var targetIdx = -1;
                        foreach (var cXml in acsXml.Elements(XName.Get("c", LocalDatabaseXmlNamespaceUri)))
                        {
                            string propertyName = cXml.Attribute(XName.Get("p")).Value;
                            object[] propertyIndexers = ReadIndexers(cXml.Elements(XName.Get("i", LocalDatabaseXmlNamespaceUri)));
                            // Columns match on property name plus an element-wise equal indexer
                            // sequence. SequenceEqual compares the indexers with their default
                            // equality.
                            var viewColumn = view.ViewColumns.FirstOrDefault(vc => (vc.Property.Name == propertyName) && (vc.Indexers.SequenceEqual(propertyIndexers)));
                            if (viewColumn != null)
                            {
                                // The index is looked up again on every pass because earlier moves
                                // shift column positions.
                                var currentIdx = view.ViewColumns.IndexOf(viewColumn);
                                if (currentIdx >= 0)
                                {
                                    var prefIdx = ++targetIdx;
                                    if (currentIdx != prefIdx)
                                        view.WrapBaseTarget.InternalViewColumns.Move(currentIdx, Math.Min(prefIdx, view.WrapBaseTarget.InternalViewColumns.Count - 1));
                                    // Visibility depends only on whether v is present, so a listed
                                    // column without v is hidden.
                                    viewColumn.IsVisible = cXml.Attribute(XName.Get("v")) != null;
                                    XAttribute wAttribute;
                                    // Width is optional, and a value that fails to parse leaves
                                    // the current width unchanged.
                                    if ((wAttribute = cXml.Attribute(XName.Get("w"))) != null && double.TryParse(wAttribute.Value, out double width))
                                        viewColumn.Width = width;
                                }
                            }
                        }
                    }
                    // This fixed name replaces the name read from the n attribute.
                    view.Name = "Default Property View";
                    clientProxy.WrapTarget.DefaultAttributeView = view;
                }
                XElement dviXml;
                // The optional d element restores the default item view in the same way as the
                // attribute view above.
                if ((dviXml = localDatabaseXml.Element(XName.Get("d", LocalDatabaseXmlNamespaceUri))) != null)
                {
                    var vs = new ViewBaseSettings
                    {
                        Name = dviXml.Attribute(XName.Get("n")).Value,
                    };
                    XAttribute iAttribute;
                    if ((iAttribute = dviXml.Attribute(XName.Get("i"))) != null)
                        vs.Id = Allevik.Entities.Extensions.DeserializeValue<Guid>(iAttribute.Value);
                    XAttribute sAttribute;
                    if ((sAttribute = dviXml.Attribute(XName.Get("s"))) != null)
                    {
                        vs.SortColumnIndex = int.Parse(sAttribute.Value);
                        vs.SortDescending = dviXml.Attribute(XName.Get("d")) != null;
                    }
                    XElement predicateXml;
                    // Item views are built over WrapTarget.Items and also receive AttributesById.
                    var view = await View<IViewItem>.CreateAsync(clientProxy.WrapTarget, vs, (predicateXml = dviXml.Element(XName.Get("predicate", LocalDatabaseXmlNamespaceUri))) != null ? ReadPredicateDefinition<IViewItem>(predicateXml) : null, clientProxy.WrapTarget.Items, clientProxy.WrapTarget.AttributesById).ConfigureAwait(continueOnCapturedContext: false);
                    // As above, an out-of-range stored sort index falls back to -1.
                    if (view.SortColumnIndex >= view.ViewColumns.Count)
                        view.SortColumnIndex = -1;
                    XElement vcsXml;
                    if ((vcsXml = dviXml.Element(XName.Get("columns", LocalDatabaseXmlNamespaceUri))) != null)
                    {
                        // Same reordering rule as the attribute view: matched columns take
                        // consecutive positions from 0 in file order.
                        var targetIdx = -1;
                        foreach (var cXml in vcsXml.Elements(XName.Get("c", LocalDatabaseXmlNamespaceUri)))
                        {
                            string propertyName = cXml.Attribute(XName.Get("p")).Value;
                            object[] propertyIndexers = ReadIndexers(cXml.Elements(XName.Get("i", LocalDatabaseXmlNamespaceUri)));
                            var viewColumn = view.ViewColumns.FirstOrDefault(vc => (vc.Property.Name == propertyName) && vc.Indexers.SequenceEqual(propertyIndexers));
                            if (viewColumn != null)
                            {
                                var currentIdx = view.ViewColumns.IndexOf(viewColumn);
                                if (currentIdx >= 0)
                                {
                                    var prefIdx = ++targetIdx;
                                    if (currentIdx != prefIdx)
                                        view.WrapBaseTarget.InternalViewColumns.Move(currentIdx, Math.Min(prefIdx, view.WrapBaseTarget.InternalViewColumns.Count - 1));
                                    viewColumn.IsVisible = cXml.Attribute(XName.Get("v")) != null;
                                    XAttribute wAttribute;
                                    if ((wAttribute = cXml.Attribute(XName.Get("w"))) != null && double.TryParse(wAttribute.Value, out double width))
                                        viewColumn.Width = width;
                                }
                            }
                        }
                    }
                    // This fixed name likewise replaces the stored n value.
                    view.Name = "Default Work Item View";
                    clientProxy.WrapTarget.DefaultItemView = view;
                }
                // The graphConfigs element is optional, and an empty sequence is used when it is
                // missing. Each child goes into the collection chosen by its local name, and only
                // when it is in the local database namespace. Other children are skipped, and each
                // collection receives its entries in file order.
                foreach (var bgcXml in localDatabaseXml.Element(XName.Get("graphConfigs", LocalDatabaseXmlNamespaceUri))?.Elements() ?? Utilities.CreateEnumerable(Array.Empty<XElement>()))
                {
                    if (bgcXml.Name.LocalName == "e" && bgcXml.Name.NamespaceName == LocalDatabaseXmlNamespaceUri)
                        clientProxy.WrapTarget.EnumerationValueBindableGraphConfigurations.Add(ReadBindableGraphConfiguration(clientProxy, bgcXml));
                    else
                        if (bgcXml.Name.LocalName == "i" && bgcXml.Name.NamespaceName == LocalDatabaseXmlNamespaceUri)
                        clientProxy.WrapTarget.InterestBindableGraphConfigurations.Add(ReadBindableGraphConfiguration(clientProxy, bgcXml));
                    else
                        if (bgcXml.Name.LocalName == "t" && bgcXml.Name.NamespaceName == LocalDatabaseXmlNamespaceUri)
                        clientProxy.WrapTarget.ItemBindableGraphConfigurations.Add(ReadBindableGraphConfiguration(clientProxy, bgcXml));
                    else
                        if (bgcXml.Name.LocalName == "r" && bgcXml.Name.NamespaceName == LocalDatabaseXmlNamespaceUri)
                        clientProxy.WrapTarget.PeriodBindableGraphConfigurations.Add(ReadBindableGraphConfiguration(clientProxy, bgcXml));
                    else
                        if (bgcXml.Name.LocalName == "p" && bgcXml.Name.NamespaceName == LocalDatabaseXmlNamespaceUri)
                        clientProxy.WrapTarget.PersonBindableGraphConfigurations.Add(ReadBindableGraphConfiguration(clientProxy, bgcXml));
                }
                // The views element is required here; if it is absent, Elements() is called on
                // null and throws. Views are recreated one by one, in the order of the file.
                foreach (var viewXml in localDatabaseXml.Element(XName.Get("views", LocalDatabaseXmlNamespaceUri)).Elements())
                {
                    // Dispatch uses the local name alone, without checking the namespace, and
                    // unknown names are silently skipped. Each view is awaited before the next is
                    // read.
                    switch (viewXml.Name.LocalName)
                    {
                        case "a": await ReadViewAsync<IViewAttribute>(clientProxy, viewXml, clientProxy.CreateAttributeViewAsync).ConfigureAwait(false); break;
                        case "e": await ReadViewAsync<IViewEnumerationValue>(clientProxy, viewXml, clientProxy.CreateEnumerationValueViewAsync).ConfigureAwait(false); break;
                        case "i": await ReadViewAsync<IViewInterest>(clientProxy, viewXml, clientProxy.CreateInterestViewAsync).ConfigureAwait(false); break;
                        case "t": await ReadViewAsync<IViewItem>(clientProxy, viewXml, clientProxy.CreateItemViewAsync).ConfigureAwait(false); break;
                        case "r": await ReadViewAsync<IViewPeriod>(clientProxy, viewXml, clientProxy.CreatePeriodViewAsync).ConfigureAwait(false); break;
                        case "p": await ReadViewAsync<IViewPerson>(clientProxy, viewXml, clientProxy.CreatePersonViewAsync).ConfigureAwait(false); break;
                    }
                }
                // Tuning runs only after every view has been recreated. The names it returns are
                // passed to the caller alongside the proxy.
                var notInstantiatedQueryNames = await clientProxy.WrapTarget.TuneViewsAsync().ConfigureAwait(continueOnCapturedContext: false);
                return new LoadedClientProxy(clientProxy, notInstantiatedQueryNames);
            }
            catch (Exception ex)
            {
                // cleanUp: true is passed only if the proxy was created; a failure before
                // CreateAsync leaves nothing to disconnect.
                if (clientProxy != null)
                    await clientProxy.DisconnectAsync(cleanUp: true).ConfigureAwait(continueOnCapturedContext: false);
                // The original exception is kept as InnerException under a generic loading
                // message.
                throw new Exception("An error occurred while loading an XML database", ex);
            }
        }
    }
}
