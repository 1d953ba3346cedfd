/*
 * Forwards a session-end request to the remote service and returns the parsed reply in wrapped
 * form. Handle logs the identifying fields and posts the body unchanged to the principal endpoint
 * joined with the session-end service name. Any exception from the post returns a 504 error, an
 * unparseable reply returns a 502 error, and a parsed reply goes to
 * JsonFilters.WrapSessionEndResponse.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace TelviRel.Handlers
{
    public sealed class SessionEndHandler : RequestHandlerBase
    {
        private readonly Stopwatch sw = new Stopwatch();

        public SessionEndHandler(socratesConfig cfg) : base(cfg) { }
        protected override string LogLoc => "socrates.SessionEnd";

        public override string Handle(JObject body)
        {
            string serial = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid = body["HWID"]?.ToString() ?? "";
            string studentId = body["STUDENT_ID"]?.ToString() ?? "";
            // Absent keys log as empty text or 0 and have no effect on what is posted, because the
            // body is forwarded as received.
            int exerciseId = body["EXERCISE_ID"]?.Value<int>() ?? 0;
            int missionId = body["MISSION_ID"]?.Value<int>() ?? 0;
            Log.Info(LogLoc,
                $"Request → SERIAL_NUMBER:{serial}, HWID:{hwid}, STUDENT_ID:{studentId}, EXERCISE_ID:{exerciseId}, MISSION_ID:{missionId}");

            string json;
            JObject jo;
            try
            {
                // Restart clears the elapsed time left by the previous call before timing this
                // post.
                sw.Restart();
                json = SMKCOM.HttpService.PostJson(Config.endPoint_principal + "/" + Config.sessionEnd_serviceName,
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

            // Only a reply whose root is a JSON object parses here. Arrays, scalars and malformed
            // text all return the 502 result.
            try { jo = JObject.Parse(json); }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "JSON servidor inválido: " + ex.Message);
                return BuildError("502", "Respuesta servidor corrupta");
            }

            return JsonFilters.WrapSessionEndResponse(jo);
        }
    }
}
