using System.Diagnostics;
using System.Reflection;

namespace Polyfills;

/// <summary>
/// Environment.ProcessId and Environment.ProcessPath for net48, in place of the Polyfill
/// package's (the build removes its EnvironmentPolyfill.cs). ProcessPath is the program's own exe,
/// as .NET Framework gives it on Windows; the package's reads the process's main module, which
/// under Mono is the runtime.
/// </summary>
static partial class Polyfill
{
    extension(Environment)
    {
        public static int ProcessId
        {
            get
            {
                using var process = Process.GetCurrentProcess();
                return process.Id;
            }
        }

        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
