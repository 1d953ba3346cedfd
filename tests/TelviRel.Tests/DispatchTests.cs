/*
 * Checks that failing JSON requests come back as JSON with a RETURN_CODE, and that bad or unknown
 * XML gets an empty string, with no training server running.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelviRel.Tests
{
    public class DispatchTests
    {
        [Theory]
        [InlineData("esto no es JSON", "BAD_JSON")]
        [InlineData("{}", "EMPTY")]
        [InlineData("{\"GET_WEATHER_REQUEST\":{}}", "UNKNOWN")]
        [InlineData("{\"GET_SCENERIES_REQUEST\":{\"SERIAL_NUMBER\":\"SN-0001\"}}", "504")]
        [InlineData("{\"SESSION_BEGIN_REQUEST\":{\"EXERCISE_ID\":\"primero\"}}", "SERVER_ERROR")]
        public void JsonErrorsComeBackAsJson(string request, string code)
        {
            using (new Workspace(startServer: false))
            {
                JObject reply = JObject.Parse(new socrates().sendSocratesMessage(request));
                Assert.Equal(code, (string)reply["RETURN_CODE"]);
            }
        }

        [Theory]
        [InlineData("<LOGIN_REQUEST><HWID>HW-0001</LOGIN_REQUEST>")]
        [InlineData("<WEATHER_REQUEST><HWID>HW-0001</HWID></WEATHER_REQUEST>")]
        public void MalformedOrUnknownXmlGetsAnEmptyReply(string request)
        {
            using (new Workspace(startServer: false))
            {
                Assert.Equal("", new socratesSOAP().sendSOAPMessage(request));
            }
        }
    }
}
