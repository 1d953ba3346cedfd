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
                    Assert.True(replies.Wait(30000));
                }

                Assert.Contains("<NAME>Distancia de seguridad</NAME>", soapReply);
                Assert.Contains("\"GET_SCENERIES_RESPONSE\"", jsonReply);
                Assert.NotEqual(caller, soapThread);
                Assert.NotEqual(caller, jsonThread);
            }
        }
    }
}
