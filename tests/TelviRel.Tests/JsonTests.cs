/*
 * Drives the socrates JSON plugin with hand-built request strings and inspects the parsed replies.
 * Each reply wraps its fields under the request name with REQUEST changed to RESPONSE. List
 * requests return only a return code, a message and the list, while the full reply, including the
 * header fields, is written under Data/Socrates. When the configured endpoint answers with
 * something other than a JSON object, the plugin reports 502 at the top level of the reply.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelviRel.Tests
{
    public class JsonTests
    {
        /// <summary>
        /// Spliced inside every request object. SERIAL_NUMBER is read back from the saved files to
        /// show they keep the header.
        /// </summary>
        private const string Header = "\"SERIAL_NUMBER\":\"SN-0001\",\"HWID\":\"HW-0001\",\"PRODUCT_MODEL\":\"SIMCAR\"";

        [Fact]
        public void SessionExerciseAndMissionRepliesAreWrapped()
        {
            using (new Workspace())
            {
                socrates plugin = new socrates();

                // The returned SESSION_ID is pasted unquoted into the end request as a JSON
                // number, so it must be numeric text.
                JObject begin = send(plugin, "{\"SESSION_BEGIN_REQUEST\":{" + Header + ",\"STUDENT_ID\":\"1001\",\"EXERCISE_ID\":101,\"MISSION_ID\":0}}");
                string sessionId = (string)begin["SESSION_BEGIN_RESPONSE"]["SESSION_ID"];
                Assert.Equal("1001", (string)begin["SESSION_BEGIN_RESPONSE"]["STUDENT_ID"]);

                JObject end = send(plugin, "{\"SESSION_END_REQUEST\":{" + Header + ",\"SESSION_ID\":" + sessionId + "}}");
                Assert.Equal(sessionId, (string)end["SESSION_END_RESPONSE"]["SESSION_ID"]);

                // The exercise id is sent as the string "201" here, whereas the begin request used
                // the number 101.
                JObject info = send(plugin, "{\"EXERCISE_INFO_REQUEST\":{" + Header + ",\"EXERCISE_ID\":\"201\"}}");
                Assert.Equal("Autovia", (string)info["EXERCISE_INFO_RESPONSE"]["EXERCISE_CONFIG"]["SCENARIO"]);

                JObject mission = send(plugin, "{\"MISSION_ID_REQUEST\":{" + Header + "}}");
                // Two identical mission requests in a row must produce different ids.
                JObject another = send(plugin, "{\"MISSION_ID_REQUEST\":{" + Header + "}}");
                Assert.Equal("0", (string)mission["MISSION_ID_RESPONSE"]["RETURN_CODE"]);
                Assert.NotEqual((string)mission["MISSION_ID_RESPONSE"]["MISSION_ID"], (string)another["MISSION_ID_RESPONSE"]["MISSION_ID"]);
            }
        }

        [Theory]
        [InlineData("GET_SCENERIES_REQUEST", "GET_SCENERIES_RESPONSE", "SCENERIES", "savedSimulatorSceneries.json")]
        [InlineData("get_vehicles_request", "GET_VEHICLES_RESPONSE", "VEHICLES", "savedSimulatorVehicles.json")]
        [InlineData("GET_SIMULATORS_REQUEST", "GET_SIMULATORS_RESPONSE", "SIMULATORS", "savedCenterSimulators.json")]
        [InlineData("GET_STUDENTS_REQUEST", "GET_STUDENTS_RESPONSE", "STUDENTS", "savedCenterStudents.json")]
        [InlineData("GET_EXERCISES_REQUEST", "GET_EXERCISES_RESPONSE", "EXERCISES", "savedCenterExercises.json")]
        [InlineData("GET_SESSIONS_REQUEST", "GET_SESSIONS_RESPONSE", "SESSIONS", "savedCenterSessions.json")]
        public void ListsAreFilteredAndSaved(string request, string response, string list, string saved)
        {
            using (new Workspace())
            {
                JObject reply = send(new socrates(), "{\"" + request + "\":{" + Header + "}}");

                JObject inner = (JObject)reply[response];
                // Comparing the property names as a sequence checks their order and that no other
                // fields are left in the reply.
                Assert.Equal(new[] { "RETURN_CODE", "RETURN_MESSAGE", list }, inner.Properties().Select(p => p.Name));
                Assert.NotEmpty((JArray)inner[list]);
                JObject full = JObject.Parse(File.ReadAllText(Path.Combine("Data", "Socrates", saved)));
                Assert.Equal("SN-0001", (string)full["SERIAL_NUMBER"]);
                // The list handed back must equal the list in the saved file.
                Assert.Equal(inner[list], full[list]);
            }
        }

        [Fact]
        public void ExercisesAreNarrowedBySearchTerm()
        {
            using (new Workspace())
            {
                JObject reply = send(new socrates(), "{\"GET_EXERCISES_REQUEST\":{" + Header + ",\"SEARCH_TERM\":\"rotonda\"}}");
                // Single throws if the term matches no exercise or more than one, so exactly
                // exercise 102 must match "rotonda".
                Assert.Equal("102", (string)reply["GET_EXERCISES_RESPONSE"]["EXERCISES"].Single()["EXERCISE_ID"]);
            }
        }

        [Fact]
        public void ReplyThatIsNotAJsonObjectGives502()
        {
            using (new Workspace(startServer: false))
            using (HttpListener corrupt = new HttpListener())
            {
                // Overwrites the JSON settings so endPoint_principal points at the local listener
                // on port 8086, with a 5000 timeout.
                File.WriteAllText("Data/socrates.json", "{\"endPoint_principal\":\"http://127.0.0.1:8086/api\",\"timeout_socrates\":5000,\"centerSessions_serviceName\":\"centerSessions\"}");
                corrupt.Prefixes.Add("http://127.0.0.1:8086/");
                corrupt.Start();
                // GetContext blocks until the plugin connects. The thread then answers that single
                // request with a JSON array body and closes the response.
                new Thread(() =>
                {
                    HttpListenerContext context = corrupt.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("[\"no es un objeto\"]");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }).Start();

                JObject reply = send(new socrates(), "{\"GET_SESSIONS_REQUEST\":{" + Header + "}}");
                // RETURN_CODE sits at the top level, with no GET_SESSIONS_RESPONSE wrapper around
                // it.
                Assert.Equal("502", (string)reply["RETURN_CODE"]);
            }
        }

        private static JObject send(socrates plugin, string request)
        {
            // A reply that is not valid JSON makes Parse throw, which fails the calling test.
            return JObject.Parse(plugin.sendSocratesMessage(request));
        }
    }
}
