/*
 * Asks the remote server for the simulator list, saves the parsed reply, and returns it as
 * GET_SIMULATORS_RESPONSE. The flow is the same as for the other center handlers. The untouched
 * body is posted to endPoint_principal/centerSimulators_serviceName with timeout_socrates, the
 * text is parsed into a JObject, and the reply is written to
 * Data/Socrates/savedCenterSimulators.json. JsonFilters.WrapSimulatorsResponse then trims it. Only
 * the HTTP call and the parse can end Handle early, with flat 504 and 502 errors; the disk write
 * cannot.
 */
using SMKCOM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;

namespace TelviRel.Handlers
{
    public sealed class CenterSimulatorsHandler : RequestHandlerBase
    {
        protected override string LogLoc => "socrates.CenterSimulators";
        /// <summary>
        /// Measures the time spent in PostJson alone, excluding parsing and the file write.
        /// </summary>
        private readonly Stopwatch sw = new Stopwatch();

        public CenterSimulatorsHandler(socratesConfig cfg) : base(cfg) { }

        public override string Handle(JObject body)
        {
            // 1) Leemos los tres campos requeridos:
            string serialNumber     = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid             = body["HWID"]?.ToString() ?? "";
            // Missing keys log as empty text; nothing here rejects a request that lacks them.
            string productModel     = body["PRODUCT_MODEL"]?.ToString() ?? "";

            Log.Info(LogLoc, "Request → SERIAL_NUMBER:" + serialNumber + 
                            ", HWID:" + hwid + 
                            ", PRODUCT_MODEL:" + productModel);

            string realResponse;
            try
            {
                // 2) Mandar al servidor real
                sw.Restart();
                realResponse = HttpService.PostJson( Config.endPoint_principal + "/" + Config.centerSimulators_serviceName,body.ToString(Formatting.None), Config.timeout_socrates
                );
                sw.Stop();
                Log.Info(LogLoc,$"Tiempo respuesta servidor: {sw.Elapsed}");
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "Error HTTP: " + ex.Message);
                return BuildError("504", "Sin conexión al servidor");
            }

            JObject serverJson;
            try
            {
                // Any reply that is not a single JSON object throws here and becomes the 502
                // below.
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
                    "Data", "Socrates", "savedCenterSimulators.json"
                );
                // Creates Data/Socrates if absent, so the first call on a fresh install does not
                // fail the write.
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, serverJson.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "No se pudo escribir cache local: " + ex.Message);
            }

            // Other top-level keys of the reply are dropped here but kept in the saved file.
            return JsonFilters.WrapSimulatorsResponse(serverJson);
        }
    }
}
