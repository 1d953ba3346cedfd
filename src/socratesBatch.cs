/*
 * Runs periodic file housekeeping. processBatch waits briefly and loads WMI data. On its first
 * pass it sends locally stored sessions, asks WMI for the shared folder, prunes old files from
 * C:\Telemetry and copies new .smkrz and .smkt files there from .\Temp. The other public methods
 * are separate passes over .\Temp and .\Data\CloudServices that delete, rename or upload files by
 * extension, with sendFTPFile doing each upload with retries. They share the stopW field for
 * timing, and archivosPendientes counts files left over for a later run.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;
using SMKCOM;
using TelviRel;
using Ionic;
using Ionic.Zip;
using System.IO.Compression;
using System.Data.Common;

namespace TelviRel
{
    class socratesBatch
    {

        string logLoc = "socratesSOAP.Batch";
        SMKCOM.LOG log = new SMKCOM.LOG();
        /// <summary>
        /// stopW times each whole pass, while stopWS times a single copy or upload inside one.
        /// </summary>
        System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();
        System.Diagnostics.Stopwatch stopWS = new System.Diagnostics.Stopwatch();
        SMKCOM.database database = new SMKCOM.database();
        TelviRel.localDatabase db = new TelviRel.localDatabase();
        SMKCOM.WMI wmi = new SMKCOM.WMI();
        /// <summary>
        /// Read on every loop of processBatch for the batchInterval value.
        /// </summary>
        TelviRel.csCache cache = new TelviRel.csCache();
        /// <summary>
        /// Raised by sendFiles and sendFTPFile for locked or failed files, and reset by
        /// processBatch.
        /// </summary>
        int archivosPendientes = 0;

        /// <summary>
        /// Set only by processBatch. sendLocalSessions and sendFTPFile read it, so before
        /// processBatch has run those methods fail with a null reference, and the error is caught
        /// and logged.
        /// </summary>
        TelviRel.socratesConfig config;

        public void processBatch(TelviRel.socratesConfig configuration)
        {
            config = configuration;

            System.Threading.Thread.Sleep(3000);
            // Loaded once here. consolidateCloudServicesLogs and checkCrashFolder later put
            // wmi.hwid into file names.
            wmi.Load();
            log.Info(logLoc, "Comenzando proceso de batch");

            int batchInterval = 120000;// 2 minutos

            int first = 1;
            while (true)
            {
                try
                {

                    // A cached "60000" gives 60 s. A missing key returns the text "false",
                    // Int32.Parse throws, and the catch falls back to 120000 ms.
                    batchInterval = Int32.Parse(cache.selectElements("batchInterval"));
                }
                catch (Exception e)
                {
                    batchInterval = 120000;// 2 minutos
                }

                archivosPendientes = 0;

                // The first-pass tasks run only while first is 1. first becomes 2 before sleeping,
                // so a later pass skips them.
                if (first == 1)
                {
                    // Cleaning runs before copying. File.Copy keeps the source's write time, so a
                    // copied file already older than seven days stays until the next cleaning.
                    sendLocalSessions();


                    generateSharedFolder();
                    cleanSharedFolder();
                    copyFileSharedFolder();
                }
                
                archivosPendientes = 0;
                
                // A positive count logs batchInterval in seconds (120000 gives 120), sleeps and
                // loops again. Zero ends processBatch.
                if (archivosPendientes > 0)
                {

                    log.Info(logLoc, "El proceso se ejecutará de nuevo en "+(batchInterval/1000)+" segundos");
                    first = 2;

                    System.Threading.Thread.Sleep(batchInterval);

                }
                else
                {
                    log.Info(logLoc, "No hay archivos pendientes de enviar, finalizando proceso...");
                    break;
                }
            }

            log.Info(logLoc, "Terminado proceso de batch");
        }

        /// <summary>
        /// Opens the SMKCOM database, has localDatabase send sessions, and makes a second Socrates
        /// send only when config.sentToSocrates is true. closeDatabase runs in finally even when
        /// connecting failed, and any exception is only logged.
        /// </summary>
        public void sendLocalSessions()
        {
            
            log.Info(logLoc, "Proceso de envío de sesiones locales iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                database.connectDatabase();
                db.sendSessionsLocal(config);

                if (config.sentToSocrates) {
                    db.sendSessionsLocalSocrates(config);
                }
            }
            catch (Exception e) {
                log.Error(logLoc, "Error al enviar las sesiones locales: " + e.Message);
            }
            finally {
                database.closeDatabase();
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de envío de sesiones locales terminado. Tiempo: " + stopW.Elapsed.ToString());
        }



        /// <summary>
        /// Uses a fresh WMI instance rather than the wmi field, and only logs the text returned for
        /// the sharedFolder element.
        /// </summary>
        public void generateSharedFolder() {

            log.Info(logLoc, "Proceso de generación de carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                var infoExec = new WMI();
                string result = infoExec.getHardwareElement("sharedFolder");

                log.Info(logLoc, "Resultado generación carpeta compartida: " + result);
            }
            catch (Exception e) {
                log.Error(logLoc, "Error al generar la carpeta compartida: " + e.Message);
            }
            
            stopW.Stop();
            log.Info(logLoc, "Proceso de generación de carpeta compartida finalizado. Tiempo: " + stopW.Elapsed.ToString());
        }


        /// <summary>
        /// Looks only at files directly in C:\Telemetry, not in subfolders. The first exception,
        /// such as a missing folder or a file in use, ends the pass.
        /// </summary>
        public void cleanSharedFolder()
        {
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                string[] archivos;
                string directorio = @"C:\Telemetry";

                archivos = Directory.GetFiles(directorio);
                foreach (String archivo in archivos)
                {
                    log.Info(logLoc, "Procesamos el archivo: " + archivo);

                    // Example: a file last written 8 days ago is deleted, and one written 6 days
                    // ago stays.
                    if (File.GetLastWriteTime(archivo) < DateTime.Now.AddDays(-7)) {
                        File.Delete(archivo);
                        log.Info(logLoc, "Fichero " + archivo + " eliminado por tener mas de 7 días de antigüedad.");
                    } else
                    {
                        log.Info(logLoc, "Fichero " + archivo + " conservado por tener menos de 7 días de antigüedad.");
                    }
                }
            }
            catch (Exception e) {
                log.Error(logLoc, "Error al limpiar la carpeta compartida: " + e.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de la carpeta compartida terminado. Tiempo: " + stopW.Elapsed.ToString());
        }


        /// <summary>
        /// Copies finished .smkrz and .smkt files from .\Temp to C:\Telemetry and leaves the
        /// sources in place. Any exception ends the pass for the files after it.
        /// </summary>
        public void copyFileSharedFolder()
        {
            log.Info(logLoc, "Proceso de copia de archivos a la carpeta compartida iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                string[] archivos;
                string directorio = @".\Temp";
                string targetFilePath = @"C:\Telemetry";

                archivos = Directory.GetFiles(directorio);
                foreach (String archivo in archivos)
                {
                    FileInfo fileInfo = new FileInfo(archivo);

                    string fileName = fileInfo.Name;
                    string fileExt = fileInfo.Extension;
                    bool copia = false;
                    

                    log.Info(logLoc, "Procesamos el archivo: " + archivo);

                    // Extension includes the dot and == compares case-sensitively, so a file
                    // ending in .SMKT is not copied.
                    if (fileExt == ".smkrz" || fileExt == ".smkt")
                    {
                        copia = true;
                    }

                    // IsFileLocked also returns true for a file that vanished since the listing,
                    // so such a file is skipped as well.
                    if (IsFileLocked(fileInfo)) {
                        copia = false;
                        log.Info(logLoc, "El archivo está en uso, se omite la copia hasta más adelante");
                    }

                    if (copia)
                    {
                        // Example: .\Temp\s1.smkt becomes C:\Telemetry\s1.csv, while s2.smkrz
                        // keeps its name.
                        string fileCombo = targetFilePath + @"\" + fileName;

                        if (fileExt == ".smkt")
                        {
                            fileCombo = System.IO.Path.ChangeExtension(fileCombo, ".csv");
                        }

                        // An existing target is never overwritten, so a newer source with the same
                        // name is not copied.
                        if (!File.Exists(fileCombo))
                        {
                            stopWS.Reset();
                            stopWS.Start();

                            File.Copy(archivo, fileCombo);

                            stopWS.Stop();
                            log.Info(logLoc, "El Archivo " + fileCombo + " se ha copiado correctamente. Tiempo: " + stopWS.Elapsed.ToString());
                        }
                        else
                        {
                            log.Info(logLoc, "El Archivo " + fileName + " ya existe en el directorio de destino, no es necesario copiarlo.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al copiar archivos a la carpeta compartida: " + e.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de copia de archivos a la carpeta compartida terminado. Tiempo: " + stopW.Elapsed.ToString());
        }
        /// <summary>
        /// Walks a CloudServices folder one level above the working directory and deletes the files
        /// whose extension part is "log".
        /// </summary>
        public void clearCloudServicesLogsLauncher()
        {
            log.Info(logLoc, "Proceso de limpieza de logs de CloudServices iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                string[] archivos;
                string directorio = @"..\Data\CloudServices";
                string delType = "log";

                archivos = Directory.GetFiles(directorio);
                foreach (String archivo in archivos)
                {
                    // Example: ..\Data\CloudServices\a.log splits on dots into empty parts,
                    // "\Data\CloudServices\a" and "log". After the empty parts are dropped, index
                    // 1 is "log".
                    String[] extensionSplit = archivo.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    string ext = extensionSplit[1];

                    if (delType == ext)
                    {
                        if (delType == "log")
                        {
                            log.Info(logLoc, "Eliminando fichero: " + archivo);
                            File.Delete(archivo);
                        }
                    }
                    else if (delType == "csv" || delType == "smkr")
                    {
                        log.Info(logLoc, "Eliminando fichero: " + archivo);
                        File.Delete(archivo);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al procesar el archivo: " + e.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de logs de CloudServices terminado. Tiempo: " + stopW.Elapsed.ToString());
        }
        /// <summary>
        /// The net effect is that every .smkr and .csv file directly in .\Temp is deleted.
        /// </summary>
        public void clearSMKRFiles()
        {
            log.Info(logLoc, "Proceso de limpieza de archivos SMKR iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                string[] archivos;
                string directorio = @".\Temp";
                string delType = "smkr";

                archivos = Directory.GetFiles(directorio);
                foreach (String archivo in archivos)
                {
                    // Example: .\Temp\x.smkr leaves "\Temp\x" and "smkr" once the empty part
                    // before the leading dot is dropped. Only the text after the first dot of the
                    // path counts, so a.b.smkr gives "b".
                    String[] extensionSplit = archivo.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    // A file without an extension has no second part
                    string ext = extensionSplit.Length > 1 ? extensionSplit[1] : "";

                    if (delType == ext)
                    {
                        if (delType == "smkr")
                        {
                            log.Info(logLoc, "Eliminando fichero: " + archivo);
                            File.Delete(archivo);
                        }
                    }
                    // Only the file's own extension decides, so other files stay
                    else if (ext == "csv" || ext == "smkr")
                    {
                        log.Info(logLoc, "Eliminando fichero: " + archivo);
                        File.Delete(archivo);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al procesar el archivo: " + e.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de limpieza de archivos SMKR terminado. Tiempo: " + stopW.Elapsed.ToString());
        }



        /// <summary>
        /// Renames .log files in .\Data\CloudServices that are idle for over an hour to
        /// hwid_name.csLog. sendFiles uploads a .csLog once it has been idle for one more hour.
        /// </summary>
        public void consolidateCloudServicesLogs()
        {

            log.Info(logLoc, "Proceso de consolidación de logs de CloudServices iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                string[] archivos;
                string directorio = @".\Data\CloudServices";
                string typeConsolidate = "log";

                archivos = Directory.GetFiles(directorio);
                foreach (String archivo in archivos)
                {
                    String[] extensionSplit = archivo.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    // Example: .\Data\CloudServices\app.log gives pathParts ".\Data\" and
                    // "app.log", and nameFile[0] is "app".
                    String[] pathParts = archivo.Split(new string[] { "CloudServices\\" }, StringSplitOptions.RemoveEmptyEntries);
                    String[] nameFile = pathParts[1].Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    string extension = extensionSplit[1];

                    if (typeConsolidate == extension)
                    {

                        if (typeConsolidate == "log")
                        {

                            // A log written within the last hour is treated as still in use and
                            // keeps its name.
                            if (File.GetLastWriteTime(archivo) < DateTime.Now.AddHours(-1))
                            {
                                // With hwid H1 the example becomes
                                // .\Data\\CloudServices\H1_app.csLog, and Windows reads the
                                // doubled separator as one.
                                string movedFile = pathParts[0] + @"\CloudServices" + @"\" + wmi.hwid + "_" + nameFile[0] + ".csLog";
                                // File.Move throws when the target name already exists, and the
                                // catch then ends the pass for the remaining files.
                                File.Move(archivo, movedFile);
                                log.InfoBatch(logLoc, "Renombrado archivo a : " + movedFile);
                            }

                        }

                    }
                    else if (typeConsolidate == "csv" || typeConsolidate == "smkr")
                    {
                        log.Info(logLoc, "Eliminando fichero: " + archivo);
                        File.Delete(archivo);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al procesar el archivo: " + e.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de consolidación de logs de CloudServices terminado. Tiempo: " + stopW.Elapsed.ToString());
        }




        /// <summary>
        /// Uploads every file in the chosen folder whose extension matches, and deletes leftover
        /// .csv and .smkr files on the way. Locked and failed files raise archivosPendientes.
        /// </summary>
        public void sendFiles(string fileType, string extension)
        {
            
            log.Info(logLoc, "Proceso de envio de archivos de " + fileType + " iniciado");
            stopW.Reset();
            stopW.Start();

            try
            {
                // Empty arguments throw into this method's own catch, so nothing is sent and only
                // the error is logged.
                if (fileType == "" || extension == "")
                {
                    log.Error(logLoc, "Parámetros vacíos");
                    throw new Exception("Parámetros vacíos");
                }

                int status;
                string[] archivos;
                string directorio = @".\Temp";

                if (fileType == "CloudServices")
                {
                    directorio = @".\Data\CloudServices";
                }
                else
                {
                    directorio = @".\Temp";
                }

                string destination;

                // smklog, zip and csLog go to the SFM server, and every other extension goes to
                // Socrates. sendFTPFile picks its settings from this name.
                if (extension == "smklog")
                {
                    destination = "SFM";
                }
                else if (extension == "zip")
                {
                    destination = "SFM";
                }
                else if (extension == "csLog")
                {
                    destination = "SFM";
                }
                else
                {
                    destination = "Socrates";
                }



                archivos = Directory.GetFiles(directorio);
                foreach (String archivo in archivos)
                {
                    FileInfo fileInfo = new FileInfo(archivo);

                    // Example: for .\Temp\abc.smkt the parts are "\Temp\abc" and "smkt", so ext is
                    // "smkt".
                    String[] extensionSplit = archivo.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    // A file without an extension has no second part, and is skipped
                    string ext = extensionSplit.Length > 1 ? extensionSplit[1] : "";

                    bool proceed = true;

                    if (extension == ext)
                    {
                        if (extension == "csLog")
                        {
                            // A .csLog is sent only after an hour without writes, the same limit
                            // consolidateCloudServicesLogs uses before renaming.
                            if (File.GetLastWriteTime(archivo) < DateTime.Now.AddHours(-1))
                            {
                                proceed = true;
                            }
                            else
                            {
                                proceed = false;
                            }
                        }
                        if ((extension == "smkt" || extension == "smkrz")) {
                               
                            // The dash is searched in the whole path, folders included, not only
                            // in the file name.
                            if (archivo.ToLower().Contains('-')) {
                                proceed = false;
                                log.Info(logLoc, "Fichero " + archivo + " de una sesión offline, se omite el envío del archivo");
                            }

                        }

                        if (proceed)
                        {
                            if (IsFileLocked(fileInfo))
                            {
                                log.Info(logLoc, "Fichero " + archivo + " actualmente en uso, se omite el envío hasta otra ejecución");
                                archivosPendientes += 1;
                            }
                            else
                            {
                                log.Info(logLoc, "Enviando fichero: " + archivo);

                                stopWS.Reset();
                                stopWS.Start();

                                // sendFTPFile returns 3 after a final failure and 0 otherwise, and
                                // on success it has already deleted the local file.
                                status = sendFTPFile(archivo, destination);

                                stopWS.Stop();

                                if (status != 3)
                                {
                                    log.Info(logLoc, "Fichero " + archivo + " enviado correctamente a "+destination+". Tiempo: " + stopWS.Elapsed.ToString());
                                }
                                else
                                {
                                    
                                    log.Info(logLoc, "Error al enviar el fichero: " + archivo + " --> " + status.ToString()+ " - Tiempo: " + stopWS.Elapsed.ToString());
                                    // sendFTPFile has already raised the counter for this failure,
                                    // so one failed file adds 2.
                                    archivosPendientes += 1;
                                }
                            }
                        }
                    }
                    // Leftover csv and smkr files are deleted; files of other extensions stay
                    else if (ext == "csv" || ext == "smkr")
                    {
                        log.Info(logLoc, "Eliminando fichero: " + archivo);
                        File.Delete(archivo);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al procesar el archivo: " + e.Message);
            }

            stopW.Stop();
            log.Info(logLoc, "Proceso de envio de archivos de " + fileType + " terminado. Tiempo: " + stopW.Elapsed.ToString());
        }

        /// <summary>
        /// Uploads one file over FTP using the Socrates or SFM settings from config, deleting the
        /// local file after success. Returns 0 on success and 3 when every attempt failed or the
        /// setup threw. Retries sleep on the calling thread.
        /// </summary>
        public int sendFTPFile( string filePath, string destination = "Socrates")
        {

            int status = 0;
            bool retry = true;
            int attempts = 1;
            int maxAttempts = 5;
            // Its own stopwatch for the upload speed, so sendFiles keeps its total time
            System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();

            try
            {
                if (filePath == "" || filePath == "")
                {
                    throw new Exception("Parámetros vacíos");
                }

                string server = "";
                string dirFTP = "";
                string user = "";
                string pass = "";
                string passive = "";

                // Any destination other than the exact text "Socrates", such as "SFM", uses the
                // sfm settings.
                if (destination != "Socrates")
                {
                    dirFTP = config.sfmFTP_dir;
                    server = config.sfmFTP_host;
                    user = config.sfmFTP_user;
                    pass = config.sfmFTP_pass;
                    passive = config.sfmFTP_passive;
                }
                else
                {
                    dirFTP = config.FTP_dir;
                    server = config.FTP_host;
                    user = config.FTP_user;
                    pass = config.FTP_pass;
                    passive = config.FTP_passive;
                }

                FileInfo fileInfo = new FileInfo(filePath);
                // Size is logged in whole kilobytes, so a 1500-byte file shows as 1.
                string size = (fileInfo.Length / 1024).ToString();
                string fileName = fileInfo.Name;
                int sent = 0;

                while (retry)
                {
                    sent = 0;

                    try
                    {
                        log.Info(logLoc, "[" + attempts.ToString() + "/" + maxAttempts.ToString() + "] Enviando archivo " + fileName + " a " + server + " con un tamaño de " + size + " (kb)");
                        FileStream ifs = File.OpenRead(filePath);

                        log.Info(logLoc, "Archivo abierto");

                        // The three parts are joined directly, so server and dirFTP must carry
                        // their own slashes.
                        var req = (System.Net.FtpWebRequest)System.Net.WebRequest.Create(server + dirFTP + fileName);

                        req.Method = System.Net.WebRequestMethods.Ftp.UploadFile;
                        req.Credentials = new System.Net.NetworkCredential(user, pass);
                        // Boolean.Parse accepts only true or false in any case. Any other value
                        // throws and counts as a failed attempt.
                        req.UsePassive = Boolean.Parse(passive);

                        log.Info(logLoc, "FTP passive: " + Boolean.Parse(passive).ToString());

                        req.UseBinary = true;
                        req.KeepAlive = true;

                        // -1 disables both timeouts, so a stalled transfer can wait indefinitely.
                        req.Timeout = -1;
                        req.ReadWriteTimeout = -1;
                        

                        req.ContentLength = ifs.Length;
                        // The whole file is read into memory before sending.
                        byte[] buffer = new byte[ifs.Length];

                        log.Info(logLoc, "Seteado buffer");

                        ifs.Read(buffer, 0, buffer.Length);

                        log.Info(logLoc, "Leído stream");


                        Stream s = req.GetRequestStream();

                        log.Info(logLoc, "Obtenido request");

                        // The first block is at most 2048 bytes, and a smaller file is sent in one
                        // block of its own size.
                        int chunk = (buffer.Length > 2048) ? 2048 : buffer.Length;
                        
                        log.Info(logLoc, "Chunk");
                        log.Info(logLoc, "Comenzamos el envío");

                        stopW.Reset();
                        stopW.Start();

                        int sentBytes = 0;

                        while (sent < buffer.Length)
                        {
                            s.Write(buffer, sent, chunk);
                            
                            log.Info(logLoc, "write");

                            sent += chunk;
                            
                            log.Info(logLoc, "1");

                            sentBytes += chunk;
                            
                            log.Info(logLoc, "2");

                            // Example for a 5000-byte file: writes of 2048 and 2048 bring sent to
                            // 4096, the remaining 904 is below 2048 so the last write is 904, and
                            // sent ends at 5000. An empty file skips the loop.
                            chunk = ((buffer.Length - sent) < chunk) ? (buffer.Length - sent) : chunk;
                            
                            log.Info(logLoc, "3");

                            // Roughly once a second, logs the average rate in KB/s since the last
                            // log, then restarts the count. Example: 3072 bytes in 1.5 s gives 3 /
                            // 1.5 = 2.00, and the integer division drops any part of a kilobyte.
                            if (stopW.Elapsed.TotalSeconds > 1)
                            {
                                double avgSpeed = (sentBytes / 1024) / stopW.Elapsed.TotalSeconds;
                                log.Info(logLoc, "4");
                                log.Info(logLoc, "Enviando " + fileName + ": " + (sent / 1024).ToString() + "/" + (buffer.Length / 1024).ToString() + " (" + avgSpeed.ToString("0.00") + " Kb/seg)");

                                sentBytes = 0;

                                stopW.Reset();
                                stopW.Start();
                            }
                        }

                        s.Flush();
                        s.Close();
                        ifs.Close();

                        if (sent == buffer.Length) {
                            log.Info(logLoc, "Archivo enviado correctamente al servidor " + server);
                             retry = false;

                            // After a successful upload the source is deleted following a 3 s
                            // wait, so a later sendFiles pass does not send it again.
                            if (File.Exists(filePath))
                            {
                                Thread.Sleep(3000);
                                log.Info(logLoc, "Eliminando fichero: " + filePath);
                                File.Delete(filePath);
                            }
                        }
                        else {
                            log.Info(logLoc, "El archivo no se ha enviado completamente [" + (sent / 1024).ToString() + "/" + (buffer.Length / 1024).ToString() + "] Se volverá a intentar enviar más tarde");
                            attempts++;
                            archivosPendientes += 1;
                        }

                        
                    }
                    catch (Exception e)
                    {
                        log.Info(logLoc, "Error al procesar el envio [0]: " + e.Message + e.StackTrace);

                        // attempts starts at 1 and sleeps 5 s while below 5 after incrementing, so
                        // failures at 1, 2 and 3 retry and the failure at 4 stops. That makes at
                        // most four tries.
                        attempts++;

                        if (attempts < maxAttempts)
                        {
                            log.Info(logLoc, "Se volverá a intentar enviar el archivo en 5 segundos... ");
                            System.Threading.Thread.Sleep(5000);
                        }
                        else {
                            retry = false;
                            archivosPendientes += 1;

                            // After the last failure, a file last written more than 10 days ago is
                            // dropped, and a newer one stays for a later run.
                            if (File.GetLastWriteTime(filePath) < DateTime.Now.AddDays(-10)) {
                                File.Delete(filePath);
                                log.Info(logLoc, "Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                            }
                            else {
                                log.Info(logLoc, "El Fichero "+filePath+" fue creado: " + File.GetLastWriteTime(filePath).ToString());
                            }

                            status = 3;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Reached for errors outside the retry loop, such as config not set or
                // FileInfo.Length on a file that no longer exists.
                log.Info(logLoc, "Error al procesar el envio [1]: " + e.Message);

                if (File.GetLastWriteTime(filePath) < DateTime.Now.AddDays(-10))
                {
                    File.Delete(filePath);
                    log.Info(logLoc, "Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                }
                else
                {
                    log.Info(logLoc, "El Fichero " + filePath + " fue creado: " + File.GetLastWriteTime(filePath).ToString());
                }
                status = 3;
            }

            return status;
        }


        public void sendCrashFolderZips()
        {

        }


        /// <summary>
        /// Scans every folder below the working directory, zips each whose name looks like
        /// digits-part-part into Temp, and then deletes that folder.
        /// </summary>
        public void checkCrashFolder()
        {
            // The listing is taken once before any deletion, so subfolders of a folder already
            // zipped and deleted still come up and fail in their own try.
            string[] allFolders = Directory.GetDirectories(Directory.GetCurrentDirectory(), "*", SearchOption.AllDirectories);

            foreach (string sPath in allFolders)
            {

                string[] split = sPath.Split(new Char[] { '\\' });
                int last = split.Length - 1;
                
                // Example: a folder named 1234-ab-cd splits into three parts, the first is four
                // digits, so it matches.
                string[] sSplit = split[last].Split(new Char[] { '-' });
                Int32 year;
                bool isNum = Int32.TryParse(sSplit[0], out year);

                if (sSplit[0].Length == 4 & isNum & sSplit.Length > 2)
                {
                    log.Info(logLoc, "Folder crash detectado! --> " + sPath);

                    // With hwid H1 that folder gives H1_1234abcd.zip, and parts after the third
                    // are left out of the name. A .zip in Temp is later routed to SFM by
                    // sendFiles.
                    string fileDest = wmi.hwid + "_" + sSplit[0] + sSplit[1] + sSplit[2] + ".zip";
                    string finalDest = Directory.GetCurrentDirectory() + "\\Temp\\" + fileDest;

                    try
                    {
                        // The zip is written in the working directory under its relative name, and
                        // progress messages go to the console.
                        using (ZipFile zip = new ZipFile(fileDest, System.Console.Out))
                        {

                            zip.AddDirectory(sPath);

                            zip.Save();
                        }
                        try
                        {
                            // If Temp already holds a zip of that name, Copy throws, and both the
                            // zip in the working directory and the crash folder stay.
                            File.Copy(fileDest, "Temp\\" + fileDest);
                            File.Delete(fileDest);
                            DeleteDirectory(sPath);
                        }
                        catch (Exception e)
                        {
                            log.Error(logLoc, "Error al borrar los archivos generados: " + e.Message);
                        }

                    }
                    catch (Exception err)
                    {
                        log.Error(logLoc, "Error al crear el archivo zip: " + err.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Clears file attributes so read-only files can be deleted. It removes files first, then
        /// recurses into subfolders, and finally deletes the folder itself once it is empty.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// Tries to open the file with no sharing. IOException, which includes a missing file,
        /// counts as locked, while other exceptions such as UnauthorizedAccessException reach the
        /// caller. The stream is closed in finally, so the check itself holds no lock afterwards.
        /// </summary>
        protected virtual bool IsFileLocked(FileInfo file)
        {
            System.IO.FileStream stream = null;

            try
            {
                stream = file.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
            }
            catch (System.IO.IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return false;
        }


    }


}
