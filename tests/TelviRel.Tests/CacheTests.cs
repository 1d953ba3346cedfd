using System.IO;
using Xunit;

namespace TelviRel.Tests
{
    public class CacheTests
    {
        [Fact]
        public void EncryptedFilesReturnWhatWasSaved()
        {
            using (new Workspace(startServer: false))
            {
                Directory.CreateDirectory("Data/CloudServices");
                Directory.CreateDirectory("Simescar_Data/configuration");

                csCache cache = new csCache();
                cache.insertElement("sendTelemetryType", "2");
                Assert.True(cache.save());
                Assert.Equal("2", new csCache().selectElements("sendTelemetryType"));
                Assert.Equal("false", new csCache().selectElements("batchInterval"));
                Assert.DoesNotContain("sendTelemetryType", File.ReadAllText("Data/CloudServices/cloudServices.db"));

                simApplication app = new simApplication();
                app.insertElement("language", "es");
                Assert.True(app.save());
                Assert.Equal("es", new simApplication().selectElements("language"));

                loadLocalization local = new loadLocalization("Data/localization.db");
                local.insertElement("title", "Simulador");
                Assert.True(local.save());
                Assert.Equal("Simulador", new loadLocalization("Data/localization.db").selectElements("title"));
            }
        }
    }
}
