/*
 * Walks one product infractions request through four states in order. First the server answers and
 * the reply is saved to savedProductInfractions.xml. With the server stopped, that saved reply
 * comes back unchanged. With the file also deleted, the code is 504. With the server restarted but
 * the request XSL deleted, the code is 503.
 */
using System.IO;
using Xunit;
using static TelviRel.Tests.Requests;

namespace TelviRel.Tests
{
    public class ProductInfractionsTests
    {
        [Fact]
        public void InfractionsAreSavedAndServedOffline()
        {
            using (Workspace ws = new Workspace())
            {
                socratesSOAP plugin = new socratesSOAP();
                string online = plugin.sendSOAPMessage(ProductInfractions("SIMCAR"));
                Assert.Equal("0", Field(online, "RETURN_CODE"));
                Assert.Contains("<NAME>Saltarse un semáforo</NAME>", online);
                Assert.True(File.Exists("Data/Socrates/savedProductInfractions.xml"));

                ws.Server.Stop();
                // The offline answer must equal the online reply exactly, not just carry the same
                // return code.
                Assert.Equal(online, plugin.sendSOAPMessage(ProductInfractions("SIMCAR")));

                File.Delete("Data/Socrates/savedProductInfractions.xml");
                Assert.Equal("504", Field(plugin.sendSOAPMessage(ProductInfractions("SIMCAR")), "RETURN_CODE"));

                ws.Server.Start();
                File.Delete("Data/xsl/product_infractionsRequest.xsl");
                Assert.Equal("503", Field(plugin.sendSOAPMessage(ProductInfractions("SIMCAR")), "RETURN_CODE"));
            }
        }
    }
}
