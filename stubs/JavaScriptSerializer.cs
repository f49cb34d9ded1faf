// Stand-in for .NET Framework's System.Web.Script.Serialization.JavaScriptSerializer (in
// System.Web.Extensions), which no package serves for .NET 10. Only Serialize is kept, and the work
// is handed to System.Text.Json.
using System.Text.Json;

namespace System.Web.Script.Serialization {
    /// <summary>
    /// Serializes an object graph to JSON text.
    /// </summary>
    internal sealed class JavaScriptSerializer {
        public string Serialize(object obj) {
            return JsonSerializer.Serialize<object>(obj);
        }
    }
}
