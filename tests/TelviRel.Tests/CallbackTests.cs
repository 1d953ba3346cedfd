/*
 * Checks that the callback forms of both plug-in entry points deliver each reply on a thread other
 * than the caller's, and that replies to requests sent together are not mixed up.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace TelviRel.Tests
{
    public class CallbackTests
    {
        [Fact]
        public void RepliesReachTheCallbackOnAnotherThread()
        {
            using (new Workspace())
            {
                int caller = Thread.CurrentThread.ManagedThreadId;
                string soapReply = null, jsonReply = null;
                // Both start as the caller's id, so a callback run on the calling thread fails the
                // NotEqual checks.
                int soapThread = caller, jsonThread = caller;
                using (CountdownEvent replies = new CountdownEvent(2))
                {
                    new socratesSOAP().sendSOAPMessage(Requests.ProductInfractions("SIMTRUCK"), reply =>
                    {
                        soapReply = reply;
                        soapThread = Thread.CurrentThread.ManagedThreadId;
                        replies.Signal();
                    });
                    new socrates().sendSocratesMessage("{\"GET_SCENERIES_REQUEST\":{\"SERIAL_NUMBER\":\"SN-0001\"}}", reply =>
                    {
                        jsonReply = reply;
                        jsonThread = Thread.CurrentThread.ManagedThreadId;
                        replies.Signal();
                    });
                    // Both callbacks must signal within 30 seconds, and the captured replies are
                    // read only after this wait.
                    Assert.True(replies.Wait(30000));
                }

                Assert.Contains("<NAME>Distancia de seguridad</NAME>", soapReply);
                Assert.Contains("\"GET_SCENERIES_RESPONSE\"", jsonReply);
                Assert.NotEqual(caller, soapThread);
                Assert.NotEqual(caller, jsonThread);
            }
        }

        [Fact]
        public void OverlappingRequestsEachReachTheirOwnCallback()
        {
            using (new Workspace())
            {
                string[] replies = new string[4];
                socratesSOAP soap = new socratesSOAP();
                socrates json = new socrates();
                // All four requests are sent before any is awaited. Each callback writes only its
                // own slot, and the checks below look for content that only that request's reply
                // holds.
                soap.sendSOAPMessage(Requests.ProductInfractions("SIMCAR"), reply => replies[0] = reply);
                soap.sendSOAPMessage("<LOGOUT_REQUEST>" + Requests.Header + "</LOGOUT_REQUEST>", reply => replies[1] = reply);
                json.sendSocratesMessage("{\"GET_SCENERIES_REQUEST\":{\"SERIAL_NUMBER\":\"SN-0001\"}}", reply => replies[2] = reply);
                json.sendSocratesMessage("{\"GET_VEHICLES_REQUEST\":{\"SERIAL_NUMBER\":\"SN-0001\"}}", reply => replies[3] = reply);
                // WaitFor polls until every slot is filled.
                Workspace.WaitFor(() => replies.All(reply => reply != null));

                Assert.Contains("<NAME>Saltarse un semáforo</NAME>", replies[0]);
                Assert.Contains("<LOGOUT_RESPONSE>", replies[1]);
                Assert.Contains("\"GET_SCENERIES_RESPONSE\"", replies[2]);
                Assert.Contains("\"GET_VEHICLES_RESPONSE\"", replies[3]);
            }
        }
    }
}
