/*
 * Answers a simulator's request for one exercise by building an EXERCISE_INFO_RESPONSE XML
 * document. processExerciseInfo reads EXERCISE_ID and queries the local database for the exercise
 * type and scheduling data. For type 1 exercises it makes sure the exercise archive is downloaded,
 * hash-checked and extracted into a per-exercise folder, so the path of its .tm file can be
 * returned. It then adds the configuration, infraction and starting-point data, and finally
 * appends RETURN_MESSAGE and RETURN_CODE. Each stage runs only while requestResult is still true,
 * so the first stage that fails sets the return code (501 to 505) and skips the later stages.
 */
using System;
using System.IO;
using System.Xml;
using SMKCOM;
using Mono.Data.Sqlite;
using System.Net;
using System.Net.Security;
using Ionic.Zip;

namespace TelviRel {
    /// <summary>
    /// Holds one configuration and its own log, database and query objects; requests are handled by
    /// processExerciseInfo, which opens and closes the database connection around each group of
    /// queries.
    /// </summary>
    class exerciseInfo {
        /// <summary>
        /// Supplies tm_folderPath_socrates, the root under which each exercise gets its folder,
        /// archive and hash file.
        /// </summary>
        socratesConfig config;
        /// <summary>
        /// Source tag passed as the first argument of every log call in this class.
        /// </summary>
        string logLoc = "socratesSOAP.exerciseInfo";
        SMKCOM.LOG log = new SMKCOM.LOG();

        System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// db runs the exercise queries, while database is connected before each group of those
        /// queries and closed after it.
        /// </summary>
        localDatabase db = new localDatabase();
        SMKCOM.database database = new SMKCOM.database();
        public exerciseInfo(socratesConfig configuration) {
            config = configuration;
        }

        /// <summary>
        /// Fills the response document stage by stage and returns it serialized, so failures caught
        /// inside still return normally with their code in RETURN_CODE; the EXERCISE_ID conversion
        /// runs outside any try, so an ID that Convert.ToInt32 cannot convert throws to the caller.
        /// </summary>
        public string processExerciseInfo(string request) {
            //Plantilla inicial de la respuesta
            string template = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<EXERCISE_INFO_RESPONSE>" +
                "</EXERCISE_INFO_RESPONSE>";
            //Datos recibidos del XML
            int exerciseID = Convert.ToInt32(SMKCOM.XML.getElement(request, "EXERCISE_ID"));
            log.Info(logLoc, "Simulador solicita información del ejercicio con ID: " + exerciseID);
            XmlDocument xmlTemplate = new XmlDocument();
            XmlNode mainNode = null;
            XmlNode NodeAux;
            // Stays -1 if the type query fails; only the value 1 triggers the archive handling
            // below.
            int exerciseType = -1;
            string[] tmFiles=null;
            string exFolderPath, exFilePath, exHashPath;
            string exerciseHash, exerciseHashSocrates;
            string PFExerciseType = "";
            // Set when the archive must be downloaded again: either there is no local folder, or
            // the stored hash differs from the database one.
            bool isNewTMFile = false;
            // ID of the last scheduled exercise from settings; when it equals the requested ID,
            // the free configuration is read instead of the training plan one.
            int exerciseLastAgendado = 0;

            //Variables de retorno
            string returnMessage = "Mensaje OK";
            // "0" means success; each failure branch replaces it with its own 5xx code and
            // message, which the caller sees in the final RETURN_CODE and RETURN_MESSAGE.
            string returnCode = "0";
            //Flags de procesado de solicitud. Guardan el estado del procesado para no continuar procesando si hay un error
            bool requestResult = true;

            //Carga la plantilla de la respuesta en un nuevo documento XML
            try {
                xmlTemplate = new XmlDocument();
                xmlTemplate.LoadXml(template);
                mainNode = xmlTemplate.SelectSingleNode("EXERCISE_INFO_RESPONSE");
                database.connectDatabase();
                // Convert.ToInt16 of whatever getExerciseType returns; a value that cannot be
                // converted throws into the 501 branch.
                exerciseType = Convert.ToInt16(db.getExerciseType(exerciseID));
                PFExerciseType = db.getExercisePFType(exerciseID);
                exerciseLastAgendado = db.checkSettingsLastAgendado();
                log.Info(logLoc, "Last Agendado: " + exerciseLastAgendado.ToString());
                log.Info(logLoc, "Tipo de Ejercicio: " + exerciseType.ToString());
                log.Info(logLoc, "PF Type: " + PFExerciseType);
                database.closeDatabase();
                NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "EXERCISE_TYPE", null);
                // ID 0 is reported with type 0 whatever the query returned, but exerciseType keeps
                // the queried value, and that value still decides whether the archive stage runs.
                if (exerciseID == 0) {
                    NodeAux.InnerText = "0";
                    mainNode.AppendChild(NodeAux.Clone());
                } else {
                    NodeAux.InnerText = exerciseType.ToString();
                    mainNode.AppendChild(NodeAux.Clone());
                }
            } catch (Exception) {
                // Any failure while reading the type data lands here, so EXERCISE_TYPE may be
                // missing from the response and every later stage is skipped.
                log.Error(logLoc, "Error en procesado XML");
                returnCode = "501";
                returnMessage = "Error en procesado XML";
                template = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<EXERCISE_INFO_RESPONSE>" +
                    "<RETURN_CODE>501</RETURN_CODE>" +
                    "<RETURN_MESSAGE>Error en procesado XML</RETURN_MESSAGE>" +
                    "</EXERCISE_INFO_RESPONSE>";
                requestResult = false;
            }

