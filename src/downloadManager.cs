/*
 * Asks a SOAP service which exercise archives this device should hold and keeps local copies in
 * step with the reply. The request is built from the hardware id and serial number, wrapped into a
 * SOAP envelope through an XSL file, and sent. For each EXERCISE in a reply with return code 0, a
 * zip is downloaded and unpacked when the stored hash differs from the one sent or is absent. A
 * .hash file beside each zip records which version is on disk and is the only marker the code
 * checks. Failures in the request and in processing are logged, not thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using SMKCOM;
using Ionic;
using Ionic.Zip;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;

namespace TelviRel
{
    class downloadManager
    {
        /// <summary>
        /// Supplies the XSL folder, the service name, endpoint and timeout, and the folder that
        /// receives the archives.
        /// </summary>
        socratesConfig config;
        /// <summary>
        /// Overwritten on every call to launchDownloadManager and used only for logging here.
        /// </summary>
        string returnCode;
        string returnMessage;
        string logLoc = "socratesSOAP.dwManager";
        SMKCOM.LOG log = new SMKCOM.LOG();
        /// <summary>
        /// Times only the SOAP round trip.
        /// </summary>
        System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();

        TelviRel.localDatabase db = new TelviRel.localDatabase();

        bool sendToServer = true;
        bool isLoginInitial = false;
        SMKCOM.XML xml = new SMKCOM.XML();


        public downloadManager(socratesConfig configuration)
        {
            config = configuration;
        }

        /// <summary>
        /// Runs the whole exchange synchronously and returns nothing, so success can only be read
        /// from the log and the files on disk.
        /// </summary>
        public void launchDownloadManager(string hwid, string serialNumber)
        {
            log.Info(logLoc, "Se ha iniciado el DownloadManager [" + hwid + " / "+ serialNumber + "]");

            string requestXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<DOWNLOAD_MANAGER_REQUEST>" +
                "<HWID>" + hwid + "</HWID>" +
                "<SERIAL_NUMBER>" + serialNumber + "</SERIAL_NUMBER>" +
                "</DOWNLOAD_MANAGER_REQUEST>";

            string response;
            string fullResponse = string.Empty;
            string xmlSoap = string.Empty;

            try
            {
                // The XSL that turns the plain request into a SOAP message lives in the principal
                // data folder from the configuration.
                string xslFile = config.dataDir_principal + "\\downloadManagerRequest.xsl";

                xmlSoap = SMKCOM.XML.buildSOAPMessage(requestXML, xslFile, "utf-8");

                log.Info(logLoc, "Parseado toSOAP realizado");

            }
            catch (Exception msgErr)
            {

                log.Error(logLoc, "Error al parsear el archivo request: " + msgErr.Message);
                // Sin mensaje SOAP no se envía nada al servidor
                return;
            }

            try
            {
                log.Info(logLoc, "Enviando request al servidor...: " + xmlSoap);
                stopW.Reset();
                stopW.Start();

                // Blocks for up to the configured timeout. Any exception from here down to the end
                // of processing falls to the last catch.
                response = SMKCOM.SOAP.performSOAPOperation(xmlSoap, config.downloadManager_serviceName_socrates, config.endPoint_socrates, config.timeout_socrates);
                stopW.Stop();

                log.Info(logLoc, "Respuesta del servidor: " + response);
                log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());

                // RETURN_CODE is compared as text, so only the exact string "0" leads to
                // processing, and any other value is only logged.
                returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
                returnMessage = SMKCOM.XML.getElement(response, "RETURN_MESSAGE");

                log.Info(logLoc, "Se leen los datos recibidos del servidor");
                log.Info(logLoc, "Return Code: " + returnCode);
                log.Info(logLoc, "Return Message: " + returnMessage);

                int exercise = -1;
                string url = "";
                string hash = "";


                if (returnCode == "0")
                {

                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        // The reply is parsed again here to walk its nodes, while nodeExists
                        // checks the raw string. A reply that is not well-formed XML throws and
                        // ends at the catch below.
                        xmlDoc.LoadXml(response);

                        // Without a DOWNLOAD_EXERCISES node, nothing on disk is touched.
                        if (this.xml.nodeExists(response, "//DOWNLOAD_EXERCISES"))
                        {
                            XmlNodeList exercises = xmlDoc.GetElementsByTagName("EXERCISE");
                            foreach (XmlNode node in exercises)
                            {
                                // Children are read by position: first the id, then the url, then
                                // the hash. A non-numeric id throws FormatException, which ends
                                // the loop for all remaining exercises.
                                exercise = Convert.ToInt32(node.ChildNodes[0].InnerText);
                                url = node.ChildNodes[1].InnerText;
                                hash = node.ChildNodes[2].InnerText;

                                log.Info(logLoc, "Procesando [" + exercise.ToString() + " / "+url+" / "+ hash + "]");

                                // Example: with a folder path D:\TM and exercise 7, the files are
                                // D:\TM\7, D:\TM\7.zip and D:\TM\7.hash.
                                string targetFolder = config.tm_folderPath_socrates + "\\" + exercise.ToString();
                                string path = config.tm_folderPath_socrates + "\\" + exercise.ToString() + ".zip";
                                string hashPath = config.tm_folderPath_socrates + "\\" + exercise.ToString() + ".hash";


                                if (File.Exists(hashPath))
                                {
                                    log.Info(logLoc, "El archivo de hash existe, se comprueba si el hash es correcto");

                                    // The stored text is compared exactly with the hash from the
                                    // reply. The zip itself is never hashed here. WriteAllText
                                    // adds no newline, so a file written by this code matches its
                                    // own value.
                                    string hashFile = File.ReadAllText(hashPath);

                                    if (hash != hashFile) {
                                        log.Info(logLoc, "El hash no es correcto, se borran los archivos y se descarga...");

                                        //Borramos la información existente
                                        File.Delete(path);
                                        // Zip and hash are removed before downloading, so a
                                        // download that fails leaves no hash and the next run
                                        // treats the exercise as new.
                                        File.Delete(hashPath);
                                        // The folder may be missing already; that must not stop the
                                        // exercises after this one.
                                        if (Directory.Exists(targetFolder)) Directory.Delete(targetFolder, true);

                                        //descargamos el archivo de tm
                                        log.Info(logLoc, "Descargando archivo de la dirección: " + url);

                                        // This download has no try of its own. A failure jumps to
                                        // the catch after the exercise loop, and the later
                                        // exercises of this reply are not processed in this run.
                                        using (var client = new WebClient())
                                        {
                                            client.DownloadFile(url, path);
                                        }

                                        if (File.Exists(path))
                                        {
                                            log.Info(logLoc, "Archivo descargado correctamente. Guardando archivo de hash...");

                                            // The hash is written before extraction. The catch
                                            // below deletes it if extraction fails, so a remaining
                                            // hash means extraction finished.
                                            File.WriteAllText(hashPath, hash);

                                            if (File.Exists(hashPath))
                                            {


                                                log.Info(logLoc, "Archivo de hash creado correctamente");

                                                //Extraemos el contenido del ZIP
                                                try
                                                {
                                                    log.Info(logLoc, "Extrayendo archivo de TM...");

                                                    // In this branch the old folder was deleted above,
                                                    // so after extraction the folder holds exactly the
                                                    // zip's contents.
                                                    using (ZipFile targetFile = ZipFile.Read(path))
                                                    {
                                                        // CreateDirectory does nothing when the folder
                                                        // already exists.
                                                        System.IO.Directory.CreateDirectory(targetFolder);
                                                        foreach (ZipEntry e in targetFile)
                                                        {
                                                            e.Extract(targetFolder, ExtractExistingFileAction.OverwriteSilently);
                                                        }
                                                    }

                                                    log.Info(logLoc, "Extracción completada");
                                                }
                                                catch (Exception z)
                                                {
                                                    log.Error(logLoc, "Se ha producido un error al extraer el archivo: " + z.Message+z.StackTrace);
                                                    // Sin el hash, la próxima ejecución vuelve a descargar y extraer el ejercicio
                                                    File.Delete(hashPath);
                                                }
                                            }
                                            else {
                                                log.Info(logLoc, "No se ha generado correctamente el archivo de hash");
                                            }
                                        }
                                        else {
                                            log.Info(logLoc, "No se ha realizado la descarga del archivo");
                                        }


                                    }
                                    else
                                    {
                                        // Only the hash file is checked. A zip or folder removed
                                        // by hand is not restored while the hash still matches.
                                        log.Info(logLoc, "El hash es correcto, no es necesaria realizar ninguna acción");
                                    }
                                }
                                else {
                                    // With no hash file, nothing is deleted first. DownloadFile
                                    // replaces any zip already at that path.
                                    log.Info(logLoc, "El archivo de hash no existe, se realiza la descarga del archivo");

                                   
                                    // Here a failed download is caught locally, so only this
                                    // exercise is skipped, and with no hash written it is retried
                                    // on the next run.
                                    try
                                    {


                                        //descargamos el archivo de tm
                                        log.Info(logLoc, "Descargando archivo de la dirección: " + url);

                                        using (var client = new WebClient())
                                        {
                                            client.DownloadFile(url, path);
                                        }

                                        if (File.Exists(path))
                                        {
                                            log.Info(logLoc, "Archivo descargado correctamente. Guardando archivo de hash...");

                                            File.WriteAllText(hashPath, hash);

                                            if (File.Exists(hashPath))
                                            {


                                                log.Info(logLoc, "Archivo de hash creado correctamente");

                                                //Extraemos el contenido del ZIP
                                                try
                                                {
                                                    log.Info(logLoc, "Extrayendo archivo de TM...");

                                                    using (ZipFile targetFile = ZipFile.Read(path))
                                                    {
                                                        // The folder is not emptied first in this branch, so
                                                        // files from an earlier version that are not in the
                                                        // new zip stay beside the new ones.
                                                        System.IO.Directory.CreateDirectory(targetFolder);
                                                        foreach (ZipEntry e in targetFile)
                                                        {
                                                            e.Extract(targetFolder, ExtractExistingFileAction.OverwriteSilently);
                                                        }
                                                    }

                                                    log.Info(logLoc, "Extracción completada");
                                                }
                                                catch (Exception z)
                                                {
                                                    log.Error(logLoc, "Se ha producido un error al extraer el archivo: " + z.Message + z.StackTrace);
                                                    // Sin el hash, la próxima ejecución vuelve a descargar y extraer el ejercicio
                                                    File.Delete(hashPath);
                                                }
                                            }
                                            else
                                            {
                                                log.Info(logLoc, "No se ha generado correctamente el archivo de hash");
                                            }
                                        }
                                        else
                                        {
                                            log.Info(logLoc, "No se ha realizado la descarga del archivo");
                                        }


                                    }
                                    catch (Exception z)
                                    {
                                        log.Error(logLoc, "Se ha producido un error al descargar el archivo: " + z.Message);
                                    }


                                }


                            }


                        }
                    }
                    catch (Exception e)
                    {
                        // Catches parse errors and failures from the hash-mismatch branch. Either
                        // one ends processing of the rest of the reply.
                        log.Error(logLoc, "Error al guardar el archivo de infracciones: " + e.Message);
                    }


                }


            }
            catch (Exception g)
            {

                // Reached when the SOAP call or reading its reply fails. No files are changed in
                // that case.
                log.Error(logLoc, "Error al conectar con el servidor para consultar los ejercicios a descargar: "+g.Message);
            }
        }

    }

}
