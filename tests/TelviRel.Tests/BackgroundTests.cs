/*
 * Tests drive the plug-in through socratesSOAP against the local training server, stopping and
 * restarting that server to force offline work, then send a login and wait for the background work
 * it starts. They check that queued sessions are sent and removed, that packages are fetched only
 * when their hash changes or unpacking failed, and that vehicle data is stored.
 */
using System.IO;
using Xunit;
using static TelviRel.Tests.Requests;

namespace TelviRel.Tests
{
    /// <summary>The work an initial login starts on a background thread.</summary>
    public class BackgroundTests
    {
        [Fact]
        public void QueuedSessionsAreSentByTheBatch()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                // Begun while the server is up, so this session has a server id; it is ended below
                // while the server is down.
                string endFailed = Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID");
                ws.Server.Stop();
                // With the server down, the end is answered locally with "OK. 402" and the row is
                // left with status 3, which is checked below.
                Assert.Equal("OK. 402", Field(plugin.sendSOAPMessage(SessionEnd(endFailed)), "RETURN_MESSAGE"));
                // Offline begins get local negative ids that count down: -1, then -2.
                Assert.Equal("-1", Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID"));
                // Ending an offline-begun session answers "OK. 404" and leaves status 4; session
                // -2 is never ended and keeps status 0.
                Assert.Equal("OK. 404", Field(plugin.sendSOAPMessage(SessionEnd("-1")), "RETURN_MESSAGE"));
                Assert.Equal("-2", Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID"));
                Assert.Equal("3", ws.Scalar("select status from sessions where session_id=@value", endFailed));
                Assert.Equal("4", ws.Scalar("select status from sessions where session_id=@value", -1));
                Assert.Equal("0", ws.Scalar("select status from sessions where session_id=@value", -2));

                ws.Server.Start();
                plugin.sendSOAPMessage(Login());
                // The count passed to WaitForBackgroundWork grows by one for each login in this
                // test.
                ws.WaitForBackgroundWork(1);

                // After the batch no queued row is left. There are 3 begins (the online one plus
                // -1 and -2) and 2 ends (the failed one and -1's, since -2 was never ended).
                Assert.Equal("0", ws.Scalar("select count(*) from sessions"));
                Assert.Equal(3, ws.Received("/soap session_begin4"));
                Assert.Equal(1, ws.Received("/soap session_end4", "<SESSION_ID>" + endFailed + "</SESSION_ID>"));
                Assert.Equal(2, ws.Received("/soap session_end4"));

                ws.Server.Stop();
                string refused = Field(plugin.sendSOAPMessage(SessionBegin()), "SESSION_ID");
                plugin.sendSOAPMessage(SessionEnd(refused));
                // Strips this session's id from its stored end request, so the end the batch sends
                // has no SESSION_ID and the training server answers RETURN_CODE 1.
                ws.Scalar("update sessions set xml_end=replace(xml_end, @value, '')", "<SESSION_ID>" + refused + "</SESSION_ID>");
                ws.Server.Start();
                plugin.sendSOAPMessage(Login());
                ws.WaitForBackgroundWork(2);

                // The session whose end the server rejected is kept, with status 3, instead of
                // being removed.
                Assert.Equal("3", ws.Scalar("select status from sessions"));
            }
        }

        [Fact]
        public void PackagesAreDownloadedWhenTheirHashChanges()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                plugin.sendSOAPMessage(Login());
                ws.WaitForBackgroundWork(1);

                foreach (string id in new[] { "101", "201" })
                {
                    // Each package is saved as id.zip and unpacked into a folder named by its id.
                    Assert.True(File.Exists("TrainingManager/" + id + ".zip"));
                    Assert.True(File.Exists("TrainingManager/" + id + "/" + id + ".tm"));
                }
                string oldHash = File.ReadAllText("TrainingManager/201.hash");

                // This changes only 201's .tm content, so only 201's MD5 in the server's list
                // changes.
                File.WriteAllText(ws.DataFile, File.ReadAllText(ws.DataFile).Replace("velocidad=100", "velocidad=120"));
                plugin.sendSOAPMessage(Login());
                ws.WaitForBackgroundWork(2);

                // Only the package whose hash changed is fetched again.
                Assert.Equal(1, ws.Received("/packages/101.zip"));
                Assert.Equal(2, ws.Received("/packages/201.zip"));
                Assert.NotEqual(oldHash, File.ReadAllText("TrainingManager/201.hash"));
                Assert.Equal("carril=aceleracion;velocidad=120", File.ReadAllText("TrainingManager/201/201.tm"));

                Directory.Delete("TrainingManager/101", true);
                // Both contents change now, so both are fetched, and 101's new .tm must be
                // unpacked again into its deleted folder.
                File.WriteAllText(ws.DataFile, File.ReadAllText(ws.DataFile).Replace("rampa=8%", "rampa=10%").Replace("velocidad=120", "velocidad=140"));
                plugin.sendSOAPMessage(Login());
                ws.WaitForBackgroundWork(3);

                Assert.Equal(2, ws.Received("/packages/101.zip"));
                Assert.Equal(3, ws.Received("/packages/201.zip"));
                Assert.Equal("rampa=10%;vehiculo=turismo;objetivo=salida", File.ReadAllText("TrainingManager/101/101.tm"));
            }
        }

        [Fact]
        public void PackageThatCannotBeUnpackedIsDownloadedAgainNextTime()
        {
            using (Workspace ws = new Workspace())
            {
                // A plain file where the package folder belongs makes unpacking 101 fail.
                File.WriteAllText("TrainingManager/101", "");
                socratesSOAP plugin = new socratesSOAP();
                plugin.sendSOAPMessage(Login());
                ws.WaitForBackgroundWork(1);

                // With that file gone, the next login must fetch 101 again even though its hash is
                // unchanged, and then unpack it.
                File.Delete("TrainingManager/101");
                plugin.sendSOAPMessage(Login());
                ws.WaitForBackgroundWork(2);

                Assert.Equal(2, ws.Received("/packages/101.zip"));
                Assert.True(File.Exists("TrainingManager/101/101.tm"));
            }
        }

        [Fact]
        public void VehiclesAreStoredAndGiveTheirLimitsToSessionBegin()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                plugin.sendSOAPMessage(Login());
                ws.WaitForBackgroundWork(1);

                // The login stores each vehicle the server lists, two here.
                Assert.Equal("2", ws.Scalar("select count(*) from vehicles"));
                string reply = plugin.sendSOAPMessage(SessionBegin(101, "camion"));
                // A session begun with vehicle camion carries that stored vehicle's speed and rpm
                // limits.
                Assert.Contains("<VEHICLE_INFO><SPEED_MAX>90</SPEED_MAX><RPM_MAX>2800</RPM_MAX><RPM_GREEN>1200</RPM_GREEN><RPM_YELLOW>2000</RPM_YELLOW><RPM_RED>2500</RPM_RED></VEHICLE_INFO>", reply);

                ws.Server.Stop();
                plugin.sendSOAPMessage(Login());
                // With the server down, the vehicle request fails on the background thread, so the
                // test polls until the error is logged.
                Workspace.WaitFor(() => ws.Logged("Error al obtener los datos de los vehículos") >= 1);
            }
        }
    }
}
