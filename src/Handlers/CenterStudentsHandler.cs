/*
 * Forwards a student lookup to the remote server and returns the answer as GET_STUDENTS_RESPONSE.
 * The request body, including SEARCH_TERM, is posted as-is to
 * endPoint_principal/centerStudents_serviceName. The reply is parsed and saved to
 * Data/Socrates/savedCenterStudents.json under the working directory.
 * JsonFilters.WrapStudentsResponse then keeps only the return code, the return message and the
 * STUDENTS value. Transport exceptions and unparsable replies return flat 504 and 502 errors. A
 * failed save is logged and does not block the response.
 */
using SMKCOM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;

namespace TelviRel.Handlers
{
    public sealed class CenterStudentsHandler : RequestHandlerBase
    {
        protected override string LogLoc => "socrates.CenterStudents";
        private readonly Stopwatch sw = new Stopwatch();

        public CenterStudentsHandler(socratesConfig cfg) : base(cfg) { }

        public override string Handle(JObject body)
        {
            // 1) Leemos los cuatro campos requeridos:
            string serialNumber     = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid             = body["HWID"]?.ToString() ?? "";
            string productModel     = body["PRODUCT_MODEL"]?.ToString() ?? "";
            // SEARCH_TERM is only logged here; any filtering by it is up to the server, since the
            // body is forwarded unchanged.
            string searchTerm       = body["SEARCH_TERM"]?.ToString() ?? "";

            Log.Info(LogLoc, "Request → SERIAL_NUMBER: " + serialNumber +
                            ", HWID: "         + hwid +
                            ", PRODUCT_MODEL: "+ productModel +
                            ", SEARCH_TERM: "  + searchTerm);


            string realResponse;
            try
            {
                sw.Restart();
                // The body is re-serialized compactly, so the server gets the same content without
                // the caller's whitespace.
                realResponse = HttpService.PostJson(Config.endPoint_principal + "/" + Config.centerStudents_serviceName, body.ToString(Formatting.None),Config.timeout_socrates);
                sw.Stop();
                Log.Info(LogLoc,$"Tiempo respuesta servidor: {sw.Elapsed}");
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "Error HTTP: " + ex.Message);
                // The reply carries RETURN_CODE "504" at the top level with no
                // GET_STUDENTS_RESPONSE wrapper.
                return BuildError("504", "Sin conexión al servidor");
            }

            // Convertir la cadena retornada en un JObject (asumiendo que viene el mismo envelope)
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

            // Escribir esa respuesta completa en “savedCenterStudents.json”
            try
            {
                // The file name is fixed, so the cache holds only the latest student reply,
                // whatever SEARCH_TERM was used.
                string cachePath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Data", "Socrates", "savedCenterStudents.json"
                );
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, serverJson.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                // Logged only; the caller still gets the server data.
                Log.Error(LogLoc, "No se pudo escribir cache local: " + ex.Message);
            }

            // A reply without STUDENTS still returns an envelope, with that key set to null.
            return JsonFilters.WrapStudentsResponse(serverJson);
        }
    }
}
