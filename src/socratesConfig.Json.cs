/*
 * Builds the runtime settings from .\Data\socrates.json. The constructor deserializes the file
 * into SocratesRawConfig and copies each property by reflection into the public socratesConfig
 * field with the exactly matching name. A property is skipped when no such field exists, or when
 * its value is null or an int zero. The nested FTP object then goes through FTPSettings.Merge,
 * seeded with the current FTP_* field values, and the merged result is written back to those
 * fields, so the FTP part follows the same skip rule. A missing file leaves every field at its
 * initializer. Any exception is logged and stops loading at the point it happened.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SMKCOM;
using System;
using System.IO;
using System.Reflection;

namespace TelviRel
{
    /// <summary>
    /// The JSON configuration used by socrates and its handlers.
    /// </summary>
    public partial class socratesConfig
    {
        /// <summary>
        /// A relative path with backslashes, resolved against the process working directory, not
        /// the executable's folder.
        /// </summary>
        string pathJSON = ".\\Data\\socrates.json";

        /// <summary>
        /// The empty defaults remain whenever the JSON omits a key or sets it to null.
        /// </summary>
        public string sessionBegin_serviceName = "";
        public string sessionEnd_serviceName = "";
        public string exerciseInfo_serviceName = "";
        public string simulatorSceneries_serviceName = "";
        public string simulatorVehicles_serviceName = "";
        public string centerSimulators_serviceName = "";
        public string centerStudents_serviceName = "";
        public string centerExercises_serviceName = "";
        public string centerSessions_serviceName = "";
        /// <summary>
        /// Capital S in ServiceName must match the SocratesRawConfig property exactly, since
        /// GetField(name) is case-sensitive.
        /// </summary>
        public string createMissionID_ServiceName = "";

        /// <summary>
        /// Loads socrates.json into SocratesRawConfig and copies each value into the field of the
        /// same name. A missing or unreadable file is logged and the defaults stay.
        /// </summary>
        public socratesConfig()
        {
            log.Info(logLoc, "[0] Cargando archivo de configuración socrates.json...");
            if (!File.Exists(pathJSON))
            {
                log.Error(logLoc, "Error! Archivo de configuración no encontrado");
                return;
            }
            try
            {
                // If the text deserializes to null, the first GetValue below throws on the null
                // target, and the catch logs it.
                SocratesRawConfig raw = JsonConvert.DeserializeObject<SocratesRawConfig>(File.ReadAllText(pathJSON));
                foreach (PropertyInfo p in typeof(SocratesRawConfig).GetProperties())
                {
                    FieldInfo field = typeof(socratesConfig).GetField(p.Name);
                    object v = p.GetValue(raw);
                    // Same rule as FTPSettings.Merge: null and int zero count as unset.
                    if (field == null || v == null || (v is int i && i == 0)) continue;
                    // A value whose type the field cannot hold throws here; properties copied
                    // before it stay set, and later ones are skipped.
                    field.SetValue(this, v);
                }

                // Seeding with the current field values means Merge only replaces what the JSON
                // actually provides.
                FTPSettings ftp = new FTPSettings { dir = FTP_dir, host = FTP_host, user = FTP_user, pass = FTP_pass, passive = FTP_passive, transferType = FTP_TransferType, useBinary = FTP_UseBinary, keepAlive = FTP_KeepAlive, chunkSize = FTP_chukSize };
                // With {"FTP":{"host":"h"}} only host changes; a missing FTP object returns
                // immediately and leaves every FTP_* field as it was.
                ftp.Merge(raw.FTP);
                FTP_dir = ftp.dir;
                FTP_host = ftp.host;
                FTP_user = ftp.user;
                FTP_pass = ftp.pass;
                FTP_passive = ftp.passive;
                FTP_TransferType = ftp.transferType;
                FTP_UseBinary = ftp.useBinary;
                FTP_KeepAlive = ftp.keepAlive;
                FTP_chukSize = ftp.chunkSize;
            }
            catch (Exception ex)
            {
                // The FTP merge runs after the main copy, so an earlier failure also skips it.
                log.Error(logLoc, "Error al realizar la carga de la configuración: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Mirrors the JSON file; Newtonsoft matches names case-insensitively by default. Properties
    /// with no same-named field are read but go nowhere.
    /// </summary>
    public class SocratesRawConfig
    {
        public string dataDir_principal      { get; set; }
        public string dataDir_socrates       { get; set; }
        public string tm_folderPath          { get; set; }
        public string tm_folderPath_socrates { get; set; }
        public string endPoint_principal     { get; set; }
        public string endPoint_socrates      { get; set; }
        /// <summary>
        /// Int properties share the rule that 0 means unset, so a real timeout of 0 can never be
        /// configured.
        /// </summary>
        public int    timeout_principal      { get; set; }
        public int    timeout_socrates       { get; set; }
        public string login_serviceName      { get; set; }
        public string begin_serviceName      { get; set; }
        public string end_serviceName        { get; set; }
        public string telemetry_serviceName  { get; set; }
        public string productInfractions_serviceName { get; set;}
        public string simulatorSceneries_serviceName { get; set; }
        public string simulatorVehicles_serviceName { get; set; }
        public string centerSimulators_serviceName   { get; set; }
        public string centerStudents_serviceName   { get; set; }
        public string centerExercises_serviceName   { get; set; }
        public string centerSessions_serviceName   { get; set; }
        public string downloadManager_serviceName { get; set; }
        public string logout_serviceName          { get; set; }
        public string exerciseInfo_serviceName    { get; set; }
        public string sessionBegin_serviceName    { get; set; }
        public string sessionEnd_serviceName      { get; set; }
        public string saveTelemetry_serviceName   { get; set; }
        public string createMissionID_ServiceName { get; set; }
        public string vehicleData_serviceName     { get; set; }
        public FTPSettings FTP { get; set; }
        /// <summary>
        /// Subject to the same zero-is-unset rule when copied.
        /// </summary>
        public int  sendTelemetryType { get; set; }
        public string socratesDK_url { get; set; }
        public string socratesDK_forced { get; set; }
        public string enableAutologin { get; set; }
    }

    /// <summary>
    /// Passive, binary and keep-alive flags are plain strings here, so any non-null text, even "",
    /// counts as set.
    /// </summary>
    public class FTPSettings
    {
        public string dir          { get; set; }
        public string host         { get; set; }
        public string user         { get; set; }
        public string pass         { get; set; }
        public string passive      { get; set; }
        public string transferType { get; set; }
        public string useBinary    { get; set; }
        public string keepAlive    { get; set; }
        public int    chunkSize    { get; set; }

        /// <summary>Fusiona valores que vengan desde softwareType.</summary>
        public void Merge(FTPSettings other)
        {
            // A null source leaves this object unchanged.
            if (other == null) return;

            foreach (PropertyInfo p in typeof(FTPSettings).GetProperties())
            {
                object v = p.GetValue(other);
                // Only null and int 0 are skipped; for example chunkSize 0 keeps the current size,
                // while an empty host string replaces it.
                if (v == null || (v is int i && i == 0)) continue;

                p.SetValue(this, v);
            }
        }
    }
}
