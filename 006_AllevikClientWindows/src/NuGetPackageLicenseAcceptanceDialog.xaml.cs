/*
 * Asks the user to accept the licenses of an extension's NuGet packages. Present returns true only
 * when the Accept handler closes the dialog. Each package is bound as a tuple of its authors
 * sorted and comma-joined, description, icon URL, license URL, and title, falling back to Id. That
 * tuple list is paired with the extension name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class NuGetPackageLicenseAcceptanceDialog : Window
	{
		public static bool Present(Window owner, string extensionName, IEnumerable<NuGet.IPackage> nuGetPackages)
			=> new NuGetPackageLicenseAcceptanceDialog
			{
				Owner = owner,
				WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
				DataContext = Tuple.Create(extensionName, nuGetPackages.Select(nuGetPackage => Tuple.Create(string.Join(", ", nuGetPackage.Authors.OrderBy(author => author)), nuGetPackage.Description, nuGetPackage.IconUrl, nuGetPackage.LicenseUrl, nuGetPackage.Title ?? nuGetPackage.Id)).ToImmutableArray()),
			}.ShowDialog() == true;

		public NuGetPackageLicenseAcceptanceDialog() => InitializeComponent();

		private void AcceptClickHandler(object sender, RoutedEventArgs e) => DialogResult = true;
	}
}
