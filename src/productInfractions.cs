/*
 * Fetches the infraction list for a product from a SOAP service and keeps a local copy as a
 * fallback. processProductInfractions turns the request into a SOAP message with
 * product_infractionsRequest.xsl and sends it. It saves a successful raw reply to
 * savedProductInfractions.xml and, on any exception in the exchange, substitutes that saved copy.
 * Whatever response results, error replies included, then goes through
 * product_infractionsResponse.xsl before being returned. Error replies carry 503 (request
 * transform), 504 (no server and no saved copy), 506 (save failed) and 535 (response transform).
 */
using System;
using System.IO;
using System.Xml.Serialization;

using SMKCOM;

namespace TelviRel
{
	class productInfractions
	{
		private readonly string logLoc = "socratesSOAP.productInfractions";
		private readonly SMKCOM.LOG log = new SMKCOM.LOG();
		private System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();
		private localDatabase db = new localDatabase();
		private readonly SMKCOM.database database = new database();
		private socratesConfig config;
		/// <summary>
		/// The configuration supplies the XSLT folder, service name, endpoint and timeout, so it
		/// must be non-null before processProductInfractions runs.
		/// </summary>
		public productInfractions(socratesConfig configuration)
		{
			config = configuration;
		}
		public string processProductInfractions(string request)
		{
			string response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><PRODUCT_INFRACTIONS_RESPONSE></PRODUCT_INFRACTIONS_RESPONSE>";
			string returnCode = "";
			string returnMessage = "";

            int swType = Convert.ToInt16(SMKCOM.XML.getElement(request, "SW_TYPE"));
			string productModel = SMKCOM.XML.getElement(request, "PRODUCT_MODEL");
			string country = SMKCOM.XML.getElement(request, "COUNTRY");
			string language = SMKCOM.XML.getElement(request, "LANGUAGE");
			log.Info(logLoc, "Request TM, Product Model: " + productModel);
			log.Info(logLoc, "Request TM, Country: " + country);
			log.Info(logLoc, "Request TM, Language: " + language);

			string socratesSoapMsg = string.Empty;

			try{
				string xslt = config.dataDir_principal + @"\product_infractionsRequest.xsl";
				socratesSoapMsg = SMKCOM.XML.buildSOAPMessage(request, xslt, "utf-8");
				log.Info(logLoc, "Parseado toSOAP realizado");
			} catch (Exception exp){
				log.Error(logLoc, "Error al parsear el archivo request: " + exp.Message);
				response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><PRODUCT_INFRACTIONS_RESPONSE><RETURN_CODE>503</RETURN_CODE><RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE></PRODUCT_INFRACTIONS_RESPONSE>";
				// Sin mensaje SOAP no se envía nada al servidor y se devuelve el 503
				return response;
			}

			// Any exception thrown anywhere in this block is handled as a connection problem and
			// leads to the saved-file fallback below.
			try{
				log.Info(logLoc, "Enviando request al servidor...: " + socratesSoapMsg);
				stopW.Reset();
				stopW.Start();
				response = SMKCOM.SOAP.performSOAPOperation(socratesSoapMsg, config.productInfractions_serviceName_socrates, config.endPoint_socrates, config.timeout_socrates);
				stopW.Stop();
				log.Info(logLoc, "Respuesta del servidor: " + response);
				log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
				
				returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
				returnMessage = SMKCOM.XML.getElement(response, "RETURN_MESSAGE");

				log.Info(logLoc, "Se leen los datos recibidos del servidor");
				log.Info(logLoc, "Return Code: " + returnCode);
				log.Info(logLoc, "Return Message: " + returnMessage);

				// Only a reply whose RETURN_CODE is exactly "0" is cached; other codes pass on
				// without touching the saved copy.
				if (returnCode == "0")
				{
					try{
						log.Info(logLoc, "Se guarda la respuesta en disco");
						File.WriteAllText(Directory.GetCurrentDirectory() + @"\Data\Socrates\savedProductInfractions.xml", response);
					} catch (Exception exp) {
						log.Error(logLoc, "Error al guardar el archivo de infracciones: " + exp.Message);
						// The 506 reply replaces the server data even though the server answered
						// with code 0.
						response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><PRODUCT_INFRACTIONS_RESPONSE><RETURN_CODE>506</RETURN_CODE><RETURN_MESSAGE>Error al guardar el archivo de infracciones</RETURN_MESSAGE></PRODUCT_INFRACTIONS_RESPONSE>";
					}
				}
			} catch (Exception exp) {
				log.Error(logLoc, "Problema al conectar con el servidor: " + exp.Message);
				try{
					log.Info(logLoc, "Se lee la información del archivo de infracciones local");
					// The saved copy is the raw server reply, so it goes through the same response
					// transform as a live reply.
					response = File.ReadAllText(Directory.GetCurrentDirectory() + @"\Data\Socrates\savedProductInfractions.xml");
				} catch (Exception readExp){
					log.Error(logLoc, "Error al leer el archivo de infracciones local: " + readExp.Message);
					response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><PRODUCT_INFRACTIONS_RESPONSE><RETURN_CODE>504</RETURN_CODE><RETURN_MESSAGE>Problema conexión con el servidor</RETURN_MESSAGE></PRODUCT_INFRACTIONS_RESPONSE>";
				}
			}

			try{
				string xslt = config.dataDir_principal + @"\product_infractionsResponse.xsl";
				// The error XML built above also passes through this transform, so the response
				// XSLT must accept those hand-made documents; if it throws, everything is replaced
				// by 535.
				response = SMKCOM.XML.buildSOAPMessage(response, xslt, "utf-8");
				log.Info(logLoc, "Parseado fromSOAP realizado");
			} catch (Exception exp){
				log.Error(logLoc, "Error al parsear el archivo response: " + exp.Message);
				response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><PRODUCT_INFRACTIONS_RESPONSE><RETURN_CODE>535</RETURN_CODE><RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE></PRODUCT_INFRACTIONS_RESPONSE>";
			}

			log.Data(logLoc, "Respuesta: " + response);
			return response;
		}
	}

}
