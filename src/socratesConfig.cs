using System;
using System.IO;
using System.Xml;
using SMKCOM;
using System.Collections.Generic;

namespace TelviRel
{
    /// <summary>
    /// Clase @socratesConfig
    /// </summary>
    public partial class socratesConfig
    {

        /// <summary>
        /// Loads every endpoint, service and transfer setting once at construction. Each *_socrates
        /// field starts as a copy of its main counterpart.
        /// </summary>
        string logLoc = "socratesSOAP.Config";

        LOG log = new LOG();

        XmlDocument configXML = new XmlDocument();

        /// <summary>
        /// Relative paths resolve against the process working directory, not the executable folder.
        /// </summary>
        string pathXML = ".\\Data\\socrates.xml";
        string pathXML_local = ".\\Data\\socrates-local.xml";

        string pathXMLProsimulador = ".\\Data\\prosimulador.xml";
        string pathXMLProsimulador_local = ".\\Data\\prosimulador-local.xml";

        string pathXMLLogs = ".\\Data\\socratesLogs.xml";

        /// <summary>
        /// A Dictionary that nothing in this class reads.
        /// </summary>
        Dictionary<string, string> dict = new Dictionary<string, string>();

        /// <summary>
        /// Configuración de envio a Socrates del session_end
        /// </summary>
        public bool sentToSocrates = false;


        /// <summary>
        /// Modo de comportamiento del session_end con respecto a los 'SESSION_ID' que deben enviarse al servlet de Socrates DK
        /// </summary>
        public bool sessionIdInteger = true;
        /*
         * Configuration for SocratesDK principal
         */

        /// <summary>
        /// Directorio en el que residen los archivos .xsl de configuración del SOAP en el servidor principal
        /// </summary>
        public string dataDir_principal = "";

        /// <summary>
        /// Directorio en el que residen los archivos .xsl de configuración del SOAP en el servidor Socrates
        /// </summary>
        public string dataDir_socrates = "";

        /// <summary>
        /// Directorio de los archivos del PackageBuilder
        /// </summary>
        public string tm_folderPath = "";

        /// <summary>
        /// EndPoint configurado para la conexión SOAP con el servidor principal
        /// </summary>
        public string endPoint_principal = "";

        /// <summary>
        /// EndPoint configurado para la conexión SOAP con el servidor de Socrates
        /// </summary>
        public string endPoint_socrates = "";

        /// <summary>
        /// Directorio destino para la descarga de packages del PackageBuilder
        /// </summary>
        public string tm_folderPath_socrates = "";

        /// <summary>
        /// Configuración del Timeout 
        /// </summary>
        public int timeout_principal = -1;

        /// <summary>
        /// Configuración del Timeout en la conexión con el servidor Socrates
        /// </summary>
        public int timeout_socrates = -1;

        /// <summary>
        /// Tamaño de paquetes para descargar actualizaciones
        /// </summary>
        public int FTP_chukSize = -1;

        /// <summary>
        /// Tamaño de paquetes para descargar logs
        /// </summary>
        public int sfmFTP_chunkSize = -1;

        /// <summary>
        /// Configuración para el envío de telemetría al servidor
        /// </summary>
        public int sendTelemetryType = -1;

        /// <summary>
        /// Servicio de login para el servidor principal
        /// </summary>
        public string login_serviceName = "";

        /// <summary>
        /// Servicio de sessionBegin para el servidor principal
        /// </summary>
        public string begin_serviceName = "";

        /// <summary>
        /// Servicio de sessionEnd para el servidor principal
        /// </summary>
        public string end_serviceName = "";

        /// <summary>
        /// Servicio de telemetría para el servidor principal
        /// </summary>
        public string telemetry_serviceName = "";

        /// <summary>
        /// Servicio de infracciones para el servidor principal
        /// </summary>
        public string productInfractions_serviceName = "";

        /// <summary>
        /// Servicio de availableProductsVersion para el servidor principal
        /// </summary>
        public string downloadManager_serviceName = "";

        /// <summary>
        /// Servicio de VehicleData para el servidor principal
        /// </summary>
        public string vehicleData_serviceName = "";


