using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace TelviRel.Handlers
{
    /// <summary>
    /// Fetches the simulator vehicle list from the remote service, stores a local copy and returns
    /// it wrapped. Handle logs the identifying fields, posts the body unchanged and times the call.
    /// A failed post returns a 504 error and an unparseable reply returns a 502 one. A parsed reply
    /// overwrites Data/Socrates/savedSimulatorVehicles.json under the current working directory
    /// before JsonFilters.WrapVehiclesResponse wraps it, and a failed write is only logged.
    /// </summary>
    public sealed class SimulatorVehiclesHandler : RequestHandlerBase
    {
        private readonly Stopwatch sw = new Stopwatch();

        public SimulatorVehiclesHandler(socratesConfig cfg) : base(cfg) { }
        protected override string LogLoc => "socrates.SimulatorVehicles";

        public override string Handle(JObject body)
        {
            // Absent keys log as empty text. These values are used only for logging, and the post
            // sends the original body.
            string serial = body["SERIAL_NUMBER"]?.ToString() ?? "";
            string hwid = body["HWID"]?.ToString() ?? "";
            string product = body["PRODUCT_MODEL"]?.ToString() ?? "";
            Log.Info(LogLoc, "Request → SERIAL_NUMBER:" + serial +
                             ", HWID:" + hwid +
                             ", PRODUCT_MODEL:" + product);

            string json;
            JObject jo;

            // 1) Llamada al servicio por HTTP
            try
            {
                // Restart zeroes the stopwatch so that the elapsed time logged afterwards belongs
                // to this request only.
                sw.Restart();
                json = SMKCOM.HttpService.PostJson(
                    Config.endPoint_principal + "/" + Config.simulatorVehicles_serviceName,
                    body.ToString(Formatting.None),
                    Config.timeout_socrates
                );
                sw.Stop();
                Log.Info(LogLoc, $"Tiempo respuesta servidor: {sw.Elapsed}");
            }
            catch (Exception ex)
            {
                Log.Error(LogLoc, "Error HTTP: " + ex.Message);
                return BuildError("504", "Sin conexión al servidor");
            }

            // 2) Parseo del JSON de respuesta
            try { jo = JObject.Parse(json); }
            catch (Exception ex)
            {
                // Replies whose root is an array, a scalar or malformed text all throw in
                // JObject.Parse and return the 502 result.
                Log.Error(LogLoc, "JSON servidor inválido: " + ex.Message);
                return BuildError("502", "Respuesta servidor corrupta");
            }

            // 3) Guardar siempre los datos tal cual vienen
            try
            {
                // The path is resolved against the working directory at call time, not against the
                // executable's folder.
                string path = Path.Combine(Directory.GetCurrentDirectory(),
                                           "Data", "Socrates",
                                           "savedSimulatorVehicles.json");
                // CreateDirectory is a no-op for an existing folder, so this runs safely before
                // every write.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each successful call replaces the whole file with the compact form of the parsed
                // reply, so only data that parsed is stored.
                File.WriteAllText(path, jo.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                // A write failure does not change the outcome, and the wrapped reply is still
                // returned below.
                Log.Error(LogLoc, "No se pudo escribir cache local: " + ex.Message);
            }

            // 4) Devolver envuelto
            return JsonFilters.WrapVehiclesResponse(jo);
        }
    }
}
