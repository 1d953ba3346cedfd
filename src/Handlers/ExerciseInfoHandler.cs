/*
 * Requests details of one exercise from the remote server and returns the whole reply under
 * EXERCISE_INFO_RESPONSE. The body is posted unchanged to
 * endPoint_principal/exerciseInfo_serviceName. The parsed object is wrapped without trimming, and
 * no local copy is kept. HTTP exceptions yield a flat 504 error and unparsable replies a flat 502.
 */
using SMKCOM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;

namespace TelviRel.Handlers
{
    public sealed class ExerciseInfoHandler : RequestHandlerBase
    {
        protected override string LogLoc => "socrates.ExerciseInfo";
        private readonly Stopwatch sw = new Stopwatch();

        public ExerciseInfoHandler(socratesConfig cfg) : base(cfg) { }

        public override string Handle(JObject body)
        {
            // 1) Leemos los cinco campos requeridos:
            string serialNumber  = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid          = body["HWID"]?.ToString() ?? "";
            string studentID     = body["STUDENT_ID"]?.ToString() ?? "";
            // A missing key gives 0. A value that cannot convert to int, such as "abc", throws
            // here outside any try, and socrates reports it as SERVER_ERROR.
            int    exerciseID    = body["EXERCISE_ID"]?.Value<int>() ?? 0;
            // Same conversion rule as EXERCISE_ID: absent means 0, and unconvertible text throws.
            int    missionID    = body["MISSION_ID"]?.Value<int>() ?? 0;

            Log.Info(LogLoc,
                $"Request → SERIAL_NUMBER:{serialNumber}, HWID:{hwid}, STUDENT_ID:{studentID}, EXERCISE_ID:{exerciseID}, MISSION_ID:{missionID}");
            
            string realResponse;
            try
            {
                // 2) Mandar al servidor real
                sw.Restart();
                // Only the original body is sent; the converted ids above serve the log line
                // alone.
                realResponse = HttpService.PostJson( Config.endPoint_principal + "/" + Config.exerciseInfo_serviceName,body.ToString(Formatting.None), Config.timeout_socrates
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
                serverJson = JObject.Parse(realResponse);
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "JSON servidor inválido: " + ex.Message);
                // Any reply that is not a JSON object lands here.
                return BuildError("502", "Respuesta servidor corrupta");
            }

            // 3) Compacta y devuélvela (igual que el Login)
            return JsonFilters.WrapExerciseInfoResponse(serverJson);
        }
    }
}