        /*
         * Configuration for SocratesDK
         */

        /// <summary>
        /// Servicio de login para el servidor Socrates
        /// </summary>
        public string login_serviceName_socrates = "";

        /// <summary>
        /// Servicio de sessionBegin para el servidor Socrates
        /// </summary>
        public string begin_serviceName_socrates = "";

        /// <summary>
        /// Servicio de sessionEnd para el servidor Socrates
        /// </summary>
        public string end_serviceName_socrates = "";

        /// <summary>
        /// Servicio de telemetria para el servidor Socrates
        /// </summary>
        public string telemetry_serviceName_socrates = "";

        /// <summary>
        /// Servicio de infracciones para el servidor Socrates
        /// </summary>
        public string productInfractions_serviceName_socrates = "";

        /// <summary>
        /// Servicio de availableProductsVersion para el servidor Socrates
        /// </summary>
        public string downloadManager_serviceName_socrates = "";

        /// <summary>
        /// Servicio de VehicleData para el servidor Socrates
        /// </summary>
        public string vehicleData_serviceName_socrates = "";

        /*
         * FTP archivos de configuración
         */

        /// <summary>
        /// Directorio de descarga de actualizaciones
        /// </summary>
        public string FTP_dir = "";

        /// <summary>
        /// Host en el que reside el servidor de descarga de actualizaciones
        /// </summary>
        public string FTP_host = "";

        /// <summary>
        /// Usuario de acceso al servidor de descarga de actualizaciones
        /// </summary>
        public string FTP_user = "";

        /// <summary>
        /// Contraseña de acceso al servidor de descarga de actualizaciones
        /// </summary>
        public string FTP_pass = "";

        /// <summary>
        /// Tipo de conexión FTP
        /// </summary>
        public string FTP_passive = "";

        /// <summary>
        /// Tipo de transferencia del servidor FTP de descarga de actualizaciones
        /// </summary>
        public string FTP_TransferType = "";

        /// <summary>
        /// Uso del método 'UseBinary' en el servidor FTP de descarga de actualizaciones
        /// </summary>
        public string FTP_UseBinary = "";

        /// <summary>
        /// Uso del método 'KeepAlive' en el servidor FTP de descarga de actualizaciones
        /// </summary>
        public string FTP_KeepAlive = "";

        /* 
         * Versiones nuevas
         */

        /// <summary>
        /// Directorio de descarga de archivos de log
        /// </summary>
        public string sfmFTP_dir = "";

        /// <summary>
        /// Host del servido de descarga de logs
        /// </summary>
        public string sfmFTP_host = "";

        /// <summary>
        /// Usuario del servidor de descarga de logs
        /// </summary>
        public string sfmFTP_user = "";

        /// <summary>
        /// Contraseña del servidor de descarga de logs
        /// </summary>
        public string sfmFTP_pass = "";

        /// <summary>
        /// Tipo de conexión del servidor de descarga de logs
        /// </summary>
        public string sfmFTP_passive = "";

        /// <summary>
        /// Tipo de transferencia del servidor FTP de descarga de logs
        /// </summary>
        public string sfmFTP_TransferType = "";

        /// <summary>
        /// Uso del método 'UseBinary' en el servidor FTP de descarga de logs
        /// </summary>
        public string sfmFTP_UseBinary = "";

        /// <summary>
        /// Uso del método 'KeepAlive' en el servidor FTP de descarga de logs
        /// </summary>
        public string sfmFTP_KeepAlive = "";


        /// <summary>
        /// Dirección del endPoint de Socrates DK para la información de MC'S
        /// </summary>

        public string socratesDK_url = "http://socrates3.vendor.example/wsdk/index.php";

        /// <summary>
        /// Dirección del endPoint de Socrates DK para la información de MC'S forzado
        /// </summary>

        public string socratesDK_forced = "false";

        /// <summary>
        /// Ruta del archivo SQLite de la base de datos de Helios
        /// </summary>
        public string heliosDatabase = "";

