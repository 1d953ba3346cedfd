/*
 * Routes JSON requests by their outer key to one handler and returns that handler's JSON text. The
 * constructor loads the configuration once and shares it across a table of handlers, one instance
 * per request type. Callers either use the string overload synchronously or pass a callback; the
 * callback path runs the same routine on a new background thread and delivers the result there.
 * The synchronous path parses the text, takes the first property's name as the request type and
 * its value as the body, looks up the handler, and times and logs the call. Bad JSON, an empty
 * object, an unknown type or an exception escaping a handler each return a flat
 * RETURN_CODE/RETURN_MESSAGE object, never an exception.
 */
using SMKCOM;
using TelviRel.Handlers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TelviRel
{
    public class socrates
    {
        #region init
        private readonly socratesConfig config;
        /// <summary>
        /// Each handler object serves every request of its type for the life of this instance.
        /// </summary>
        private readonly Dictionary<string, IRequestHandler> handlers;

        private readonly string logLoc  = "socrates";
        private readonly LOG    log     = new LOG();
        private readonly csCache cache  = new csCache();
        public socrates()
        {
            var configJson = cache.selectElements("softwareType");
            config = new socratesConfig();
            // OrdinalIgnoreCase lets "get_students_request" match GET_STUDENTS_REQUEST.
            handlers = new Dictionary<string, IRequestHandler>(StringComparer.OrdinalIgnoreCase)
            {
                { "SESSION_BEGIN_REQUEST",   new SessionBeginHandler(config) },
                { "SESSION_END_REQUEST",     new SessionEndHandler(config) },
                { "EXERCISE_INFO_REQUEST",   new ExerciseInfoHandler(config) },
                { "GET_SCENERIES_REQUEST",   new SimulatorSceneriesHandler(config) },
                { "GET_VEHICLES_REQUEST",    new SimulatorVehiclesHandler(config) },
                { "GET_SIMULATORS_REQUEST",  new CenterSimulatorsHandler(config) },
                { "GET_STUDENTS_REQUEST",    new CenterStudentsHandler(config) },
                { "GET_EXERCISES_REQUEST",   new CenterExercisesHandler(config) },
                { "GET_SESSIONS_REQUEST",    new CenterSessionsHandler(config) },
                { "MISSION_ID_REQUEST",      new CreateMissionIDHandler(config) }
            };
        }
        #endregion

        #region sendSocratesMessage
        public void sendSocratesMessage(string unityMessage, SocratesRequestCompleted unityCallback)
        {
            // Each worker thread gets its own request and callback, so overlapping calls do not
            // overwrite each other. Background thread, so a pending request does not keep the
            // process alive at shutdown.
            var thread = new Thread(() => AsyncSendMessage(unityMessage, unityCallback)) { IsBackground = true };
            thread.Start();
        }
        /// <summary>
        /// Runs on the worker thread, so the callback fires there, not on the thread that called
        /// sendSocratesMessage; a null callback just discards the result.
        /// </summary>
        private void AsyncSendMessage(string requestRaw, SocratesRequestCompleted callback)
        {
            var response = sendSocratesMessage(requestRaw);
            callback?.Invoke(response);
        }
        
        public string sendSocratesMessage(string requestJson)
        {
            log.Data(logLoc, "Request ► " + requestJson);

            JObject root;
            // A top-level array or malformed text both throw here and return BAD_JSON with the
            // parser message.
            try   { root = JObject.Parse(requestJson); }
            catch (Exception ex) { return ErrorResponse("BAD_JSON", ex.Message); }

            // Only the first property counts. In {"GET_STUDENTS_REQUEST":{"HWID":"x"},"OTHER":1},
            // tipo is GET_STUDENTS_REQUEST, the body is {"HWID":"x"}, and OTHER is ignored.
            var first = root.Properties().FirstOrDefault();
            if (first == null) return ErrorResponse("EMPTY", "JSON sin contenido");

            string tipo = first.Name;
            // A non-object value, such as a string or null, becomes an empty body, so handlers
            // read every field as empty or 0.
            JObject body = first.Value as JObject ?? new JObject();

            if (!handlers.TryGetValue(tipo, out var handler))
                return ErrorResponse("UNKNOWN", "Tipo request no soportado: " + tipo);
            
            try
            {
                // Each call times itself, so overlapping requests log their own durations.
                var stopW = Stopwatch.StartNew();
                // Handlers already turn HTTP and parse failures into error JSON, so the catch
                // below sees only other exceptions, such as ExerciseInfoHandler's failed int
                // conversion.
                string response = handler.Handle(body);
                stopW.Stop();
                log.Info(logLoc, "Response ◄ " + response);
                log.Info(logLoc, $"Procesado {tipo} en {stopW.Elapsed}");
                return response;
            }
            catch (Exception ex)
            {
                log.Error(logLoc, $"Error handler {tipo}: {ex}");
                return ErrorResponse("SERVER_ERROR", ex.Message);
            }
        }
        /// <summary>
        /// Same shape as RequestHandlerBase.BuildError, but carries the text codes used at this
        /// routing level.
        /// </summary>
        private string ErrorResponse(string code, string message) => 
            new JObject { ["RETURN_CODE"] = code,["RETURN_MESSAGE"] = message }.ToString(Newtonsoft.Json.Formatting.None);
        #endregion
    }
}
