using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace IxmeVia.StandardLogging.Tests {
    /// <summary>
    /// Hosts the engine in-process with the module imported by path, as Import-Module does.
    /// </summary>
    internal static class CmdletHost {
        public static PowerShell Create(string script) {
            var state = InitialSessionState.CreateDefault2();
            state.ImportPSModule(new[] { typeof(WriteStructuredLogCommand).Assembly.Location });
            var shell = PowerShell.Create(state);
            shell.AddScript(script);
            return shell;
        }

        /// <summary>
        /// Runs a script and returns the id of its only error, or null when it wrote none.
        /// </summary>
        public static string Run(string script) {
            using (var shell = Create(script)) {
                shell.Invoke();
                return shell.Streams.Error.SingleOrDefault()?.FullyQualifiedErrorId;
            }
        }
    }
}
