using System.Reflection;
using PELTELOR.ElreVia.Core.Components;

[assembly: AssemblyTitle("PELTELOR.ElreVia.ImagePool")]
[assembly: AssemblyVersion("3.5.17.0")]
[assembly: PlugInGuid("{3D5F8A21-9B64-4C7E-8F02-1A6E4B3C9D57}")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ImagePool.Tests")]
