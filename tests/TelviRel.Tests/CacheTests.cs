/*
 * Checks that each settings store round-trips through its file: values saved by one instance are
 * read by a new one, and an absent key gives the string "false".
 */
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
                // Created first because the stores save into these folders.
                Directory.CreateDirectory("Data/CloudServices");
                Directory.CreateDirectory("Simescar_Data/configuration");

                csCache cache = new csCache();
                cache.insertElement("sendTelemetryType", "2");
                Assert.True(cache.save());
                Assert.Equal("2", new csCache().selectElements("sendTelemetryType"));
                Assert.Equal("false", new csCache().selectElements("batchInterval"));
                // No key appears in plain text in the cache file, so the file is written
                // encrypted.
                Assert.DoesNotContain("sendTelemetryType", File.ReadAllText("Data/CloudServices/cloudServices.db"));

                simApplication app = new simApplication();
                app.insertElement("language", "es");
                Assert.True(app.save());
                Assert.Equal("es", new simApplication().selectElements("language"));

                loadLocalization local = new loadLocalization("Data/localization.db");
                local.insertElement("title", "Simulador");
                Assert.True(local.save());
                Assert.Equal("Simulador", new loadLocalization("Data/localization.db").selectElements("title"));

                // A localization .xml file is read as plain key/value pairs, without decryption.
                File.WriteAllText("Data/localization.xml", "<locals><local key=\"lcAlumno\" value=\"Alumno\"/></locals>");
                Assert.Equal("Alumno", new loadLocalization("Data/localization.xml").getSelectedLocalization("lcAlumno"));
                Assert.Equal("false", new loadLocalization("Data/localization.xml").getSelectedLocalization("lcInstructor"));

                // Written with the encryption the store reads back; of two Param entries with the
                // same key, the first one wins.
                SMKCOM.Encryption.WriteEncryptedFile("Simescar_Data/configuration/Application.xml",
                    "<Params><Param key=\"language\" value=\"es\"/><Param key=\"language\" value=\"pt\"/></Params>");
                Assert.Equal("es", new simApplication().selectElementsKeys("language"));
                Assert.Equal("false", new simApplication().selectElementsKeys("country"));
            }
        }
    }
}
