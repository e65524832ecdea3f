using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("Allevik")]
[assembly: AssemblyProduct("Allevik")]
[assembly: AssemblyCompany("Northwind Labs")]
[assembly: AssemblyCopyright("Copyright © Northwind Labs")]
[assembly: AssemblyTrademark("Northwind Labs")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: AssemblyInformationalVersion("1.0.0-beta")]

#if SIGNED
[assembly: InternalsVisibleTo("Allevik.Tests, PublicKey=0024000004800000940000000602000000240000525341310004000001000100c1b782c04514e97c9acd8a3d6574e54f2f53df7219236231c805f698b702a207a6b1c8d49c4ae22b8d3ec82e3f5c9909fcf37136b70650d91412b1d4506b7ad6e4596c0fbc0d4bdb20dd1bf7cb9ab925a412c740899ef008fd6c3cfe5c77592ac141fad4a52dcc1c0ca2335a69e828831dac8c2e42908593256ac3ceec7a6")]
#else
[assembly: InternalsVisibleTo("Allevik.Tests")]
#endif
