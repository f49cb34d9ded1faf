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
    }
}
