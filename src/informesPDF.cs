/*
 * Builds a session report PDF from a request XML string. It loads the localization table for the
 * product model and language, then writes a logo, a header with begin and end times, student and
 * instructor, and a table of the current session configuration read from the local database. It
 * adds a table of product statistics picked from the request and a timeline of events and
 * infractions, then copies the finished file to the report folders. getLocale passes every label
 * and value through the localization table and falls back to the raw key, so a missing
 * localization file still yields a report with untranslated keys. getProductStats, checkAddEvents
 * and checkAddInfractions each read the same per-model informeProducto XML to decide which
 * statistics and timeline sections appear.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Diagnostics;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.html;

using Mono.Data.Sqlite;
using SMKCOM;

namespace TelviRel
{
	class informesPDF
	{
		private readonly string logLoc = "socratesSOAP.informesPDF";
		private readonly SMKCOM.LOG log = new SMKCOM.LOG();
        private System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();
        private readonly SMKCOM.database database = new SMKCOM.database();
        private localDatabase db = new localDatabase();

        private csCache cache = new TelviRel.csCache();

        private socratesConfig config;
        private int sendTelemetryType = -1;

        private readonly SMKCOM.XML xml = new SMKCOM.XML();

        /// <summary>
        /// request must be well-formed XML, because the timeline step loads it into an XmlDocument;
        /// the header, statistics and timeline all take their values from it.
        /// </summary>
        public void generateInforme(string productModel, string language, string request, string response)
        {
			log.Info(logLoc, "Generando informe en PDF para " + productModel + " con localización " + language);

			string flLoc = ".\\Data\\Socrates\\localization_" + productModel + "_" + language + ".xml";
			log.Info(logLoc, "Cargando archivo de localización: " + flLoc);
			loadLocalization locale = new loadLocalization(flLoc);
			// getLocalizations returns null when the file is absent; getLocale then fails on every
			// lookup and returns the key itself, so labels appear untranslated rather than
			// stopping the report.
			Dictionary<string, string> locales = locale.getLocalizations();

            string date_inf = DateTime.Now.ToString("yyMMddHHmmss");

            string sessionStudent = SMKCOM.XML.getElement(request, "STUDENT_CPF");
            string sessionInstructor = SMKCOM.XML.getElement(request, "INSTRUCTOR_CPF");
            string sessionBeginTime = SMKCOM.XML.getElement(request, "BEGIN_TIME");
            string sessionEndTime = SMKCOM.XML.getElement(request, "END_TIME");

            Document doc = new Document(PageSize.LETTER);
            // Each character invalid in a file name becomes a separator, so a student value
            // "123/45" gives "123_45", then "_", the yyMMddHHmmss stamp and ".pdf"; a null student
            // gives a name that starts with "_".
            string archiv = string.Join("_", (sessionStudent ?? string.Empty).Split(Path.GetInvalidFileNameChars())) + "_" + date_inf + ".pdf";
			// The PDF is first written under Temp in the working directory; the copies to the
			// report folders are made only after the document is closed.
			string path = Directory.GetCurrentDirectory() + @"\Temp\";
			string filename = path + archiv;

            // FileMode.Create truncates any existing file with the same name.
            PdfWriter writer = PdfWriter.GetInstance(doc, new FileStream(filename, FileMode.Create));

			doc.AddTitle(getLocale(locales, "informeSesionTitleMetadata"));
			doc.AddCreator("Fenbeto");
            
			doc.Open();

            Font stile = new Font(Font.FontFamily.HELVETICA, 8, Font.BOLD, BaseColor.BLACK);
            Font normal = new Font(Font.FontFamily.HELVETICA, 8, Font.NORMAL, BaseColor.BLACK);

			BaseColor grayBackGroundColor = WebColors.GetRGBColor("#B6C0C5");
			
			try{
				// The logo path comes from the localization key informeSesionLogo appended to the
				// working directory, so each language file can point to its own image.
				iTextSharp.text.Image cabecera = iTextSharp.text.Image.GetInstance(Directory.GetCurrentDirectory() + getLocale(locales, "informeSesionLogo"));
				// On a LETTER page (612 by 792 points, origin at bottom left) this puts the logo
				// near the top-left corner, stretched to exactly 124 by 30 points whatever its
				// aspect ratio.
				cabecera.SetAbsolutePosition(35, 750);
				cabecera.ScaleAbsoluteHeight(30);
				cabecera.ScaleAbsoluteWidth(124);
				doc.Add(cabecera);
			}catch (Exception error){
			    // Sin logo el informe sigue: el documento queda abierto para el resto del contenido
			    log.Error(logLoc, "Error x01 al genera el informe en PDF: " + error.Message);
			}

			Font h1 = new Font(Font.FontFamily.HELVETICA, 10, Font.UNDERLINE, BaseColor.BLACK);
			// The absolutely positioned logo takes no space in the text flow, so these blank lines
			// push the title down below it.
			doc.Add(iTextSharp.text.Chunk.NEWLINE);
			doc.Add(iTextSharp.text.Chunk.NEWLINE);
			doc.Add(new Paragraph(getLocale(locales, "informeSesionTitle"), h1));
			doc.Add(iTextSharp.text.Chunk.NEWLINE);

			// Labels and values go into two separate four-column tables of equal width, so the
			// columns line up as a header row over a value row.
			PdfPTable table1 = new PdfPTable(4);
			table1.WidthPercentage = 100;
			
			PdfPCell iniDate = new PdfPCell(new Phrase(getLocale(locales, "lcFechaInicio"), stile));
			// BorderWidth 0 with BorderWidthBottom 0.75 leaves only a thin rule under each gray
			// header cell.
			iniDate.BorderWidth = 0;
			iniDate.BorderWidthBottom = 0.75f;
			iniDate.BackgroundColor = grayBackGroundColor;

			PdfPCell finDate = new PdfPCell(new Phrase(getLocale(locales, "lcFechaFin"), stile));
			finDate.BorderWidth = 0;
			finDate.BorderWidthBottom = 0.75f;
			finDate.BackgroundColor = grayBackGroundColor;

			PdfPCell studCell = new PdfPCell(new Phrase(getLocale(locales, "lcAlumno"), stile));
			studCell.BorderWidth = 0;
			studCell.BorderWidthBottom = 0.75f;
			studCell.BackgroundColor = grayBackGroundColor;

			PdfPCell instCell = new PdfPCell(new Phrase(getLocale(locales, "lcInstructor"), stile));
			instCell.BorderWidth = 0;
			instCell.BorderWidthBottom = 0.75f;
			instCell.BackgroundColor = grayBackGroundColor;

			table1.AddCell(iniDate);
			table1.AddCell(finDate);
			table1.AddCell(studCell);
			table1.AddCell(instCell);
			
			doc.Add(table1);

			PdfPTable table12 = new PdfPTable(4);
			table12.WidthPercentage = 100;

			PdfPCell iniDate2 = new PdfPCell(new Phrase(sessionBeginTime, normal));
			PdfPCell finDate2 = new PdfPCell(new Phrase(sessionEndTime, normal));
			PdfPCell studCell2 = new PdfPCell(new Phrase(sessionStudent, normal));
			PdfPCell instCell2 = new PdfPCell(new Phrase(sessionInstructor, normal));

			table12.AddCell(iniDate2);
			table12.AddCell(finDate2);
			table12.AddCell(studCell2);
			table12.AddCell(instCell2);

			doc.Add(table12);
            
            doc.Add(iTextSharp.text.Chunk.NEWLINE);
            doc.Add(new Paragraph(getLocale(locales, "titleConfiguracionSesion"), h1));
            doc.Add(iTextSharp.text.Chunk.NEWLINE);

			database.connectDatabase();
			SqliteDataReader configurationDB = db.getCurrentSessionConfiguration();
			PdfPTable table2 = new PdfPTable(2);
			table2.WidthPercentage = 100;
			while (configurationDB.Read()){
				// Column 0 is used as the setting name and column 1 as its value; both pass
				// through getLocale, so stored codes can be shown as localized text.
				String localVar = System.Convert.ToString(configurationDB[0]);
				localVar = getLocale(locales, localVar);
				String localValue = System.Convert.ToString(configurationDB[1]);
				localValue = getLocale(locales, localValue);
				// The test runs on the translated value: a row is left out only when its value,
				// after translation, is exactly "false".
				if (localValue != "false"){
					log.Info(logLoc, "Añadiendo variable " + localVar + " con valor " + localValue);			
					PdfPCell cell1 = new PdfPCell(new Phrase(localVar, stile));
					PdfPCell cell2 = new PdfPCell(new Phrase(localValue, normal));
					table2.AddCell(cell1);
					table2.AddCell(cell2);
				}
			}
			doc.Add(table2);
			configurationDB.Close();
			database.closeDatabase();

			// Keyed by label, so a label listed twice in the product file yields a single row.
			Dictionary<string, string> statsProduct = new Dictionary<string, string>();
			// Each label is an element name looked up in the request; a result of "false" is
			// skipped and every other result is treated as a number or "Infinito".
			List<string> statsLabel = this.getProductStats(productModel);
			for(int i = 0; i < statsLabel.Count; i++){
				String stat = SMKCOM.XML.getElement(request, statsLabel[i]);
				if (stat != "false"){
					log.Info(logLoc, "Añadiendo variable " + statsLabel[i] + " con valor " + stat);
					// Infinito is kept as text because double.Parse would reject it; it still goes
					// through getLocale below like every value.
					if (stat == "Infinito"){
						statsProduct[statsLabel[i]] = "Infinito";
					} else {
						// A comma separator is turned into a dot before an invariant parse, then
						// rounded to at most two decimals with no trailing zeros: "3,14159" gives
						// 3.14 and "7,50" gives 7.5. ToString uses the current culture, so the
						// shown separator follows the machine settings. Any other non-numeric text
						// throws FormatException out of generateInforme.
						double num = double.Parse(stat.Replace(",", "."), CultureInfo.InvariantCulture);
						statsProduct[statsLabel[i]] = num.ToString("0.##");
					}
				}
			}
            doc.Add(iTextSharp.text.Chunk.NEWLINE);
            doc.Add(new Paragraph(getLocale(locales, "titleEstadisticas"), h1));
            doc.Add(iTextSharp.text.Chunk.NEWLINE);

			PdfPTable table5 = new PdfPTable(2);
			table5.WidthPercentage = 100;
			foreach (KeyValuePair<string,string> var in statsProduct){
				string localStat = getLocale(locales, var.Key);
				// Values are localized too, so Infinito or a numeric string is replaced by display
				// text when the localization file has that key and shown unchanged otherwise.
				string localVal = getLocale(locales, var.Value);
				PdfPCell cell1 = new PdfPCell(new Phrase(localStat, stile));
				PdfPCell cell2 = new PdfPCell(new Phrase(localVal, normal));
				table5.AddCell(cell1);
				table5.AddCell(cell2);
			}
			doc.Add(table5);

			doc.Add(iTextSharp.text.Chunk.NEWLINE);
            doc.Add(new Paragraph(getLocale(locales, "titleTimeline"), h1));
            doc.Add(iTextSharp.text.Chunk.NEWLINE);

			PdfPTable table3 = new PdfPTable(3);
			table3.WidthPercentage = 100;
			// With WidthPercentage 100 these numbers act as proportions, 70:30:400, giving narrow
			// type and time columns and a wide body column.
			table3.SetTotalWidth(new float[] { 70, 30, 400 });
			XmlDocument xDocument = new XmlDocument();
			xDocument.LoadXml(request);

			// Both timeline sections are opt-in per product: each is added only when the product
			// file says exactly "true", and both feed the same table3, events first, then
			// infractions.
			String checkAddEvents = this.checkAddEvents(productModel);
			if (checkAddEvents == "true"){
				if (xml.nodeExists(request, "//EXERCISE_RESULT/EVENTS")){
					log.Info(logLoc, "Existe el nodo de Eventos");
					// GetElementsByTagName matches EVENT elements anywhere in the request, not
					// only under EXERCISE_RESULT/EVENTS; the nodeExists check only decides whether
					// to look.
					XmlNodeList eventoDB = xDocument.GetElementsByTagName("EVENT");
					foreach (XmlNode miembro in eventoDB){
						string eventTime = miembro.SelectSingleNode("./EVENT_TIME").InnerText;
						string eventBody = miembro.SelectSingleNode("./EVENT_BODY").InnerText;
						// Rows whose body is "Initial Event" or whose EVENT_ID is "026" or "100"
						// are left out; every EVENT needs EVENT_TIME, EVENT_BODY and EVENT_ID
						// children, since InnerText on a missing node throws.
						if (eventBody != "Initial Event" && miembro.SelectSingleNode("./EVENT_ID").InnerText != "026" && miembro.SelectSingleNode("./EVENT_ID").InnerText != "100"){
							var cell31 = new PdfPCell(new Phrase(getLocale(locales, "lcEvento"), stile));
							var cell32 = new PdfPCell(new Phrase(eventTime, normal));
							var cell33 = new PdfPCell(new Phrase(eventBody, normal));
							table3.AddCell(cell31);
							table3.AddCell(cell32);
							table3.AddCell(cell33);
						}
					}
				}
			}


			String checkAddInfractions = this.checkAddInfractions(productModel);
			if (checkAddInfractions == "true"){
				if (xml.nodeExists(request, "//EXERCISE_RESULT/INFRACTION_ERRORS")){
					log.Info(logLoc, "Existe el nodo de Infraciones");
					XmlNodeList eventoDB2 = xDocument.GetElementsByTagName("INFRACTION_ERROR");
					foreach (XmlNode miembro2 in eventoDB2){
                        try{
                            // Each entry is tried first as a driving error: if DRIVING_ERROR_TIME
                            // or DRIVING_ERROR_BODY is absent, SelectSingleNode returns null and
                            // reading InnerText throws, so the catch re-reads it as an infraction
                            // under the lcInfraccion label. All reads come before any AddCell, so
                            // a failed attempt never leaves a partial row.
                            int drivingErrorTimeLength = miembro2.SelectSingleNode("./DRIVING_ERROR_TIME").InnerText.Length;

                            string eventTime = miembro2.SelectSingleNode("./DRIVING_ERROR_TIME").InnerText;
						    string eventBody = miembro2.SelectSingleNode("./DRIVING_ERROR_BODY").InnerText;
						    var cell31 = new PdfPCell(new Phrase(getLocale(locales, "lcErrorConduccion"), stile));
						    var cell32 = new PdfPCell(new Phrase(eventTime, normal));
						    var cell33 = new PdfPCell(new Phrase(eventBody, normal));
						    table3.AddCell(cell31);
						    table3.AddCell(cell32);
						    table3.AddCell(cell33);

                        }catch (Exception) {
                            // Entries must carry either the DRIVING_ERROR pair or the
                            // INFRACTION_ERROR pair; with neither, this read throws out of
                            // generateInforme.
                            string eventTime = miembro2.SelectSingleNode("./INFRACTION_ERROR_TIME").InnerText;
                            string eventBody = miembro2.SelectSingleNode("./INFRACTION_ERROR_BODY").InnerText;
                            var cell31 = new PdfPCell(new Phrase(getLocale(locales, "lcInfraccion"), stile));
                            var cell32 = new PdfPCell(new Phrase(eventTime, normal));
                            var cell33 = new PdfPCell(new Phrase(eventBody, normal));
                            table3.AddCell(cell31);
                            table3.AddCell(cell32);
                            table3.AddCell(cell33);
                        }						
					}
				}
			}

			doc.Add(table3);
            // Closing the document before copying makes the copies hold the complete PDF.
            doc.Close();
            writer.Close();

            if (!Directory.Exists(@"C:\Telemetry\Informes")){
                Directory.CreateDirectory(@"C:\Telemetry\Informes");
            }
            // File.Copy without overwrite throws if a report with the same name already exists in
            // the target folder.
            File.Copy(filename, @"C:\Telemetry\Informes\" + archiv);

			// The second copy is made only when an E: drive is present.
			if (Directory.Exists(@"E:\")){
				if (!Directory.Exists(@"E:\InformesPDF")){
					Directory.CreateDirectory(@"E:\InformesPDF");
				}
				File.Copy(filename, @"E:\InformesPDF\" + archiv);
			}
		}

		/// <summary>
		/// A missing key throws KeyNotFoundException and a null dictionary throws
		/// NullReferenceException; both are caught, logged and answered with the key itself, so a
		/// non-null key always gets a non-null string back.
		/// </summary>
		public string getLocale(Dictionary<string, string> locales, string var)
		{
            string language = "";
			try{
				language = locales[var];
			} catch (Exception ex)  {
				log.Error(logLoc, "Error al obtener la localización " + var + " del archivo de localizaciones: " + ex.Message);
				language = var;
			}
			return language;
		}

		/// <summary>
		/// Returns the text of each Informe/Stats/Stat node in document order; when the product
		/// file is absent it logs and returns an empty list, so the statistics table has no rows.
		/// </summary>
		public List<String> getProductStats(String producto){
			List<String> statsActive = new List<String>();
			String fileString = ".\\Data\\Socrates\\informeProducto_" + producto + ".xml";
			if (File.Exists(fileString)){
				XmlDocument document = new XmlDocument();
                document.Load(fileString);
                XmlNodeList statsElement = document.SelectNodes("Informe/Stats/Stat");

				foreach (XmlNode element in statsElement)
				{
					statsActive.Add(element.InnerText);             
				}
			} else {
				log.Error(logLoc, "El archivo informeProducto_" + producto + ".xml no existe");
			}

			return statsActive;
		}

		/// <summary>
		/// Defaults to "false"; if ParseEvents appears more than once the last one wins, and the
		/// caller acts only on exactly "true", so "True" or " true " leaves events out.
		/// </summary>
		public String checkAddEvents(String producto){
			String addEvents = "false";
			String fileString = ".\\Data\\Socrates\\informeProducto_" + producto + ".xml";
			if (File.Exists(fileString)){
				XmlDocument document = new XmlDocument();
                document.Load(fileString);
                XmlNodeList statsElement = document.SelectNodes("Informe/Timeline/ParseEvents");

				foreach (XmlNode element in statsElement)
				{
					addEvents = element.InnerText;             
				}
			} else {
				log.Error(logLoc, "El archivo informeProducto_" + producto + ".xml no existe");
			}

			return addEvents;
		}

		/// <summary>
		/// Same rules as checkAddEvents for Informe/Timeline/ParseInfractions; each call reloads
		/// the product file from disk.
		/// </summary>
		public String checkAddInfractions(String producto){
			String addInfractions = "false";
			String fileString = ".\\Data\\Socrates\\informeProducto_" + producto + ".xml";
			if (File.Exists(fileString)){
				XmlDocument document = new XmlDocument();
                document.Load(fileString);
                XmlNodeList statsElement = document.SelectNodes("Informe/Timeline/ParseInfractions");

				foreach (XmlNode element in statsElement)
				{
					addInfractions = element.InnerText;             
				}
			} else {
				log.Error(logLoc, "El archivo informeProducto_" + producto + ".xml no existe");
			}

			return addInfractions;
		}

	}
}
