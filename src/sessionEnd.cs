using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using System.Security;
using SMKCOM;

namespace TelviRel
{
    /// <summary>
    /// Ends a session: enriches the SESSION_END_REQUEST XML, sends it by SOAP to the main endpoint,
    /// optionally mirrors it to Socrates DK on background threads, and records the outcome in the
    /// local database. The worker threads keep their own stopwatch and log location.
    /// </summary>
    class sessionEnd
    {
        /// <summary>
        /// Socrates SOAP Configuration
        /// </summary>
        socratesConfig config;

        /// <summary>
        /// Ruta de los métodos invocados en este tarea
        /// </summary>
        /// 
        string logLoc = "socratesSOAP.sessionEnd";

        /// <summary>
        /// Registro de log
        /// </summary>
        LOG log = new LOG();

        /// <summary>
        /// Cronómetro para el registro del tiempo de respuesta del servicio SOAP
        /// </summary>
        System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Base de datos MySQL
        /// </summary>
        database database = new database();
        /// <summary>
        /// Base de datos .db - SQlite
        /// </summary>
        localDatabase db = new localDatabase();

        /// <summary>
        /// Clase con XML del caché
        /// </summary>
        csCache cache = new csCache();

        /// <summary>
        /// Información de la instancia de ejecución de la aplicación
        /// </summary>
        simApplication simApp = new simApplication();

        /// <summary>
        /// Tipo de envío de telemetría
        ///  - 0 -> Telemetría deshabilitada
        ///  - 1 -> Telemetría habilitada y enviada al finalizar las sesiones
        ///  - 2 -> Telemetría habilitada y enviada durante la ejecución 
        /// </summary>
        int sendTelemetryType = -1;

        /// <summary>
        /// Valor XML
        /// </summary>
        XML xml = new XML();

        /// <summary>
        /// Contructor que inicia la clase Background con la configuración de socrates
        /// </summary>
        /// <param name="configuration">Socrates configuration</param>
        public sessionEnd(socratesConfig configuration)
        {
            config = configuration;
        }

