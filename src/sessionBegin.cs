/*
 * Handles a session-begin XML request. It first fills in student, session, instructor and
 * training-plan data from the local store. It then converts the request to SOAP with
 * session_begin4.xsl, sends it to the principal endpoint, and turns the reply back into a
 * SESSION_BEGIN_RESPONSE with session_begin4Result.xsl. When building or sending fails,
 * goToOffline fabricates a success reply, so the flow still records the session locally; a
 * negative stored ID marks it as offline. Depending on configuration, the same request also goes
 * to SocratesDK on a background thread (sendToSocrates) and, synchronously, to the Socrates
 * endpoint (sendBeginSocrates). The session ID fields and the stopwatch field keep state across
 * these calls on one instance.
 */
using SMKCOM;
using System;
using System.Threading;
using System.Xml;

namespace TelviRel
{
    class sessionBegin
    {
        socratesConfig config;
        String logLoc = "socratesSOAP.sessionBegin";
        SMKCOM.LOG log = new SMKCOM.LOG();
        System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// connectDatabase and closeDatabase on this object bracket most of the localDatabase
        /// queries below.
        /// </summary>
        SMKCOM.database database = new SMKCOM.database();
        // Acceso a la base de datos
        localDatabase db = new localDatabase();
        /// <summary>
        /// Starts at 0. processSessionBegin copies the server's SESSION_ID into it only while it is
        /// still 0, so a value left by an earlier call on the same instance is kept instead.
        /// </summary>
        int beginSessionID=0;
        /// <summary>
        /// Holds the Socrates session ID. When a Socrates reply carries no SESSION_ID, the value
        /// from the previous call stays.
        /// </summary>
        int beginSessionIDSocrates = 0;
        string beginsessionIDString = "";

        public sessionBegin(socratesConfig configuration)
        {
            config = configuration;
        }

