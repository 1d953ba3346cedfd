/*
 * Turns a simulator login request into the SOAP login reply the simulator gets back. processLogin
 * reads the student credentials. When none are given, it treats the request as an initial login:
 * it starts executeBatch on a background thread and lets the localDatabase answer decide what is
 * sent to the main endpoint, if anything. A server reply with code "0" or "000" is stored locally,
 * and the request can be mirrored to config.socratesDK_url through sendToSocrates on its own
 * thread. Failed conversions or calls fall back to goToOffline. That method returns either a fixed
 * code-77 reply or a guest reply built by buildLogin4ResponseNoConnect from LocalCache values.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Xml;

using SMKCOM;
using SMKCerberusSRA.Net;

namespace TelviRel
{
    /// <summary>
    /// Handles one simulator login request: it can reuse a locally stored login, forward the
    /// request over SOAP, save accepted results, mirror the request to a secondary server and fall
    /// back to an offline answer. The fields sendToServer, isLoginInitial and returnCode are
    /// instance state, and nothing in this class sets them back, so their values carry over
    /// between calls on the same instance.
    /// </summary>
    class login
    {
        /// <summary>
        /// Set once by the constructor. It supplies the stylesheet folder, both endpoints, the
        /// service name, the timeout and the mirror switch that processLogin and sendToSocrates
        /// read.
        /// </summary>
        socratesConfig config;
        /// <summary>
        /// Written only at 281, after a completed main-server call, and read at 381. If the call is
        /// skipped or throws first, the check at 381 sees the value already stored, which is null
        /// on a new instance.
        /// </summary>
        string returnCode;

        /// <summary>
        /// Tag on every log line written by processLogin, goToOffline and the reply builders.
        /// sendToSocrates shadows it with its own tag.
        /// </summary>
        string logLoc = "socratesSOAP.Login";
        LOG log = new LOG();
        /// <summary>
        /// Times only the main-server call in processLogin. sendToSocrates declares its own
        /// stopwatch.
        /// </summary>
        Stopwatch stopW = new Stopwatch();
        /// <summary>
        /// One local database object is shared by processLogin (session cleanup, stored login,
        /// saves) and buildLogin4ResponseNoConnect (offline formative plan).
        /// </summary>
        localDatabase db = new localDatabase();

        /// <summary>
        /// Decides whether processLogin contacts config.endPoint_principal. Only the initial-login
        /// branch assigns it, so a non-initial request is sent only if an earlier call did not
        /// leave it false.
        /// </summary>
        Boolean sendToServer = true;
        /// <summary>
        /// Set to true at 215. It stops an accepted reply from being saved again and lets a 77 or
        /// 88 rejection be rewritten as code 106.
        /// </summary>
        Boolean isLoginInitial = false;

        public login(socratesConfig configuration)
        {
            config = configuration;
        }
        /// <summary>
        /// Runs on its own thread when an initial login is detected. First it processes the batch,
        /// then it starts the exercise download manager, and last it fetches the vehicle data for
        /// swType.
        /// </summary>
        public void executeBatch(string hwid, string serialNumber, string swType)
        {
            TelviRel.socratesBatch batch = new TelviRel.socratesBatch();
            log.Info(logLoc, "Se comienza el proceso de envío mediante batch");
            // The three steps run one after another on the batch thread, so the download manager
            // starts only after processBatch has returned.
            batch.processBatch(config);

            downloadManager download = new downloadManager(config);
            log.Info(logLoc, "Se lanza el proceso de gestión de descarga de ejercicios");
            download.launchDownloadManager(hwid, serialNumber);

            log.Info(logLoc, "Se lanza el proceso de obtención de los datos de los vehículos");
            // Gets the same hwid, serial number and SW_TYPE that processLogin read from the
            // request.
            new vehicleData(config).getVehicleData(hwid, serialNumber, swType);
        }
        /// <summary>
        /// Mirror of a login to the server at config.socratesDK_url. It takes the plain login
        /// request, before XSL conversion, and the main server's reply. It appends six RES_
        /// elements with the student data from that reply, converts the result with login4dk.xsl
        /// and posts it with the main service name and timeout. The outcome is only logged and
        /// nothing is returned. Any exception, including malformed XML, ends in the catch at 145.
        /// </summary>
        public void sendToSocrates(string xmlOut, string responseOriginal)
        {
            // The thread's own log location and stopwatch, so the calling thread's log lines and
            // timings are not changed by the mirror.
            string logLoc = "socrateSOAP.LoginThread";
            Stopwatch stopW = new Stopwatch();
            string response = "";
            try
            {
                // Se mete los datos que devuelve el servidor de socrates
                // en el login4 que le mandan desde el simulador
                log.Info(logLoc, "Se añaden los datos del alumno al request");

                string xslFullPath;
                // A getElement result of "false" is treated as a missing tag and becomes empty, so
                // each RES_ element is still appended, just with no text. Each field is read
                // twice: once for the test and once for the value.
                string STUDENT_ID = SMKCOM.XML.getElement(responseOriginal, "STUDENT_ID") == "false" ? "" : SMKCOM.XML.getElement(responseOriginal, "STUDENT_ID");
                string STUDENT_NAME = SMKCOM.XML.getElement(responseOriginal, "STUDENT_NAME") == "false" ? "" : SMKCOM.XML.getElement(responseOriginal, "STUDENT_NAME");
                string STUDENT_AGE = SMKCOM.XML.getElement(responseOriginal, "STUDENT_AGE") == "false" ? "" : SMKCOM.XML.getElement(responseOriginal, "STUDENT_AGE");
                string STUDENT_GENDER = SMKCOM.XML.getElement(responseOriginal, "STUDENT_GENDER") == "false" ? "" : SMKCOM.XML.getElement(responseOriginal, "STUDENT_GENDER");
                string STUDENT_POSTAL_CODE = SMKCOM.XML.getElement(responseOriginal, "STUDENT_POSTAL_CODE") == "false" ? "" : SMKCOM.XML.getElement(responseOriginal, "STUDENT_POSTAL_CODE");
                string STUDENT_PICTURE = SMKCOM.XML.getElement(responseOriginal, "STUDENT_PICTURE") == "false" ? "" : SMKCOM.XML.getElement(responseOriginal, "STUDENT_PICTURE");

                XmlDocument doc = new XmlDocument();
                // Throws if the request is not well-formed XML. The outer catch then logs it and
                // nothing is sent.
                doc.LoadXml(xmlOut);

                // The path matches only when the root element is LOGIN_REQUEST. Otherwise the node
                // is null, the first AppendChild throws, and the outer catch ends the mirror.
                XmlNode LoginRequestNode = doc.SelectSingleNode("LOGIN_REQUEST");

                XmlNode RES_STUDENT_ID = doc.CreateNode(XmlNodeType.Element, "RES_STUDENT_ID", null);
                RES_STUDENT_ID.InnerText = STUDENT_ID;
                // A copy of the new node is appended, so each RES_ element lands at the end of
                // LOGIN_REQUEST in the order ID, name, age, gender, postal code, picture.
                LoginRequestNode.AppendChild(RES_STUDENT_ID.Clone());

                XmlNode RES_STUDENT_NAME = doc.CreateNode(XmlNodeType.Element, "RES_STUDENT_NAME", null);
                RES_STUDENT_NAME.InnerText = STUDENT_NAME;
                LoginRequestNode.AppendChild(RES_STUDENT_NAME.Clone());

                XmlNode RES_STUDENT_AGE = doc.CreateNode(XmlNodeType.Element, "RES_STUDENT_AGE", null);
                RES_STUDENT_AGE.InnerText = STUDENT_AGE;
                LoginRequestNode.AppendChild(RES_STUDENT_AGE.Clone());

                XmlNode RES_STUDENT_GENDER = doc.CreateNode(XmlNodeType.Element, "RES_STUDENT_GENDER", null);
                RES_STUDENT_GENDER.InnerText = STUDENT_GENDER;
                LoginRequestNode.AppendChild(RES_STUDENT_GENDER.Clone());

                XmlNode RES_POSTAL_CODE = doc.CreateNode(XmlNodeType.Element, "RES_POSTAL_CODE", null);
                RES_POSTAL_CODE.InnerText = STUDENT_POSTAL_CODE;
                LoginRequestNode.AppendChild(RES_POSTAL_CODE.Clone());

                XmlNode RES_PICTURE = doc.CreateNode(XmlNodeType.Element, "RES_PICTURE", null);
                RES_PICTURE.InnerText = STUDENT_PICTURE;
                LoginRequestNode.AppendChild(RES_PICTURE.Clone());

                // The changed document is serialized again because the stylesheet works on a
                // string.
                xmlOut = doc.OuterXml;

                try
                {

                    // Uses login4dk.xsl, not the login4.xsl of the main call, so the mirror
                    // message can carry the added RES_ fields.
                    xslFullPath = config.dataDir_principal + "\\login4dk.xsl";
                    xmlOut = XML.buildSOAPMessage(xmlOut, xslFullPath, "utf-8");
                    log.Info(logLoc, "Parseado toSOAP realizado con archivo: " + xslFullPath);
                }
                catch (Exception e)
                {
                    log.Error(logLoc, "Error al parsear el archivo request: " + e.Message);
                    response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><LOGIN_RESPONSE><RETURN_CODE>201</RETURN_CODE><RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE></LOGIN_RESPONSE>";
                    response = goToOffline(xmlOut, xmlOut);
                    // Sin mensaje SOAP no se envía nada al servidor secundario
                    return;
                }

                log.Info(logLoc, "Enviando request al servidor...: " + socratesSOAP.hideCredentials(xmlOut));
                log.Info(logLoc, "Dirección de SocratesDK: " + config.socratesDK_url);
                stopW.Reset();
                stopW.Start();
                // Same service name and timeout as the main call, but the address is
                // socratesDK_url instead of endPoint_principal.
                response = SMKCOM.SOAP.performSOAPOperation(xmlOut, config.login_serviceName, config.socratesDK_url, config.timeout_principal);
                stopW.Stop();

                log.Info(logLoc, "Respuesta del servidor: " + response);
                log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());

                // Local to the mirror, so the main thread's returnCode field keeps the main
                // server's code.
                string returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
                string returnMessage = SMKCOM.XML.getElement(response, "RETURN_MESSAGE");
                string responseStudentID = SMKCOM.XML.getElement(response, "STUDENT_ID");
                string responseSessionID = SMKCOM.XML.getElement(response, "SESSION_ID");

                log.Info(logLoc, "Se leen los datos recibidos del servidor");
                log.Info(logLoc, "Return Code: " + returnCode);
                log.Info(logLoc, "Return Message: " + returnMessage);
                log.Info(logLoc, "Student ID: " + responseStudentID);
                log.Info(logLoc, "Session ID: " + responseSessionID);
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Problema al conectar con el servidor de Socrates DK: " + e.Message);
            }
        }
        /// <summary>
        /// Answers one login request and returns the converted reply string. The steps run in this
        /// order: read and normalise credentials, optionally consult local storage (initial login),
        /// optionally call the main server, optionally mirror, then run every outcome through
        /// login4Result.xsl. Conversion or connection failures are replaced by goToOffline before
        /// that last step. A failure in the last step returns the offline reply without conversion.
        /// </summary>
        public string processLogin(string request)
        {
            // Se procesa la solicitud del login

            String response = "";
            String xmlOut = String.Empty;

            // HWID and SERIAL_NUMBER are used only as arguments for the executeBatch thread.
            string hwid_Request = SMKCOM.XML.getElement(request, "HWID");
            string serialNumber_Request = SMKCOM.XML.getElement(request, "SERIAL_NUMBER");

            string BIO;
            // The ALUMN_ tag is tried first and the STUDENT_ tag only when it is missing. For
            // example, a request with only STUDENT_BIO of 123 gets "false" from ALUMN_BIO and then
            // 123 from the fallback. If both are missing, BIO ends up empty.
            BIO = SMKCOM.XML.getElement(request, "ALUMN_BIO");
            if (BIO == "false" || BIO == null)
            {
                BIO = SMKCOM.XML.getElement(request, "STUDENT_BIO");
            }
            if (BIO == "false") BIO = ""; // Operación implícita para mactimar si viene "false" desde el simulador

            string CPF;
            CPF = SMKCOM.XML.getElement(request, "ALUMN_CPF");
            if (CPF == "false" || CPF == null)
            {
                CPF = SMKCOM.XML.getElement(request, "STUDENT_CPF");
            }
            if (CPF == "false") CPF = ""; // Operación implícita para mactimar si viene "false" desde el simulador

            // STUDENT_ID and STUDENT_EMAIL are not normalised, so a missing email stays "false".
            // The initial-login test at 207 accepts both "" and "false".
            string STUDENT_ID = SMKCOM.XML.getElement(request, "STUDENT_ID");
            string STUDENT_EMAIL = SMKCOM.XML.getElement(request, "STUDENT_EMAIL");
            string CIP = SMKCOM.XML.getElement(request, "STUDENT_CIP");

            if (CIP == "false") CIP = ""; // Operación implícita para mactimar si viene "false" desde el simulador

            // Only CIP_INSTRUCTOR is normalised. The instructor values are used just for the log
            // lines below.
            string BIO_INSTRUCTOR = SMKCOM.XML.getElement(request, "INSTRUCTOR_BIO");
            string CPF_INSTRUCTOR = SMKCOM.XML.getElement(request, "INSTRUCTOR_CPF");
            string CIP_INSTRUCTOR = SMKCOM.XML.getElement(request, "INSTRUCTOR_CIP");
            if (CIP_INSTRUCTOR == "false") CIP_INSTRUCTOR = ""; // Operación implícita para mactimar si viene "false" desde el simulador

            string INSTRUCTOR_ID = SMKCOM.XML.getElement(request, "INSTRUCTOR_ID");
            string INSTRUCTOR_EMAIL = SMKCOM.XML.getElement(request, "INSTRUCTOR_EMAIL");

            // SW_TYPE is passed only to executeBatch, which uses it to fetch the vehicle data.
            string swType_request = SMKCOM.XML.getElement(request, "SW_TYPE");

            // Credentials are logged only as given (***) or not.
            log.Info(logLoc, "BIO ALUMNO: " + socratesSOAP.hideCredential(BIO));
            log.Info(logLoc, "BIO INSTRUCTOR: " + socratesSOAP.hideCredential(BIO_INSTRUCTOR));
            log.Info(logLoc, "CODE ALUMNO: " + socratesSOAP.hideCredential(CPF));
            log.Info(logLoc, "CODE INSTRUCTOR: " + socratesSOAP.hideCredential(CPF_INSTRUCTOR));
            log.Info(logLoc, "CIP ALUMNO: " + socratesSOAP.hideCredential(CIP));
            log.Info(logLoc, "CIP INSTRUCTOR: " + socratesSOAP.hideCredential(CIP_INSTRUCTOR));
            // Student and instructor IDs are written to the log in full, unlike the credentials.
            log.Info(logLoc, "ID ALUMNO: " + STUDENT_ID);
            log.Info(logLoc, "ID INSTRUCTOR: " + INSTRUCTOR_ID);
            log.Info(logLoc, "EMAIL ALUMNO: " + socratesSOAP.hideCredential(STUDENT_EMAIL));
            log.Info(logLoc, "EMAIL INSTRUCTOR: " + socratesSOAP.hideCredential(INSTRUCTOR_EMAIL));
            log.Info(logLoc, "SW TYPE: " + swType_request);

            // An empty xmlOut doubles as a marker. It stays empty when SOAP conversion fails, and
            // the test at 269 then skips the server call.
            xmlOut = String.Empty;

            // A request is an initial login when all four student credentials are empty or
            // "false". For example, a request carrying only HWID, SERIAL_NUMBER and SW_TYPE takes
            // this branch. A request with just STUDENT_EMAIL set skips it and goes to the server
            // with the current sendToServer value.
            if ((BIO == "" || BIO == "false") && (CPF == "" || CPF == "false") && (STUDENT_EMAIL == "" || STUDENT_EMAIL == "false") && (CIP == "" || CIP == "false"))
            {
                log.Info(logLoc, "El request del simulador es un LOGIN INITIAL, se comprueba si hay datos de login en base de datos local");

                // The stored session field is cleared before checkLoginData builds its answer from
                // the config and the original request.
                db.cleanSessionID(); // se limpia el campo de session de la tabla login por si quedara alguno
                response = db.checkLoginData(config, request);

                log.Info(logLoc, socratesSOAP.hideCredentials(response));
                isLoginInitial = true;
                // Started before the stored answer is examined and never joined, so batch
                // processing runs alongside the rest of the login. As a background thread it does
                // not keep the process alive.
                Thread batchExecution = new Thread(() => executeBatch(hwid_Request, serialNumber_Request,swType_request)) { IsBackground = true };
                batchExecution.Start();

                // A stored answer without the text "SOAP" replaces the request, so that stored
                // data is what login4.xsl converts and sends. sendToServer is not touched on this
                // path.
                if (!response.Contains("SOAP"))
                {
                    request = response;
                }
                else
                {
                    // Set to false first. The parse below then decides, and a parse failure sets
                    // it back to true.
                    sendToServer = false;
                    try
                    {
                        XmlDocument respuestaDoc = new XmlDocument();
                        // If the stored answer is not well-formed XML, the catch sends the
                        // original request to the server.
                        respuestaDoc.LoadXml(response);

                        XmlNode LoginResNode = respuestaDoc.SelectSingleNode("LOGIN_RESPONSE");

                        // En caso que no exista ningún login previo en la base de datos local o que se acabe de registrar un alumno,
                        // se realizará un nuevo login al servidor con la nueva solicitud
                        if (respuestaDoc.InnerText== "106No hay sesión de usuario activa")
                        {
                            sendToServer = false;
                        } else
                        {
                            sendToServer = true;
                            request = response;
                        }

                    }
                    catch (Exception)
                    {
                        sendToServer = true;
                    }
                }
            }

            // Skipped only after an initial login answered by the stored 106 reply. returnCode
            // then keeps whatever it already held.
            if(sendToServer == true)
            {
                try
                {

                    // Converts the request, or the stored data that replaced it, into the SOAP
                    // message for the main service.
                    String xslFullPath = config.dataDir_principal + "\\login4.xsl";
                    xmlOut = XML.buildSOAPMessage(request, xslFullPath, "utf-8");
                    this.log.Info(this.logLoc, "Parseado toSOAP realizado con archivo: " + xslFullPath);
                }
                catch (Exception e)
                {
                    this.log.Error(this.logLoc, "Error al parsear el archivo request: " + e.Message);
                    // The 201 text is overwritten at once by goToOffline's reply. Because xmlOut
                    // stays empty, no call is made, and the mirror check below still runs with
                    // that offline reply.
                    response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><LOGIN_RESPONSE><RETURN_CODE>201</RETURN_CODE><RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE></LOGIN_RESPONSE>";
                    response = goToOffline(request, xmlOut);
                }

                // Sin mensaje SOAP no se envía nada y se mantiene la respuesta offline
                if (xmlOut != String.Empty)
                try
                {
                    this.log.Info(this.logLoc, "Enviando request al servidor...: " + socratesSOAP.hideCredentials(xmlOut));
                    stopW.Reset();
                    stopW.Start();
                    // Any exception here or in the handling below, such as a timeout or a bad
                    // session number, ends in the catch at 353 and leads to the offline reply.
                    response = SMKCOM.SOAP.performSOAPOperation(xmlOut, config.login_serviceName, config.endPoint_principal, config.timeout_principal);
                    stopW.Stop();

                    this.log.Info(this.logLoc, "Respuesta del servidor: " + response);
                    this.log.Info(this.logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());

                    returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
                    string returnMessage = SMKCOM.XML.getElement(response, "RETURN_MESSAGE");
                    string responseStudentID = SMKCOM.XML.getElement(response, "STUDENT_ID");
                    string responseSessionID = SMKCOM.XML.getElement(response, "SESSION_ID");

                    log.Info(logLoc, "Se leen los datos recibidos del servidor");
                    log.Info(logLoc, "Return Code: " + returnCode);
                    log.Info(logLoc, "Return Message: " + returnMessage);
                    log.Info(logLoc, "Student ID: " + responseStudentID);
                    log.Info(logLoc, "Session ID: " + responseSessionID);

                    // Se comprueba el return code recibido para guardar o no el login en la base de datos local
                    if (returnCode != "0" && returnCode != "000")
                    {
                        log.Info(logLoc, "No se guarda el login en la base de datos local");
                        // On a non-initial login, a rejection is returned to the simulator as the
                        // server sent it.
                        if (isLoginInitial == true)
                        {
                            // Only codes 77 and 88 on an initial login are replaced by the fixed
                            // code-106 envelope below. Other codes pass through unchanged.
                            if (returnCode == "77" || returnCode == "88") // El código 88 indica que el alumno no ha hecho todos los ejercicios necesarios, pero se le deja iniciar sesión
                            {
                                // En caso que se no haya realizado la biometria y no se disponga de conexión a internet,
                                // se elabora la respuesta al simulador con código 106 para redireccionar al login4 con datos
                                // biométricos obtenidos en la respuesta previa
                                response = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:fenbetoWSDL\"><SOAP-ENV:Body><ns1:login5Response xmlns:ns1=\"http://tempuri.org\"><login5 xsi:type=\"tns:login_response4\"><RETURN_CODE xsi:type=\"xsd:int\">106</RETURN_CODE><RETURN_MESSAGE xsi:type=\"xsd:string\"> Error:: No encontrada biometria (mensaje en dll, cambiado 77 por 106)</RETURN_MESSAGE></login5></ns1:login5Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";

                            }
                        }
                    }
                    else
                    {
                        log.Info(logLoc, "Comenzando el proceso para guardar la información en la base de datos local");

                        // An initial login's data came from local storage, so an accepted reply is
                        // not written back.
                        if (isLoginInitial == true)
                        {
                            log.Info(logLoc, "No se guarda en base de datos el login ya que estaba previamente guardado");
                        } else
                        {
                            // En caso que el estuden no esté añadido en la base de datos ejercicios(result actual de login) porque tiene 0 en el id del servidor y hay que guardar la información
                            if (responseStudentID != "0")
                            {
                                // Se guarda la información del alumnno, los ejercicios y el plan formativo del alumno
                                if (db.saveLogin(request, response, isLoginInitial) == true)
                                {
                                    log.Info(logLoc, "Guardada la información de los ejercicios en la base de datos");
                                }
                                else
                                {
                                    log.Error(logLoc, "Error al guardar la información del login en la base de datos");
                                }
                            }
                            else
                            {
                                log.Info(logLoc, "No se guarda información del login al estar en proceso de registro del alumno");
                            }
                        }

                        // The session ID is stored only when present and greater than zero. For
                        // example, "42" is stored while "0" and "-7" are skipped. A non-numeric
                        // value makes Int64.Parse throw, and the catch then answers offline.
                        if (responseSessionID != "" && responseSessionID != "false")
                        {
                            if (Int64.Parse(responseSessionID) > 0)
                            {
                                // Se almacena el id de la sesión
                                if (db.insertLoginSessionID(responseStudentID, responseSessionID) == true)
                                {
                                    log.Info(logLoc, "Sesión agendada guardada correctamente en la base de datos");
                                }
                                else
                                {
                                    log.Error(logLoc, "Se ha producido un error al guardar la sesión en la base de datos");
                                }
                            }
                        }                               
                    }
                }
                catch (Exception e)
                {
                    // goToOffline gets the request as it stands now, possibly the stored data, so
                    // its BIO and CPF decide the offline reply.
                    log.Error(logLoc, "Problema al conectar con el servidor: " + e.Message);
                        
                    response = goToOffline(request, xmlOut);
                    
                }

                // The request is mirrored only when the main endpoint is not on the primary
                // service domain, or when socratesDK_forced is exactly the string "true". The
                // mirror runs on a background thread, so its result never reaches the simulator.
                // It gets the request and the server's reply as they are now, not as later lines
                // change them.
                if (config.endPoint_principal.Contains(".fenbeto.com") == false || config.socratesDK_forced == "true")
                {
                    log.Info(logLoc, "Abriendo hilo para el envío del request a Socrates");
                    string requestMirror = request, responseMirror = response;
                    Thread socratesExecution = new Thread(() => sendToSocrates(requestMirror, responseMirror)) { IsBackground = true };
                    socratesExecution.Start();
                }
            }

            try
            {
                // Every path reaches this conversion: the server reply, the stored reply, the 106
                // envelope or an offline reply.
                String xslFullPath = config.dataDir_principal + "\\login4Result.xsl";
                log.Info(logLoc, "Enviando a parseo: " + response);
                response = XML.buildSOAPMessage(response, xslFullPath, "utf-8");
                this.log.Info(this.logLoc, "Parseado fromSOAP realizado");
                // Uses the returnCode field, so after a skipped or failed server call the decision
                // rests on the value already stored.
                if (returnCode == "0" || returnCode == "000") db.SetsaveFreePracticeParams(response);
                
            }
            catch (Exception e)
            {
                this.log.Error(this.logLoc, "Error al parsear el archivo response: " + e.Message);
                // The 202 text is overwritten at once. The offline reply is returned as raw SOAP
                // without passing through login4Result.xsl.
                response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><LOGIN_RESPONSE><RETURN_CODE>202</RETURN_CODE><RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE></LOGIN_RESPONSE>";
                response = goToOffline(request, xmlOut);
            }

            // The final reply goes to log.Data, not to the Info log used everywhere else.
            log.Data(logLoc, "Respuesta: " + response);
            return response;
        }      
        /// <summary>
        /// Builds the reply used when the server cannot be reached or a conversion fails. Only the
        /// request's BIO and CPF are examined. For example, BIO "x" with an empty CPF gives the
        /// fixed code-77 reply. Empty BIO and CPF, or both set, give the guest reply from
        /// buildLogin4ResponseNoConnect.
        /// </summary>
        public string goToOffline(string request, string xmlOut)
        {

            // En caso de caida de la red o del servidor, se contesta al simulador con 77 para que realice el login3
            // y con los datos bio nométricos previamente guardados.

            string response = "";

            // Same ALUMN_ then STUDENT_ lookup and "false"-to-empty rule as in processLogin, so
            // both methods treat the request the same way.
            string BIO;
            BIO = SMKCOM.XML.getElement(request, "ALUMN_BIO");
            if (BIO == "false" || BIO == null)
            {
                BIO = SMKCOM.XML.getElement(request, "STUDENT_BIO");
            }
            if (BIO == "false") BIO = ""; // Operación implícita para mactimar si viene "false" desde el simulador

            string CPF;
            CPF = SMKCOM.XML.getElement(request, "ALUMN_CPF");
            if (CPF == "false" || CPF == null)
            {
                CPF = SMKCOM.XML.getElement(request, "STUDENT_CPF");
            }
            if (CPF == "false") CPF = ""; // Operación implícita para mactimar si viene "false" desde el simulador

            log.Info(logLoc, "Se comienza el proceso para devolver respuesta offline");
            log.Info(logLoc, "Bio: " + socratesSOAP.hideCredential(BIO));
            log.Info(logLoc, "CPF: " + socratesSOAP.hideCredential(CPF));

            // Se comprueba si la petición es de login3, directamente se realiza la respuesta 77, y si es login4 se realiza aquí
            if (BIO != "" && CPF == "")
            {
                response = buildLogin4PreviousResponseNoConnect();
                log.Info(logLoc, "Se devuelve respuesta con código 77");
            }
            else
            {
                response = buildLogin4ResponseNoConnect();
            }
                
            return response;
        }
        /// <summary>
        /// Returns the same fixed envelope with code 77 on every call, independent of any state.
        /// </summary>
        public string buildLogin4PreviousResponseNoConnect()
        {
            // Respuesta en caso de no haber realizado la biométrica y no se disponga de internet
            string XML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:fenbetoWSDL\"><SOAP-ENV:Body><ns1:login5Response xmlns:ns1=\"http://tempuri.org\"><login5 xsi:type=\"tns:login_response4\"><RETURN_CODE xsi:type=\"xsd:int\">77</RETURN_CODE><RETURN_MESSAGE xsi:type=\"xsd:string\">Error: Usuario no permitido</RETURN_MESSAGE></login5></ns1:login5Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            return XML;
        }
        /// <summary>
        /// Builds the offline guest reply from LocalCache settings. If guest_allowed is exactly
        /// "false", it returns a code-5522 refusal. Otherwise it returns a code-0 reply with
        /// student ID -1000, the cached name, session time, free-practice and alcohol states, and
        /// the exercise block from the local database. Any exception yields a code-5525 envelope
        /// that carries the exception message.
        /// </summary>
        public string buildLogin4ResponseNoConnect()
        {
            string xml = string.Empty;

            try
            {
                string guestAllowed = "false";
                string guestName = "";
                string guestFormativePlan = "";
                string linkSession = "";

                int guestSessionTime = 0;
                int guestFreePractice = 0;
                int guestAlcoholState = 0;

                log.Info(logLoc, "Se abre conexión con el archivo de licencia de Cerberus");
                // Each selectElements call below reads one setting by name from this cache.
                LocalCache local = new LocalCache();

                guestAllowed = local.selectElements("guest_allowed");
                log.Info(logLoc, "Guest Allowed: " + guestAllowed);

                guestName = local.selectElements("guest_name");
                log.Info(logLoc, "Guest Name: " + guestName);

                // Convert.ToInt16 throws for text that is not a number or lies outside
                // -32768..32767. That lands in the catch and produces the 5525 reply.
                guestSessionTime = Convert.ToInt16(local.selectElements("guest_session_time"));
                log.Info(logLoc, "Guest Session Time: " + guestSessionTime.ToString());

                guestFreePractice = Convert.ToInt16(local.selectElements("guest_free_practice_state"));
                // A stored free-practice state of 1 is sent as 0, while any other value, such as
                // 2, passes through unchanged.
                if (guestFreePractice == 1) guestFreePractice = 0;
                log.Info(logLoc, "Guest Free Practice State: " + guestFreePractice.ToString());

                guestAlcoholState = Convert.ToInt16(local.selectElements("guest_alcohol_test_state"));
                log.Info(logLoc, "Guest Alcohol State: " + guestAlcoholState.ToString());

                guestFormativePlan = local.selectElements("guest_formative_plan");
                // se actualiza la entidades:
                guestFormativePlan = guestFormativePlan.Replace("&lt;","<");
                guestFormativePlan = guestFormativePlan.Replace("&gt;", ">");
                log.Info(logLoc, "Guest Formative Plan: " + guestFormativePlan);

                // Guest mode is refused only for the exact text "false". Any other value,
                // including "FALSE" or an empty string, allows it.
                if (guestAllowed == "false")
                {
                    // No se permite el modo invitado                           
                    log.Info(logLoc, "No se permite el modo invitado en offline");
                    xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:fenbetoWSDL\"><SOAP-ENV:Body><ns1:login5Response xmlns:ns1=\"http://tempuri.org\"><login5 xsi:type=\"tns:login_response4\"><RETURN_CODE xsi:type=\"xsd:int\">5522</RETURN_CODE><RETURN_MESSAGE xsi:type=\"xsd:string\">Sesión en modo invitado no permitida</RETURN_MESSAGE></login5></ns1:login5Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                }
                else
                {
                    // Se permite el modo invitado
                    // Se le añade a los ejercicios el plan formativo necesario
                    log.Info(logLoc, "Se permite el modo invitado en offline");
                    // The returned text is inserted as-is into EXERCISES, after a fixed
                    // EXERCISE_STATE of 0.
                    linkSession = db.getOfflineFormativePlan();
                    // The guest name and the numbers are concatenated into the XML without
                    // escaping. Age, gender and postal code are fixed at 0, and the instructor
                    // fields are empty.
                    xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:fenbetoWSDL\"><SOAP-ENV:Body><ns1:login5Response xmlns:ns1=\"http://tempuri.org\"><login5 xsi:type=\"tns:login_response4\"><STUDENT_PROFILE xsi:type=\"tns:studentProfile\"><STUDENT_ID xsi:type=\"xsd:string\">-1000</STUDENT_ID><STUDENT_NAME xsi:type=\"xsd:string\">"+ guestName + "</STUDENT_NAME><STUDENT_AGE xsi:type=\"xsd:int\">0</STUDENT_AGE><STUDENT_GENDER xsi:type=\"xsd:int\">0</STUDENT_GENDER><STUDENT_POSTAL_CODE xsi:type=\"xsd:string\">0</STUDENT_POSTAL_CODE><STUDENT_PICTURE xsi:type=\"xsd:string\">iVBORw0KGgoAAAANSUhEUgAAAMUAAADFCAYAAADkODbwAAAACXBIWXMAABcSAAAXEgFnn9JSAAABNmlDQ1BQaG90b3Nob3AgSUNDIHByb2ZpbGUAAHjarY6xSsNQFEDPi6LiUCsEcXB4kygotupgxqQtRRCs1SHJ1qShSmkSXl7VfoSjWwcXd7/AyVFwUPwC/0Bx6uAQIYODCJ7p3MPlcsGo2HWnYZRhEGvVbjrS9Xw5+8QMUwDQCbPUbrUOAOIkjvjB5ysC4HnTrjsN/sZ8mCoNTIDtbpSFICpA/0KnGsQYMIN+qkHcAaY6addAPAClXu4vQCnI/Q0oKdfzQXwAZs/1fDDmADPIfQUwdXSpAWpJOlJnvVMtq5ZlSbubBJE8HmU6GmRyPw4TlSaqo6MukP8HwGK+2G46cq1qWXvr/DOu58vc3o8QgFh6LFpBOFTn3yqMnd/n4sZ4GQ5vYXpStN0ruNmAheuirVahvAX34y/Axk/96FpPYgAAACBjSFJNAAB6JQAAgIMAAPn/AACA6AAAUggAARVYAAA6lwAAF2/XWh+QAAAVL0lEQVR42uydebgVxZmH38sihIEIuIsbCu7jGuMCroVoB5c4cUGiqLhEzWhwEBdcanpCNDKKhkkwrg8u4IaoY7Si0oj7GhY3REVUVBTFFRUUvPNHFePN9XSf7nPPUn3O9z7P/eOe7j6nuuv7dX21fV9Tc3MzgiD8QDt5BIIgohAEEYUgiCgEQUQhCCIKQRBRCIKIQhBEFIIgohAEEYUgiCgEQUQhCCIKQRBRCIKIQhBEFIIgohCEEYUgiCgEQUQhCCIKQRBRCIKIQhDKRIdaF6CpqanuHmoQRp2B/sDuwFbApsB6QFegYwlf2Qx8AXwMvAa8CjwJTDdafVyPhlnL0EtNtY77VC+iCMKoEzAIGArsD3Sqhu0AzwI3ArcZrRaLKEQUPoihK3AicBawdg2LshS4GrjMaPWOiEJEUQsxNAFDgMuAtTwq2rfApcBoo9U3IgoRRbUEsa5zWZTHxZwP/Npo9ZSIIhsy+pRdEAOAWZ4LAqA38GgQRiOk1qSlqKQgjgGuA9pnuOxtYCZ21OgjYInz/9PSATtqtTqwEbA1sA2Q5cFdC5xstFohLYWIopyC+C3w55SnzwJuAO42Wr1VgbL0BAZiR7oGphTpZGBwXoQhovBfEEOAiSlOfRy40Gj1cBXL1gc43wmk2MO8DjjRaNUsohBRtMXo+gPTSJ50Wwz8DphUK4MLwujnwDXOtUribKPVGBGFiKJUQ1sNmA30SjjtKeBwo9W7HpS3MzAOO28SxwpgL6PV4yKKwsjoUzJXFhHEPYDyQRAARqulRquTgHMSTmsPTArC6F+kekUUWd+6A4HDEk65H/iVjxNkRqtLgJEJp6wPXCi1LO5TFkG0A14GNo85ZQawu9Hqa8+FfSVwcszh5cAWRqs3xH2SliINhycIYglwhO+CcAzHzpEUokOR1kTcJ+GfODvh2Hm+vl0LuFHLgONc57oQxwVhtI5Ut4iimMuxPbBdzOE5wPg83Y/RajZ2qLYQHYGjpNZFFMUYmnBstNFqeQ7v6WLgu5hjIgoRRVEOjPn8Q+D2PN6Q219xV8zhbYIw2lCqXUQR5zqtB2wSc/iWnLYSK7kx4djeUvsiijh2Tzh2X87vLQKWxRzrL1Uvoogjbhj2O+CJPN+Y0Wop8EzG+xZRCGwa8/kbed7a2YIXRBQiiqzEjdnPq5P7ez3m89Wk6kUUcXSN+bxeQsd8njDI0F2qX0RRiLjgcF/WuygSXggiCqEgKxrthRCEUQcRRQMRhFHPIIyOFa0n0j8Io4luo5WIos4FsT/wIvBLsfuiDAFeDMJokPjQ9SmGzsDlxO8vEAqzDvC3IIyuAoa7+Q5pKepAEBthI22IIErnN8ATQRj1FlHkXxD7Af8AdhS7bjM7ADPq3Z1qV+eC+B12L3VPseey0R343yCMTpM+Rb7E0ASMAc4UG67Yy3Scc6VG5ikcZ0O2FEEYrQLcIoKoCmcAt7tnLqLwWBCTgSPEXqvGvwGT60kY7epQEAeKnVadA+tJGO1EEKlo3wCGvbxMwugoovCjU31VmQQRZxjd6sTwV004tqRMLcbVrk5EFDXkv4Bjy/RdcYaxWr2Lwmj1WauPPiI+AkgSxwJ/EFHUrpU4EZubISufYJMltmZhzPmb1Iko+sZ8vriASF7GpjD7pITfOTcIo1NEFNUXxG7AX0q4dD6wW0wo+tdirukThNFP6kAUcbkrXo1pPR4Ddqa0nYd/cnUkoqiSINZ2HeusnbqXgP5Gq7lZjMP9Tr+ct6qdnYFnuW9ciNC9sAGns9ARuDOPYTnb5bByOwC3Er+fOkkQ+xit3k8457GEY3lf76OATjHHEhO4uPwbe7tnmIW1gTvytmEpjy3FBcCeGa+Z6wTxUYrKj3MVhuR8N9oxCceK5uhzz24f9yyz0K/Efp+IImUrsRNwXsbL3gMGFBNEC+6N+XxNcjpTHoTRBsRvqnrBaPV2mu9xz3AANg1yFs53OflEFBXwiW8i20Ta58C+GdNvJYWXPC+nrcWohP7XzVm+yD3LAPgiw2XtgZuDMOoioigvfwA2y3D+99jkKnMyVvpM4hOdbAH8NmetxHbACTGHv8sqCveM5mBTn2VZHdsXCEUU5avYrbEpebNwptHqgRJ/Miml7uggjPrm5Ll1Aq5PaF2vN1otLOW7jVYPkn0l8hmuLkUUbazYJux8RBa3aYrR6vI2/OztxA9TdnUjKnlwBa4Ato85tpzCE5hZ+BMwJaMbNd73ZSB5aCmGAHtkOP+tBHch7Vvwe+D0hFO2xfOhxiCMRpK8J31sW9OUGa2agWHAmxku2x34tYii9IpdBZuFJy3NwFCj1adt/W2j1UPAHQmn/AK7KrSLh8/tnCIu4ALsmjHK8Jw+x653ypLO9CKfl5n73lKcjM35nJZxbmlCOX9/QcLxg4FpbsjTBzF0DsLo6iIvkhXAEKPVV+X6XffMx2W4ZH08jqzirSjcWqNzM1wyHzv0SBkr+xPgSJJXi+4MzArC6Oha+spBGO2MzT9xYpFTR8Ws+2oro5zrmvr8IIy6iiiycTp2mUBahlcit7XR6gmSZ4MBemDnNx4NwkhVWQx9gzCaADxF/IK/lVxntBpTiXK4Z59lhHAt4FQfDa+plpntAZqamgpVdEf35u+V8mseMFrtX2HjO5X0q3JfACYAdxut5legLD2B/bCZXPcD0rRQdwBHVjryRhBG97n+VhreA3obrX7UEtfSLn0dPTk8gyBWACMqXSCj1fggjL4Crk3x3LYBxgJjgzB6G5iFXZb+MXYjU5YWbRXsMHBPYGNga/eXxVW7Fji5SqFoRmJnvNOUr5er64nSUhRvKZ4nfUS/G4xWx1bRXRkATALWwH+WA+cYrS6rsks3IYXLuZKZRqsdfGopvOtTBGG0LjaCRsoIEiYnojGqEJ/TSJqpGK0Nrq/KLi1MDVKrSbCBk1cHkWKxcqjwq9yEcUcGYcKLLmmDyAoK2ZbnUhcTVDw4AoOSkiKBw3CJSXYqAbdBFkaA7yRfcCSbdn3iv03mctEE8ypxlF6Ro4YxKLSqbcNqsmK7b1XnKvBfnQP7zrYwHGn4rdkJz5dwjnTgu1aZDwuwqzWvtqA8BAOF4SS9zqJgBeWa1oz0U6v1ZOBRKl5vG4rQQgYc1uuC6fr2b6VNjijrtCFdePqC7lIFR8Kfm+R9v1mDhH4ELs6/1Ng4uDd95eE4qeNrJl7EXrdUL0SwZ+sbX5Uhb35TLAZiVOM6MCdWsBi6FL+YzhyyAq3PJPDfRSQ26+ClGJJ73Kv8z3SeXqpo6wxXpbTgX7zRqS05Y8E/lcGpp3F8WJ1sK6M7g89MpHI6MUsVt/UI7BW8OrXxNqpMRXNq1D1i6ux0nOZ8FyhMHz8WAkXj5/B1zRjqaDRDdRXFewgMr3iMAVJnbWTzHrVNzfq5xY70fbyqLudSVlXZ2FLf8xvW8qP3rt+Pqp2KOpv2oJAMtAqHwt+ZWaUe09mZqS+NXl3CcRSc8yMkTjUvO+U7X23pkuWgV+8kXs6mNHsOl+2tXMbl8WNFWTQfU0/x2UTxSmcvZpXmrSqv+NfhDJwQlZvuYhWpRaGwsOqtPtKVFfUEpsyJS77HzIGbhAOy5H+sXvBDFy4x0LmRSvtBdG6XtBkxHv8CHEYEYJSS1dpqU7dzAnOz7M6mm8W8jwtXjqmZEt+k+Ab5wqvyEDGj0A+VKVrQ6R/+Kcf4A6S9utuAeOOVUYNz3UZ4c3V+ww7IkH5aP0uGwC4i5tR0KzVNkW7ycRs0GH/Lu4uo4b+mmhuJ5U4WGxhqsXlr8BdjrTLbkQyHEupJj1HUtqh8I+sazmmX0tRB+dcdsoHdw9Tz+YM8cB3C3v9VxMXQBzvEMlSEfr8CxrqWK2G8tOTgy03Y9/sJKkP9QuLyPCjsHp8h7bdtYoqiNRU6fdlfF+r1Ddl2u6O5T5XmrpwW3jgaRlNr+vMvy/JTkeLUxlAWBgvR4YPWWw4NVEi8K8t3y+SaKlNY0PT8Nj2kIcxnFJ2H1O7o9RxS1rCK15bYzRq6LQvt2uDgt5xxJIO9TTu3ZZ1BcAAAAAElFTkSuQmCC</STUDENT_PICTURE></STUDENT_PROFILE><INSTRUCTOR_PROFILE xsi:type=\"tns:instructorProfile\"><INSTRUCTOR_ID xsi:type=\"xsd:string\"></INSTRUCTOR_ID><INSTRUCTOR_NAME xsi:type=\"xsd:string\"></INSTRUCTOR_NAME><INSTRUCTOR_PICTURE xsi:type=\"xsd:string\"></INSTRUCTOR_PICTURE></INSTRUCTOR_PROFILE><SESSION_TIME xsi:type=\"xsd:string\">"+guestSessionTime.ToString()+"</SESSION_TIME><FREE_EXERCISE xsi:type=\"tns:freeExerciseState\"><FREE_EXERCISE_STATE xsi:type=\"xsd:int\">"+guestFreePractice.ToString()+"</FREE_EXERCISE_STATE></FREE_EXERCISE><ALCOHOL_TEST xsi:type=\"tns:alcoholTest\"><ALCOHOL_TEST_STATE xsi:type=\"xsd:int\">"+ guestAlcoholState.ToString() + "</ALCOHOL_TEST_STATE></ALCOHOL_TEST><EXERCISES xsi:type=\"tns:lectureExercise\"><EXERCISE_STATE xsi:type=\"int\">0</EXERCISE_STATE>"+linkSession+ "</EXERCISES><RETURN_CODE xsi:type=\"xsd:int\">0</RETURN_CODE><RETURN_MESSAGE xsi:type=\"xsd:string\">Mensaje OK</RETURN_MESSAGE></login5></ns1:login5Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                }

                log.Info(logLoc, "XML de respuesta de modo offline: " + xml);
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Se ha producido un error al construir el XML del modo offline: "+e.Message);
                // The exception message is placed in RETURN_MESSAGE without escaping.
                xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:fenbetoWSDL\"><SOAP-ENV:Body><ns1:login5Response xmlns:ns1=\"http://tempuri.org\"><login5 xsi:type=\"tns:login_response4\"><RETURN_CODE xsi:type=\"xsd:int\">5525</RETURN_CODE><RETURN_MESSAGE xsi:type=\"xsd:string\">Error al constuir XML de modo offline: "+e.Message+"</RETURN_MESSAGE></login5></ns1:login5Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            }         

            return xml;
        }
    }
}
