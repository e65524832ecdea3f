using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using Allevik.Client.Entities;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client
{
    /// <summary>
    /// This is the class that save and loads the local database
    /// </summary>
    public static partial class FlatFile
    {
        #region Saving

        public static async Task SaveAsync(FileAccessorBase fileAccessor, IClientProxy clientProxy, bool backgroundSave)
        {
            // Synchronise with other background saves and with
            // the client proxy's other operations

            await clientProxy.WrapTarget.LockEntityAccessAsync(
                async () =>
                {
                    using (var writer = new JsonTextWriter(new StreamWriter(fileAccessor.GetWriteStream(backgroundSave))))
                        await SaveInternalAsync(clientProxy, writer, backgroundSave);
                }
            ).ConfigureAwait(false);
        }

        private static async Task SaveInternalAsync
        (
            IClientProxy clientProxy,
            JsonTextWriter writer,
            bool backgroundSave
        )
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("version").ConfigureAwait(false);
            await writer.WriteValueAsync(ClientProxy.Version).ConfigureAwait(false);
            await writer.WritePropertyNameAsync("lastUpdates").ConfigureAwait(false);
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            foreach (var item in clientProxy.WrapTarget.LastItemUpdates)
            {
                await writer.WritePropertyNameAsync(item.Key).ConfigureAwait(false);
                await writer.WriteValueAsync(item.Value).ConfigureAwait(false);
            }

            await writer.WriteEndObjectAsync().ConfigureAwait(false);

            await writer.WritePropertyNameAsync("currentValues").ConfigureAwait(false);
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            var cClient = clientProxy.WrapTarget;
            foreach (Int64 packIdShifted in cClient.OpenSystemPackIds)
            {
                await writer.WritePropertyNameAsync(packIdShifted.ToString()).ConfigureAwait(false);
                await writer.WriteStartObjectAsync().ConfigureAwait(false);
                await writer.WriteWritableDictionaryAsync(cClient.GetSystemPackValues(packIdShifted), backgroundSave);
                await writer.WriteEndObjectAsync().ConfigureAwait(false);
            }

            await writer.WriteEndObjectAsync().ConfigureAwait(false);

            await writer.WritePropertyNameAsync("reports").ConfigureAwait(false);
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            foreach (IBindableGraphConfiguration graphConfig in clientProxy.WrapTarget.GraphConfigurations)
                await writer.WriteIndexedObjectValueAsync<IBindableGraphConfiguration>(graphConfig);

            await writer.WriteEndObjectAsync().ConfigureAwait(false);

            await writer.WritePropertyNameAsync("views").ConfigureAwait(false);
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            foreach (IViewBase view in clientProxy.WrapTarget.Views)
                await writer.WriteIndexedObjectValueAsync<IViewBase>(view);
            await writer.WriteEndObjectAsync().ConfigureAwait(false);

            await writer.WritePropertyNameAsync("user").ConfigureAwait(false);
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("values").ConfigureAwait(false);
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            using (var userValues = cClient.UserValues.ToWritableDictionary(backgroundSave))
                foreach (var entry in userValues)
                {
                    await writer.WritePropertyNameAsync(entry.Key).ConfigureAwait(false);
                    await writer.WriteValueAsync(entry.Value).ConfigureAwait(false);
                }

            await writer.WriteEndObjectAsync().ConfigureAwait(false);
            await writer.WriteEndObjectAsync().ConfigureAwait(false);

            await writer.WritePropertyNameAsync("configuration").ConfigureAwait(false);
            await writer.WriteStartObjectAsync().ConfigureAwait(false);

            await writer.WritePropertyNameAsync("accessOptions").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.AccessOptions).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("showAllTransactors").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.ShowAllTransactors).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("enableDebugging").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.EnableDebugging).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("debugServerAddress").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.DebugServerAddress).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("transactorBaseUri").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.TransactorBaseUri?.ToString()).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("systemTransactorFilter").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.SystemTransactorFilter).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("infoDisplayTimeHours").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.InfoDisplayTime.TotalHours).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("hasUpcomingShutdown").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.HasUpcomingShutdown).ConfigureAwait(false);

            await writer.WritePropertyNameAsync("shutdownDateTimePresent").ConfigureAwait(false);
            await writer.WriteValueAsync(cClient.ShutdownDateTime.HasValue).ConfigureAwait(false);

            if (cClient.ShutdownDateTime.HasValue)
            {
                await writer.WritePropertyNameAsync("shutdownDateTimeUtc").ConfigureAwait(false);
                await writer.WriteValueAsync(cClient.ShutdownDateTime.Value).ConfigureAwait(false);
            }

            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }

        public static async Task SaveXmlAsync(FileAccessorBase fileAccessor, IClientProxy clientProxy, bool backgroundSave)
        {
            await clientProxy.WrapTarget.LockEntityAccessAsync(
                async () =>
                {
                    XDocument document = new XDocument();
                    await SaveInternalAsync(clientProxy, document, backgroundSave).ConfigureAwait(true);
                    using (Stream stream = fileAccessor.GetWriteStream(backgroundSave))
#if DEBUG
                        document.Save(stream, SaveOptions.None);
#else
                    document.Save(stream, SaveOptions.DisableFormatting);
#endif
                }
            ).ConfigureAwait(false);
        }

        private static async Task SaveInternalAsync(IClientProxy clientProxy, XDocument document, bool backgroundSave)
        {
            XElement localDatabase = new XElement
            (
                LocalDatabaseXmlNamespace + "localDatabase",
                new XElement(LocalDatabaseXmlNamespace + "version", ClientProxy.Version),
                new XElement(LocalDatabaseXmlNamespace + "lastUpdates", clientProxy.WrapTarget.LastItemUpdates.Select(kv => new XElement(LocalDatabaseXmlNamespace + "item", new XAttribute("tagName", kv.Key), new XAttribute("timestamp", XmlConvert.ToString(kv.Value, LocalDatabaseXmlDateTimeFormat))))),
                new XElement(LocalDatabaseXmlNamespace + "currentValues", clientProxy.WrapTarget.OpenSystemPackIds.Select(packIdShifted => new XElement(LocalDatabaseXmlNamespace + "packValues", clientProxy.WrapTarget.GetSystemPackValues(packIdShifted).Select(kv => new XElement(LocalDatabaseXmlNamespace + "packValue", new XAttribute("id", kv.PackId), new XAttribute("value", kv.Value)))))),
                new XElement(LocalDatabaseXmlNamespace + "reports", clientProxy.WrapTarget.GraphConfigurations.Select(gc => new XElement(LocalDatabaseXmlNamespace + "item", new XAttribute("index", gc.ColourIndex), new XAttribute("min", gc.MinutePeriod), new XAttribute("tag", gc.TagName)))),
                new XElement(LocalDatabaseXmlNamespace + "views", clientProxy.WrapTarget.Views.Select(gc => new XElement(LocalDatabaseXmlNamespace + "item", new XAttribute("name", gc.Name), new XAttribute("filetype", System.IO.Path.GetExtension(gc.FilePath))))),
                new XElement(LocalDatabaseXmlNamespace + "user", new XElement(LocalDatabaseXmlNamespace + "values", clientProxy.WrapTarget.UserValues.Select(kv => new XElement(LocalDatabaseXmlNamespace + "item", new XAttribute("name", kv.Key), new XAttribute("value", kv.Value))))),
                new XElement
                (
                    LocalDatabaseXmlNamespace + "configuration",
                    new XElement(LocalDatabaseXmlNamespace + "accessOptions", clientProxy.WrapTarget.AccessOptions),
                    new XElement(LocalDatabaseXmlNamespace + "showAllTransactors", XmlConvert.ToString(clientProxy.WrapTarget.ShowAllTransactors)),
                    new XElement(LocalDatabaseXmlNamespace + "enableDebugging", XmlConvert.ToString(clientProxy.WrapTarget.EnableDebugging)),
                    new XElement(LocalDatabaseXmlNamespace + "debugServerAddress", clientProxy.WrapTarget.DebugServerAddress),
                    new XElement(LocalDatabaseXmlNamespace + "transactorBaseUri", clientProxy.WrapTarget.TransactorBaseUri),
                    new XElement(LocalDatabaseXmlNamespace + "systemTransactorFilter", clientProxy.WrapTarget.SystemTransactorFilter),
                    new XElement(LocalDatabaseXmlNamespace + "infoDisplayTimeHours", XmlConvert.ToString(clientProxy.WrapTarget.InfoDisplayTime)),
                    new XElement(LocalDatabaseXmlNamespace + "hasUpcomingShutdown", XmlConvert.ToString(clientProxy.WrapTarget.HasUpcomingShutdown)),
                    clientProxy.WrapTarget.ShutdownDateTime == null ? new XElement(LocalDatabaseXmlNamespace + "shutdownDateTimePresent", XmlConvert.ToString(false)) : new XElement(LocalDatabaseXmlNamespace + "shutdownDateTimePresent", XmlConvert.ToString(true)),
                    clientProxy.WrapTarget.ShutdownDateTime == null ? null : new XElement(LocalDatabaseXmlNamespace + "shutdownDateTimeUtc", XmlConvert.ToString(clientProxy.WrapTarget.ShutdownDateTime.Value, LocalDatabaseXmlDateTimeFormat))
                ),
                await CreateTransactorParametersAsync(clientProxy).ConfigureAwait(true)
            );

            document.Add(localDatabase);
        }

        #endregion
    }
}
