using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace TelviRel
{
    /// <summary>
    ///  Helpers únicos que “envuelven” JSON de respuesta.
    ///  Ninguno depende del estado ─ el Handler decide de dónde llega el JSON.
    /// </summary>
    public static class JsonFilters
    {
        /// <summary>1. SCENERIES → GET_SCENERIES_RESPONSE</summary>
        public static string WrapSceneriesResponse(JObject src)
        {
            // Only these three keys are copied from the server reply; any other field it sends is
            // dropped, and a missing key becomes a JSON null in the output.
            var inner = new JObject
            {
                ["RETURN_CODE"]    = src["RETURN_CODE"],
                ["RETURN_MESSAGE"] = src["RETURN_MESSAGE"],
                ["SCENERIES"]      = src["SCENERIES"]
            };
            // The client looks for this outer name to tell the reply type, so it must match what
            // the client parses.
            var outer = new JObject { ["GET_SCENERIES_RESPONSE"] = inner };
            // Formatting.None gives single-line JSON with no whitespace.
            return outer.ToString(Formatting.None);
        }

        /// <summary>2. VEHICLES → GET_VEHICLES_RESPONSE</summary>
        public static string WrapVehiclesResponse(JObject src)
        {
            // Same shape as the sceneries wrapper: RETURN_CODE, RETURN_MESSAGE and the list, with
            // every other server field dropped.
            var inner = new JObject
            {
                ["RETURN_CODE"]    = src["RETURN_CODE"],
                ["RETURN_MESSAGE"] = src["RETURN_MESSAGE"],
                ["VEHICLES"]       = src["VEHICLES"]
            };
            // The outer key names the reply type for the client.
            var outer = new JObject { ["GET_VEHICLES_RESPONSE"] = inner };
            return outer.ToString(Formatting.None);
        }

        /// <summary>3. SIMULATORS → GET_SIMULATORS_RESPONSE</summary>
        public static string WrapSimulatorsResponse(JObject src)
        {
            // Keeps only the return pair and SIMULATORS; a missing key is emitted as null, not
            // left out.
            var inner = new JObject
            {
                ["RETURN_CODE"]    = src["RETURN_CODE"],
                ["RETURN_MESSAGE"] = src["RETURN_MESSAGE"],
                ["SIMULATORS"]     = src["SIMULATORS"]
            };
            var outer = new JObject { ["GET_SIMULATORS_RESPONSE"] = inner };
            return outer.ToString(Formatting.None);
        }

        /// <summary>4. STUDENTS → GET_STUDENTS_RESPONSE</summary>
        public static string WrapStudentsResponse(JObject src)
        {
            // Keeps only the return pair and STUDENTS; extra server fields never reach the client.
            var inner = new JObject
            {
                ["RETURN_CODE"]    = src["RETURN_CODE"],
                ["RETURN_MESSAGE"] = src["RETURN_MESSAGE"],
                ["STUDENTS"]       = src["STUDENTS"]
            };
            var outer = new JObject { ["GET_STUDENTS_RESPONSE"] = inner };
            return outer.ToString(Formatting.None);
        }

        /// <summary>5. EXERCISES → GET_EXERCISES_RESPONSE</summary>
        public static string WrapExercisesResponse(JObject src)
        {
            // Keeps only the return pair and EXERCISES from the server JSON.
            var inner = new JObject
            {
                ["RETURN_CODE"]    = src["RETURN_CODE"],
                ["RETURN_MESSAGE"] = src["RETURN_MESSAGE"],
                ["EXERCISES"]      = src["EXERCISES"]
            };
            var outer = new JObject { ["GET_EXERCISES_RESPONSE"] = inner };
            return outer.ToString(Formatting.None);
        }

        /// <summary>6. SESSIONS → GET_SESSIONS_RESPONSE</summary>
        public static string WrapSessionsResponse(JObject src)
        {
            // Keeps only the return pair and SESSIONS from the server JSON.
            var inner = new JObject
            {
                ["RETURN_CODE"]    = src["RETURN_CODE"],
                ["RETURN_MESSAGE"] = src["RETURN_MESSAGE"],
                ["SESSIONS"]       = src["SESSIONS"]
            };
            var outer = new JObject { ["GET_SESSIONS_RESPONSE"] = inner };
            return outer.ToString(Formatting.None);
        }

        /// <summary>
        ///  Envuelve el serverJson completo bajo "LOGIN_RESPONSE".
        /// </summary>
        public static string WrapLoginResponse(JObject serverJson)
        {
            // No modificamos serverJson en absoluto.
            var root = new JObject
            {
                ["LOGIN_RESPONSE"] = serverJson
            };
            // Unlike the list wrappers, the whole server object is nested here, so every field the
            // server sends reaches the client.
            return root.ToString(Formatting.None);
        }

        /// <summary>
        ///  Del mismo modo que el LoginResponse:
        ///  envuelve el serverJson completo bajo "LOGOUT_RESPONSE".
        /// </summary>
        public static string WrapLogoutResponse(JObject serverJson)
        {
            // No tocamos serverJson en absoluto
            var root = new JObject
            {
                ["LOGOUT_RESPONSE"] = serverJson
            };
            return root.ToString(Formatting.None);
        }
        /// <summary>
        /// Recibe el JSON proveniente del servidor
        /// y simplemente lo “envuelve” bajo "EXERCISE_INFO_RESPONSE".
        /// </summary>
        public static string WrapExerciseInfoResponse(JObject serverJson)
        {
            // The whole server object goes under this key, with no field filtering.
            var root = new JObject
            {
                ["EXERCISE_INFO_RESPONSE"] = serverJson
            };
            return root.ToString(Formatting.None);
        }
        /// <summary>
        /// Recibe el JSON proveniente del servidor
        /// y simplemente lo “envuelve” bajo "SESSION_BEGIN_RESPONSE".
        /// </summary>
        public static string WrapSessionBeginResponse(JObject serverJson)
        {
            // The whole server reply is passed through under SESSION_BEGIN_RESPONSE.
            var root = new JObject
            {
                ["SESSION_BEGIN_RESPONSE"] = serverJson
            };
            return root.ToString(Formatting.None);
        }
        /// <summary>
        /// Recibe el JSON proveniente del servidor
        /// y simplemente lo “envuelve” bajo "SESSION_END_RESPONSE".
        /// </summary>
        public static string WrapSessionEndResponse(JObject serverJson)
        {
            // The whole server reply is passed through under SESSION_END_RESPONSE.
            var root = new JObject
            {
                ["SESSION_END_RESPONSE"] = serverJson
            };
            return root.ToString(Formatting.None);
        }
        /// <summary>
        /// Recibe el JSON proveniente del servidor
        /// y simplemente lo “envuelve” (pasa tal cual) bajo "MISSION_ID_RESPONSE".
        /// </summary>
        public static string WrapCreateMissionIDResponse(JObject serverJson)
        {
            // The outer key is MISSION_ID_RESPONSE, matching the request name MISSION_ID_REQUEST
            // rather than the method name.
            var root = new JObject
            {
                ["MISSION_ID_RESPONSE"] = serverJson
            };
            return root.ToString(Formatting.None);
        }
    }
}
