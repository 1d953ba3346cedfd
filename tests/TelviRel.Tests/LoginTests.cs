/*
 * Sends LOGIN_REQUEST and LOGOUT_REQUEST through socratesSOAP and checks three things: the XML
 * reply fields, the rows left in the local tables read through Workspace.Scalar, and what the
 * server recorded. The cases cover a known student, an unknown one, a login with no identifier
 * answered from the stored login until a logout clears it, and logins attempted with no server
 * started.
 */
using System.IO;
using System.Text;
using System.Xml;
using Xunit;
using static TelviRel.Tests.Requests;

namespace TelviRel.Tests
{
    public class LoginTests
    {
        [Fact]
        public void KnownStudentLogsInAndIsStored()
        {
            using (Workspace ws = new Workspace())
            {
                // Identifies the student by CPF only.
                string reply = new socratesSOAP().sendSOAPMessage(Login("<STUDENT_CPF>55566677788</STUDENT_CPF>"));

                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><LOGIN_RESPONSE>", reply);
                Assert.Equal("0", Field(reply, "RETURN_CODE"));
                Assert.Equal("1002", Field(reply, "STUDENT_ID"));
                Assert.Equal("Bruno Souza", Field(reply, "STUDENT_NAME"));
                // A successful login spreads its data over several tables: login_info,
                // login_info_data, cursos, ejercicios and login_info_sessions.
                Assert.Equal("Bruno Souza", ws.Scalar("select student_name from login_info"));
                Assert.Equal("55566677788", ws.Scalar("select alumn_cpf from login_info_data"));
                Assert.Equal("2", ws.Scalar("select count(*) from cursos"));
                Assert.Equal("1", ws.Scalar("select tipo from ejercicios where id=201"));
                Assert.Equal("9001", ws.Scalar("select session_id from login_info_sessions"));
                Assert.Equal(0, ws.Logged("55566677788"));
            }
        }

        [Fact]
        public void UnknownStudentGetsTheServersCodeAndNothingIsStored()
        {
            using (Workspace ws = new Workspace())
            {
                string reply = new socratesSOAP().sendSOAPMessage(Login("<STUDENT_CPF>00000000000</STUDENT_CPF>"));

                // The server's code 3 is passed straight through to the reply, and a failed login
                // leaves login_info empty.
                Assert.Equal("3", Field(reply, "RETURN_CODE"));
                Assert.Equal("0", ws.Scalar("select count(*) from login_info"));
            }
        }

        [Fact]
        public void InitialLoginIsAnsweredFromTheStoredLoginUntilLogout()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                plugin.sendSOAPMessage(Login("<STUDENT_BIO>BIO-1001</STUDENT_BIO>"));

                // A request with no identifier is answered with the student from the preceding
                // biometric login. The server saw that biometric id once and an INITIAL_LOGIN flag
                // once.
                string reply = plugin.sendSOAPMessage(Login());
                Assert.Equal("0", Field(reply, "RETURN_CODE"));
                Assert.Equal("Ana Pereira", Field(reply, "STUDENT_NAME"));
                Assert.Equal(1, ws.Received("/soap login5", "<ALUMN_BIO>BIO-1001</ALUMN_BIO>"));
                Assert.Equal(1, ws.Received("/soap login5", "<INITIAL_LOGIN>TRUE</INITIAL_LOGIN>"));
                ws.WaitForBackgroundWork(1);

                Assert.Equal(0, ws.Logged("BIO-1001"));

                string logout = plugin.sendSOAPMessage("<LOGOUT_REQUEST>" + Header + "</LOGOUT_REQUEST>");
                Assert.Equal("0", Field(logout, "RETURN_CODE"));
                // Load throws on malformed XML, so this checks that the logout reply is
                // well-formed.
                new XmlDocument().Load(new MemoryStream(Encoding.UTF8.GetBytes(logout)));
                Assert.Equal("0", ws.Scalar("select count(*) from login_info"));

                // Logout emptied login_info, so the same bare login now gets 106 instead of the
                // stored student.
                reply = plugin.sendSOAPMessage(Login());
                Assert.Equal("106", Field(reply, "RETURN_CODE"));
                ws.WaitForBackgroundWork(2);
            }
        }

        [Fact]
        public void OfflineLoginAsksForBiometricsOrIsRefused()
        {
            using (new Workspace(startServer: false))
            {
                socratesSOAP plugin = new socratesSOAP();

                // With no server, a biometric-only login gets 77.
                Assert.Equal("77", Field(plugin.sendSOAPMessage(Login("<STUDENT_BIO>BIO-1001</STUDENT_BIO>")), "RETURN_CODE"));

                string refused = plugin.sendSOAPMessage(Login("<STUDENT_CPF>11122233344</STUDENT_CPF>"));
                Assert.NotEqual("0", Field(refused, "RETURN_CODE"));
                // "false" is what Field returns when STUDENT_ID is missing, or when it literally
                // holds that text.
                Assert.Equal("false", Field(refused, "STUDENT_ID"));
            }
        }
    }
}