            //Se procede a descargar de Socrates los archivos necesarios para el ejercicio
            if (requestResult) {
                //Comprueba el tipo de archivo a descargar
                exFolderPath = config.tm_folderPath_socrates + "\\" + exerciseID.ToString();
                // For ID 42 the three paths are the root followed by \42, \42.zip and \42.hash;
                // the separator is always a literal backslash.
                exFilePath = config.tm_folderPath_socrates + "\\" + exerciseID.ToString() + ".zip";
                exHashPath = config.tm_folderPath_socrates + "\\" + exerciseID.ToString() + ".hash";


                // Only exercise type 1 has an archive; other types go straight to the
                // configuration stage.
                if (exerciseType == 1) {
                    try {
                        log.Info(logLoc, "Es un ejercicio de TM, se realizan las operaciones con el archivo tm");
                        database.connectDatabase();

                        //Se recupera el hash desde Socrates
                        exerciseHashSocrates = db.getExerciseFileHash(exerciseID);

                        database.closeDatabase();
                        log.Info(logLoc, "Buscando el directorio del ejercicio en: " + exFolderPath);
                        //Se comprueba si el directorio ya existe

                        if (Directory.Exists(exFolderPath)) {
                            // ReadAllText throws when the folder exists but the hash file does
                            // not, and that case ends in the 503 branch.
                            log.Info(logLoc, "El directorio del ejercicio existe, se comprueba el hash del archivo local con el de Socrates");
                            //Directorio existe, se comprueba el hash del archivo .zip con el recuperado en la petición
                            exerciseHash = File.ReadAllText(exHashPath);

                            // Exact, case-sensitive string comparison; the local file holds
                            // exactly what the download step wrote, so the two differ only when
                            // the database hash changed or the file was altered.
                            if (exerciseHashSocrates != exerciseHash) {
                                log.Info(logLoc, "El hash del archivo local es diferente al de Socrates, se procede a borrar los datos locales");
                                //Se eliminan los archivos relacionados con el ejercicio y se lanza la descarga del ejercicio de nuevo
                                try {
                                    log.Info(logLoc, "Se borra el archivo .zip de TM");
                                    // The deletes run in order inside one try, so a failure stops
                                    // the remaining deletes; the error is only logged, and the
                                    // download still runs, with extraction overwriting existing
                                    // files.
                                    File.Delete(exFilePath);
                                    log.Info(logLoc, "Se borra el archivo .hash de TM");
                                    File.Delete(exHashPath);
                                    log.Info(logLoc, "Se borra la carpeta de ejercicio de TM");
                                    Directory.Delete(exFolderPath, true);

                                } catch (Exception e) {
                                    log.Error(logLoc, "Se ha producido un error al borrar un archivo: " + e.Message);
                                }
                                isNewTMFile = true;
                            } else {
                                // Reuses the extracted folder; GetFiles searches only its top
                                // level, and an empty result makes tmFiles[0] throw into the 503
                                // branch.
                                log.Info(logLoc, "El hash del archivo local es igual al de Socrates, se busca el archivo .tm");
                                //Dejan los datos intactos, se busca el archivo .tm
                                tmFiles = Directory.GetFiles(exFolderPath, "*.tm");
                                NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "TM_FILEPATH", null);
                                // When several .tm files exist, the first one GetFiles returns is
                                // used, and GetFiles does not guarantee its order.
                                NodeAux.InnerText = tmFiles[0];
                                mainNode.AppendChild(NodeAux.Clone());
                                isNewTMFile = false;
                            }
                        } else {
                            log.Info(logLoc, "El directorio del ejercicio no existe");
                            isNewTMFile = true;
                        }

                        //Se descarga el archivo en caso de ser necesario
                        if (isNewTMFile) {
                            log.Info(logLoc, "Se comienza el proceso de descarga del archivo de TM");
                            database.connectDatabase();
                            // The download address comes from the database; a failure here happens
                            // outside the download try, so it ends in 503 rather than 502.
                            string exerciseDownloadUrl = db.getExerciseTMFilePath(exerciseID);
                            database.closeDatabase();
                            log.Info(logLoc, "Descargando archivo desde la dirección: " + exerciseDownloadUrl);
                            //Se descarga el archivo y se preparan los datos en caso de de ser necesario
                            try {
                                log.Info(logLoc, "Guardando archivo en la dirección: " + exFilePath);
                                // Adds a handler to the process-wide ServicePointManager callback
                                // that accepts a server certificate only when there are no policy
                                // errors.
                                ServicePointManager.ServerCertificateValidationCallback +=
                                    (sender, certificate, chain, sslPolicyErrors) => {
                                        return sslPolicyErrors == SslPolicyErrors.None;
                                    };
                                WebClient client = new WebClient();
                                // Shared with the completion handler, which runs on another
                                // thread; it is written and read through Volatile so the waiting
                                // loop sees the update.
                                bool downloadCompleted = false;
                                Exception downloadError = null;

                                DateTime startTime = DateTime.Now;
                                // Starting at MinValue makes the first progress event always log.
                                DateTime lastLogTime = DateTime.MinValue;

                                client.DownloadProgressChanged += (sender, e) => {
                                    TimeSpan elapsedTime = DateTime.Now - startTime;
                                    // Average speed since the start, not the current rate: for
                                    // example, 3,145,728 bytes after 2 s gives 1,572,864 B/s.
                                    // Progress events can fire many times a second, and the check
                                    // below limits logging to about one line per second.
                                    double downloadSpeed = e.BytesReceived / elapsedTime.TotalSeconds;

                                    // Verificar si ha pasado al menos 1 segundo desde el último log
                                    if ((DateTime.Now - lastLogTime).TotalSeconds >= 1) {
                                        string downloadSpeedFormatted;
                                        string unit;

                                        // Determinar la unidad y formatear la velocidad de descarga
                                        if (downloadSpeed >= 1024 * 1024) {
                                            // 1,572,864 B/s is at least 1,048,576, so it is
                                            // divided by 1,048,576 and logged as 1.50 MB/s.
                                            downloadSpeedFormatted = (downloadSpeed / (1024 * 1024)).ToString("0.00");
                                            unit = "MB/s";
                                        } else {
                                            // Below one MB/s the value is shown in KB/s; for
                                            // example, 512,000 B/s logs as 500.00 KB/s.
                                            downloadSpeedFormatted = (downloadSpeed / 1024).ToString("0.00");
                                            unit = "KB/s";
                                        }

                                        log.Info(logLoc, string.Format("Descargando: {0} de {1} bytes (Velocidad: {2} {3})", e.BytesReceived, e.TotalBytesToReceive, downloadSpeedFormatted, unit));
                                        lastLogTime = DateTime.Now;
                                    }
                                };

                                client.DownloadFileCompleted += (sender, e) => {
                                    log.Info(logLoc, "La descarga ha finalizado.");
                                    // Un error o una cancelación hacen fallar la descarga (502)
                                    downloadError = e.Error ?? (e.Cancelled ? new WebException("Descarga cancelada") : null);
                                    // downloadError is assigned before this flag, and the volatile
                                    // write keeps that order, so once the loop sees the flag it
                                    // also sees the error.
                                    System.Threading.Volatile.Write(ref downloadCompleted, true);
                                };

                                // DownloadFileAsync returns at once; URL text that new Uri cannot
                                // parse throws into the 502 branch.
                                client.DownloadFileAsync(new Uri(exerciseDownloadUrl), exFilePath);

                                // Esperar hasta que la descarga se complete: sólo el evento de fin de descarga
                                // asegura que el archivo está escrito y cerrado
                                while (!System.Threading.Volatile.Read(ref downloadCompleted)) {
                                    // Polls every 100 ms with no timeout, so the request waits as
                                    // long as the download takes.
                                    System.Threading.Thread.Sleep(100); // Esperar 100 milisegundos antes de comprobar nuevamente
                                }
                                if (downloadError != null) {
                                    // Rethrowing sends network errors and cancellations to the 502
                                    // branch below.
                                    throw downloadError;
                                }
                                // If no error was reported but the file is absent, only a log line
                                // follows: requestResult stays true, and the response carries code
                                // 0 without TM_FILEPATH.
                                if (File.Exists(exFilePath)) {
                                    log.Info(logLoc, "El archivo se ha descargado correctamente");
                                    // The hash file is written before extraction; together with
                                    // the folder, it is what a later request checks to decide
                                    // whether to download again.
                                    File.WriteAllText(exHashPath, exerciseHashSocrates);
                                    log.Info(logLoc, "El archivo de hash se ha creado correctamente");
                                    try {
                                        // Extraction overwrites existing files silently. The
                                        // folder is created first, so an empty archive still
                                        // leaves a folder in place.
                                        // The archive is disposed whether the extraction succeeds
                                        // or throws, so the zip is not left open.
                                        using (ZipFile zipFile = ZipFile.Read(exFilePath)) {
                                            // Reached only after ZipFile.Read succeeds, so an
                                            // archive that cannot be read leaves no folder, and
                                            // the next request downloads again.
                                            Directory.CreateDirectory(exFolderPath);
                                            // Full folder path with exactly one trailing
                                            // separator, such as root\42\; that separator keeps a
                                            // sibling path such as root\420\a.tm from passing the
                                            // prefix test.
                                            string exFolderFullPath = Path.GetFullPath(exFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                            foreach (ZipEntry entry in zipFile) {
                                                // Combine plus GetFullPath resolves ".." segments,
                                                // so an entry named ../43/x.tm resolves to
                                                // root\43\x.tm and is rejected; a rooted entry name
                                                // replaces the folder in Combine and is rejected the
                                                // same way.
                                                string entryFullPath = Path.GetFullPath(Path.Combine(exFolderPath, entry.FileName));
                                                // The second test admits an entry, such as ".", that
                                                // resolves to the folder path itself without a
                                                // trailing separator.
                                                if (!entryFullPath.StartsWith(exFolderFullPath, StringComparison.OrdinalIgnoreCase) &&
                                                    !string.Equals(entryFullPath + Path.DirectorySeparatorChar, exFolderFullPath, StringComparison.OrdinalIgnoreCase)) {
                                                    // Entries are extracted one at a time, so entries
                                                    // before a rejected one are already on disk when
                                                    // this reaches the 504 branch.
                                                    throw new IOException("La entrada del archivo queda fuera de la carpeta del ejercicio: " + entry.FileName);
                                                }
                                                entry.Extract(exFolderPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                                            }
                                        }

                                        // Obtener ruta del archivo tm
                                        tmFiles = Directory.GetFiles(exFolderPath, "*.tm");
                                        // Same top-level search as for a reused folder; an archive
                                        // with no .tm file at its top level throws here and ends
                                        // in 504.
                                        NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "TM_FILEPATH", null);
                                        NodeAux.InnerText = tmFiles[0];
                                        mainNode.AppendChild(NodeAux.Clone());
                                    } catch (Exception e) {
                                        log.Error(logLoc, "Se ha producido un error al extraer el archivo: " + e.Message + e.StackTrace);
                                        returnCode = "504";
                                        returnMessage = "Se ha producido un error al extraer el archivo";
                                        template = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                                 "<EXERCISE_INFO_RESPONSE>" +
                                                 "<RETURN_CODE>504</RETURN_CODE>" +
                                                 "<RETURN_MESSAGE>Se ha producido un error al extraer el archivo</RETURN_MESSAGE>" +
                                                 "</EXERCISE_INFO_RESPONSE>";
                                        requestResult = false;
                                    }
                                } else {
                                    log.Info(logLoc, "El archivo descargado no se ha guardado correctamente");
                                }



                            } catch (Exception e) {
                                // Covers URL, network, cancellation and hash-file write failures.
                                log.Error(logLoc, "Se ha producido un error al descargar el archivo de TM: " + e.Message + e.StackTrace);
                                returnCode = "502";
                                returnMessage = "Se ha producido un error al descargar el archivo de TM";
                                template = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                    "<EXERCISE_INFO_RESPONSE>" +
                                    "<RETURN_CODE>502</RETURN_CODE>" +
                                    "<RETURN_MESSAGE>Se ha producido un error al descargar el archivo</RETURN_MESSAGE>" +
                                    "</EXERCISE_INFO_RESPONSE>";
                                requestResult = false;
                            }
                        }

                    } catch (Exception e) {
                        // Catches failures outside the inner download try: the hash query, reading
                        // the local hash file, a reused folder without a .tm file, and the
                        // download URL query.
                        log.Error(logLoc, "Se ha producido un error en el procesado del archivo de TM: " + e.Message);
                        returnCode = "503";
                        returnMessage = "Se ha producido un error en el procesado del archivo de TM";
                        template = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                            "<EXERCISE_INFO_RESPONSE>" +
                            "<RETURN_CODE>503</RETURN_CODE>" +
                            "<RETURN_MESSAGE>Se ha producido un error en el procesado del archivo de TM</RETURN_MESSAGE>" +
                            "</EXERCISE_INFO_RESPONSE>";
                        requestResult = false;
                    }
                }
            }

