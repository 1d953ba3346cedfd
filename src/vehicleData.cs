using System;
using SMKCOM;

namespace TelviRel {
	class vehicleData
    {
        private socratesConfig config;						//Estructura de configuración
        private string returnCode;					        //Códigos y y mensajes de retorno obtenidos del mensaje enviado por el servidor.
        private string returnMessage;
        private string logLoc = "socratesSOAP.vehicleData";	//Localización del fichero en el Log
        private SMKCOM.LOG log = new SMKCOM.LOG();			//Objeto para logar
        private System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();//Objeto para contabilizar los tiempos de ejecución.
        private localDatabase db = new localDatabase();		//Objeto de acceso a BD
        bool sendToServer = true;
        
        /// <summary>
        /// Función (contructor de la clase) para crear un objeto de la clase vehicleData
        /// </summary>
        /// <param name="configuration">Variable con la configuración</param>
        public vehicleData(socratesConfig configuration)
        {
            config = configuration;
        }
        SMKCOM.XML xml = new SMKCOM.XML();

        /// <summary>
        /// Función para procesar el bloque vehicleDataRequest,
        /// se hace el parseo de este, envia el mensaje SOAP y lee la respuesta recibida. 
        /// </summary>
        public void getVehicleData (string hwid, string serialNumber, string swType) {
        
            log.Info(logLoc, "Se inicia el proceso para obtener los datos de los vehículos del producto");
            // Values are concatenated unescaped, so any of '<', '&' in them produces invalid XML
            // and the transform below fails.
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><VEHICLE_DATA_REQUEST><HWID>" + hwid + "</HWID><SERIAL_NUMBER>" + serialNumber + "</SERIAL_NUMBER><SW_TYPE>" + swType + "</SW_TYPE></VEHICLE_DATA_REQUEST>";

            //Objetos para la comunicación SOAP
            string response;            //Respuesta del servidor
            // Stays empty if the transform fails, and then nothing is sent to the server.
            string XML_SOAP = String.Empty;         //Mensaje de petición XML-SOAP

            //Bloque para generar el mensaje SOAP
            try
            {
                // The XSL in the main data directory turns the plain request into the SOAP
                // envelope.
                string xslFile = config.dataDir_principal + "\\vehicleDataRequest.xsl";
                XML_SOAP = SMKCOM.XML.buildSOAPMessage(request, xslFile, "utf-8");
                log.Info(logLoc, "Parseado toSOAP realizado");
            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al parsear el archivo request: " + e.Message);
                return;
            }

            //Bloque para hacer la llamada al servidor
            try
            {
                log.Info(logLoc, "Enviando request al servidor...: " + XML_SOAP);
                stopW.Reset();
                stopW.Start();
                response = SMKCOM.SOAP.performSOAPOperation(XML_SOAP, config.vehicleData_serviceName_socrates, config.endPoint_socrates, config.timeout_socrates);
                stopW.Stop();
                log.Info(logLoc, "Respuesta del servidor: " + response);
                log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                
                // RETURN_CODE holds the number of vehicles returned, not a status; e.g. "3" means
                // three vehicles to store.
                returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
                returnMessage = SMKCOM.XML.getElement(response, "RETURN_MESSAGE");
                
                log.Info(logLoc, "Se leen los datos recibidos del servidor");
                log.Info(logLoc, "Return Code: " + returnCode);
                log.Info(logLoc, "Return Message: " + returnMessage);
                //Preparado para tratar lo que haya recibido
                if (Int16.Parse(returnCode) > 0)
                {
                    log.Info(logLoc, "Se reciben información de un total de " + returnCode + " vehículos");
                    // The raw response is stored as is; parsing of individual vehicles is left to
                    // the database layer.
                    db.saveVehicles(response);                      //Guarda los datos de vehiclesData en la BD
                }

            }
            catch (Exception e)
            {
                log.Error(logLoc, "Error al obtener los datos de los vehículos: " + e.Message);
            }            
        }
    }
}
