using System;
using SMKCOM;
using System.Xml;
using System.Text.RegularExpressions;

namespace TelviRel
{
	/// <summary>
	/// Dispatches XML requests by root element name to the matching handler and returns its XML
	/// reply; each async call hands its own request and callback to its worker thread.
	/// </summary>
	public class socratesSOAP
    {
        private socratesConfig config;
        private string logLoc = "socratesSOAP";                           //Localización del fichero en el Log
        private SMKCOM.LOG log = new SMKCOM.LOG();                        //Objeto para logar
        private csCache cache = new csCache();
        /// <summary>
        /// The software type comes from the local cache and fixes the configuration used by every
        /// handler this instance creates.
        /// </summary>
        public socratesSOAP()
        {
            config = new socratesConfig(cache.selectElements("softwareType"));
        }

        /// <summary>
        /// Returns at once; the reply reaches unityCallback on a background thread, so the caller
        /// must marshal it to its own thread if needed.
        /// </summary>
        public void sendSOAPMessage(string unityMessage, SocratesRequestCompleted unityCallback)
        {
            //Creamos el thread, que recibe su propio request y callback
            System.Threading.Thread workerThread = new System.Threading.Thread(() => AsyncSendSOAPMessage(unityMessage, unityCallback));
            // Background thread so a pending server call does not keep the process alive at
            // shutdown.
            workerThread.IsBackground = true;
            workerThread.Start();
        }
        
        private void AsyncSendSOAPMessage(string request, SocratesRequestCompleted callback)
        {
            // Runs on the worker thread; an empty string is passed to the callback when processing
            // failed or the root element is unknown.
            string response = sendSOAPMessage(request);
            if (callback != null)
            {
                callback(response);
            }
        }
        
        /// <summary>
        /// Synchronous path: never throws, and returns an empty string on malformed XML, an unknown
        /// root element or any handler exception.
        /// </summary>
        public string sendSOAPMessage(string request)
        {
            string response = "";     //Respuesta que se le manda a UNITY (mensaje XML)
            System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();//Objeto para contabilizar los tiempos de ejecución de esta llamada.
            
            //Se loguea el request recibido, sin los valores de las credenciales
            log.Data(logLoc, "Request recibido -> " + hideCredentials(request));
            
            //Se controlan los errores al procesar el request
            try
            {
                XmlDocument dom = new XmlDocument();
                dom.LoadXml(request);
                // Only the root element name selects the handler; each handler parses the full
                // request text again itself.
                string messageType = dom.DocumentElement.Name;
                
                // An unrecognized message type falls through with no log entry and an empty reply.
                switch (messageType) {                
                    case "LOGOUT_REQUEST":
                            log.Info(logLoc, "Se procesa como LOGOUT");
                            stopW.Reset();
                            stopW.Start();
                            logout l= new logout (config);
                            response = l.processLogout(request);
                            stopW.Stop();
                            log.Info(logLoc, "Tiempo de procesado de LOGOUT:" + stopW.Elapsed.ToString());
                            break;
                            
                    case "LOGIN_REQUEST":
                            log.Info(logLoc, "Se procesa como LOGIN");
                            stopW.Reset();
                            stopW.Start();
                            login lo = new login(config);
                            response = lo.processLogin(request);
                            stopW.Stop();
                            log.Info(logLoc, "Tiempo de procesado de LOGIN:" + stopW.Elapsed.ToString());
                            break;
                            
                    case "SESSION_BEGIN_REQUEST":
                            log.Info(logLoc, "Se procesa como SESSION_BEGIN");
                            stopW.Reset();
                            stopW.Start();
                            sessionBegin sb = new sessionBegin (config);
                            response = sb.processSessionBegin(request);
                            stopW.Stop();
                            log.Info(logLoc, "Tiempo de procesado de SESSION_BEGIN:" + stopW.Elapsed.ToString());
                            break;
                            
                    case "SESSION_END_REQUEST":
                            log.Info(logLoc, "Se procesa como SESSION_END");
                            stopW.Reset();
                            stopW.Start();
                            sessionEnd se = new sessionEnd(config);
                            response = se.processSessionEnd(request);
                            stopW.Stop();
                            log.Info(logLoc, "Tiempo de procesado de SESSION_END:" + stopW.Elapsed.ToString());
                            break;
                            
                    case "EXERCISE_INFO_REQUEST":
                            log.Info(logLoc, "Se procesa como EXERCISE_INFO");
                            stopW.Reset();
                            stopW.Start();
                            exerciseInfo ei = new exerciseInfo(config);
                            response = ei.processExerciseInfo (request);
                            stopW.Stop();
                            log.Info(logLoc, "Tiempo de procesado de EXERCISE_INFO_REQUEST:" + stopW.Elapsed.ToString());
                            break;
                            
                            
                    case "PRODUCT_INFRACTIONS_REQUEST":
                            log.Info(logLoc, "Se procesa como PRODUCT_INFRACTIONS_REQUEST");
                            stopW.Reset();
                            stopW.Start();
                            productInfractions pi = new productInfractions (config);
                            response = pi.processProductInfractions (request);
                            stopW.Stop();
                            log.Info(logLoc, "Tiempo de procesado de PRODUCT_INFRACTIONS_REQUEST:" + stopW.Elapsed.ToString());
                            break;
                }
            }
            catch (Exception e)
            {
                // Errors are logged only; the caller sees just the empty reply.
                log.Error(logLoc, "Error al ejecutar el proceso: " + e.Message + e.StackTrace);
            }
            return response;
        }
        
        /// <summary>
        /// The XML as it may be logged: the text of every credential element (the BIO, CPF, CIP,
        /// email and fingerprint of the student or the instructor) becomes ***.
        /// </summary>
        internal static string hideCredentials(string xml)
        {
            return xml == null ? null : Regex.Replace(xml, @"<(\w+_(?:BIO|CPF|CIP|EMAIL|FINGERPRINT))(\s[^>]*)?>[^<]*</\1>", "<$1$2>***</$1>");
        }

        /// <summary>
        /// A credential's value as it may be logged: *** when it was given.
        /// </summary>
        internal static string hideCredential(string value)
        {
            return value == "" || value == "false" || value == null ? value : "***";
        }

        private void SocratesRequestCompleted(string message)
        {
        }
    }
}