            //Consulta los datos de configuración del ejercicio
            if (requestResult) {
                try {
                    // ID 0 always reads the free configuration and drops rows whose value is
                    // "false" or empty, so those settings are left out rather than sent as false.
                    if (exerciseID == 0) {
                        log.Info(logLoc, "Se consultan los datos de un ejercicio libre agendado");
                        database.connectDatabase();
                        SqliteDataReader reader = db.getFreeExerciseConfiguration(exerciseID);
                        NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "EXERCISE_CONFIG", null);
                        mainNode.AppendChild(NodeAux.Clone());
                        string name = "";
                        string value = "";
                        string node = "";
                        while (reader.Read()) {
                            // Only the value is escaped; the name becomes the tag as stored, so a
                            // name that is not a valid XML name makes InnerXml throw into the 505
                            // branch.
                            name = Convert.ToString(reader[0]);
                            value = Convert.ToString(reader[1]);
                            if (value != "false" && value != "")
                                node += "<" + name + ">" + System.Security.SecurityElement.Escape(value) + "</" + name + ">";
                        }
                        XmlDocumentFragment fragment = xmlTemplate.CreateDocumentFragment();
                        // Setting InnerXml parses the joined elements; with no rows the string is
                        // empty and EXERCISE_CONFIG stays empty.
                        fragment.InnerXml = node;
                        // NodeAux was appended as a clone, so the element inside the document has
                        // to be found again by name before the fragment is added.
                        xmlTemplate.DocumentElement.SelectSingleNode("EXERCISE_CONFIG").AppendChild(fragment);
                        database.closeDatabase();
                    } else {
                        database.connectDatabase();
                        SqliteDataReader reader;
                        // A scheduled exercise is recognised when the last scheduled ID is
                        // positive and equal to the requested one; for example, with a last ID of
                        // 7, a request for 7 reads the free configuration and a request for 8
                        // reads the training plan.
                        if (exerciseLastAgendado > 0 && exerciseLastAgendado == exerciseID) {
                            log.Info(logLoc, "Se consultan los datos guardados del ejercicio agendado");
                            reader = db.getFreeExerciseConfiguration(exerciseID);
                        } else {
                            log.Info(logLoc, "Se consultan los datos guardados del ejercicio del plan formativo");
                            reader = db.getExerciseConfiguration(exerciseID);
                        }

                        NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "EXERCISE_CONFIG", null);
                        mainNode.AppendChild(NodeAux.Clone());
                        string name = "";
                        string value = "";
                        string node = "";
                        int numRows = 0;
                        while (reader.Read()) {
                            name = Convert.ToString(reader[0]);
                            value = Convert.ToString(reader[1]);
                            // Unlike the ID 0 path, no rows are filtered here, so "false" and
                            // empty values are sent as elements.
                            node += "<" + name + ">" + System.Security.SecurityElement.Escape(value) + "</" + name + ">";
                            numRows++;
                        }

                        // When the plan has no rows, the free configuration is used, unfiltered, in
                        // the same EXERCISE_CONFIG node.
                        if (numRows == 0) {
                            // Replaces the earlier reader; for a scheduled exercise whose free
                            // query returned no rows, this simply runs the same query again.
                            reader = db.getFreeExerciseConfiguration(exerciseID);
                            name = "";
                            value = "";
                            node = "";
                            while (reader.Read()) {
                                name = Convert.ToString(reader[0]);
                                value = Convert.ToString(reader[1]);
                                node += "<" + name + ">" + System.Security.SecurityElement.Escape(value) + "</" + name + ">";
                            }
                        }

                        XmlDocumentFragment fragment = xmlTemplate.CreateDocumentFragment();
                        fragment.InnerXml = node;
                        xmlTemplate.DocumentElement.SelectSingleNode("EXERCISE_CONFIG").AppendChild(fragment);
                        database.closeDatabase();

                    }
                    //Realizar la segunda transaccion

