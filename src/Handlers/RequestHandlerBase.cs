/*
 * Base for the request handlers. It holds the shared configuration and a logger, makes each
 * subclass name its log location, and builds the flat error reply the handlers return on failure.
 */
using SMKCOM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelviRel.Handlers
{
    public abstract class RequestHandlerBase : IRequestHandler
    {
        protected readonly socratesConfig Config;
        protected readonly LOG Log = new LOG();
        protected abstract string LogLoc { get; }

        protected RequestHandlerBase(socratesConfig cfg) => Config = cfg;

        public abstract string Handle(JObject request);

        /// <summary>
        /// Produces compact {"RETURN_CODE":code,"RETURN_MESSAGE":message} with no response
        /// envelope, e.g. {"RETURN_CODE":"504","RETURN_MESSAGE":"Sin conexión al servidor"}.
        /// </summary>
        protected static string BuildError(string code, string message)
        {
            return new JObject { 
                ["RETURN_CODE"] = code,
                ["RETURN_MESSAGE"] = message
                }.ToString(Formatting.None);
        }
    }
}
