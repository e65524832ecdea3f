using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using NuGet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Loads the enabled extensions at start, and connects the transactors they add to each database loaded.
	/// </summary>
	public static class ExtensionLoader
	{
		/// <summary>
		/// The loaded extensions, each after the extensions it requires.
		/// </summary>
		static readonly List<Extension> extensions = new List<Extension>();

		/// <summary>
		/// The assemblies the AssemblyResolve handler answers, with the files they are loaded from.
		/// </summary>
		static readonly List<(ExtensionManifest.NuGetPackageReference.RegisteredDependency Dependency, string Path)> registeredDependencies = new List<(ExtensionManifest.NuGetPackageReference.RegisteredDependency, string)>();

		/// <summary>
		/// Loads each folder of StoragePath\Extensions whose Manifest.json has its id in EnabledExtensions. A manifest
		/// that can't be read, a required extension that is missing or too old, and any failure while loading go to the
		/// failure dialog, and that extension is skipped.
		/// </summary>
		public static async Task LoadAsync()
		{
			var extensionsDirectoryInfo = new DirectoryInfo(Path.Combine(App.StoragePath, "Extensions"));
			if (!extensionsDirectoryInfo.Exists)
				return;
			var manifests = new Dictionary<Guid, (DirectoryInfo DirectoryInfo, ExtensionManifest Manifest)>();
			foreach (var extensionDirectoryInfo in extensionsDirectoryInfo.GetDirectories())
			{
				var manifestFileInfo = new FileInfo(Path.Combine(extensionDirectoryInfo.FullName, "Manifest.json"));
				if (!manifestFileInfo.Exists)
					continue;
				ExtensionManifest manifest;
				try
				{
					manifest = await Extension.ReadManifestAsync(manifestFileInfo);
				}
				catch (Exception ex)
				{
					ExtensionLoadFailureDialog.Present(extensionDirectoryInfo.Name, null, null, ex);
					continue;
				}
				// As in the extensions dialog, when several folders share an id the first one enumerated wins.
				if (App.Configuration.EnabledExtensions.Contains(manifest.Id) && !manifests.ContainsKey(manifest.Id))
					manifests.Add(manifest.Id, (extensionDirectoryInfo, manifest));
			}
			AppDomain.CurrentDomain.AssemblyResolve += ResolveRegisteredDependency;
			// The packages folder is the manager's source as well as its target: a package not installed yet is
			// fetched from the feed by DownloadPackageAsync.
			var packagesPath = Path.Combine(extensionsDirectoryInfo.FullName, "Packages");
			var packageManager = new PackageManager(new LocalPackageRepository(packagesPath), packagesPath);
			var visited = new HashSet<Guid>();
			foreach (var id in manifests.Keys)
				await LoadAsync(id, manifests, visited, packageManager);
		}

		/// <summary>
		/// Loads the extensions this one requires first, then installs its packages and runs its scripts.
		/// </summary>
		static async Task LoadAsync(Guid id, Dictionary<Guid, (DirectoryInfo DirectoryInfo, ExtensionManifest Manifest)> manifests, HashSet<Guid> visited, PackageManager packageManager)
		{
			if (!visited.Add(id))
				return;
			var (extensionDirectoryInfo, manifest) = manifests[id];
			try
			{
				foreach (var requiredExtension in manifest.RequiredExtensions ?? new Dictionary<Guid, ExtensionManifest.RequiredExtension>())
				{
					if (manifests.ContainsKey(requiredExtension.Key))
						await LoadAsync(requiredExtension.Key, manifests, visited, packageManager);
					if (!Extension.TryGetExtensionById(requiredExtension.Key, out _) || manifests[requiredExtension.Key].Manifest.Version < requiredExtension.Value.MinimumVersion)
						throw new InvalidOperationException($"It requires version {requiredExtension.Value.MinimumVersion} or later of the extension \"{requiredExtension.Value.Name}\", which is not loaded.");
				}

				var packages = new List<(IPackage Package, ExtensionManifest.NuGetPackageReference Reference, bool IsInstalled)>();
				foreach (var packageReference in manifest.NuGetPackageReferences ?? new Dictionary<string, ExtensionManifest.NuGetPackageReference>())
				{
					var package = packageManager.LocalRepository.FindPackage(packageReference.Key, packageReference.Value.Version);
					packages.Add(package != null ? (package, packageReference.Value, true) : (await DownloadPackageAsync(packageReference.Key, packageReference.Value.Version), packageReference.Value, false));
				}
				var packagesRequiringLicenseAcceptance = packages.Where(package => !package.IsInstalled && package.Package.RequireLicenseAcceptance).Select(package => package.Package).ToList();
				if (packagesRequiringLicenseAcceptance.Count > 0 && !NuGetPackageLicenseAcceptanceDialog.Present(null, manifest.Name, packagesRequiringLicenseAcceptance))
					return;
				var referencePaths = new List<string>();
				foreach (var (package, packageReference, isInstalled) in packages)
				{
					// Each package is installed without its dependencies: the manifest names every package it needs.
					if (!isInstalled)
						packageManager.InstallPackage(package, true, true);
					var installPath = packageManager.PathResolver.GetInstallPath(package);
					foreach (var copy in packageReference.Copies ?? new Dictionary<string, string>())
						File.Copy(Path.Combine(installPath, copy.Key), Path.Combine(extensionDirectoryInfo.FullName, copy.Value), true);
					referencePaths.AddRange((packageReference.Paths ?? new List<string>()).Select(path => Path.Combine(installPath, path)));
					registeredDependencies.AddRange((packageReference.RegisterDependencies ?? new List<ExtensionManifest.NuGetPackageReference.RegisteredDependency>()).Select(dependency => (dependency, Path.Combine(installPath, dependency.Path))));
				}

				// The scripts run in name order, each with the extension's globals as its globals object.
				var globals = new ExtensionGlobals(manifest.Id, extensionDirectoryInfo.FullName, new ExtensionInstallationStorage(App.Configuration, manifest.Id));
				var scriptOptions = ScriptOptions.Default
					.AddReferences(typeof(ExtensionGlobals).Assembly, typeof(Transactor).Assembly, typeof(IClientProxy).Assembly)
					.AddReferences(manifest.GlobalAssemblyCacheReferences ?? new List<string>())
					.AddReferences(referencePaths);
				foreach (var scriptFileInfo in extensionDirectoryInfo.GetFiles("*.csx").OrderBy(fileInfo => fileInfo.Name, StringComparer.OrdinalIgnoreCase))
					await CSharpScript.RunAsync(await File.ReadAllTextAsync(scriptFileInfo.FullName), scriptOptions.WithFilePath(scriptFileInfo.FullName), globals, typeof(ExtensionGlobals));
				extensions.Add(new Extension(manifest.Name, globals));
			}
			catch (Exception ex)
			{
				ExtensionLoadFailureDialog.Present(extensionDirectoryInfo.Name, id, manifest.Name, ex);
			}
		}

		/// <summary>
		/// The package from the feed's download address. NuGet.Core's own feed client needs WCF Data Services, which
		/// .NET does not have; its package reader and installer serve.
		/// </summary>
		static async Task<IPackage> DownloadPackageAsync(string id, SemanticVersion version)
		{
			using (var httpClient = new System.Net.Http.HttpClient())
				return new ZipPackage(new MemoryStream(await httpClient.GetByteArrayAsync(new Uri(new Uri(App.NuGetFeedUrl), "package/" + id + "/" + version))));
		}

		/// <summary>
		/// Answers a registered dependency by name, version, culture and public key token.
		/// </summary>
		static Assembly ResolveRegisteredDependency(object sender, ResolveEventArgs args)
		{
			var assemblyName = new AssemblyName(args.Name);
			var (dependency, path) = registeredDependencies.FirstOrDefault(registered =>
				string.Equals(registered.Dependency.Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase) &&
				registered.Dependency.Version == assemblyName.Version &&
				(registered.Dependency.Culture ?? "") == (assemblyName.CultureName ?? "") &&
				(registered.Dependency.PublicKeyToken ?? new byte[0]).SequenceEqual(assemblyName.GetPublicKeyToken() ?? new byte[0]));
			return path == null ? null : Assembly.LoadFrom(path);
		}

		/// <summary>
		/// Raises EngineStarting on each loaded extension, with the database path and a read-only storage over the
		/// settings read from the database, and connects the transactors it adds, each below the one before.
		/// </summary>
		public static async Task<Transactor> ConnectTransactorsAsync(Transactor transactor, string databasePath, IEnumerable<KeyValuePair<string, string>> databaseSettings)
		{
			foreach (var extension in extensions)
			{
				var e = new EngineStartingEventArgs(databasePath, new ExtensionDatabaseStorage(databaseSettings, extension.Globals.Id));
				extension.Globals.RaiseEngineStarting(e);
				foreach (var addedTransactor in e.AddedTransactors)
					transactor = await transactor.ConnectAsync(addedTransactor);
			}
			return transactor;
		}

		/// <summary>
		/// Gives each loaded extension the storage of the database just mounted.
		/// </summary>
		public static void SetDatabaseStorage(IClientProxy clientProxy)
		{
			foreach (var extension in extensions)
				extension.Globals.DatabaseStorage = new ExtensionDatabaseStorage(clientProxy, extension.Globals.Id);
		}
	}
}
