using System.Reflection;
[assembly: AssemblyTitle("PathOfSelnotix")]
[assembly: AssemblyVersion("1.14.0.0")]