                    database.connectDatabase();
                    SqliteDataReader dataReader;
                    dataReader = db.getExerciseInfractions(exerciseID);
                    log.Info(logLoc, "Consulto las infracciones en la base de datos");
                    // Looked up again, but it is the same root element as before.
                    mainNode = xmlTemplate.SelectSingleNode("EXERCISE_INFO_RESPONSE");
                    NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "EXERCISE_INFRACTIONS", null);
                    mainNode.AppendChild(NodeAux.Clone());
                    string nodeXML = "";
                    while (dataReader.Read()) {

                        // Column 0 gives ID and column 1 gives POINTS, neither escaped; ?. only
                        // guards a null reference, and a database NULL comes back as DBNull, whose
                        // text is empty, so the element is empty.
                        nodeXML += "<INFRACTION><ID>" + dataReader[0]?.ToString() + "</ID><POINTS>" + dataReader[1]?.ToString() + "</POINTS></INFRACTION>";

                        log.Info(logLoc, "Infraccion " + dataReader[0]?.ToString());
                        log.Info(logLoc, "Puntos " + dataReader[1]?.ToString());
                    }

                    XmlDocumentFragment infractionsFragment = xmlTemplate.CreateDocumentFragment();
                    infractionsFragment.InnerXml = nodeXML;
                    log.Info(logLoc, "Nodo: " + nodeXML);
                    xmlTemplate.DocumentElement.SelectSingleNode("EXERCISE_INFRACTIONS").AppendChild(infractionsFragment);
                    database.closeDatabase();

