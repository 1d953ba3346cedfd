/*
 * Checks how socratesConfig merges Data/socrates.xml, Data/socrates-local.xml and
 * Data/socratesLogs.xml.
 */
using System.IO;
using Xunit;

namespace TelviRel.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void FirstNonEmptyValueWinsAndTheLocalFileOverrides()
        {
            using (new Workspace(startServer: false))
            {
                File.WriteAllText("Data/socrates.xml",
                    "<socrates><config><endPoint></endPoint><dataDir>.\\Data\\xsl</dataDir><timeout>40000</timeout></config>" +
                    "<config><endPoint>http://127.0.0.1:9001/soap</endPoint><dataDir>.\\Otro</dataDir><login_serviceName>login5</login_serviceName></config></socrates>");
                File.WriteAllText("Data/socrates-local.xml", "<socrates><config><timeout>60000</timeout><login_serviceName></login_serviceName></config></socrates>");
                File.WriteAllText("Data/socratesLogs.xml", "<socrates><config><sfmFTP_host>logs.local</sfmFTP_host><sfmFTP_chunkSize>512</sfmFTP_chunkSize></config></socrates>");

                socratesConfig config = new socratesConfig("");

                // endPoint is empty in the first config block, so the second block's value is
                // taken; dataDir comes from the first block, whose value is not empty.
                Assert.Equal("http://127.0.0.1:9001/soap", config.endPoint_principal);
                Assert.Equal(".\\Data\\xsl", config.dataDir_principal);
                // The local file overrides: timeout 40000 becomes 60000, and its empty
                // login_serviceName replaces login5, so an empty local value still wins.
                Assert.Equal(60000, config.timeout_principal);
                Assert.Equal("", config.login_serviceName);
                // The sfmFTP settings come from socratesLogs.xml, with the chunk size read as an
                // int.
                Assert.Equal("logs.local", config.sfmFTP_host);
                Assert.Equal(512, config.sfmFTP_chunkSize);
            }
        }
    }
}
