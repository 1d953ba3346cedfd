/*
 * Exercises session begin and end through socratesSOAP, checking reply fields, local sessions and
 * pf_types rows, and what the server received. Server-issued ids are positive, offline ids count
 * down from -1, and a stored id is reused for a student whose login brought one. Ending a session
 * is forwarded only for server ids. Telemetry is embedded in the end message or sent separately,
 * depending on sendTelemetryType.
 */
using System.IO;
using Xunit;
using static TelviRel.Tests.Requests;

namespace TelviRel.Tests
{
    public class SessionTests
    {
        [Fact]
        public void SessionBeginTakesTheServersIdOrTheStoredOne()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                plugin.sendSOAPMessage(Login("<STUDENT_CPF>11122233344</STUDENT_CPF>"));

                string reply = plugin.sendSOAPMessage(SessionBegin());
                string id = Field(reply, "SESSION_ID");
                Assert.Equal("0", Field(reply, "RETURN_CODE"));
                // A server id above 5000 is stored with status 1 and pf_type TM.
                Assert.True(int.Parse(id) > 5000);
                Assert.Equal("1", ws.Scalar("select status from sessions where session_id=@value", id));
                Assert.Equal("TM", ws.Scalar("select pf_type from pf_types where id_session=@value", id));
                plugin.sendSOAPMessage(SessionEnd(id));
                Assert.Equal(1, ws.Received("/soap session_begin4", "<STUDENT_ID>1001</STUDENT_ID>"));
                Assert.Equal(1, ws.Received("/soap session_end4", "<STUDENT_ID>1001</STUDENT_ID>"));

                plugin.sendSOAPMessage(Login("<STUDENT_CPF>55566677788</STUDENT_CPF>"));
                // After logging in the second student, beginning exercise 201 returns 9001, the
                // session id stored by that student's login, not a fresh one.
                Assert.Equal("9001", Field(plugin.sendSOAPMessage(SessionBegin(201)), "SESSION_ID"));
            }
        }

        [Fact]
        public void OfflineSessionsGetNegativeIds()
        {
            using (Workspace ws = new Workspace(startServer: false))
            {
                socratesSOAP plugin = new socratesSOAP();
                // Offline ids go -1, -2, and so on, each stored with status 0.
                Assert.Equal("-1", Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID"));
                Assert.Equal("-2", Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID"));
                Assert.Equal("0", ws.Scalar("select status from sessions where session_id=@value", -2));
            }
        }

        [Fact]
        public void SessionEndIsSentForServerIdsOnly()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                string sent = Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID");
                string kept = Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID");

                string reply = plugin.sendSOAPMessage(SessionEnd(sent));
                Assert.Equal("0", Field(reply, "RETURN_CODE"));
                Assert.Equal(sent, Field(reply, "SESSION_ID"));
                // Ending a session with a server id removes its row.
                Assert.Equal("0", ws.Scalar("select count(*) from sessions where session_id=@value", sent));

                // An unknown negative id still gets an OK reply, with 404 in the message.
                Assert.Equal("OK. 404", Field(plugin.sendSOAPMessage(SessionEnd("-7")), "RETURN_MESSAGE"));

                ws.Server.Stop();
                // With the server down, ending a session gives "OK. 402" and leaves its row with
                // status 3.
                Assert.Equal("OK. 402", Field(plugin.sendSOAPMessage(SessionEnd(kept)), "RETURN_MESSAGE"));
                Assert.Equal("3", ws.Scalar("select status from sessions where session_id=@value", kept));
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void TelemetryGoesInsideTheEndOrAfterIt(int type)
        {
            using (Workspace ws = new Workspace())
            {
                // A local settings file chooses how telemetry is sent, and the theory runs once
                // for each type.
                File.WriteAllText("Data/socrates-local.xml", "<socrates><config><sendTelemetryType>" + type + "</sendTelemetryType></config></socrates>");
                socratesSOAP plugin = new socratesSOAP();
                string id = Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID");
                // The telemetry file is named after the session id and must exist before the end
                // request is sent.
                File.WriteAllText("Temp/telemetry_" + id + ".smkt", "t;velocidad\n0;12\n1;15");

                Assert.Equal("0", Field(plugin.sendSOAPMessage(SessionEnd(id)), "RETURN_CODE"));

                string checksum = SMKCOM.UTIL.CalculateMD5("Temp/telemetry_" + id + ".smkt");
                // Type 1 sends only the file's MD5 inside session_end4. Type 2 sends the file's
                // text in a separate saveTelemetry call.
                Assert.Equal(type == 1 ? 1 : 0, ws.Received("/soap session_end4", "<TELEMETRY_CHECKSUM>" + checksum + "</TELEMETRY_CHECKSUM>"));
                Assert.Equal(type == 2 ? 1 : 0, ws.Received("/soap saveTelemetry", "<urn:SESSION_ID>" + id + "</urn:SESSION_ID><urn:TELEMETRY>t;velocidad"));
            }
        }
    }
}