        /// <summary>
        /// Comprueba que el identificador de sesión es un número entero antes de usarlo en rutas de archivo
        /// </summary>
        /// <param name="sessionId">Identificador de sesión</param>
        private static bool isNumericSessionId(string sessionId)
        {
            int value;
            // Only an optional leading sign is allowed, so "12" and "-3" pass but " 12", "1.5",
            // "1e3" and null fail. This stops a SESSION_ID from the request carrying path
            // characters into ".\\Temp\\telemetry_" + id.
            return sessionId != null && int.TryParse(sessionId, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Método ejecutado en un hilo paralelo para enviar el session end a Socrates DK de manera transparente
        /// </summary>
        /// <param name="xmlOut">SOAP construido con el buildSoapMessage</param>
        /// <param name="responseOriginal">Response original del servidor</param>
        public void sendToSocrates(string xmlOut, string responseOriginal)
        {
            // The thread's own log location and stopwatch, so processSessionEnd, still running on
            // the other thread, keeps its labels and timings.
            string logLoc = "socrateSOAP.sessionEndThread";
            System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();
            string responseSocrates = "";

            //create Soap API header
            string xslToSoapHeaderURL = "";

            try
            {
                xslToSoapHeaderURL = config.dataDir_principal + "\\session_end4.xsl";
                // xmlOut is rewritten in place. If the transform throws, nothing is posted.
                xmlOut = XML.buildSOAPMessage(xmlOut, xslToSoapHeaderURL, "utf-8");
                log.Info(logLoc, "Parseado toSOAP realizado");
            }
            catch (Exception ee)
            {
                log.Error(logLoc, "Error al parsear el archivo request: " + ee.Message);
                responseSocrates = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<SESSION_END_RESPONSE>" +
                        "<RETURN_CODE>0</RETURN_CODE>" +
                        "<RETURN_MESSAGE>OK. 401</RETURN_MESSAGE>" +
                        "</SESSION_END_RESPONSE>";
                // Sin mensaje SOAP no se envía nada al servidor secundario
                return;
            }

            try
            {
                log.Info(logLoc, "Enviando request al servidor...: " + xmlOut);
                // invoke SOAP web service to send the request
                log.Info(logLoc, "Dirección de SocratesDK: " + config.socratesDK_url);
                stopW.Reset();
                stopW.Start();
                // The mirror always posts to socratesDK_url with the main timeout. The response is
                // only logged, never stored or returned.
                responseSocrates = SOAP.performSOAPOperation(xmlOut, config.end_serviceName, config.socratesDK_url, config.timeout_principal);
                stopW.Stop();
                log.Info(logLoc, "Respuesta del servidor: " + responseSocrates);
                log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
            }
            catch (Exception ee)
            {
                log.Error(logLoc, "Problema al conectar con el servidor de Socrates DK: " + ee.Message);
            }
        }
        /// <summary>
        /// Método ejecutado en un hilo paralelo para enviarlatelemetría a Socrates DK 
        /// </summary>
        /// <param name="requestTelemetry">Información de telemetría SOAP construido con el buildSoapMessage</param>
        /// <param name="responseOriginal">Response original del servidor</param>
        public void sendToSocratesTelemetry(string requestTelemetry, string responseOriginal)
        {
            // Fire-and-forget telemetry mirror. The request is already a full SOAP envelope, so no
            // XSL step is applied. The thread keeps its own log location and stopwatch.
            string logLoc = "socrateSOAP.sessionEndTelemetryThread";
            System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();

            string responseTelemetrySocrates = "";

            try
            {
                log.Info(logLoc, "Enviando request al servidor...: " + requestTelemetry);
                // invoke SOAP web service to send the request
                log.Info(logLoc, "Dirección de SocratesDK: " + config.socratesDK_url);
                stopW.Reset();
                stopW.Start();
                // Uses telemetry_serviceName from the main config, not the _socrates variant,
                // against socratesDK_url.
                responseTelemetrySocrates = SOAP.performSOAPOperation(requestTelemetry, config.telemetry_serviceName, config.socratesDK_url, config.timeout_principal);
                stopW.Stop();
                log.Info(logLoc, "Respuesta del servidor: " + responseTelemetrySocrates);
                log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
            }
            catch (Exception ee)
            {
                log.Error(logLoc, "Error al enviar el request al servidor de Socrates DK: " + ee.Message);
            }
        }

        /// <summary>
        /// Recibe el XML request para el sessionEnd y lo procesa
        /// </summary>
        /// <param name="request">Valor XML con la información de la petición sessionEnd</param>
        public string processSessionEnd(string request)
        {

            // Returns the reply XML for the caller. Every fallback path builds a reply with
            // RETURN_CODE 0, so callers see success; only the "OK. 40x" message shows which path
            // produced it.
            string response = "";
            string responseTelemetry = "";

            // Definimos si lo deberíamos enviar o no a socrates
            bool sendToSocrates = false;


            // Comprobamos la bio y el instructor ID
            string sn = XML.getElement(request, "SERIAL_NUMBER");

            string stBio = XML.getElement(request, "ALUMN_BIO");
            // The ALUMN_* tag wins. The STUDENT_* tag is read only when ALUMN_* is absent (null)
            // or literally "false".
            if (stBio == "false" || stBio == null)
            {
                stBio = XML.getElement(request, "STUDENT_BIO");
            }
            // A missing BIO ("false") becomes "", and the student ID is then taken from the local
            // store below.
            if (stBio == "false") stBio = "";
            string stCode = XML.getElement(request, "ALUMN_CPF");
            if (stCode == "false" || stCode == null)
            {
                stCode = XML.getElement(request, "STUDENT_CPF");
            }
            if (stCode == "false") stCode = "";
            string stId = XML.getElement(request, "STUDENT_ID");
            string stEmail = XML.getElement(request, "STUDENT_EMAIL");

            string stCip = XML.getElement(request, "STUDENT_CIP");
            if (stCip == "false") stCip = "";
            string ctBio = XML.getElement(request, "INSTRUCTOR_BIO");
            string ctCode = XML.getElement(request, "INSTRUCTOR_CPF");
            string ctCip = XML.getElement(request, "INSTRUCTOR_CIP");
            if (ctCip == "false") ctCip = "";
            string ctId = XML.getElement(request, "INSTRUCTOR_ID");
            string ctEmail = XML.getElement(request, "INSTRUCTOR_EMAIL");

            log.Info(logLoc, "BIO ALUMNO: " + stBio);
            log.Info(logLoc, "BIO INSTRUCTOR: " + ctBio);
            log.Info(logLoc, "CODE ALUMNO: " + stCode);
            log.Info(logLoc, "CODE INSTRUCTOR: " + ctCode);
            log.Info(logLoc, "CIP ALUMNO: " + stCip);
            log.Info(logLoc, "CIP INSTRUCTOR: " + ctCip);
            log.Info(logLoc, "ID ALUMNO: " + stId);
            log.Info(logLoc, "ID INSTRUCTOR: " + ctId);
            log.Info(logLoc, "EMAIL ALUMNO: " + stEmail);
            log.Info(logLoc, "EMAIL INSTRUCTOR: " + ctEmail);

            try
            {
                // A cached value other than -1 overrides the config file. A missing or non-numeric
                // cache entry makes int.Parse throw, and the catch falls back to config.
                if (int.Parse(cache.selectElements("sendTelemetryType")) != -1)
                {
                    sendTelemetryType = int.Parse(cache.selectElements("sendTelemetryType"));
                }
                else
                {
                    sendTelemetryType = config.sendTelemetryType;
                }
            }
            catch (Exception ee)
            {
                sendTelemetryType = config.sendTelemetryType;
            }

            string sessionId = XML.getElement(request, "SESSION_ID");

            log.Info(logLoc, "SESSION_ID: " + sessionId);
            log.Info(logLoc, "Configuración de envío de telemetría: " + sendTelemetryType.ToString());

            string xmlOut = string.Empty;
            string xmlSoap = string.Empty;


            if (stBio == "")
            {
                log.Info(logLoc, "Se obtiene el ID de alumno de la base de datos local");
                database.connectDatabase();
                stId = db.getStudentID();
                database.closeDatabase();

                log.Info(logLoc, "Se añade el Student ID al XML de request");
                XmlDocument stIDxmlDoc = new XmlDocument();
                stIDxmlDoc.LoadXml(request);
                XmlNode element = stIDxmlDoc.SelectSingleNode("SESSION_END_REQUEST");
                XmlNode stIdNode = stIDxmlDoc.CreateNode(XmlNodeType.Element, "STUDENT_ID", null);
                stIdNode.InnerText = stId;
                element.AppendChild(stIdNode.Clone());

                request = stIDxmlDoc.OuterXml;
            }

            // Type 1 embeds the telemetry inside the session-end request. Type 2 sends it as a
            // separate SOAP call after the session end succeeds.
            if (sendTelemetryType == 1)
            {
                try
                {
                    // The id is checked before it is joined into the relative Temp path. A
                    // non-numeric id is handled the same as a missing file.
                    if (isNumericSessionId(sessionId) && File.Exists(".\\Temp\\telemetry_" + sessionId + ".smkt"))
                    {
                        string telemetry = File.ReadAllText(".\\Temp\\telemetry_" + sessionId + ".smkt");
                        log.Info(logLoc, "Archivo de telemetria encontrado");
                        // Lo insertamos en el XML de request y calculamos el checksum
                        log.Info(logLoc, "Se añade la telemetría al XML de request");
                        XmlDocument telemetryxmlDoc = new XmlDocument();
                        telemetryxmlDoc.LoadXml(request);
                        XmlNode element = telemetryxmlDoc.SelectSingleNode("SESSION_END_REQUEST");
                        XmlNode telemetryElement = telemetryxmlDoc.CreateNode(XmlNodeType.Element, "TELEMETRY", null);
                        // InnerText escapes the file content, so raw CSV containing '<' or '&'
                        // cannot break the request XML.
                        telemetryElement.InnerText = telemetry;
                        element.AppendChild(telemetryElement.Clone());

                        XmlNode telemetryCksElement = telemetryxmlDoc.CreateNode(XmlNodeType.Element, "TELEMETRY_CHECKSUM", null);
                        // The checksum is computed over the file on disk, not the string read
                        // above. The two match only if the file is not changed in between.
                        telemetryCksElement.InnerText = UTIL.CalculateMD5(".\\Temp\\telemetry_" + sessionId + ".smkt");
                        element.AppendChild(telemetryCksElement.Clone());

                        // On any failure the request stays as it was before this block, and the
                        // session end still goes out without telemetry.
                        request = telemetryxmlDoc.OuterXml;
                    }
                    else
                    {
                        log.Info(logLoc, "Archivo de telemetría no encontrado!");
                    }
                }
                catch (Exception ee)
                {
                    log.Error(logLoc, "Error al insertar telemetría en el request al servidor: " + ee.Message);
                }
            }


            try
            {
                // Obtenemos el tipo de PF del ejercicio

                log.Info(logLoc, "Consultando el tipo de Plan Formativo del ejercicio " + sessionId);
                database.connectDatabase();
                // The PF_TYPE element is appended even when the lookup returns nothing. With a
                // null pfType the InnerText assignment may throw, and the catch leaves the request
                // without PF_TYPE.
                string pfType = db.getExercisePFTypeBySessionID(sessionId);
                database.closeDatabase();
                log.Info(logLoc, "Se añade el PF_TYPE procedente de la base de datos local, obtenido: " + pfType);


                XmlDocument pfTypeXML = new XmlDocument();
                pfTypeXML.LoadXml(request);
                XmlNode element = pfTypeXML.SelectSingleNode("SESSION_END_REQUEST");
                XmlNode PFType = pfTypeXML.CreateNode(XmlNodeType.Element, "PF_TYPE", null);
                PFType.InnerText = pfType;
                element.AppendChild(PFType.Clone());

                request = pfTypeXML.OuterXml;

            }
            catch (Exception ee)
            {
                log.Error(logLoc, "Error al comprobar el tipo de Plan Formativo del ejercicio");
            }


            try
            {

                database.connectDatabase();
                ctId = db.getInstructorID();
                database.closeDatabase();
                log.Info(logLoc, "Se añade el Instructor ID al XML de request");
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(request);
                XmlNode element = xmlDoc.SelectSingleNode("SESSION_END_REQUEST");
                log.Info(logLoc, "Instructor ID: " + ctId);
                try
                {
                    // Only an existing INSTRUCTOR_ID element is overwritten. If the element is
                    // absent, SelectSingleNode returns null and the swallowed exception leaves the
                    // request unchanged.
                    xmlDoc.SelectSingleNode("SESSION_END_REQUEST/INSTRUCTOR_ID").InnerText = ctId;
                }
                catch (Exception ee)
                {
                }
                request = xmlDoc.OuterXml;
                log.Info(logLoc, "Instructor XML: " + request);
                //create Soap API header
                string xslToSoapHeaderURL = config.dataDir_principal + "\\session_end4.xsl";
                // xmlSoap stays empty if this throws. Nothing is then posted, and the 401 reply
                // below is kept.
                xmlSoap = XML.buildSOAPMessage(request, xslToSoapHeaderURL, "utf-8");
                log.Info(logLoc, "Parseado toSOAP realizado");
            }
            catch (Exception ee)
            {
                log.Error(logLoc, "Error al parsear el archivo request: " + ee.Message);
                // Kept for positive ids, as the send below is skipped. For ids of 0 or less it is
                // replaced by the "404" reply.
                response = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<SESSION_END_RESPONSE>" +
                        "<RETURN_CODE>0</RETURN_CODE>" +
                        "<RETURN_MESSAGE>OK. 401</RETURN_MESSAGE>" +
                        "</SESSION_END_RESPONSE>";
            }

            // Enviamos el end_session sólo si el identificador es positivo (Ejercicios que se realizan con telemetría y sin posibilidad de inicio en OffLine)
            if (Convert.ToInt32(sessionId) > 0)
            {
                // Sólo se envía con el mensaje SOAP construido
                if (xmlSoap != string.Empty)
                try
                {
                    log.Info(logLoc, "Enviando request al servidor...: " + xmlSoap);
                    // invoke SOAP web service to send the request
                    stopW.Reset();
                    stopW.Start();
                    // Convert.ToInt32 above throws on a non-numeric SESSION_ID, and nothing in
                    // this method catches it. Only ids greater than 0 reach the server.
                    response = SOAP.performSOAPOperation(xmlSoap, config.end_serviceName, config.endPoint_principal, config.timeout_principal);
                    stopW.Stop();
                    log.Info(logLoc, "Respuesta del servidor: " + response);
                    log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());

                    string returnCode = XML.getElement(response, "RETURN_CODE");

                    if (returnCode == "0")
                    {
                        // sendToSocrates here means "the main server accepted the session". It
                        // drives the local record, the fromSOAP transform and the type 2
                        // telemetry.
                        sendToSocrates = true;

                        if (sendTelemetryType == 1 && isNumericSessionId(sessionId))
                        {
                            try
                            {
                                // File.Copy without overwrite throws if the .csv already exists.
                                // The .smkt is then kept, because the delete is nested inside the
                                // copy's success.
                                File.Copy(".\\Temp\\telemetry_" + sessionId + ".smkt", "C:\\Telemetry\\telemetry_" + sessionId + ".csv");
                                log.Info(logLoc, "Telemetría copiada correctamente a C:\\Telemetry");
                                try
                                {
                                    File.Delete(".\\Temp\\telemetry_" + sessionId + ".smkt");
                                    log.Info(logLoc, "Telemetria borrada correctamente");
                                }
                                catch (Exception ee)
                                {
                                    log.Error(logLoc, "Error al borrar el archivo de telemetria: " + ee.Message);
                                }
                            }
                            catch (Exception ee)
                            {
                                log.Error(logLoc, "Error al copiar la telemetría a C:\\Telemetry: " + ee.Message);
                            }
                        }
                    }
                }
                catch (Exception ee)
                {
                    log.Error(logLoc, "Problema al conectar con el servidor: " + ee.Message);
                    response = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<SESSION_END_RESPONSE>" +
                        "<RETURN_CODE>0</RETURN_CODE>" +
                        "<RETURN_MESSAGE>OK. 402</RETURN_MESSAGE>" +
                        "</SESSION_END_RESPONSE>";
                    // A transport failure yields a success-shaped reply ("OK. 402") but marks the
                    // session as not sent.
                    sendToSocrates = false;
                }

                // Comprobamos si deberíamos enviarlo a Socrates
                if (!config.endPoint_principal.Contains(".vendor.example") || config.socratesDK_forced == "true")
                {
                    log.Info(logLoc, "Abriendo hilo para el envío del request a Socrates");
                    // The lambda captures request and response by reference. It sees the values
                    // the thread reads at run time, which may include the fromSOAP rewrite of
                    // response below.
                    Thread tSES = new Thread(() => this.sendToSocrates(request, response));
                    // Background threads do not keep the process alive, so a pending mirror send
                    // can be lost on exit.
                    tSES.IsBackground = true;
                    tSES.Start();
                }
            }
            else
            {
                log.Info(logLoc, "No se envía la sesión al web service al tratarse de una sesión iniciada en offline");
                response = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<SESSION_END_RESPONSE>" +
                    "<RETURN_CODE>0</RETURN_CODE>" +
                    "<RETURN_MESSAGE>OK. 404</RETURN_MESSAGE>" +
                    "</SESSION_END_RESPONSE>";
                sendToSocrates = false;
            }

            database.connectDatabase();
            // Reads SESSION_ID from the raw reply before the fromSOAP transform. For the canned
            // replies this is whatever getElement returns when the tag is absent.
            string socratesSessionId = XML.getElement(response, "SESSION_ID");
            db.endSessionLocal(sessionId, request, xmlSoap, socratesSessionId, sendToSocrates);
            database.closeDatabase();


            // Si está configurado, generamos un nuevo session_end para enviar a Socrates
            if (config.sentToSocrates) { sendEndSocrates(request, xmlSoap); }


            try
            {
                if (sendToSocrates)
                {
                    string xslFromSoapHeaderURL = config.dataDir_principal + "\\session_end4Result.xsl";
                    // The main server's SOAP reply is converted to the caller's format only when
                    // the server accepted the session. Every other path already holds plain XML.
                    response = XML.buildSOAPMessage(response, xslFromSoapHeaderURL, "utf-8");
                    log.Info(logLoc, "Parseado fromSOAP realizado");
                }
            }
            catch (Exception ee)
            {
                log.Error(logLoc, "Error al parsear el archivo response: " + ee.Message);
                response = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<SESSION_END_RESPONSE>" +
                        "<RETURN_CODE>0</RETURN_CODE>" +
                        "<RETURN_MESSAGE>OK. 405</RETURN_MESSAGE>" +
                        "</SESSION_END_RESPONSE>";
            }

            // Type 2 depends on the id assigned by the main server (socratesSessionId), so it runs
            // only after an accepted session end.
            if (sendTelemetryType == 2 && sendToSocrates)
            {
                try
                {
                    if (isNumericSessionId(sessionId) && File.Exists(".\\Temp\\telemetry_" + sessionId + ".smkt"))
                    {
                        string telemetry = File.ReadAllText(".\\Temp\\telemetry_" + sessionId + ".smkt");

                        // The values are XML-escaped, so telemetry or ids containing '<' or '&'
                        // keep the envelope well formed.
                        string requestTelemetry = "<x:Envelope xmlns:x=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:fenbetoWSDL\">" +
                                " <x:Header/><x:Body><urn:saveTelemetry><urn:saveTelemetryRequest><urn:SERIAL_NUMBER>" + SecurityElement.Escape(sn) + "</urn:SERIAL_NUMBER><urn:STUDENT_ID>" +
                                SecurityElement.Escape(stId) + "</urn:STUDENT_ID><urn:SESSION_ID>" + SecurityElement.Escape(socratesSessionId) + "</urn:SESSION_ID><urn:TELEMETRY>" + SecurityElement.Escape(telemetry) +
                                "</urn:TELEMETRY></urn:saveTelemetryRequest></urn:saveTelemetry></x:Body></x:Envelope>";

                        try
                        {
                            log.Info(logLoc, "Enviando request al servidor...: " + requestTelemetry);
                            // invoke SOAP web service to send the request
                            stopW.Reset();
                            stopW.Start();
                            responseTelemetry = SOAP.performSOAPOperation(requestTelemetry, config.telemetry_serviceName, config.endPoint_principal, config.timeout_principal);
                            stopW.Stop();
                            log.Info(logLoc, "Respuesta del servidor: " + responseTelemetry);
                            log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());

                            string returnCode = XML.getElement(responseTelemetry, "RETURN_CODE");

                            if (returnCode == "0")
                            {
                                log.Info(logLoc, "La telemetría se ha guardado correctamente");
                                try
                                {
                                    File.Copy(".\\Temp\\telemetry_" + sessionId + ".smkt", "C:\\Telemetry\\telemetry_" + sessionId + ".csv");
                                    log.Info(logLoc, "Telemetría copiada correctamente a C:\\Telemetry");
                                    try
                                    {
                                        File.Delete(".\\Temp\\telemetry_" + sessionId + ".smkt");
                                        log.Info(logLoc, "Telemetria borrada correctamente");
                                    }
                                    catch (Exception ee)
                                    {
                                        log.Error(logLoc, "Error al borrar el archivo de telemetria: " + ee.Message);
                                    }
                                }
                                catch (Exception ee)
                                {
                                    log.Error(logLoc, "Error al copiar la telemetría a C:\\Telemetry: " + ee.Message);
                                }
                            }

                        }
                        catch (Exception ee)
                        {
                            log.Error(logLoc, "Error al enviar el request al servidor: " + ee.Message);
                        }

                        // Comprobamos si deberíamos enviarlo a Socrates
                        if (!config.endPoint_principal.Contains(".vendor.example") || config.socratesDK_forced == "true")
                        {
                            log.Info(logLoc, "Abriendo hilo para el envío del request a Socrates");
                            // The mirror runs even when the main telemetry call failed. It
                            // receives whatever responseTelemetry held at that point, possibly "".
                            Thread tSES = new Thread(() => sendToSocratesTelemetry(requestTelemetry, responseTelemetry));
                            tSES.IsBackground = true;
                            tSES.Start();
                        }

                    }
                    else
                    {
                        log.Info(logLoc, "Archivo de telemetría no encontrado!");
                    }
                }
                catch (Exception ee)
                {
                    log.Error(logLoc, "Error al insertar telemetría en el request al servidor: " + ee.Message);
                }
            }
            // Type 1 files are deleted only on an accepted session end, so unsent telemetry stays
            // in Temp for a later run.
            return response;
        }

