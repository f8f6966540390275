using System.Reflection;

[assembly: AssemblyVersion ("23.2.0.0")]
