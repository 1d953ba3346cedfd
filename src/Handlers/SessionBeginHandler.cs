/*
 * Forwards a session-begin request to the remote service and returns the parsed reply in wrapped
 * form. Handle logs a few identifying fields and posts the whole body unchanged to the principal
 * endpoint joined with the session-begin service name. A failed post returns an error coded 504, a
 * reply that cannot be parsed returns one coded 502, and a good reply goes to
 * JsonFilters.WrapSessionBeginResponse.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace TelviRel.Handlers
{
    public sealed class SessionBeginHandler : RequestHandlerBase
    {
        private readonly Stopwatch sw = new Stopwatch();

        public SessionBeginHandler(socratesConfig cfg) : base(cfg) { }
        protected override string LogLoc => "socrates.SessionBegin";

        public override string Handle(JObject body)
        {
            string serial = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid = body["HWID"]?.ToString() ?? "";
            string studentId = body["STUDENT_ID"]?.ToString() ?? "";
            // Missing keys log as empty text or 0. These values are used only for the log line,
            // and the post sends the original body.
            int exerciseId = body["EXERCISE_ID"]?.Value<int>() ?? 0;
            int missionId = body["MISSION_ID"]?.Value<int>() ?? 0;
            Log.Info(LogLoc,
                $"Request → SERIAL_NUMBER:{serial}, HWID:{hwid}, STUDENT_ID:{studentId}, EXERCISE_ID:{exerciseId}, MISSION_ID:{missionId}");

            string json;
            JObject jo;
            try
            {
                // Restart zeroes the shared stopwatch, so each call logs only its own round-trip
                // time.
                sw.Restart();
                json = SMKCOM.HttpService.PostJson(Config.endPoint_principal + "/" + Config.sessionBegin_serviceName,
                                                    body.ToString(Formatting.None),
                                                    Config.timeout_socrates);
                sw.Stop();
                Log.Info(LogLoc, $"Tiempo respuesta servidor: {sw.Elapsed}");
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "Error HTTP: " + ex.Message);
                return BuildError("504", "Sin conexión al servidor");
            }

            // JObject.Parse also throws when the reply is valid JSON whose root is an array or a
            // scalar, so such replies also get the 502 result.
            try { jo = JObject.Parse(json); }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "JSON servidor inválido: " + ex.Message);
                return BuildError("502", "Respuesta servidor corrupta");
            }

            return JsonFilters.WrapSessionBeginResponse(jo);
        }
    }
}