        /// <summary>
        /// Constructor de la clase que lee la configuración desde los archivos @socrates.xml, @socrates-local.xml y @socratesLogs.xml
        /// </summary>
        /// <param name="softwareType">Tipo de software</param>
        /// 
        public socratesConfig(string softwareType)
        {
            // One try covers all three files. An exception in any of them (for example, a bad
            // number) stops loading at that point, so later keys and later files stay at their
            // defaults.
            try
            {
                // Leer el fichero de configuración de socrates.xml
                log.Info(logLoc, "[0] Cargando archivo de configuración socrates.xml...");
                if (File.Exists(pathXML))
                {
                    // configXML is reused for each file. Load replaces its whole content, so
                    // nothing carries over between files.
                    configXML.Load(pathXML);
                    // Every <config> element anywhere in the file is scanned, in document order.
                    XmlNodeList configNodes = configXML.GetElementsByTagName("config");
                    foreach (XmlNode configNode in configNodes)
                    {
                        foreach (XmlNode xmlnode in configNode.ChildNodes)
                        {
                            // In socrates.xml the first non-empty value wins. An empty element
                            // leaves the field "", so a later element with the same name can still
                            // fill it.
                            if (dataDir_principal == "" && xmlnode.Name == "dataDir")
                            {
                                dataDir_principal = xmlnode.InnerText;
                                dataDir_socrates = xmlnode.InnerText;
                            }
                            if (tm_folderPath == "" && xmlnode.Name == "TrainingManager_FolderPath")
                            {
                                tm_folderPath = xmlnode.InnerText;
                                tm_folderPath_socrates = xmlnode.InnerText;
                            }
                            if (endPoint_principal == "" && xmlnode.Name == "endPoint")
                            {
                                endPoint_principal = xmlnode.InnerText;
                                endPoint_socrates = xmlnode.InnerText;
                            }

                            // socDKURL and socDKforced take the last non-empty value. An empty
                            // element keeps the built-in default instead.
                            if (xmlnode.Name == "socDKURL")
                            {
                                if (xmlnode.InnerText != "")
                                {
                                    socratesDK_url = xmlnode.InnerText;
                                }
                            }

                            if (xmlnode.Name == "socDKforced")
                            {
                                if (xmlnode.InnerText != "")
                                {
                                    socratesDK_forced = xmlnode.InnerText;
                                }
                            }

                            // Convert.ToInt32 takes timeouts in milliseconds above 32767, such as
                            // 60000. An empty or non-numeric value throws and aborts the rest of
                            // the load.
                            if (timeout_principal == -1 && xmlnode.Name == "timeout")
                            {
                                // -1 is the "not read yet" sentinel, so a file value of -1 lets a
                                // later timeout element replace it.
                                timeout_principal = Convert.ToInt32(xmlnode.InnerText);
                                timeout_socrates = Convert.ToInt32(xmlnode.InnerText);
                            }

                            if (login_serviceName == "" && xmlnode.Name == "login_serviceName")
                            {
                                login_serviceName = xmlnode.InnerText;
                                login_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (begin_serviceName == "" && xmlnode.Name == "begin_serviceName")
                            {
                                begin_serviceName = xmlnode.InnerText;
                                begin_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (end_serviceName == "" && xmlnode.Name == "end_serviceName")
                            {
                                end_serviceName = xmlnode.InnerText;
                                end_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (telemetry_serviceName == "" && xmlnode.Name == "telemetry_serviceName")
                            {
                                telemetry_serviceName = xmlnode.InnerText;
                                telemetry_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (productInfractions_serviceName == "" && xmlnode.Name == "productInfractions_serviceName")
                            {
                                productInfractions_serviceName = xmlnode.InnerText;
                                productInfractions_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (downloadManager_serviceName == "" && xmlnode.Name == "downloadManager_serviceName")
                            {
                                downloadManager_serviceName = xmlnode.InnerText;
                                downloadManager_serviceName_socrates = xmlnode.InnerText;
                            }

                            if (vehicleData_serviceName == "" && xmlnode.Name == "vehicleData_serviceName")
                            {
                                vehicleData_serviceName = xmlnode.InnerText;
                                vehicleData_serviceName_socrates = xmlnode.InnerText;
                            }

                            if (heliosDatabase == "" && xmlnode.Name == "heliosDatabase")
                            {
                                heliosDatabase = xmlnode.InnerText;
                            }

                            if (FTP_dir == "" && xmlnode.Name == "FTP_dir")
                            {
                                FTP_dir = xmlnode.InnerText;
                            }
                            if (FTP_passive == "" && xmlnode.Name == "FTP_passive")
                            {
                                FTP_passive = xmlnode.InnerText;
                            }
                            if (FTP_host == "" && xmlnode.Name == "FTP_host")
                            {
                                FTP_host = xmlnode.InnerText;
                            }
                            if (FTP_user == "" && xmlnode.Name == "FTP_user")
                            {
                                FTP_user = xmlnode.InnerText;
                            }
                            if (FTP_pass == "" && xmlnode.Name == "FTP_pass")
                            {
                                FTP_pass = xmlnode.InnerText;
                            }
                            if (FTP_TransferType == "" && xmlnode.Name == "FTP_transferType")
                            {
                                FTP_TransferType = xmlnode.InnerText;
                            }
                            if (FTP_UseBinary == "" && xmlnode.Name == "FTP_useBinary")
                            {
                                FTP_UseBinary = xmlnode.InnerText;
                            }
                            if (FTP_KeepAlive == "" && xmlnode.Name == "FTP_keepAlive")
                            {
                                FTP_KeepAlive = xmlnode.InnerText;
                            }
                            // Unlike its neighbours, this has no first-wins guard: the last
                            // FTP_chunkSize element is kept.
                            if (xmlnode.Name == "FTP_chunkSize")
                            {
                                FTP_chukSize = int.Parse(xmlnode.InnerText);
                            }
                            // sendTelemetryType is 0 = off, 1 = sent inside the session end, 2 =
                            // sent separately after it. Values outside that range are stored as
                            // given.
                            if (sendTelemetryType == -1 && xmlnode.Name == "sendTelemetryType")
                            {
                                sendTelemetryType = Convert.ToInt32(xmlnode.InnerText);
                            }
                        }
                    }
                }
                else
                {
                    // A missing socrates.xml is logged, not thrown. Fields keep their defaults (""
                    // and -1) and the local file can still fill them.
                    log.Error(logLoc, "Error! Archivo de configuración no encontrado");

                }

                // Leer el fichero de configuración socrates-local.xml
                if(File.Exists(pathXML_local))
                {
                    log.Info(logLoc, "[0] Cargando archivo de configuración socrates-local.xml...");

                    // The local file overrides unconditionally, so the last occurrence wins, even
                    // when it is empty. For example, <endPoint/> blanks the endpoint that
                    // socrates.xml set.
                    configXML.Load(pathXML_local);
                    XmlNodeList configNodes = configXML.GetElementsByTagName("config");
                    foreach (XmlNode configNode in configNodes)
                    {
                        foreach (XmlNode xmlnode in configNode.ChildNodes)
                        {
                            // dataDir, socDKURL, socDKforced and the FTP binary and keep-alive
                            // flags are not read from the local file. Those values come only from
                            // socrates.xml or the defaults.
                            if (xmlnode.Name == "endPoint")
                            {
                                endPoint_principal = xmlnode.InnerText;
                                endPoint_socrates = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "TrainingManager_FolderPath")
                            {
                                tm_folderPath = xmlnode.InnerText;
                                tm_folderPath_socrates = xmlnode.InnerText;
                            }

                            if (xmlnode.Name == "timeout")
                            {
                                timeout_principal = Convert.ToInt32(xmlnode.InnerText);
                                timeout_socrates = Convert.ToInt32(xmlnode.InnerText);
                            }

                            if (xmlnode.Name == "login_serviceName")
                            {
                                login_serviceName = xmlnode.InnerText;
                                login_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "begin_serviceName")
                            {
                                begin_serviceName = xmlnode.InnerText;
                                begin_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "end_serviceName")
                            {
                                end_serviceName = xmlnode.InnerText;
                                end_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "telemetry_serviceName")
                            {
                                telemetry_serviceName = xmlnode.InnerText;
                                telemetry_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "productInfractions_serviceName")
                            {
                                productInfractions_serviceName = xmlnode.InnerText;
                                productInfractions_serviceName_socrates = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "downloadManager_serviceName")
                            {
                                downloadManager_serviceName = xmlnode.InnerText;
                                downloadManager_serviceName_socrates = xmlnode.InnerText;
                            }

                            if (xmlnode.Name == "vehicleData_serviceName")
                            {
                                vehicleData_serviceName = xmlnode.InnerText;
                                vehicleData_serviceName_socrates = xmlnode.InnerText;
                            }

                            if (xmlnode.Name == "FTP_dir")
                            {
                                FTP_dir = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "FTP_passive")
                            {
                                FTP_passive = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "FTP_host")
                            {
                                FTP_host = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "FTP_user")
                            {
                                FTP_user = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "FTP_pass")
                            {
                                FTP_pass = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "FTP_transferType")
                            {
                                FTP_TransferType = xmlnode.InnerText;
                            }
                            // This overrides the socrates.xml value. sessionEnd may still override
                            // it again from the cache.
                            if (xmlnode.Name == "sendTelemetryType")
                            {
                                sendTelemetryType = Convert.ToInt32(xmlnode.InnerText);
                            }
                        }
                    }
                }

                log.Info(logLoc, "[1] Cargando archivo de configuración socratesLogs.xml...");

                // The logs file fills only the sfmFTP_* fields and does not touch the endpoint or
                // service settings.
                if (File.Exists(pathXMLLogs))
                {
                    configXML.Load(pathXMLLogs);
                    XmlNodeList configNodes = configXML.GetElementsByTagName("config");
                    foreach (XmlNode configNode in configNodes)
                    {
                        foreach (XmlNode xmlnode in configNode.ChildNodes)
                        {

                            // Same first-non-empty-wins rule as socrates.xml. Only
                            // sfmFTP_chunkSize takes the last value.
                            if (sfmFTP_dir == "" && xmlnode.Name == "sfmFTP_dir")
                            {
                                sfmFTP_dir = xmlnode.InnerText;
                            }
                            if (sfmFTP_passive == "" && xmlnode.Name == "sfmFTP_passive")
                            {
                                sfmFTP_passive = xmlnode.InnerText;
                            }
                            if (sfmFTP_host == "" && xmlnode.Name == "sfmFTP_host")
                            {
                                sfmFTP_host = xmlnode.InnerText;
                            }
                            if (sfmFTP_user == "" && xmlnode.Name == "sfmFTP_user")
                            {
                                sfmFTP_user = xmlnode.InnerText;
                            }
                            if (sfmFTP_pass == "" && xmlnode.Name == "sfmFTP_pass")
                            {
                                sfmFTP_pass = xmlnode.InnerText;
                            }
                            if (sfmFTP_TransferType == "" && xmlnode.Name == "sfmFTP_transferType")
                            {
                                sfmFTP_TransferType = xmlnode.InnerText;
                            }
                            if (sfmFTP_UseBinary == "" && xmlnode.Name == "sfmFTP_useBinary")
                            {
                                sfmFTP_UseBinary = xmlnode.InnerText;
                            }
                            if (sfmFTP_KeepAlive == "" && xmlnode.Name == "sfmFTP_keepAlive")
                            {
                                sfmFTP_KeepAlive = xmlnode.InnerText;
                            }
                            if (xmlnode.Name == "sfmFTP_chunkSize")
                            {
                                sfmFTP_chunkSize = int.Parse(xmlnode.InnerText);
                            }
                        }
                    }
                    
                }
                else
                {
                    log.Error(logLoc, "Error! Archivo de configuración de logs no encontrado");
                }


            }
            catch (Exception ex)
            {
                // Only the message is logged. The partly filled object is still returned to the
                // caller, with no error signalled.
                log.Error(logLoc, "Error al realizar la carga de la configuración: " + ex.Message);
            }


        }
    }
}