                    database.connectDatabase();
                    SqliteDataReader pointsReader;
                    // Each row adds an EFFICIENCY_POINTS and SECURITY_POINTS pair directly under
                    // EXERCISE_POINTS, so several rows give repeated pairs and no rows leave the
                    // element empty.
                    pointsReader = db.getExercisePuntosInicio(exerciseID);
                    log.Info(logLoc, "Consulto los puntos de inicio en la base de datos");
                    mainNode = xmlTemplate.SelectSingleNode("EXERCISE_INFO_RESPONSE");
                    NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "EXERCISE_POINTS", null);
                    mainNode.AppendChild(NodeAux.Clone());
                    string nodePointsXML = "";
                    while (pointsReader.Read()) {

                        nodePointsXML += "<EFFICIENCY_POINTS>" + pointsReader[0]?.ToString() + "</EFFICIENCY_POINTS><SECURITY_POINTS>" + pointsReader[1]?.ToString() + "</SECURITY_POINTS>";

                        log.Info(logLoc, "Puntos Inicio Eficiencia " + pointsReader[0]?.ToString());
                        log.Info(logLoc, "Puntos Inicio Seguridad " + pointsReader[1]?.ToString());
                    }

                    XmlDocumentFragment pointsFragment = xmlTemplate.CreateDocumentFragment();
                    pointsFragment.InnerXml = nodePointsXML;
                    log.Info(logLoc, "Nodo: " + nodePointsXML);
                    xmlTemplate.DocumentElement.SelectSingleNode("EXERCISE_POINTS").AppendChild(pointsFragment);
                    database.closeDatabase();

                } catch (Exception e) {
                    // Any query or XML parsing failure in the configuration, infraction or points
                    // steps lands here; elements appended before the failure stay in the response.
                    log.Error(logLoc, "Se ha producido un error al consultar la configuración del ejercicio: " + e.Message);
                    returnCode = "505";
                    returnMessage = "Se ha producido un error al consultar la configuración del ejercicio";
                    template = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<EXERCISE_INFO_RESPONSE>" +
                        "<RETURN_CODE>505</RETURN_CODE>" +
                        "<RETURN_MESSAGE>Se ha producido un error al consultar la configuración del ejercicio:</RETURN_MESSAGE>" +
                        "</EXERCISE_INFO_RESPONSE>";
                    requestResult = false;
                }
            }

            //Devuelve la respuesta
            mainNode = xmlTemplate.SelectSingleNode("EXERCISE_INFO_RESPONSE");
            // Message and code are appended last, after whatever the stages added, so on success
            // they follow EXERCISE_POINTS.
            NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "RETURN_MESSAGE", null);
            NodeAux.InnerText = returnMessage;
            mainNode.AppendChild(NodeAux.Clone());
            NodeAux = xmlTemplate.CreateNode(XmlNodeType.Element, "RETURN_CODE", null);
            NodeAux.InnerText = returnCode;
            mainNode.AppendChild(NodeAux.Clone());
            // The returned text is the serialized document, including the XML declaration kept
            // from the initial template.
            template = xmlTemplate.OuterXml;
            log.Data(logLoc, "Respuesta: " + template);
            return template;
        }
    }
}
