/*
 * Fetches the session list from the remote server, keeps a copy, and returns it wrapped as
 * GET_SESSIONS_RESPONSE. The body goes out unmodified to
 * endPoint_principal/centerSessions_serviceName. The reply is parsed, written to
 * Data/Socrates/savedCenterSessions.json under the working directory, and reduced by
 * JsonFilters.WrapSessionsResponse. Transport exceptions map to a flat 504 error and unparsable
 * replies to a flat 502. Cache write failures are logged without changing the result.
 */
using SMKCOM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;

namespace TelviRel.Handlers
{
    public sealed class CenterSessionsHandler : RequestHandlerBase
    {
        protected override string LogLoc => "socrates.CenterSessions";
        private readonly Stopwatch sw = new Stopwatch();

        public CenterSessionsHandler(socratesConfig cfg) : base(cfg) { }

        public override string Handle(JObject body)
        {
            // 1) Leemos los tres campos requeridos:
            string serialNumber     = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid             = body["HWID"]?.ToString() ?? "";
            // These are read only for logging; the server receives the original body, extra keys
            // included.
            string productModel     = body["PRODUCT_MODEL"]?.ToString() ?? "";

            Log.Info(LogLoc, "Request → SERIAL_NUMBER:" + serialNumber + 
                            ", HWID:" + hwid + 
                            ", PRODUCT_MODEL:" + productModel);
            string realResponse;
            try
            {
                // 2) Mandar al servidor real
                sw.Restart();
                realResponse = HttpService.PostJson( Config.endPoint_principal + "/" + Config.centerSessions_serviceName,body.ToString(Formatting.None), Config.timeout_socrates
                );
                sw.Stop();
                Log.Info(LogLoc,$"Tiempo respuesta servidor: {sw.Elapsed}");
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "Error HTTP: " + ex.Message);
                // The error object sits at the top level, not inside GET_SESSIONS_RESPONSE.
                return BuildError("504", "Sin conexión al servidor");
            }

            JObject serverJson;
            try
            {
                serverJson = JObject.Parse(realResponse);
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "JSON servidor inválido: " + ex.Message);
                return BuildError("502", "Respuesta servidor corrupta");
            }

            try
            {
                string cachePath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Data", "Socrates", "savedCenterSessions.json"
                );
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                // Stored compact; a later call overwrites it whole.
                File.WriteAllText(cachePath, serverJson.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "No se pudo escribir cache local: " + ex.Message);
            }

            // Keeps RETURN_CODE, RETURN_MESSAGE and SESSIONS; a reply lacking SESSIONS serializes
            // that key as null.
            return JsonFilters.WrapSessionsResponse(serverJson);
        }
    }
}
