/*
 * Builds the extension list for the extensions dialog from the Manifest.json files in the
 * subdirectories of App.StoragePath\Extensions, sorted by name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Allevik.Client.Windows
{
    public class ExtensionsDialogContext : DataContextBase
    {
        public async Task InitializeAsync()
        {
            var extensions = new Dictionary<Guid, BindableExtension>();
            var extensionsDirectoryInfo = new DirectoryInfo(Path.Combine(App.StoragePath, "Extensions"));
            if (extensionsDirectoryInfo.Exists)
                foreach (var extensionDirectoryInfo in extensionsDirectoryInfo.GetDirectories())
                {
                    var manifestFileInfo = new FileInfo(Path.Combine(extensionDirectoryInfo.FullName, "Manifest.json"));
                    // Subdirectories with no manifest, or whose manifest fails to read, are
                    // skipped.
                    if (!manifestFileInfo.Exists)
                        continue;
                    ExtensionManifest manifest;
                    try
                    {
                        // Because of ConfigureAwait(false), the rest of the loop and the
                        // assignment of Extensions can run on a thread-pool thread.
                        manifest = await Extension.ReadManifestAsync(manifestFileInfo).ConfigureAwait(false);
                    }
                    catch
                    {
                        continue;
                    }
                    // The first manifest read for an Id is kept and later ones are ignored. Its
                    // enabled flag comes from App.Configuration.EnabledExtensions.
                    if (!extensions.ContainsKey(manifest.Id))
                        extensions.Add(manifest.Id, new BindableExtension(manifest, App.Configuration.EnabledExtensions.Contains(manifest.Id)));
                }
            Extensions = extensions.Values.OrderBy(be => be.Name).ToImmutableArray();
        }

        /// <summary>
        /// Holds null until InitializeAsync has run; if the Extensions directory is missing, it
        /// ends up empty.
        /// </summary>
        public IReadOnlyList<BindableExtension> Extensions { get; private set; } = null!;
    }
}
