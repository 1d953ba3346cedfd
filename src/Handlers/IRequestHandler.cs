/*
 * Contract for objects that turn a parsed JSON request into a response string.
 */
using Newtonsoft.Json.Linq;

namespace TelviRel.Handlers
{
    public interface IRequestHandler
    {
        string Handle(JObject request);
    }
}