        /// <summary>
        /// Método que realiza el sendEnd a Socrates con el identificador de sesión asignado por Socrates
        /// </summary>
        /// <param name="request_xml"></param>
        public void sendEndSocrates(string request_xml, string request_soap)
        {
            string responseSocrates;
            // Set true only when the second server accepts the session end.
            bool responseSocratesSend = false;
            // Its own log location, so the caller's later log lines keep theirs.
            string logLoc = "socratesSOAP.sessionEnd[Socrates]";

            // Actualizamos el Session Id del request con el nuevo asignado en el sessionBegin de Socrates
            string sessionId = XML.getElement(request_xml, "SESSION_ID");
            database.connectDatabase();
            string socratesSessionID = db.getSessionIDSocrates(sessionId);
            database.closeDatabase();

            // A plain text replace: it matches only the exact form "<SESSION_ID>id</SESSION_ID>".
            // Attributes, whitespace or a self-closing tag leave the local id in place.
            request_xml = new StringBuilder(request_xml).Replace("<SESSION_ID>" + sessionId + "</SESSION_ID>", "<SESSION_ID>" + socratesSessionID + "</SESSION_ID>").ToString();


            // Parseamos la request_xml a SOAP, y la enviamos a Socrates
            string xslToSoapHeaderURL = config.dataDir_socrates + "\\session_end4.xsl";

            try
            {
                // Inside the try, so a failing transform is handled like a failed send and the
                // session stays pending for the second server.
                request_soap = XML.buildSOAPMessage(request_xml, xslToSoapHeaderURL, "utf-8");
                log.Info(logLoc, "Enviando request al servidor...: " + request_soap);
                // invoke SOAP web service to send the request
                stopW.Reset();
                stopW.Start();
                responseSocrates = SOAP.performSOAPOperation(request_soap, config.end_serviceName_socrates, config.endPoint_socrates, config.timeout_socrates);
                stopW.Stop();
                log.Info(logLoc, "Respuesta del servidor: " + responseSocrates);
                log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());

                string returnCode = XML.getElement(responseSocrates, "RETURN_CODE");

                if (returnCode == "0")
                {
                    responseSocratesSend = true;
                }
            }
            catch (Exception ee)
            {
                log.Error(logLoc, "Problema al conectar con el servidor: " + ee.Message);
                responseSocrates = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<SESSION_END_RESPONSE>" +
                    "<RETURN_CODE>0</RETURN_CODE>" +
                    "<RETURN_MESSAGE>OK. 402</RETURN_MESSAGE>" +
                    "</SESSION_END_RESPONSE>";
                // The second-server result is recorded apart from the main one, through
                // endSessionLocalSocrates.
                responseSocratesSend = false;
            }

            database.connectDatabase();
            // Parsed from the raw SOAP reply, with no fromSOAP transform applied.
            string socratesSessionIdFinal = XML.getElement(responseSocrates, "SESSION_ID");
            db.endSessionLocalSocrates(sessionId, request_xml, request_soap, socratesSessionIdFinal, responseSocratesSend);
            database.closeDatabase();
        }
    }
}
