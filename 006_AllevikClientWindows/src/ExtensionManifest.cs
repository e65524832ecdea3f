/*
 * Data shapes for an extension's manifest: its id, name and numeric version, the global assembly
 * cache and NuGet packages it references, and the other extensions it needs, keyed by id with a
 * minimum version.
 */
using NuGet;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Allevik.Client.Windows
{
	public class ExtensionManifest
	{
		public List<string> GlobalAssemblyCacheReferences { get; set; }
		public Guid Id { get; set; }
		public string Name { get; set; }
		public Dictionary<string, NuGetPackageReference> NuGetPackageReferences { get; set; }
		public Dictionary<Guid, RequiredExtension> RequiredExtensions { get; set; }
		public uint Version { get; set; }

		/// <summary>
		/// Per package: files to copy, paths, and assembly identities to register, each with name,
		/// culture, version, public key token and content type.
		/// </summary>
		public class NuGetPackageReference
		{
			public Dictionary<string, string> Copies { get; set; }
			public List<string> Paths { get; set; }
			public List<RegisteredDependency> RegisterDependencies { get; set; }
			public SemanticVersion Version { get; set; }

			public class RegisteredDependency
			{
				public AssemblyContentType AssemblyContentType { get; set; }
				public string Culture { get; set; }
				public bool HasPublicKey { get; set; }
				public bool IsRetargetable { get; set; }
				public string Name { get; set; }
				public string Path { get; set; }
				public byte[] PublicKeyToken { get; set; }
				public Version Version { get; set; }
			}
		}

		public class RequiredExtension
		{
			public uint MinimumVersion { get; set; }
			public string Name { get; set; }
		}
	}
}