        /// <summary>
        /// Runs on the background thread started by processSessionBegin. It receives the enriched
        /// request XML rather than the SOAP text, so it rebuilds the SOAP message with the same
        /// XSL. It then posts the message to socratesDK_url using the principal timeout. The reply
        /// is only logged; nothing is stored.
        /// </summary>
        public void sendToSocrates(string xmlOut, string responseOriginal)
        {
            // The thread's own log location and stopwatch, so the calling thread's log lines and
            // timings are not changed by this one.
            string logLoc = "socrateSOAP.sessionBeginThread";
            System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();
            string response = "";
            string xslFile = "";
            
            // Element building
            try
            {
                xslFile = this.config.dataDir_principal + "\\session_begin4.xsl";
                xmlOut = XML.buildSOAPMessage(xmlOut, xslFile, "utf-8");

                log.Info(logLoc,"Parseado toSOAP realizado");
            }
            catch (Exception e)
            {
                log.Error(logLoc,"Error al parsear el archivo request: " + e.Message);
                response = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<SESSION_BEGIN_RESPONSE>"
                    + "<RETURN_CODE>203</RETURN_CODE>"
                    + "<RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE>"
                    + "</SESSION_BEGIN_RESPONSE>";

                response = this.goToOffline(0);
                // Sin mensaje SOAP no se envía nada al servidor secundario
                return;
            }

            try
            {
                log.Info(logLoc,"Enviando request al servidor...: " + xmlOut);
                log.Info(logLoc,"Dirección de SocratesDK: "+this.config.socratesDK_url);
                stopW.Reset();
                stopW.Start();

                // A connection failure here is only logged; no offline reply is built on this
                // path.
                response = SOAP.performSOAPOperation(xmlOut,this.config.begin_serviceName,this.config.socratesDK_url , this.config.timeout_principal);

                stopW.Stop();
                log.Info(logLoc,"Respuesta del servidor: " + response);
                log.Info(logLoc,"Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
            }
            catch (Exception e)
            {
                log.Error(logLoc,"Problema al conectar con el servidor de Socrates DK: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the final SESSION_BEGIN_RESPONSE XML. The request text is rewritten in steps
        /// (STUDENT_ID, SESSION_ID, INSTRUCTOR_ID, PF_TYPE), and each step reparses the current
        /// text with XmlDocument, so later steps see earlier changes. If a step throws, the text
        /// stays as the previous step left it.
        /// </summary>
        public String processSessionBegin(String request)
        {
            string response = "";
            string xslFile="";
            string xmlOut="";
            string PF_TYPE = "";
            string exerciseID = "";
            string instructorID = "";
            string vehicleType = "";

            // Every XML.getElement result below is compared with "false", which the code treats as
            // the marker of an absent element.
            String HWID= XML.getElement(request, "HWID");
            String SERIAL_NUMBER = XML.getElement(request, "SERIAL_NUMBER");
            
            String ALUMN_BIO = XML.getElement(request, "ALUMN_BIO");
            // Student data may arrive as ALUMN_* or STUDENT_* elements. The STUDENT_* name is
            // tried only when the ALUMN_* one is missing or null.
            if (ALUMN_BIO == "false" || ALUMN_BIO==null)
            {
                // Comprobar si lo que se está enviando son datos de estudiante
                ALUMN_BIO = XML.getElement(request, "STUDENT_BIO");
            }
            // A missing BIO becomes "", and the student ID is then taken from the local store below.
            if (ALUMN_BIO == "false") ALUMN_BIO = "";
                       
            String ALUMN_CPF = XML.getElement(request, "ALUMN_CPF");
            if (ALUMN_CPF == "false" || ALUMN_CPF == null)
            {
                // Comprobar si lo que se está enviando son datos de estudiante
                ALUMN_CPF = XML.getElement(request, "STUDENT_CPF");
            }
            if (ALUMN_CPF == "false") ALUMN_CPF = "";

            String STUDENT_ID = XML.getElement(request, "STUDENT_ID");
            String STUDENT_EMAIL = XML.getElement(request, "STUDENT_EMAIL");

            String STUDENT_CIP = XML.getElement(request, "STUDENT_CIP");
            if (STUDENT_CIP == "false") STUDENT_CIP = "";

            // This request value is overwritten below by the locally stored session ID. Every
            // later SESSION_ID check uses that stored value.
            String SESSION_ID = XML.getElement(request, "SESSION_ID");
            String INSTRUCTOR_BIO = XML.getElement(request, "INSTRUCTOR_BIO");
            String INSTRUCTOR_CPF = XML.getElement(request, "INSTRUCTOR_CPF");
            
            String INSTRUCTOR_CIP = XML.getElement(request, "INSTRUCTOR_CIP");
            if (INSTRUCTOR_CIP == "false") INSTRUCTOR_CIP = "";

            String INSTRUCTOR_ID = XML.getElement(request, "INSTRUCTOR_ID");
            
            String INSTRUCTOR_EMAIL = XML.getElement(request, "INSTRUCTOR_EMAIL");

            log.Info(logLoc, "BIO ALUMNO: " + ALUMN_BIO);
            log.Info(logLoc, "BIO INSTRUCTOR: " + INSTRUCTOR_BIO);
            log.Info(logLoc, "CODE ALUMNO: " + ALUMN_CPF);
            log.Info(logLoc, "CODE INSTRUCTOR: " + INSTRUCTOR_CPF);
            log.Info(logLoc, "CIP ALUMNO: " + STUDENT_CIP);
            log.Info(logLoc, "CIP INSTRUCTOR: " + INSTRUCTOR_CIP);
            log.Info(logLoc, "ID ALUMNO: " + STUDENT_ID);
            log.Info(logLoc, "ID INSTRUCTOR: " + INSTRUCTOR_ID);
            log.Info(logLoc, "EMAIL ALUMNO: " + STUDENT_EMAIL);
            log.Info(logLoc, "EMAIL INSTRUCTOR: " + INSTRUCTOR_EMAIL);

            // Añadir Student ID e Instructor ID al XML de salida
           
            if (ALUMN_BIO == "")
            {
                // Obtener de bases de datos el valor de student ID
                log.Info(logLoc, "Se obtiene el ID de alumno de la base de datos local");
                // This runs only for requests without a student BIO. The stored student ID is
                // appended as a new STUDENT_ID child of SESSION_BEGIN_REQUEST.
                this.database.connectDatabase();
                STUDENT_ID = db.getStudentID();
                this.database.closeDatabase();
                
                // generar el XML con sesión ID
                log.Info(logLoc, "Se añade el Student ID al XML de request");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(request);
                XmlNode sessionBegin = doc.SelectSingleNode("SESSION_BEGIN_REQUEST");
                XmlNode nodoStudentID = doc.CreateNode(XmlNodeType.Element, "STUDENT_ID", null);
                nodoStudentID.InnerText = STUDENT_ID;
                sessionBegin.AppendChild(nodoStudentID.Clone());
                request = doc.OuterXml;
            }

            // Obtener los datos de sesión si no se ha creado o si se ha perdido la conexión
            try
            {
                log.Info(logLoc, "Comprobando si hay un identificador de sesión en la base de datos");
                this.database.connectDatabase();
                // From here on SESSION_ID holds the stored value. Convert.ToInt32 gives 0 for null
                // and throws on non-numeric text. A throw also skips the instructor step, leaving
                // INSTRUCTOR_ID as the request sent it.
                SESSION_ID = this.db.getSessionIDDatabase();
                instructorID = this.db.getInstructorID();
                this.database.closeDatabase();
                if (Convert.ToInt32(SESSION_ID) > 0)
                {
                    
                    // generar el XML con sesión ID
                    log.Info(logLoc, "Se añade el SESSION_ID procedente de la base de datos local");
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(request);
                    XmlNode sessionBegin = doc.SelectSingleNode("SESSION_BEGIN_REQUEST");
                    XmlNode SESSION_ID_NODE = doc.SelectSingleNode("SESSION_BEGIN_REQUEST/SESSION_ID");
                    // Only the text of an existing SESSION_ID node is replaced. If the request has
                    // no such node, SelectSingleNode returns null and the catch below ends this
                    // block.
                    SESSION_ID_NODE.InnerText = SESSION_ID;
                    request = doc.OuterXml;
                }

                // generar el XML con el Instructor ID
                log.Info(logLoc, "Se añade el Instructor ID al XML de request");
                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml(request);
                XmlNode sessionBegin2 = doc2.SelectSingleNode("SESSION_BEGIN_REQUEST");
                log.Info(logLoc, "Instructor ID: "+ instructorID);
                // The stored instructor ID always overwrites the request's INSTRUCTOR_ID, whatever
                // the session ID was.
                doc2.SelectSingleNode("SESSION_BEGIN_REQUEST/INSTRUCTOR_ID").InnerText = instructorID;
                request = doc2.OuterXml;
                log.Info(logLoc, "Instructor XML: " + request);
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al comprobar si hay un identificador en la base de datos local: " + e.Message);
            }


            // Petición de PF_TYPE
            try
            {
                exerciseID = XML.getElement(request, "EXERCISE_ID");

                // A missing EXERCISE_ID ("false") or non-numeric text makes Int32.Parse throw, so
                // PF_TYPE stays "" and no PF_TYPE element is added. An ID of 0 or below gives the
                // same result without an error.
                if (Int32.Parse(exerciseID) > 0)
                {
                    log.Info(logLoc, "Consultando el tipo de Plan Formativo del ejercicio: " + exerciseID);
                    this.database.connectDatabase();
                    // Preguntar por el tipo de PF
                    PF_TYPE = this.db.getExercisePFType(Int32.Parse(exerciseID));
                    this.database.closeDatabase();

                    log.Info(logLoc, "Se añade el PF_TYPE procedente de la base de datos local, obtenido: " + PF_TYPE);
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(request);
                    XmlNode sessionBegin = doc.SelectSingleNode("SESSION_BEGIN_REQUEST");
                    XmlNode nodoPFType = doc.CreateNode(XmlNodeType.Element, "PF_TYPE", null);
                    nodoPFType.InnerText = PF_TYPE;
                    sessionBegin.AppendChild(nodoPFType.Clone());
                    request = doc.OuterXml;
                }
                
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al comprobar el tipo de Plan Formativo del ejercicio: " + e.ToString());
            }

            xslFile = this.config.dataDir_principal + "\\session_begin4.xsl";
            
            // Parseo a SOAP
            try
            {
                xslFile = this.config.dataDir_principal + "\\session_begin4.xsl";
                // The enriched request is what gets converted. The result, xmlOut, is later stored
                // locally and reused for the Socrates send.
                xmlOut = XML.buildSOAPMessage(request, xslFile, "utf-8");

                log.Info(logLoc,"Parseado toSOAP realizado");
            }
            catch (Exception e)
            {
                log.Error(logLoc,"Error al parsear el archivo request: " + e.Message);
                response = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<SESSION_BEGIN_RESPONSE>"
                    + "<RETURN_CODE>203</RETURN_CODE>"
                    + "<RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE>"
                    + "</SESSION_BEGIN_RESPONSE>";

                // When parsing fails, xmlOut stays "" and the send below is skipped, so this
                // offline response stays.
                response = this.goToOffline(0);
            }
            
            // Envío al servidor principal, sólo con el mensaje SOAP construido
            if (xmlOut != "")
            try
            {
                log.Info(logLoc,"Enviando request al servidor...: " + xmlOut);
                this.stopW.Reset();
                this.stopW.Start();

                // If this fails, the reply becomes goToOffline(0). Its SESSION_ID of "false" keeps
                // the server-ID step below from parsing it.
                response = SOAP.performSOAPOperation(xmlOut,this.config.begin_serviceName,this.config.endPoint_principal , this.config.timeout_principal);               

                this.stopW.Stop();
                log.Info(logLoc,"Respuesta del servidor: " + response);
                log.Info(logLoc,"Tiempo de respuesta del servidor: " + this.stopW.Elapsed.ToString());
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Problema al conectar con el servidor: " + e.Message);
                response = this.goToOffline(0);
            }
            
            // Se envía el mensaje a Socrates
            if (!this.config.endPoint_principal.Contains(".fenbeto.com") || this.config.socratesDK_forced == "true")
            {
                // The SocratesDK copy runs on a background thread, so the reply does not wait for
                // it. Being a background thread, it does not keep the process alive.
                log.Info(logLoc,"Abriendo hilo para el envío del request a Socrates");
                Thread socratesExecution = new Thread(() => sendToSocrates(request, response));
                socratesExecution.IsBackground = true;
                socratesExecution.Start();
            }

            try
            {
                // A stored session ID above 0 takes precedence over any ID in the server reply.
                if (Convert.ToInt32(SESSION_ID) > 0)
                {
                    this.beginSessionID = Convert.ToInt32(SESSION_ID);
                }
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al comprobar la variable sessionID_request: " + e.Message);
            }

            // Example: with no stored ID, a reply with SESSION_ID 42 and beginSessionID still 0
            // gives 42. A goToOffline(0) reply carries "false" and leaves 0.
            if (XML.getElement(response, "SESSION_ID") != "false" && this.beginSessionID == 0)
            {
                this.beginSessionID = System.Int32.Parse(XML.getElement(response, "SESSION_ID"));
            }

            this.database.connectDatabase();
            // The value returned by the local store replaces the proposed ID. The PF_TYPE found
            // earlier ("" if none) is saved under that returned ID.
            this.beginSessionID = this.db.createSessionLocal(this.beginSessionID, request, xmlOut);
            this.db.savePFTypeSessionID(XML.getElement(request, "EXERCISE_ID"), this.beginSessionID, PF_TYPE);
            this.database.closeDatabase();


            if (this.beginSessionID < 0)
            {
                // Es una sesión offline
                log.Info(logLoc,"Es una sesión offline, se reparsea el XML de salida con el id_session creado en offline");
                // The server reply is dropped and replaced by a generated one carrying the offline
                // ID. For example, -7 gives <SESSION_ID>-7</SESSION_ID>, so the client receives
                // that ID.
                response = this.goToOffline(this.beginSessionID);
            }

            if (this.config.sentToSocrates)
            {
                // Unlike the SocratesDK copy, this send is synchronous and uses the SOAP text
                // already built. Its duration therefore adds to the time before the reply is
                // returned.
                this.sendBeginSocrates(this.beginSessionID, request, xmlOut);
            }

            // Procesar la respuesta del servidor
            try
            {
                xslFile = this.config.dataDir_principal + "\\session_begin4Result.xsl";
                log.Info(logLoc,"Se va a parsear la respuesta: " + response);
                // The reply, real or generated by goToOffline, becomes a SESSION_BEGIN_RESPONSE
                // here. A failure anywhere in this block, including the SESSION_ID rewrite,
                // replaces everything with return code 204. The vehicle lookup is the exception,
                // since it has its own catch.
                response = XML.buildSOAPMessage(response, xslFile,"utf-8");

                // Guardamos las variables de sesión
                
                this.db.SetsaveCurrentSessionParams(request);


                // Comprobar si se ha proporcionado un ID de sesión
                if (Convert.ToInt32(SESSION_ID) > 0)
                {
                    // The stored session ID overrides whatever the server returned, so the client
                    // gets the stored ID.
                    log.Info(logLoc,"Se modifica el begin_response para añadir el session_id de la base de datos");

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(response);
                    XmlNode sessionBeginR = doc.SelectSingleNode("SESSION_BEGIN_RESPONSE");                    
                    XmlNode SESSION_ID_NODER = doc.SelectSingleNode("SESSION_BEGIN_RESPONSE/SESSION_ID");
                    SESSION_ID_NODER.InnerText = SESSION_ID;
                    response = doc.OuterXml;
                }
                
                // Consultar el tipo de vehículo en los parámetros del sistema
                try
                {
                    vehicleType = XML.getElement(request, "VEHICLE_TYPE");
                    log.Info(logLoc, "Vehículo de la simulación: " + vehicleType);
                    // The local store merges the vehicle data into the response. If that fails,
                    // the response stays as transformed so far.
                    response = this.db.getVehicleDataToBeginResponse(response, vehicleType);
                }
                catch (Exception e)
                {
                    log.Error(logLoc, "No se han podido obtener los datos del vehículo de la base de datos: " + e.Message);
                }

                log.Info(logLoc, "Parseado fromSOAP realizado");
            }
            catch (Exception e)
            {
                log.Error(logLoc,"Error al parsear el archivo response: " + e.Message);
                response = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<SESSION_BEGIN_RESPONSE>"
                    + "<RETURN_CODE>204</RETURN_CODE>"
                    + "<RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE>"
                    + "</SESSION_BEGIN_RESPONSE>";
            }

            log.Data(logLoc,"Respuesta: "+response);

            return response;
        }

        /// <summary>
        /// Builds a SOAP reply shaped like the server's session_begin4Response with RETURN_CODE 0,
        /// which the rest of the flow handles like a server reply. An ID of 0 is written as
        /// "false", the absent-element marker, so no ID is parsed from it. Any other value is
        /// written as is; for example, -3 gives &lt;SESSION_ID&gt;-3&lt;/SESSION_ID&gt;.
        /// </summary>
        public string goToOffline(int session_id)
        {
            string response;
            string session_idCad = "false";
            
            if (session_id == 0)
            {
                session_idCad = "false";    
            }
            else
            {
                session_idCad = Convert.ToString(session_id);
            }
            
            response = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                + "<SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:fenbetoWSDL\">\n"
                + "\t<SOAP-ENV:Body>\n"
                + "\t\t<ns1:session_begin4Response xmlns:ns1=\"urn:fenbetoWSDL\"><session_begin4 xsi:type=\"tns:session_begin4_response\"><RETURN_CODE xsi:type=\"xsd:string\">0</RETURN_CODE><RETURN_MESSAGE xsi:type=\"xsd:string\">Mensaje OK</RETURN_MESSAGE><SESSION_ID xsi:type=\"xsd:string\">"
                + session_idCad + "</SESSION_ID></session_begin4></ns1:session_begin4Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            return response;
        }

        /// <summary>
        /// Sends the SOAP message built by processSessionBegin to the Socrates endpoint, using its
        /// own service name and timeout. It then records the Socrates session locally, linked to
        /// sessionIDoriginal. It shares this.stopW with processSessionBegin, which calls it on the
        /// same thread.
        /// </summary>
        public void sendBeginSocrates(int sessionIDoriginal, string request_xml, string request_soap)
        {
            // Its own log location, so the caller's later log lines keep theirs.
            string logLoc = "socratesSOAP.sessionBegin[Socrates]";
            log.Info(logLoc,"Envío del session_begin a Socrates comenzado");

            string response;

            // Envío a Socrates
            try
            {
                log.Info(logLoc,"Enviando request al servidor...: " + request_soap);
                this.stopW.Reset();
                this.stopW.Start();

                response = SOAP.performSOAPOperation(request_soap,this.config.begin_serviceName_socrates,this.config.endPoint_socrates , this.config.timeout_socrates);               

                this.stopW.Stop();
                log.Info(logLoc,"Respuesta del servidor: " + response);
                log.Info(logLoc,"Tiempo de respuesta del servidor: " + this.stopW.Elapsed.ToString());
            }
            catch (Exception e)
            {
                log.Error(logLoc,"Problema al conectar con el servidor: " + e.Message);
                // goToOffline(0) yields SESSION_ID "false", so beginSessionIDSocrates is not
                // reparsed. It keeps its current value, which is 0 on a new instance.
                response = this.goToOffline(0);
            }

            // Comprobar si hay session_id o no
            if (XML.getElement(response, "SESSION_ID") != "false")
            {
                this.beginSessionIDSocrates = System.Int32.Parse(XML.getElement(response, "SESSION_ID"));
            }

            this.database.connectDatabase();
            // The value returned by the local store replaces the Socrates ID; it is only logged
            // afterwards.
            this.beginSessionIDSocrates = this.db.createSessionLocalSocrates(sessionIDoriginal,this.beginSessionIDSocrates, request_xml, request_soap);
            this.database.closeDatabase();
            log.Info(logLoc,"Envío del session_begin a Socrates terminado. Session_ID: "+this.beginSessionIDSocrates.ToString());
        }
    }
}
