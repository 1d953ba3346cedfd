/*
 * Checks exercise info after a login by CPF. A stored type 2 exercise is answered from its stored
 * configuration, and a type 1 exercise's package is fetched, unpacked and reused while its local
 * hash matches.
 */
using System.IO;
using Xunit;
using static TelviRel.Tests.Requests;

namespace TelviRel.Tests
{
    public class ExerciseInfoTests
    {
        [Fact]
        public void StoredExerciseComesBackWithItsConfiguration()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                // The login stores the student's exercises, which the info requests below read.
                plugin.sendSOAPMessage(Login("<STUDENT_CPF>11122233344</STUDENT_CPF>"));

                string reply = plugin.sendSOAPMessage(ExerciseInfo(102));

                Assert.Equal("0", Field(reply, "RETURN_CODE"));
                Assert.Equal("2", Field(reply, "EXERCISE_TYPE"));
                Assert.Equal("3", Field(reply, "TRAFFIC_INTENSITY"));
                Assert.Contains("<EXERCISE_INFRACTIONS><INFRACTION><ID>21</ID><POINTS>3</POINTS></INFRACTION></EXERCISE_INFRACTIONS>", reply);
                Assert.Contains("<EXERCISE_POINTS><EFFICIENCY_POINTS>80</EFFICIENCY_POINTS><SECURITY_POINTS>80</SECURITY_POINTS></EXERCISE_POINTS>", reply);

                // A value containing &, < and > must come back intact in the reply field.
                ws.Scalar("update ejerciciosConfig set value=@value where name='TRAFFIC_INTENSITY'", "3 & <4>");
                Assert.Equal("3 & <4>", Field(plugin.sendSOAPMessage(ExerciseInfo(102)), "TRAFFIC_INTENSITY"));
            }
        }

        [Fact]
        public void PackageIsDownloadedOnceAndReusedByItsHash()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                plugin.sendSOAPMessage(Login("<STUDENT_CPF>11122233344</STUDENT_CPF>"));

                string first = plugin.sendSOAPMessage(ExerciseInfo(101));
                string second = plugin.sendSOAPMessage(ExerciseInfo(101));

                Assert.Equal("0", Field(first, "RETURN_CODE"));
                Assert.Equal("1", Field(first, "EXERCISE_TYPE"));
                Assert.Equal("rampa=8%;vehiculo=turismo;objetivo=salida", File.ReadAllText(Field(first, "TM_FILEPATH")));
                // The second call returns the same path and makes no second download.
                Assert.Equal(Field(first, "TM_FILEPATH"), Field(second, "TM_FILEPATH"));
                Assert.Equal(1, ws.Received("/packages/101.zip"));
            }
        }

        [Fact]
        public void ChangedLocalHashDownloadsAgainAndFailuresGiveTheirCodes()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                plugin.sendSOAPMessage(Login("<STUDENT_CPF>11122233344</STUDENT_CPF>"));
                plugin.sendSOAPMessage(ExerciseInfo(101));

                // A local hash that differs from the listed one makes the next info request fetch
                // the package again.
                File.WriteAllText("TrainingManager/101.hash", "otro");
                Assert.Equal("0", Field(plugin.sendSOAPMessage(ExerciseInfo(101)), "RETURN_CODE"));
                Assert.Equal(2, ws.Received("/packages/101.zip"));

                File.Delete("TrainingManager/101.hash");
                // With the hash file gone, this expects code 503.
                Assert.Equal("503", Field(plugin.sendSOAPMessage(ExerciseInfo(101)), "RETURN_CODE"));

                Directory.Delete("TrainingManager/101", true);
                // Points the stored package at an id the training server has no package for, so
                // the server answers 404 and the info request gives 502.
                ws.Scalar("update ejercicios set tm_file=@value where id=101", "http://127.0.0.1:8085/packages/999.zip");
                Assert.Equal("502", Field(plugin.sendSOAPMessage(ExerciseInfo(101)), "RETURN_CODE"));
            }
        }
    }
}
