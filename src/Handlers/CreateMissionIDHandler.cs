/*
 * Requests a mission identifier from the remote server and returns the full reply under
 * MISSION_ID_RESPONSE. The body is posted unchanged to
 * endPoint_principal/createMissionID_ServiceName. Unlike the center handlers, nothing is written
 * to disk, and the reply is not trimmed. An HTTP exception gives a flat 504 error and an
 * unparsable reply a flat 502.
 */
using SMKCOM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;

namespace TelviRel.Handlers
{
    public sealed class CreateMissionIDHandler : RequestHandlerBase
    {
        protected override string LogLoc => "socrates.CreateMissionID";
        private readonly Stopwatch sw = new Stopwatch();
        public CreateMissionIDHandler(socratesConfig cfg) : base(cfg) {}
        public override string Handle(JObject body)
        {
            // 1) Leemos los tres campos requeridos:
            string serialNumber     = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid             = body["HWID"]?.ToString() ?? "";
            // These are used only for logging.
            string productModel     = body["PRODUCT_MODEL"]?.ToString() ?? "";

            Log.Info(LogLoc, "Request → SERIAL_NUMBER:" + serialNumber+
                            ", HWID:" + hwid +
                            ", PRODUCT_MODEL:" + productModel);

            // 2) Llamar al servidor real
            string realResponse;
            try
            {
                sw.Restart();
                realResponse = HttpService.PostJson(Config.endPoint_principal + "/" + Config.createMissionID_ServiceName,body.ToString(Formatting.None), Config.timeout_socrates);
                sw.Stop();
                Log.Info(LogLoc,$"Tiempo respuesta servidor: {sw.Elapsed}");
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "Error HTTP: " + ex.Message);
                // Returned without the MISSION_ID_RESPONSE envelope.
                return BuildError("504", "Sin conexión al servidor");
            }

            // 3) Convertir la cadena retornada en un JObject (asumiendo que viene con el mismo envelope)
            JObject serverJson;
            try
            {
                serverJson = JObject.Parse(realResponse);
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "JSON servidor inválido: " + ex.Message);
                // JObject.Parse rejects anything but a top-level object, so even valid JSON arrays
                // end here.
                return BuildError("502", "Respuesta servidor corrupta");
            }

            // Every key of the server reply is passed through untouched beneath the single wrapper
            // key.
            return JsonFilters.WrapCreateMissionIDResponse(serverJson);
        }
    }
}
