// Stands in for Environment.ProcessPath (.NET 6+), which Mono lacks: the running program's own file, not mono's.
using System.Reflection;

namespace System;

internal static class EnvironmentProcessPathExtensions
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
