/*
 * Relays a request body to the remote exercises service and returns the reply inside a
 * GET_EXERCISES_RESPONSE envelope. Handle posts the body unchanged to Config.endPoint_principal +
 * "/" + Config.centerExercises_serviceName, parses the reply, overwrites a local copy on disk,
 * then hands it to JsonFilters.WrapExercisesResponse. An exception from the HTTP call yields a
 * flat 504 error, and an unparsable reply yields a 502. A failed disk write is only logged, and
 * the reply is still returned.
 */
using SMKCOM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;

namespace TelviRel.Handlers
{
    public sealed class CenterExercisesHandler : RequestHandlerBase
    {
        protected override string LogLoc => "socrates.CenterExercises";
        /// <summary>
        /// Times only the HTTP round trip and is restarted on each call.
        /// </summary>
        private readonly Stopwatch sw = new Stopwatch();

        public CenterExercisesHandler(socratesConfig cfg) : base(cfg) { }

        public override string Handle(JObject body)
        {
            // 1) Leemos los cuatro campos requeridos:
            string serialNumber = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid         = body["HWID"]?.ToString() ?? "";
            string productModel = body["PRODUCT_MODEL"]?.ToString() ?? "";
            // These four values only feed the log line; absent keys show as empty strings, and the
            // server still gets the whole original body.
            string searchTerm   = body["SEARCH_TERM"]?.ToString() ?? "";

            Log.Info(LogLoc, "Request → SERIAL_NUMBER: " + serialNumber+
                            ", HWID: "         + hwid+
                            ", PRODUCT_MODEL: "+ productModel+
                            ", SEARCH_TERM: "  + searchTerm);

            //  Llamar al servidor real
            string realResponse;
            try
            {
                sw.Restart();
                realResponse = HttpService.PostJson(Config.endPoint_principal + "/" + Config.centerExercises_serviceName, body.ToString(Formatting.None),Config.timeout_socrates);
                sw.Stop();
                Log.Info(LogLoc,$"Tiempo respuesta servidor: {sw.Elapsed}");
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "Error HTTP: " + ex.Message);
                return BuildError("504", "Sin conexión al servidor");
            }

            // Convertir la cadena retornada en un JObject (se asume que viene en el mismo envelope)
            JObject serverJson;
            try
            {
                // Parse accepts only an object at the top level, so an array or plain-text reply
                // also ends in the 502 below.
                serverJson = JObject.Parse(realResponse);
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "JSON servidor inválido: " + ex.Message);
                return BuildError("502", "Respuesta servidor corrupta");
            }

            // Escribir esa respuesta completa en “savedCenterExercises.json”
            //      Para evitar errores de ruta, combinamos con la carpeta de trabajo actual
            try
            {
                // The path is resolved against the process working directory, and each call
                // replaces the previous file contents.
                string cachePath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Data", "Socrates", "savedCenterExercises.json"
                );
                // Nos aseguramos de que exista la carpeta
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, serverJson.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "No se pudo escribir cache local: " + ex.Message);
            }

            // Only RETURN_CODE, RETURN_MESSAGE and EXERCISES reach the caller; any other top-level
            // key survives only in the saved file.
            return JsonFilters.WrapExercisesResponse(serverJson);
        }
    }
}
