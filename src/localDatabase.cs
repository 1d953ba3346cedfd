/*
 * Keeps a local SQLite store for a login, the training plan, exercise settings and simulator
 * sessions, and sends pending sessions to remote SOAP endpoints when it can. Login data flows in
 * through insertLoginInfo, which saveLogin wraps. It flows back out through checkLoginData, which
 * adds stored credentials to a request, and checkLoginExists, which rebuilds a full login
 * response. Sessions move through a status column (0 to 4): createSessionLocal and endSessionLocal
 * set it, and sendSessionsLocal works through the rows one status at a time, deleting each row
 * once the server has what it needs. Only some methods open and close the connection themselves;
 * the rest run on a connection the caller already opened. The ...Socrates methods repeat the
 * session flow against the sessionsSocrates table and a second endpoint.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;

using Mono.Data.Sqlite;

namespace TelviRel
{
    public class localDatabase
    {
        /// <summary>
        /// Source tag passed to every log call. createSessionLocalSocrates, endSessionLocalSocrates
        /// and sendSessionsLocalSocrates overwrite it with "socratesSOAP.LocalDB[Socrates]", and
        /// nothing sets it back. After any of them runs, later log lines from any method on this
        /// instance carry that tag.
        /// </summary>
        private string logLoc = "socratesSOAP.LocalDB";
        private SMKCOM.LOG log = new SMKCOM.LOG();
        /// <summary>
        /// One stopwatch shared by every SOAP send in the class. Each send resets and starts it
        /// right before the call and stops it right after, so the logged Elapsed covers only that
        /// round trip. If a send throws, the watch keeps running until the next Reset.
        /// </summary>
        System.Diagnostics.Stopwatch stopW = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// This instance is used only for connectDatabase and closeDatabase; every query goes
        /// through static members of the same type (numRows, executeSelect, executeScalar,
        /// execQuery). saveLogin, SetsaveFreePracticeParams, SetsaveCurrentSessionParams and
        /// cleanSessionID open and close the connection around insertLoginInfo,
        /// saveFreePracticeParams, saveCurrentSessionParams and cleanSessionsDatabase, which do not
        /// connect on their own.
        /// </summary>
        SMKCOM.database database = new SMKCOM.database();
        /// <summary>
        /// Used only for nodeExists, which takes the raw XML string and an XPath. getElement and
        /// buildSOAPMessage are called as static members instead.
        /// </summary>
        SMKCOM.XML xml = new SMKCOM.XML();

        /// <summary>
        /// Assigned from the argument in checkLoginData and checkLoginExists; only checkLoginExists
        /// reads it, for dataDir_principal. sendSessionsLocal and sendSessionsLocalSocrates declare
        /// a local config from their own argument, which hides this field inside them.
        /// </summary>
        socratesConfig config;

        //Contenido de un literal de texto SQL, con las comillas simples duplicadas
        private static string sqlText(string value)
        {
            // Only single quotes are changed; the caller writes the surrounding quotes. Example:
            // O'Neil becomes O''Neil, which SQLite reads back as O'Neil inside '...'. A null value
            // becomes the empty literal.
            return value == null ? "" : value.Replace("'", "''");
        }

        //Valor numérico tal cual; cualquier otro valor se escribe como literal de texto
        private static string sqlInteger(string value)
        {
            long number;
            // Example: "42" is returned as 42 and "-7" as -7, both unquoted. "4a" becomes '4a' and
            // null becomes ''. long.TryParse with its default style also accepts surrounding
            // whitespace, so " 42" goes out unquoted as " 42". A number outside the long range
            // falls to the quoted branch.
            return long.TryParse(value, out number) ? value : "'" + sqlText(value) + "'";
        }

        /// <summary>
        /// Completes a login request with the credential fields stored at the last login, or
        /// answers with a RETURN_CODE 106 envelope when no session is stored. In both cases
        /// free_practice is emptied before returning. The connection opened here stays open across
        /// both branches and is closed once at the end.
        /// </summary>
        public string checkLoginData(socratesConfig configuration, string request)
        {
            string response = request;
            string sql = "";

            config = configuration;

            database.connectDatabase();

            sql = "select count(rowid) from login_info";
            // Any positive result from numRows on this count query is taken as an active stored
            // session. insertLoginInfo deletes login_info before inserting, so there is normally
            // at most one row.
            int num_rows = SMKCOM.database.numRows(sql);
            if (num_rows > 0)
            {
                log.Info(logLoc, "Hay una sesión activa, consultando información de base de datos");

                // Positions 0 to 8 read below follow this select list, not the table's column
                // order. Adding or moving a column here means changing every index in the loop.
                sql = "select student_fingerprint,alumn_bio,alumn_cpf,instructor_fingerprint,instructor_bio,instructor_cpf,alumn_email,alumn_cip,instructor_cip from login_info_data;";
                SqliteDataReader reader_data = SMKCOM.database.executeSelect(sql);
                // Each pass reparses the original request rather than the previous result. With
                // several rows, only the last row's values reach response. With no rows, response
                // stays the unchanged request even though a session was counted.
                while (reader_data.Read())
                {
                    log.Info(logLoc, "Completando el request con los datos de la sesión de la base de datos...");
                    string student_fingerprint = Convert.ToString(reader_data[0]);
                    string alumn_bio = Convert.ToString(reader_data[1]);
                    string alumn_cpf = Convert.ToString(reader_data[2]);
                    string instructor_fingerprint = Convert.ToString(reader_data[3]);
                    string instructor_bio = Convert.ToString(reader_data[4]);
                    string instructor_cpf = Convert.ToString(reader_data[5]);
                    string student_email = Convert.ToString(reader_data[6]);
                    string alumn_cip = Convert.ToString(reader_data[7]);
                    string instructor_cip = Convert.ToString(reader_data[8]);

                    //Convert the string to XmlDocument object
                    XmlDocument xmlDoc = new XmlDocument();
                    // A malformed request makes LoadXml throw an XmlException. Nothing in this
                    // method catches it, so it leaves before free_practice is cleared and before
                    // closeDatabase runs.
                    xmlDoc.LoadXml(request);

                    //Clone the node
                    //From the root find the relevant node and get its value
                    XmlNode node = xmlDoc.SelectSingleNode("LOGIN_REQUEST");

                    // SelectSingleNode with a bare name matches only a root element called
                    // LOGIN_REQUEST; any other root gives null, and the first AppendChild throws.
                    // Each new element goes to the end of the root, in this fixed order, as a deep
                    // clone that keeps its InnerText. The node created here never enters the
                    // document itself.
                    XmlNode student_fingerprint_node = xmlDoc.CreateNode(XmlNodeType.Element, "STUDENT_FINGERPRINT", null);
                    student_fingerprint_node.InnerText = student_fingerprint;
                    node.AppendChild(student_fingerprint_node.Clone());

                    // ALUMN_BIO and ALUMN_CPF are the names insertLoginInfo tries first, before
                    // STUDENT_BIO and STUDENT_CPF. A request completed here therefore reads back
                    // through the first lookup.
                    XmlNode alumn_bio_node = xmlDoc.CreateNode(XmlNodeType.Element, "ALUMN_BIO", null);
                    alumn_bio_node.InnerText = alumn_bio;
                    node.AppendChild(alumn_bio_node.Clone());

                    XmlNode alumn_cpf_node = xmlDoc.CreateNode(XmlNodeType.Element, "ALUMN_CPF", null);
                    alumn_cpf_node.InnerText = alumn_cpf;
                    node.AppendChild(alumn_cpf_node.Clone());

                    // The stored alumn_cip and alumn_email values go out as STUDENT_CIP and
                    // STUDENT_EMAIL. Those are the names insertLoginInfo reads from a request, so
                    // the values survive another save and load.
                    XmlNode alumn_cip_node = xmlDoc.CreateNode(XmlNodeType.Element, "STUDENT_CIP", null);
                    alumn_cip_node.InnerText = alumn_cip;
                    node.AppendChild(alumn_cip_node.Clone());

                    XmlNode student_email_node = xmlDoc.CreateNode(XmlNodeType.Element, "STUDENT_EMAIL", null);
                    student_email_node.InnerText = student_email;
                    node.AppendChild(student_email_node.Clone());

                    XmlNode instructor_fingerprint_node = xmlDoc.CreateNode(XmlNodeType.Element, "INSTRUCTOR_FINGERPRINT", null);
                    instructor_fingerprint_node.InnerText = instructor_fingerprint;
                    node.AppendChild(instructor_fingerprint_node.Clone());

                    XmlNode instructor_bio_node = xmlDoc.CreateNode(XmlNodeType.Element, "INSTRUCTOR_BIO", null);
                    instructor_bio_node.InnerText = instructor_bio;
                    node.AppendChild(instructor_bio_node.Clone());

                    XmlNode instructor_cpf_node = xmlDoc.CreateNode(XmlNodeType.Element, "INSTRUCTOR_CPF", null);
                    instructor_cpf_node.InnerText = instructor_cpf;
                    node.AppendChild(instructor_cpf_node.Clone());

                    XmlNode instructor_cip_node = xmlDoc.CreateNode(XmlNodeType.Element, "INSTRUCTOR_CIP", null);
                    instructor_cip_node.InnerText = instructor_cip;
                    node.AppendChild(instructor_cip_node.Clone());

                    // Every request completed from stored data gets the literal TRUE here,
                    // whatever the row holds. Requests that pass through this method unchanged get
                    // no INITIAL_LOGIN element.
                    XmlNode initial_login_node = xmlDoc.CreateNode(XmlNodeType.Element, "INITIAL_LOGIN", null);
                    initial_login_node.InnerText = "TRUE";
                    node.AppendChild(initial_login_node.Clone());

                    //Update the orginal xml request
                    response = xmlDoc.OuterXml;
                    log.Info(logLoc, "Insertados datos en el request: " + socratesSOAP.hideCredentials(response));
                }
            }
            else
            {
                // The incoming request is dropped on this branch. The answer is a complete
                // login5Response envelope carrying only RETURN_CODE 106 and a message, with no
                // profile data.
                response = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:fenbetoWSDL\">" +
                    "<SOAP-ENV:Body>" +
                    "<ns1:login5Response xmlns:ns1=\"http://tempuri.org\">" +
                    "<login5 xsi:type=\"tns:login_response4\">" +
                    "<RETURN_CODE xsi:type=\"xsd:int\">106</RETURN_CODE>" +
                    "<RETURN_MESSAGE xsi:type=\"xsd:string\">No hay sesión de usuario activa</RETURN_MESSAGE>" +
                    "</login5>" +
                    "</ns1:login5Response>" +
                    "</SOAP-ENV:Body>" +
                    "</SOAP-ENV:Envelope>";
            }

            database.connectDatabase(); //Connect to database
            // Runs on both branches, so free-practice values left by a previous login are gone
            // before the caller stores new ones.
            sql = "delete from free_practice;";
            if (SMKCOM.database.execQuery(sql))
            {
                log.Info(logLoc, "Borrada información de la practica libre previa");
            }
            else
            {
                log.Error(logLoc, "Error al borrar información de la practica libre previa");
            }
            database.closeDatabase();

            return response;
        }

        /// <summary>
        /// Replaces the whole vehicles table with the VEHICLE entries of an XML document. Returns
        /// true only when the combined delete-and-insert statement reports success. Parse errors, a
        /// missing VEHICLES node and short VEHICLE entries all return false.
        /// </summary>
        public bool saveVehicles(string vehicles)
        {
            bool resultado = false;
            string sql = "";
            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                xmlDoc.LoadXml(vehicles);
                // LoadXml runs first, so malformed input throws into the catch before nodeExists
                // is asked. When no VEHICLES node exists, the method returns false and leaves the
                // table as it was.
                if (xml.nodeExists(vehicles, "//VEHICLES"))
                {
                    // GetElementsByTagName returns VEHICLE elements anywhere in the document, not
                    // only under VEHICLES. Their children are read by position, without checking
                    // names. A VEHICLE with fewer than six children gets null from the indexer,
                    // the InnerText access throws, and the catch returns false before any
                    // connection is opened.
                    XmlNodeList vehiclesList = xmlDoc.GetElementsByTagName("VEHICLE");
                    foreach (XmlNode node in vehiclesList)
                    {
                        // Example:
                        // <VEHICLE><A>Van</A><B>120</B><C>6000</C><D>2000</D><E>4000</E><F>5500</F></VEHICLE>
                        // appends insert into vehicles (...) values
                        // ('Van','120','6000','2000','4000','5500'); and every value goes in as a
                        // quoted text literal. One statement is appended per vehicle, each ending
                        // in a semicolon, so they run as one batch.
                        if (node.ChildNodes[0].InnerText != null) sql += "insert into vehicles (vehicle, speed_max, rpm_max, rpm_green, rpm_yellow, rpm_red) values ('" + sqlText(node.ChildNodes[0].InnerText) + "'";
                        if (node.ChildNodes[1].InnerText != null) sql += ",'" + sqlText(node.ChildNodes[1].InnerText) + "'"; else sql += ",''";
                        if (node.ChildNodes[2].InnerText != null) sql += ",'" + sqlText(node.ChildNodes[2].InnerText) + "'"; else sql += ",''";
                        if (node.ChildNodes[3].InnerText != null) sql += ",'" + sqlText(node.ChildNodes[3].InnerText) + "'"; else sql += ",''";
                        if (node.ChildNodes[4].InnerText != null) sql += ",'" + sqlText(node.ChildNodes[4].InnerText) + "'"; else sql += ",''";
                        if (node.ChildNodes[5].InnerText != null) sql += ",'" + sqlText(node.ChildNodes[5].InnerText) + "');"; else sql += ",'');";
                    }

                    database.connectDatabase(); //Conectar a base de datos

                    // The delete is prepended so that one execQuery both empties the table and
                    // fills it again. If VEHICLES exists but holds no VEHICLE elements, sql is
                    // only the delete, the table ends empty, and the method still returns true.
                    sql = "delete from vehicles;" + sql;
                    if (SMKCOM.database.execQuery(sql))
                    {
                        log.Info(logLoc, "Vehiculos guardados en la base de datos");
                        resultado = true;
                    }

                    database.closeDatabase();
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Se ha producido un error la guardar los vehículos en la base de datos: " + ex.Message);
                resultado = false;
            }

            return resultado;
        }

        /// <summary>
        /// Rebuilds the login response from the stored session tables, so a session can continue
        /// without asking the server. Returns the XSL-transformed envelope, or a LOGIN_RESPONSE
        /// with code 210 if the transform throws. When no session is stored, it returns a
        /// LOGIN_RESPONSE with code 0, and "none" only if login_info is counted as non-empty but
        /// its select returns no row.
        /// </summary>
        public string checkLoginExists(socratesConfig configuration)
        {
            string result = "none";
            string sql = "";

            config = configuration;

            database.connectDatabase();

            sql = "select count(rowid) from login_info";
            int num_rows = SMKCOM.database.numRows(sql);
            if (num_rows > 0)
            {
                log.Info(logLoc, "Hay una sesión activa, consultando información de base de datos");

                // Positions 0 to 15 below follow this select list. scheduled_lectureID and
                // scheduled_unitID at 14 and 15 decide whether a SCHEDULED_EXERCISE block is
                // emitted.
                sql = "SELECT student_id, student_name, student_age, student_gender, student_postal_code, student_picture, instructor_id, instructor_name, instructor_picture, session_time,free_exercise_state,lecture_exercise_state,alcohol_test_state, auto_mode, scheduled_lectureID, scheduled_unitID FROM login_info";
                SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
                // result is assigned afresh, not appended, at the start of each row. With several
                // login_info rows, the last row's envelope is the one returned.
                while (reader.Read())
                {
                    log.Info(logLoc, "Construyendo XML de respuesta de la sesión activa...");
                    string student_id = Convert.ToString(reader[0]);
                    string student_name = Convert.ToString(reader[1]);
                    string student_age = Convert.ToString(reader[2]);
                    string student_gender = Convert.ToString(reader[3]);
                    string student_postal_code = Convert.ToString(reader[4]);
                    string student_picture = Convert.ToString(reader[5]);
                    string instructor_id = Convert.ToString(reader[6]);
                    string instructor_name = Convert.ToString(reader[7]);
                    string instructor_picture = Convert.ToString(reader[8]);
                    string session_time = Convert.ToString(reader[9]);
                    string freeEx_state = Convert.ToString(reader[10]);
                    string lecture_exercise_state = Convert.ToString(reader[11]);
                    string alcohol_test_state = Convert.ToString(reader[12]);
                    string auto_mode = Convert.ToString(reader[13]);
                    string scheduled_lecture = Convert.ToString(reader[14]);
                    string scheduled_unit = Convert.ToString(reader[15]);

                    // The opening part leaves LECTURE_EXERCISE open so that the lecture loop can
                    // append LECTURE elements inside it. It is closed after the loop, and the
                    // remaining elements follow in a fixed order.
                    result =
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:fenbetoWSDL\">" +
                        "<SOAP-ENV:Body>" +
                        "<ns1:login5Response xmlns:ns1=\"http://tempuri.org\">" +
                        "<login5 xsi:type=\"tns:login_response4\">" +
                        "<STUDENT_PROFILE xsi:type=\"tns:studentProfile\">" +
                        "<STUDENT_ID xsi:type=\"xsd:string\">" + student_id + "</STUDENT_ID>" +
                        "<STUDENT_NAME xsi:type=\"xsd:string\">" + student_name + "</STUDENT_NAME>" +
                        "<STUDENT_AGE xsi:type=\"xsd:int\">" + student_age + "</STUDENT_AGE>" +
                        "<STUDENT_GENDER xsi:type=\"xsd:int\">" + student_gender + "</STUDENT_GENDER>" +
                        "<STUDENT_POSTAL_CODE xsi:type=\"xsd:string\">" + student_postal_code + "</STUDENT_POSTAL_CODE>" +
                        "<STUDENT_PICTURE xsi:type=\"xsd:string\">" + student_picture + "</STUDENT_PICTURE>" +
                        "</STUDENT_PROFILE>" +
                        "<INSTRUCTOR_PROFILE xsi:type=\"tns:instructorProfile\">" +
                        "<INSTRUCTOR_ID xsi:type=\"xsd:string\">" + instructor_id + "</INSTRUCTOR_ID>" +
                        "<INSTRUCTOR_NAME xsi:type=\"xsd:string\">" + instructor_name + "</INSTRUCTOR_NAME>" +
                        "<INSTRUCTOR_PICTURE xsi:type=\"xsd:string\">" + instructor_picture + "</INSTRUCTOR_PICTURE>" +
                        "</INSTRUCTOR_PROFILE>" +
                        "<SESSION_TIME xsi:type=\"xsd:string\">" + session_time + "</SESSION_TIME>" +
                        "<FREE_EXERCISE xsi:type=\"tns:freeExerciseState\">" +
                        "<FREE_EXERCISE_STATE xsi:type=\"xsd:int\">" + freeEx_state + "</FREE_EXERCISE_STATE>" +
                        "</FREE_EXERCISE>" +
                        "<LECTURE_EXERCISE xsi:type=\"tns:lectureExercise\">" +
                        "<LECTURE_EXERCISE_STATE xsi:type=\"int\">" + lecture_exercise_state + "</LECTURE_EXERCISE_STATE>";

                    // All rows of login_info_lectures are taken, with no filter on student.
                    // Columns are read by position 0 to 8, and the markup lists state before id
                    // even though id is column 0.
                    sql = "SELECT * FROM login_info_lectures";
                    SqliteDataReader reader_lectures = SMKCOM.database.executeSelect(sql);
                    while (reader_lectures.Read())
                    {
                        string lectureId = Convert.ToString(reader_lectures[0]);
                        string lectureState = Convert.ToString(reader_lectures[1]);
                        string lectureCalification = Convert.ToString(reader_lectures[2]);
                        string lectureScore = Convert.ToString(reader_lectures[3]);
                        string lectureScoreMax = Convert.ToString(reader_lectures[4]);
                        string lectureStars = Convert.ToString(reader_lectures[5]);
                        string lectureObjectivesMax = Convert.ToString(reader_lectures[6]);
                        string lectureObjectives = Convert.ToString(reader_lectures[7]);
                        string lecture_hideResults = Convert.ToString(reader_lectures[8]);

                        // Example: lectureId "12" gives lecture_id=12, while "abc" gives
                        // lecture_id='abc'. The units reader opens before the LECTURE markup is
                        // written, and its rows are appended inside that still-open LECTURE, which
                        // is closed after the unit loop.
                        sql = "SELECT * FROM login_info_units where lecture_id=" + sqlInteger(lectureId);
                        SqliteDataReader reader_units = SMKCOM.database.executeSelect(sql);

                        result +=
                            "<LECTURE xsi:type=\"tns:lecture4\">" +
                            "<LECTURE_STATE xsi:type=\"xsd:int\">" + lectureState + "</LECTURE_STATE>" +
                            "<LECTURE_ID xsi:type=\"xsd:int\">" + lectureId + "</LECTURE_ID>" +
                            "<LECTURE_CALIFICATION xsi:type=\"xsd:int\">" + lectureCalification + "</LECTURE_CALIFICATION>" +
                            "<LECTURE_SCORE xsi:type=\"xsd:int\">" + lectureScore + "</LECTURE_SCORE>" +
                            "<LECTURE_STARS xsi:type=\"xsd:int\">" + lectureStars + "</LECTURE_STARS>" +
                            "<LECTURE_SCOREMAX xsi:type=\"xsd:int\">" + lectureScoreMax + "</LECTURE_SCOREMAX>" +
                            "<LECTURE_OBJECTIVES xsi:type=\"xsd:int\">" + lectureObjectives + "</LECTURE_OBJECTIVES>" +
                            "<LECTURE_OBJECTIVESMAX xsi:type=\"xsd:int\">" + lectureObjectivesMax + "</LECTURE_OBJECTIVESMAX>" +
                            "<HIDE_RESULTS xsi:type=\"xsd:boolean\">" + lecture_hideResults + "</HIDE_RESULTS>";
                        while (reader_units.Read())
                        {
                            // Unit columns are read from index 1 onward, and column 0 is never
                            // emitted. Positions 1 to 8 map to id, state, calification, score,
                            // scoremax, stars, objectivesmax and objectives.
                            string unitId = Convert.ToString(reader_units[1]);
                            string unitState = Convert.ToString(reader_units[2]);
                            string unitCalification = Convert.ToString(reader_units[3]);
                            string unitScore = Convert.ToString(reader_units[4]);
                            string unitScoreMax = Convert.ToString(reader_units[5]);
                            string unitStars = Convert.ToString(reader_units[6]);
                            string unitObjectivesMax = Convert.ToString(reader_units[7]);
                            string unitObjectives = Convert.ToString(reader_units[8]);
                            result +=
                                "<UNIT xsi:type=\"tns:unit\">" +
                                "<UNIT_STATE xsi:type=\"xsd:int\">" + unitState + "</UNIT_STATE>" +
                                "<UNIT_ID xsi:type=\"xsd:int\">" + unitId + "</UNIT_ID>" +
                                "<UNIT_CALIFICATION xsi:type=\"xsd:int\">" + unitCalification + "</UNIT_CALIFICATION>" +
                                "<UNIT_SCORE xsi:type=\"xsd:int\">" + unitScore + "</UNIT_SCORE>" +
                                "<UNIT_STARS xsi:type=\"xsd:int\">" + unitStars + "</UNIT_STARS>" +
                                "<UNIT_SCOREMAX xsi:type=\"xsd:int\">" + unitScoreMax + "</UNIT_SCOREMAX>" +
                                "<UNIT_OBJECTIVES xsi:type=\"xsd:int\">" + unitObjectives + "</UNIT_OBJECTIVES>" +
                                "<UNIT_OBJECTIVESMAX xsi:type=\"sd:int\">" + unitObjectivesMax + "</UNIT_OBJECTIVESMAX>" +
                                "</UNIT>";
                        }
                        result += "</LECTURE>";
                    }
                    result += "</LECTURE_EXERCISE>";

                    // A NULL column converts to "" through Convert.ToString, so NULL and empty
                    // both skip this block. insertLoginInfo writes '' into scheduled_lectureID and
                    // scheduled_unitID, so rows saved by it never produce SCHEDULED_EXERCISE here.
                    if (scheduled_lecture.Length > 0)
                    {
                        result += "<SCHEDULED_EXERCISE xsi:type=\"tns:scheduledExercise4\">" +
                                    "<LECTURE_CONFIG xsi:type=\"tns:lecture\">" +
                                        "<LECTURE_ID xsi:type=\"xsd:int\">" + scheduled_lecture + "</LECTURE_ID>";


                        if (scheduled_unit.Length > 0)
                        {
                            result += "<UNIT_ID xsi:type=\"xsd:int\">" + scheduled_unit + "</UNIT_ID>";

                        }
                        result +=
                                    "</LECTURE_CONFIG>" +
                                "</SCHEDULED_EXERCISE>";
                    }

                    // Closes every element still open, down to the Envelope, so that the string is
                    // a complete document before the transform. RETURN_CODE 0 with "Mensaje OK" is
                    // fixed for every stored session.
                    result +=
                        "<ALCOHOL_TEST xsi:type=\"tns:alcoholTest\">" +
                        "<ALCOHOL_TEST_STATE xsi:type=\"xsd:int\">" + alcohol_test_state + "</ALCOHOL_TEST_STATE>" +
                        "</ALCOHOL_TEST>" +
                        "<RETURN_CODE xsi:type=\"xsd:int\">0</RETURN_CODE>" +
                        "<RETURN_MESSAGE xsi:type=\"xsd:string\">Mensaje OK</RETURN_MESSAGE>" +
                        "</login5>" +
                        "</ns1:login5Response>" +
                        "</SOAP-ENV:Body>" +
                        "</SOAP-ENV:Envelope>";

                    try
                    {
                        // The path is joined with a literal backslash. Example: a
                        // dataDir_principal of C:\data gives C:\data\login4Result.xsl. config was
                        // set from the argument at the top of this method, so the field is never
                        // stale here.
                        string responseFileToSOAP = config.dataDir_principal + "\\login4Result.xsl";

                        // The transformed text replaces the built envelope. If buildSOAPMessage
                        // throws, the catch puts a fixed LOGIN_RESPONSE with code 210 in its
                        // place, so the caller gets XML in either case.
                        result = SMKCOM.XML.buildSOAPMessage(result, responseFileToSOAP, "utf-8");
                        log.Info(logLoc, "Parseado fromSOAP realizado");
                    }
                    catch (Exception Ex)
                    {
                        log.Error(logLoc, "Error al parsear el archivo response: " + Ex.Message);
                        result = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<LOGIN_RESPONSE>" +
                                    "<RETURN_CODE>210</RETURN_CODE>" +
                                    "<RETURN_MESSAGE>Error al parsear el archivo</RETURN_MESSAGE>" +
                                "</LOGIN_RESPONSE>";
                    }
                }
            }
            else
            {
                // The code here is 0, the same value the full envelope carries, but the root is
                // LOGIN_RESPONSE and there is no profile. The message text is what tells the two
                // apart.
                result =
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<LOGIN_RESPONSE>" +
                        "<RETURN_CODE>0</RETURN_CODE>" +
                        "<RETURN_MESSAGE>Biometría del Alumno Vacía</RETURN_MESSAGE>" +
                    "</LOGIN_RESPONSE>";//No hay session definida

                log.Info(logLoc, "No hay sesión activa, se solicita login al simulador");
            }

            // Closes the connection opened at the top of the method, on both the session and
            // no-session paths.
            database.closeDatabase();

            return result;
        }

        /// <summary>
        /// Records the start of a session in the sessions table and returns the id used as its key.
        /// A positive session_id from the server is stored with status 1. Otherwise a fresh
        /// negative offline id is made and stored with status 0, for sendSessionsLocal to send
        /// later. The method opens no connection itself.
        /// </summary>
        public int createSessionLocal(int session_id, string xml_request, string xml_soap)
        {
            int id_session = 0;
            int status;
            string sql;
            string alumnBio, alumnCpf, instructorBio, instructorCpf, serialNumber;

            if (session_id > 0)
            {
                id_session = session_id;
                status = 1;
                log.Info(logLoc, "Es una sesión con respuesta de Socrates, el ID es: " + id_session.ToString());
            }
            else
            {
                log.Info(logLoc, "Es necesario crear un identificador de sesión offline");
                status = 0; //No puedo conectar con el simulador, tengo que crear un id temporal
                // Offline ids count down from the smallest id stored. Example: a minimum of -3
                // gives -4; a minimum of 7 (only server ids stored) gives -1; an empty table,
                // whose result the code takes as "", gives -1. This keeps offline ids negative and
                // apart from positive server ids while older rows remain.
                sql = "SELECT min(session_id) FROM sessions";
                string ultimo_id = SMKCOM.database.executeScalar(sql);
                if (ultimo_id == "")
                    id_session = -1; //No hay id de sesión, se pone -1 para offline
                else
                {
                    // Convert.ToInt32 throws on a stored id that isn't numeric. The try block
                    // starts further down, so such an exception leaves the method.
                    id_session = Convert.ToInt32(ultimo_id);
                    if (id_session > 0) id_session = -1;
                    else id_session = id_session - 1;
                }
            }

            // These values come from the plain request XML, not the SOAP text. They are copied
            // into their own columns next to the full XML.
            alumnBio = SMKCOM.XML.getElement(xml_request, "ALUMN_BIO");
            alumnCpf = SMKCOM.XML.getElement(xml_request, "ALUMN_CPF");
            instructorBio = SMKCOM.XML.getElement(xml_request, "INSTRUCTOR_BIO");
            instructorCpf = SMKCOM.XML.getElement(xml_request, "INSTRUCTOR_CPF");
            serialNumber = SMKCOM.XML.getElement(xml_request, "SERIAL_NUMBER");

            // xml_begin keeps the plain request and soap_begin the SOAP form. sendSessionsLocal
            // sends soap_begin as is for status 0 and 4 rows, and rebuilds the SOAP from xml_begin
            // for status 2 rows. fecha is SQLite's local time at insert, and id and status are
            // written as quoted text.
            sql = "insert into sessions (session_id,status,xml_begin,soap_begin,alumn_bio,alumn_cpf,instructor_bio,instructor_cpf,fecha,serial_number) values ('" + id_session.ToString() + "','" + status.ToString() + "','" + sqlText(xml_request) + "','" + sqlText(xml_soap) + "','" + sqlText(alumnBio) + "','" + sqlText(alumnCpf) + "','" + sqlText(instructorBio) + "','" + sqlText(instructorCpf) + "',datetime(CURRENT_TIMESTAMP, 'localtime'),'" + sqlText(serialNumber) + "');";

            try
            {
                if (SMKCOM.database.execQuery(sql))
                    log.Info(logLoc, "Sesión insertada correctamente en la base de datos");
                else
                    log.Error(logLoc, "Error al insertar la sesión en la base de datos");
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Excepción al insertar la sesión en la base de datos: " + ex.Message);
            }

            // The id is returned even when the insert failed or threw, so the return value doesn't
            // tell the caller whether the row exists.
            return id_session;
        }

        /// <summary>
        /// Same as createSessionLocal but for sessionsSocrates, with session_idPrincipal linking
        /// the row to the principal session's id. Offline ids count down within sessionsSocrates
        /// alone, so this table and sessions can both hold -1 at once.
        /// </summary>
        public int createSessionLocalSocrates(int session_idPrincipal, int session_id, string xml_request, string xml_soap)
        {
            logLoc = "socratesSOAP.LocalDB[Socrates]";
            int id_session = 0;
            int status;
            string sql;
            string alumnBio, alumnCpf, instructorBio, instructorCpf, serialNumber;

            if (session_id > 0)
            {
                id_session = session_id;
                status = 1;
                log.Info(logLoc, "Es una sesión con respuesta de Socrates, el ID es: " + id_session.ToString());
            }
            else
            {
                log.Info(logLoc, "Es necesario crear un identificador de sesión offline");
                status = 0; //No puedo conectar con el simulador, tengo que crear un id temporal
                sql = "SELECT min(session_id) FROM sessionsSocrates";
                string ultimo_id = SMKCOM.database.executeScalar(sql);
                if (ultimo_id == "")
                    id_session = -1; //No hay id de sesión, se pone -1 para offline
                else
                {
                    id_session = Convert.ToInt32(ultimo_id);
                    if (id_session > 0) id_session = -1;
                    else id_session = id_session - 1;
                }
            }

            alumnBio = SMKCOM.XML.getElement(xml_request, "ALUMN_BIO");
            alumnCpf = SMKCOM.XML.getElement(xml_request, "ALUMN_CPF");
            instructorBio = SMKCOM.XML.getElement(xml_request, "INSTRUCTOR_BIO");
            instructorCpf = SMKCOM.XML.getElement(xml_request, "INSTRUCTOR_CPF");
            serialNumber = SMKCOM.XML.getElement(xml_request, "SERIAL_NUMBER");

            // session_idPrincipal is the column that endSessionLocalSocrates and
            // getSessionIDSocrates search by. The row's own session_id is only rewritten once a
            // server id is known.
            sql = "insert into sessionsSocrates (session_id,session_idPrincipal,status,xml_begin,soap_begin,alumn_bio,alumn_cpf,instructor_bio,instructor_cpf,fecha,serial_number) values ('" + id_session.ToString() + "','" + session_idPrincipal.ToString() + "','" + status.ToString() + "','" + sqlText(xml_request) + "','" + sqlText(xml_soap) + "','" + sqlText(alumnBio) + "','" + sqlText(alumnCpf) + "','" + sqlText(instructorBio) + "','" + sqlText(instructorCpf) + "',datetime(CURRENT_TIMESTAMP, 'localtime'),'" + sqlText(serialNumber) + "');";

            try
            {
                if (SMKCOM.database.execQuery(sql))
                    log.Info(logLoc, "Sesión insertada correctamente en la base de datos");
                else
                    log.Error(logLoc, "Error al insertar la sesión en la base de datos");
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Excepción al insertar la sesión en la base de datos: " + ex.Message);
            }

            return id_session;
        }

        /// <summary>
        /// Records the end of a session in the sessions row keyed by id_session and moves its
        /// status. sentServer true: a row at 0 becomes 2 with the server's sessionID as its new
        /// key, and a row at 1 is deleted. sentServer false: a row at 0 becomes 4 and a row at 1
        /// becomes 3, keeping the end XML for resending. Returns true when the statement reports
        /// success.
        /// </summary>
        public bool endSessionLocal(string id_session, string request, string request_soap, string sessionID, bool sentServer)
        {
            bool result = false;
            string sql = "";

            log.Info(logLoc, "Comienza el proceso de actualización local de session end");
            if (sentServer)
            {
                //El insert se ha realizado en el servidor
                //Hay que controlar que no se haya enviado el begin para sacarlo de base de datos sin hacer nada
                //Si se había enviado el begin al servidor hay que borralo de base de datos, ya está tratado para directamente cerrar la sesión
                //Se actualiza la información de la sesión
                try
                {
                    int status = -1;
                    // The status comes back as text, so it is compared with "0" and "1" rather
                    // than as numbers.
                    string sql_result = "SELECT status FROM sessions where session_id='" + sqlText(id_session) + "'";
                    string bbdd_result = SMKCOM.database.executeScalar(sql_result);
                    if (bbdd_result == "0")
                    {
                        log.Info(logLoc, "Sesion con begin no enviado, se actualiza la base de datos local");
                        // El begin no se ha enviado, y el end se ha realizado, se actualiza la sesión
                        status = 2;
                        // session_id is replaced by the server's sessionID here, so the row is
                        // found by the new id from then on. The status 2 pass of sendSessionsLocal
                        // writes this id into the stored begin XML before sending it.
                        sql = "update sessions set status='" + status.ToString() + "', session_id='" + sqlText(sessionID) + "', xml_end='" + sqlText(request) + "', soap_end='" + sqlText(request_soap) + "' where session_id='" + sqlText(id_session) + "'";
                    }

                    //Si se ha realizado ya el envio del begin se borra la sesión
                    if (bbdd_result == "1")
                    {
                        log.Info(logLoc, "La sesión se ha enviado al servidor, se procede al borrado en base de datos");
                        // The begin was already sent (status 1) and the server has now taken the
                        // end, so there is nothing left to send for this row.
                        sql = "delete from sessions where session_id='" + sqlText(id_session) + "'";
                    }

                    if (SMKCOM.database.execQuery(sql))
                    {
                        result = true;
                        // Only an offline, negative id can have Temp files named after it.
                        // Example: id_session "-2" and sessionID "345" turn replay_-2.smkrz into
                        // replay_345.smkrz. A non-numeric id_session makes Convert.ToInt64 throw
                        // into the catch after result is already true.
                        if (Convert.ToInt64(id_session) < 0)
                        {
                            checkLocalFiles(id_session, sessionID);
                        }
                    }
                    else
                    {
                        log.Info(logLoc, "No se ha podido borrar la sesión de base de datos");
                    }
                }
                catch (Exception ex)
                {
                    log.Error(logLoc, "Error al borrar sesión de base de datos: " + ex.Message);
                }
            }
            else
            {
                log.Info(logLoc, "La sesión no se ha enviado al servidor, se actualiza la base de datos");
                //El end se ha realizado en local, se actualiza la base de datos para que se reenvie
                try
                {
                    //Lo primero que hago es saber si el begin se ha enviado correctamente o no
                    string sql_check = "SELECT status FROM sessions where session_id='" + sqlText(id_session) + "'";
                    string bbdd_check = SMKCOM.database.executeScalar(sql_check);
                    // The new status tells sendSessionsLocal what is still owed. 4 means the begin
                    // and then the end must be sent; 3 means only the stored soap_end must be
                    // sent.
                    int status = -1;
                    if (bbdd_check == "0" && sentServer) status = 2; //El begin no se ha enviado, y el end se ha realizado, se actualiza la sesión
                    if (bbdd_check == "0" && !sentServer) status = 4; //Ni el begin ni el end se han realizado al servidor, quedan pendientes los 2. Hay que enviar primero el begin y al finalizar el end
                    if (bbdd_check == "1") status = 3; //El begin se ha realizado y el end no, se actualiza la sesión
                    // session_id is not changed on this path, so an offline id stays the key until
                    // the status 4 pass swaps in the server id.
                    sql = "update sessions set status='" + status.ToString() + "', xml_end='" + sqlText(request) + "', soap_end='" + sqlText(request_soap) + "' where session_id='" + sqlText(id_session) + "'";
                    if (SMKCOM.database.execQuery(sql))
                    {
                        log.Info(logLoc, "Sesión actualizada en la base de datos local");
                        result = true;
                    }
                    else
                    {
                        log.Info(logLoc, "No se ha podido actualizar la sesión de base de datos");
                    }
                }
                catch (Exception ex)
                {
                    log.Error(logLoc, "Error al actualizar sesión de base de datos: " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Same status moves as endSessionLocal, but on sessionsSocrates. id_session is matched
        /// against session_idPrincipal, so callers pass the principal session's id. No Temp files
        /// are renamed here.
        /// </summary>
        public bool endSessionLocalSocrates(string id_session, string request, string request_soap, string sessionID, bool sentServer)
        {
            bool result = false;
            string sql = "";
            logLoc = "socratesSOAP.LocalDB[Socrates]";

            log.Info(logLoc, "Comienza el proceso de actualización local de session end");
            if (sentServer)
            {
                //El insert se ha realizado en el servidor
                //Hay que controlar que no se haya enviado el begin para sacarlo de base de datos sin hacer nada
                //Si se había enviado el begin al servidor hay que borralo de base de datos, ya está tratado para directamente cerrar la sesión
                //Se actualiza la información de la sesión
                try
                {
                    int status = -1;
                    string sql_result = "SELECT status FROM sessionsSocrates where session_idPrincipal='" + sqlText(id_session) + "'";
                    string bbdd_result = SMKCOM.database.executeScalar(sql_result);
                    if (bbdd_result == "0")
                    {
                        log.Info(logLoc, "Sesion con begin no enviado, se actualiza la base de datos local");
                        // El begin no se ha enviado, y el end se ha realizado, se actualiza la sesión
                        status = 2;
                        // session_id takes the server id while session_idPrincipal is kept, so
                        // this same key still finds the row. sendSessionsLocalSocrates deletes
                        // status 2 rows without sending anything.
                        sql = "update sessionsSocrates set status='" + status.ToString() + "', session_id='" + sqlText(sessionID) + "', xml_end='" + sqlText(request) + "', soap_end='" + sqlText(request_soap) + "' where session_idPrincipal='" + sqlText(id_session) + "'";
                    }

                    //Si se ha realizado ya el envio del begin se borra la sesión
                    if (bbdd_result == "1")
                    {
                        log.Info(logLoc, "La sesión se ha enviado al servidor, se procede al borrado en base de datos");

                        sql = "delete from sessionsSocrates where session_idPrincipal='" + sqlText(id_session) + "'";
                    }

                    if (SMKCOM.database.execQuery(sql))
                    {
                        result = true;
                    }
                    else
                    {
                        log.Info(logLoc, "No se ha podido borrar la sesión de base de datos");
                    }
                }
                catch (Exception ex)
                {
                    log.Error(logLoc, "Error al borrar sesión de base de datos: " + ex.Message);
                }
            }
            else
            {
                log.Info(logLoc, "La sesión no se ha enviado al servidor, se actualiza la base de datos");
                //El end se ha realizado en local, se actualiza la base de datos para que se reenvie
                try
                {
                    //Lo primero que hago es saber si el begin se ha enviado correctamente o no
                    string sql_check = "SELECT status FROM sessionsSocrates where session_idPrincipal='" + sqlText(id_session) + "'";
                    string bbdd_check = SMKCOM.database.executeScalar(sql_check);
                    int status = -1;
                    if (bbdd_check == "0" && sentServer) status = 2; //El begin no se ha enviado, y el end se ha realizado, se actualiza la sesión
                    if (bbdd_check == "0" && !sentServer) status = 4; //Ni el begin ni el end se han realizado al servidor, quedan pendientes los 2. Hay que enviar primero el begin y al finalizar el end
                    if (bbdd_check == "1") status = 3; //El begin se ha realizado y el end no, se actualiza la sesión
                    sql = "update sessionsSocrates set status='" + status.ToString() + "', xml_end='" + sqlText(request) + "', soap_end='" + sqlText(request_soap) + "' where session_idPrincipal='" + sqlText(id_session) + "'";
                    if (SMKCOM.database.execQuery(sql))
                    {
                        log.Info(logLoc, "Sesión actualizada en la base de datos local");
                        result = true;
                    }
                    else
                    {
                        log.Info(logLoc, "No se ha podido actualizar la sesión de base de datos");
                    }
                }
                catch (Exception ex)
                {
                    log.Error(logLoc, "Error al actualizar sesión de base de datos: " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a principal session id to this table's session_id. Returns "0" when no row matches;
        /// with several matches, the last row read wins. It runs on the caller's connection.
        /// </summary>
        public string getSessionIDSocrates(string id_sessionPrincipal)
        {
            string session_id = "0";
            string sql = "select session_id from sessionsSocrates where session_idPrincipal='" + sqlText(id_sessionPrincipal) + "'";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                session_id = Convert.ToString(reader[0]);
            }

            return session_id;
        }

        /// <summary>
        /// Returns "0" when login_info is empty, for example after logoutUser or for a guest, whose
        /// login insertLoginInfo does not store. A NULL stored id comes back as "" through
        /// Convert.ToString.
        /// </summary>
        public string getStudentID()
        {
            string student_id = "0";
            //Get student id from session
            string sql = "select student_id from login_info limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                student_id = Convert.ToString(reader[0]);
            }

            return student_id;
        }

        /// <summary>
        /// Same lookup as getStudentID, for the instructor id, with "0" when no login is stored.
        /// </summary>
        public string getInstructorID()
        {
            string result = "0";
            string sql = "select instructor_id from login_info limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                result = Convert.ToString(reader[0]);
            }

            return result;
        }

        /// <summary>
        /// Looks up the type of exercise id_ejercicio in the stored plan, falling back to the
        /// scheduled-exercise values in free_practice.
        /// </summary>
        public string getExerciseType(int id_ejercicio)
        {
            string result = "0";
            string sql = "select tipo from ejercicios where id=" + id_ejercicio.ToString() + " limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                result = Convert.ToString(reader[0]);
            }

            // The fallback runs when no ejercicios row has this id, or when its tipo is stored as
            // 0. Example: a scheduled exercise whose id is not in the plan takes EXERCISE_TYPE
            // from free_practice, if the scheduled block had a child of that name. A NULL tipo
            // comes back as "" and does not fall back.
            if (result == "0")
            {
                sql = "select value from free_practice where name='EXERCISE_TYPE' limit 1";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    result = Convert.ToString(reader[0]);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns "0" only when no row matches. insertLoginInfo writes '' when the exercise XML
        /// had no pf_type child, and that comes back as "".
        /// </summary>
        public string getExercisePFType(int id_ejercicio)
        {
            string result = "0";
            string sql = "select pf_type from ejercicios where id=" + id_ejercicio.ToString() + " limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                result = Convert.ToString(reader[0]);
            }

            return result;
        }

        /// <summary>
        /// Reads rows written by savePFTypeSessionID. Numeric ids go into the query unquoted
        /// through sqlInteger. When one session has several rows, limit 1 returns one of them.
        /// </summary>
        public string getExercisePFTypeBySessionID(string session_id)
        {
            string result = "0";
            string sql = "select pf_type from pf_types where id_session=" + sqlInteger(session_id) + " limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                result = Convert.ToString(reader[0]);
            }

            return result;
        }

        /// <summary>
        /// A plain insert that never replaces, so calling it twice for one session leaves two rows.
        /// id_session is written as quoted text.
        /// </summary>
        public bool savePFTypeSessionID(string id_ejercicio, int id_session, string pf_type) 
        {
            bool result = false;
            string sql = "insert into pf_types (id_ejercicio, id_session, pf_type) values ('" + sqlText(id_ejercicio) + "','" + id_session.ToString() + "','" + sqlText(pf_type) + "');";
            if (SMKCOM.database.execQuery(sql))
            {
                log.Info(logLoc,"Se ha insertado el pf_type a la base de datos local");
                result = true;
            }
            else
            {
                log.Info(logLoc, "No se ha podido insertar la información del pf_type a la base de datos local");
            }

            return result;
        }

        /// <summary>
        /// The setting is written by insertLoginInfo after a scheduled exercise is saved; it holds
        /// that exercise's EXERCISE_ID, or 1 when there was none. Returns 0 when absent, for
        /// example after cleanSessionsDatabase empties settings. Convert.ToInt32 throws on a
        /// non-numeric value.
        /// </summary>
        public int checkSettingsLastAgendado()
        {
            int result = 0;
            string sql = "select value from settings where name='ultimoLoginTieneAgendado' limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                result = Convert.ToInt32(reader[0]);
            }

            return result;
        }

        public string getExerciseFileHash(int id_ejercicio)
        {
            string result = "";
            string sql = "select tm_file_hash from ejercicios where id=" + id_ejercicio.ToString() + " limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                result = Convert.ToString(reader[0]);
            }
            // Unlike type and path, the fallback here runs on "". insertLoginInfo stores '' as the
            // hash for every exercise whose tipo is not 1, so for those exercises the
            // free_practice EXERCISE_TMFILE_HASH is returned when present.
            if(result == "")
            {
                sql = "select value from free_practice where name='EXERCISE_TMFILE_HASH' limit 1";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    result = Convert.ToString(reader[0]);
                }
            }

            return result;
        }
        public string getExerciseTMFilePath(int id_ejercicio)
        {
            string result = "0";
            string sql = "select tm_file from ejercicios where id=" + id_ejercicio.ToString() + " limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                result = Convert.ToString(reader[0]);
            }
            // The fallback runs only on the "0" default, that is, when no row matches or tm_file
            // holds 0. A stored '' (every exercise whose tipo is not 1) is returned as "" without
            // consulting free_practice, which differs from getExerciseFileHash.
            if (result == "0")
            {
                sql = "select value from free_practice where name='EXERCISE_TMFILE' limit 1";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    result = Convert.ToString(reader[0]);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the open reader of name/value pairs that insertLoginInfo stored from
        /// EXERCISE_CONFIG. The caller reads and disposes it. The id is compared as quoted text.
        /// </summary>
        public SqliteDataReader getExerciseConfiguration(int id_ejercicio)
        {
            string sql = "select name,value from ejerciciosConfig where idEjercicio='" + id_ejercicio.ToString() + "'";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);

            return reader;
        }

        public SqliteDataReader getExercisePuntosInicio(int id_ejercicio)
        {
            // The two starting scores that insertLoginInfo stores as text, "0" when the exercise
            // XML lacked them, returned as an open reader for the caller.
            string sql = "select eficiencia_points,seguridad_points from ejercicios where id='" + id_ejercicio.ToString() + "'";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);

            return reader;
        }

        public SqliteDataReader getFreeExerciseConfiguration(int id_ejercicio)
        {
            // Returns every free_practice name/value pair, whichever exercise is asked for. These
            // are the pairs written by insertLoginInfo and saveFreePracticeParams.
            string sql = "select name,value from free_practice";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);

            return reader;
        }

        public SqliteDataReader getExerciseInfractions(int id_ejercicio)
        {
            // Each row is an infraction id and its points. Points are '0' where the exercise XML
            // gave no second child.
            string sql = "select id_infraction,points from ejerciciosInfractions where idEjercicio='" + id_ejercicio.ToString() + "'";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);

            return reader;
        }

        public SqliteDataReader getCurrentSessionConfiguration()
        {
            // Pairs written by saveCurrentSessionParams and emptied by cleanSessionsDatabase.
            string sql = "select name,value from current_session_vars";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);

            return reader;
        }

        public string getSessionIDDatabase()
        {
            string session_id = "0";
            // Reads the single row that insertLoginSessionID keeps. Returns "0" after
            // cleanSessionsDatabase or logoutUser has emptied the table.
            string sql = "select session_id from login_info_sessions limit 1";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                session_id = Convert.ToString(reader[0]);
            }

            return session_id;
        }

        /// <summary>
        /// Sends pending sessions from the sessions table to the principal endpoint, one pass per
        /// status, in the order 0, 1, 2, 3, 4. The order matters: rows moved to 1 by the first pass
        /// are deleted by the second pass in the same run. Each row has its own try, so one failed
        /// send leaves that row for the next run and does not stop the others. An error outside
        /// those tries ends the run.
        /// </summary>
        public void sendSessionsLocal(socratesConfig configuration)
        {
            string sql, sessionID, sessionIDWS, status, request, requestUpdateFile, fecha, response;
            SqliteDataReader reader;
            socratesConfig config = configuration;
            try
            {
                log.InfoBatch(logLoc, "Check de sesiones con status 0");
                //Pendientes iniciales. Se hace el envio, se recoge el ID del servidor y se actualiza el estado
                sql = "select session_id,status,soap_begin,fecha from sessions where status=0";
                // Status 0 rows hold a begin the server has not seen yet, so the stored soap_begin
                // is sent unchanged.
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    sessionID = Convert.ToString(reader[0]);
                    status = Convert.ToString(reader[1]);
                    request = Convert.ToString(reader[2]);
                    fecha = Convert.ToString(reader[3]);
                    try
                    {
                        log.InfoBatch(logLoc, "Enviando request al servidor...: " + request);
                        stopW.Reset();
                        stopW.Start();
                        response = SMKCOM.SOAP.performSOAPOperationBackground(request, "session_begin4", config.endPoint_principal, config.timeout_principal);
                        stopW.Stop();
                        log.InfoBatch(logLoc, "Respuesta del servidor: " + response);
                        log.InfoBatch(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                        // A result of "false" from getElement is taken as no SESSION_ID, and the
                        // row stays at 0 for the next run. Example: local row -2 answered with
                        // SESSION_ID 345 becomes row 345 at status 1, and its Temp files are
                        // renamed from -2 to 345.
                        if (SMKCOM.XML.getElement(response, "SESSION_ID") != "false")
                        {
                            sessionIDWS = SMKCOM.XML.getElement(response, "SESSION_ID");
                            int newStatus = 1;
                            sql = "update sessions set status='" + newStatus.ToString() + "', session_id='" + sqlText(sessionIDWS) + "' where session_id='" + sqlText(sessionID) + "'";
                            if (SMKCOM.database.execQuery(sql))
                            {
                                log.InfoBatch(logLoc, "Sesión actualizada en la base de datos local");
                                checkLocalFiles(sessionID, sessionIDWS);
                            }
                            else
                            {
                                log.InfoBatch(logLoc, "No se ha podido actualizar la sesión de base de datos");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                    }
                }

                log.InfoBatch(logLoc, "Check de sesiones con status 1");
                //Pendientes de petición 2
                //Hay que borrar los registros que solo tienen la apertura de sesión y no el cierre
                sql = "select session_id,status,xml_begin,xml_end,fecha from sessions where status=1";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    try
                    {
                        sessionID = Convert.ToString(reader[0]);
                        sql = "DELETE FROM sessions WHERE session_id='" + sqlText(sessionID) + "'";
                        if (SMKCOM.database.execQuery(sql))
                        {
                            log.InfoBatch(logLoc, "Se ha borrado la sesión de la base de datos con begin enviado en online");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Se ha producido un error la intentar borrar la sesión de la base de datos: " + ex.Message);
                    }
                }

                log.InfoBatch(logLoc, "Check de sesiones con status 2");
                //Pendientes de petición 3
                sql = "select session_id,status,xml_begin,soap_begin,xml_end,fecha from sessions where status=2";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    try
                    {
                        sessionID = Convert.ToString(reader[0]);
                        String xml = Convert.ToString(reader[2]);
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xml);
                        // The path requires a root SESSION_BEGIN_REQUEST with a SESSION_ID child;
                        // otherwise SelectSingleNode returns null, the assignment throws, and the
                        // row is kept. Example: stored <SESSION_ID>-2</SESSION_ID> in a row now
                        // keyed 345 is sent as 345.
                        xmlDoc.SelectSingleNode("SESSION_BEGIN_REQUEST/SESSION_ID").InnerText = sessionID;
                        xml = xmlDoc.OuterXml;

                        try
                        {
                            string soapFile = config.dataDir_principal + "\\session_begin4.xsl";
                            request = SMKCOM.XML.buildSOAPMessage(xml, soapFile, "utf-8");
                            log.Info(logLoc, "Parseado toSOAP realizado");
                            try
                            {
                                log.Info(logLoc, "Enviando request al servidor...: " + request);
                                stopW.Reset();
                                stopW.Start();
                                // This pass names the operation through config.begin_serviceName,
                                // while the other passes pass "session_begin4" literally.
                                response = SMKCOM.SOAP.performSOAPOperationBackground(request, config.begin_serviceName, config.endPoint_principal, config.timeout_principal);
                                stopW.Stop();
                                log.Info(logLoc, "Respuesta del servidor: " + response);
                                log.Info(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                                // Deletion follows any send that returns without an exception; the
                                // response itself is only logged.
                                sql = "DELETE FROM sessions WHERE session_id='" + sqlText(sessionID) + "'";
                                if (SMKCOM.database.execQuery(sql))
                                {
                                    log.InfoBatch(logLoc, "Se ha borrado la sesión de la base de datos con end enviado en online");
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                            }
                        }
                        catch (Exception Ex)
                        {
                            log.Error(logLoc, "Error al parsear el archivo request: " + Ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Se ha producido un error al intentar borrar la sesión de la base de datos: " + ex.Message);
                    }
                }

                log.InfoBatch(logLoc, "Check de sesiones con status 3");
                //Pendientes de petición 2
                sql = "select session_id,status,soap_end,fecha from sessions where status=3";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    sessionID = Convert.ToString(reader[0]);
                    status = Convert.ToString(reader[1]);
                    requestUpdateFile = Convert.ToString(reader[2]);
                    fecha = Convert.ToString(reader[3]);
                    try
                    {
                        log.InfoBatch(logLoc, "Enviando request al servidor...: " + requestUpdateFile);
                        stopW.Reset();
                        stopW.Start();
                        response = SMKCOM.SOAP.performSOAPOperation(requestUpdateFile, "session_end4", config.endPoint_principal, config.timeout_principal);
                        stopW.Stop();
                        log.InfoBatch(logLoc, "Respuesta del servidor: " + response);
                        log.InfoBatch(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                        string returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
                        if (returnCode == "0")
                        {
                            sql = "DELETE FROM sessions WHERE session_id='" + sqlText(sessionID) + "'";
                            if (SMKCOM.database.execQuery(sql))
                            {
                                log.InfoBatch(logLoc, "Borrado de la sesion de la base de datos correctamente");
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                    }
                }

                log.InfoBatch(logLoc, "Check de sesiones con status 4");
                //Sencilla. Pendiente de enviar la petición inicial y la final
                sql = "select session_id,status,soap_begin,xml_end,fecha from sessions where status=4";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    //Se envia el inicial, se actualiza a 1 y se envía el final
                    sessionID = Convert.ToString(reader[0]);
                    status = Convert.ToString(reader[1]);
                    request = Convert.ToString(reader[2]);
                    requestUpdateFile = Convert.ToString(reader[3]);
                    fecha = Convert.ToString(reader[4]);
                    try
                    {
                        log.InfoBatch(logLoc, "Se realiza el envío del session_begin de la base de datos local");
                        log.InfoBatch(logLoc, "Enviando request al servidor...: " + request);
                        stopW.Reset();
                        stopW.Start();
                        response = SMKCOM.SOAP.performSOAPOperationBackground(request, "session_begin4", config.endPoint_principal, config.timeout_principal);
                        stopW.Stop();
                        log.InfoBatch(logLoc, "Respuesta del servidor: " + response);
                        log.InfoBatch(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                        if (SMKCOM.XML.getElement(response, "SESSION_ID") != "false")
                        {
                            sessionIDWS = SMKCOM.XML.getElement(response, "SESSION_ID");
                            int newStatus = 1;
                            sql = "update sessions set status='" + newStatus.ToString() + "', session_id='" + sqlText(sessionIDWS) + "' where session_id='" + sqlText(sessionID) + "'";
                            if (SMKCOM.database.execQuery(sql))
                            {
                                log.InfoBatch(logLoc, "Sesión actualizada en la base de datos local");
                                checkLocalFiles(sessionID, sessionIDWS);
                                //Sustituyo el session_id en el xml de end que está como el de la moco
                                requestUpdateFile = new StringBuilder(requestUpdateFile).Replace("<SESSION_ID>" + sessionID + "</SESSION_ID>", "<SESSION_ID>" + sessionIDWS + "</SESSION_ID>").ToString();
                                // From here on the server id is the key, matching the update just
                                // made, so the DELETE and endSessionLocal below find the row.
                                sessionID = sessionIDWS;
                                //Realizo el envio del xml de session end
                                string soapFile = config.dataDir_principal + "\\session_end4.xsl";
                                // The end SOAP is built from the plain XML with session_end4.xsl.
                                // This call sits outside the inner try, so if it throws the outer
                                // catch logs it. The row is then left at status 1 with the server
                                // id, where the next run's status 1 pass deletes it.
                                string requestUpdateFileToSOAP = SMKCOM.XML.buildSOAPMessage(requestUpdateFile, soapFile, "utf-8");
                                try
                                {
                                    log.InfoBatch(logLoc, "Se realiza el envío del session_end de la base de datos local");
                                    log.InfoBatch(logLoc, "Enviando request al servidor...: " + requestUpdateFileToSOAP);
                                    stopW.Reset();
                                    stopW.Start();
                                    response = SMKCOM.SOAP.performSOAPOperationBackground(requestUpdateFileToSOAP, "session_end4", config.endPoint_principal, config.timeout_principal);
                                    stopW.Stop();
                                    log.InfoBatch(logLoc, "Respuesta del servidor: " + response);
                                    log.InfoBatch(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                                    string returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
                                    if (returnCode == "0")
                                    {
                                        // Deleted only on RETURN_CODE 0. Otherwise the row, now at
                                        // status 1 with the server id, moves to status 3 with this
                                        // end, so the status 3 pass sends it again.
                                        sql = "DELETE FROM sessions WHERE session_id='" + sqlText(sessionID) + "'";
                                        if (SMKCOM.database.execQuery(sql))
                                        {
                                            log.InfoBatch(logLoc, "Borrado de la sesion de la base de datos correctamente");
                                        }
                                    }
                                    else
                                    {
                                        endSessionLocal(sessionID, requestUpdateFile, requestUpdateFileToSOAP, "", false);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.ErrorBatch(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                                    // A send that throws takes the same path as a non-zero
                                    // RETURN_CODE: endSessionLocal sees status 1 and moves the row
                                    // to 3 with this end.
                                    endSessionLocal(sessionID, requestUpdateFile, requestUpdateFileToSOAP, "", false);
                                }
                            }
                            else
                            {
                                log.InfoBatch(logLoc, "No se ha podido actualizar la sesión de base de datos");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorBatch(logLoc, "Error al enviar sesiones de base de datos local: " + ex.Message);
            }
        }

        /// <summary>
        /// Same five passes as sendSessionsLocal, for sessionsSocrates, using endPoint_socrates and
        /// timeout_socrates. It differs in four ways: every send uses performSOAPOperation; status
        /// 2 rows are deleted without any send; no Temp files are renamed; and a failed end in the
        /// status 4 pass leaves the row at status 1, which the next run's second pass deletes.
        /// </summary>
        public void sendSessionsLocalSocrates(socratesConfig configuration)
        {
            string sql, sessionID, sessionIDWS, status, request, requestUpdateFile, fecha, response;
            SqliteDataReader reader;
            socratesConfig config = configuration;
            logLoc = "socratesSOAP.LocalDB[Socrates]";
            try
            {
                log.InfoBatch(logLoc, "Check de sesiones con status 0");
                //Pendientes iniciales. Se hace el envio, se recoge el ID del servidor y se actualiza el estado
                sql = "select session_id,status,soap_begin,fecha from sessionsSocrates where status=0";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    sessionID = Convert.ToString(reader[0]);
                    status = Convert.ToString(reader[1]);
                    request = Convert.ToString(reader[2]);
                    fecha = Convert.ToString(reader[3]);
                    try
                    {
                        log.InfoBatch(logLoc, "Enviando request al servidor...: " + request);
                        stopW.Reset();
                        stopW.Start();
                        response = SMKCOM.SOAP.performSOAPOperation(request, "session_begin4", config.endPoint_socrates, config.timeout_socrates);
                        stopW.Stop();
                        log.InfoBatch(logLoc, "Respuesta del servidor: " + response);
                        log.InfoBatch(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                        if (SMKCOM.XML.getElement(response, "SESSION_ID") != "false")
                        {
                            sessionIDWS = SMKCOM.XML.getElement(response, "SESSION_ID");
                            int newStatus = 1;
                            // The row moves to status 1 with the server id, so the second pass of
                            // this same run deletes it.
                            sql = "update sessionsSocrates set status='" + newStatus.ToString() + "', session_id='" + sqlText(sessionIDWS) + "' where session_id='" + sqlText(sessionID) + "'";
                            if (SMKCOM.database.execQuery(sql))
                            {
                                log.InfoBatch(logLoc, "Sesión actualizada en la base de datos local");
                            }
                            else
                            {
                                log.InfoBatch(logLoc, "No se ha podido actualizar la sesión de base de datos");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                    }
                }

                log.InfoBatch(logLoc, "Check de sesiones con status 1");
                //Pendientes de petición 2
                //Hay que borrar los registros que solo tienen la apertura de sesión y no el cierre
                sql = "select session_id,status,xml_begin,xml_end,fecha from sessionsSocrates where status=1";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    try
                    {
                        sessionID = Convert.ToString(reader[0]);
                        sql = "DELETE FROM sessionsSocrates WHERE session_id='" + sqlText(sessionID) + "'";
                        if (SMKCOM.database.execQuery(sql))
                        {
                            log.InfoBatch(logLoc, "Se ha borrado la sesión de la base de datos con begin enviado en online");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Se ha producido un error la intentar borrar la sesión de la base de datos: " + ex.Message);
                    }
                }

                log.InfoBatch(logLoc, "Check de sesiones con status 2");
                //Pendientes de petición 3
                sql = "select session_id,status,xml_begin,xml_end,fecha from sessionsSocrates where status=2";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    try
                    {
                        sessionID = Convert.ToString(reader[0]);
                        // A status 2 row is deleted as soon as it is seen; nothing is sent for it.
                        sql = "DELETE FROM sessionsSocrates WHERE session_id='" + sqlText(sessionID) + "'";
                        if (SMKCOM.database.execQuery(sql))
                        {
                            log.InfoBatch(logLoc, "Se ha borrado la sesión de la base de datos con end enviado en online");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Se ha producido un error al intentar borrar la sesión de la base de datos: " + ex.Message);
                    }
                }

                log.InfoBatch(logLoc, "Check de sesiones con status 3");
                //Pendientes de petición 2
                sql = "select session_id,status,soap_end,fecha from sessionsSocrates where status=3";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    sessionID = Convert.ToString(reader[0]);
                    status = Convert.ToString(reader[1]);
                    requestUpdateFile = Convert.ToString(reader[2]);
                    fecha = Convert.ToString(reader[3]);
                    try
                    {
                        log.InfoBatch(logLoc, "Enviando request al servidor...: " + requestUpdateFile);
                        stopW.Reset();
                        stopW.Start();
                        response = SMKCOM.SOAP.performSOAPOperation(requestUpdateFile, "session_end4", config.endPoint_socrates, config.timeout_socrates);
                        stopW.Stop();
                        log.InfoBatch(logLoc, "Respuesta del servidor: " + response);
                        log.InfoBatch(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                        string returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
                        if (returnCode == "0")
                        {
                            // Only RETURN_CODE "0" removes the row. Any other answer keeps it at
                            // status 3 for the next run.
                            sql = "DELETE FROM sessionsSocrates WHERE session_id='" + sqlText(sessionID) + "'";
                            if (SMKCOM.database.execQuery(sql))
                            {
                                log.InfoBatch(logLoc, "Borrado de la sesion de la base de datos correctamente");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                    }
                }

                log.InfoBatch(logLoc, "Check de sesiones con status 4");
                //Sencilla. Pendiente de enviar la petición inicial y la final
                sql = "select session_id,status,soap_begin,xml_end,fecha from sessionsSocrates where status=4";
                reader = SMKCOM.database.executeSelect(sql);
                while (reader.Read())
                {
                    //Se envia el inicial, se actualiza a 1 y se envía el final
                    sessionID = Convert.ToString(reader[0]);
                    status = Convert.ToString(reader[1]);
                    request = Convert.ToString(reader[2]);
                    requestUpdateFile = Convert.ToString(reader[3]);
                    fecha = Convert.ToString(reader[4]);
                    try
                    {
                        log.InfoBatch(logLoc, "Se realiza el envío del session_begin de la base de datos local");
                        log.InfoBatch(logLoc, "Enviando request al servidor...: " + request);
                        stopW.Reset();
                        stopW.Start();
                        response = SMKCOM.SOAP.performSOAPOperation(request, "session_begin4", config.endPoint_socrates, config.timeout_socrates);
                        stopW.Stop();
                        log.InfoBatch(logLoc, "Respuesta del servidor: " + response);
                        log.InfoBatch(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                        if (SMKCOM.XML.getElement(response, "SESSION_ID") != "false")
                        {
                            sessionIDWS = SMKCOM.XML.getElement(response, "SESSION_ID");
                            int newStatus = 1;
                            sql = "update sessionsSocrates set status='" + newStatus.ToString() + "', session_id='" + sqlText(sessionIDWS) + "' where session_id='" + sqlText(sessionID) + "'";
                            if (SMKCOM.database.execQuery(sql))
                            {
                                log.InfoBatch(logLoc, "Sesión actualizada en la base de datos local");
                                // The files in Temp carry the principal session's id, not this
                                // row's local id, so they are not renamed here.
                                //Sustituyo el session_id en el xml de end que está como el de la moco
                                requestUpdateFile = new StringBuilder(requestUpdateFile).Replace("<SESSION_ID>" + sessionID + "</SESSION_ID>", "<SESSION_ID>" + sessionIDWS + "</SESSION_ID>").ToString();
                                sessionID = sessionIDWS;
                                //Realizo el envio del xml de session end
                                string soapFile = config.dataDir_principal + "\\session_end4.xsl";
                                string requestUpdateFileToSOAP = SMKCOM.XML.buildSOAPMessage(requestUpdateFile, soapFile, "utf-8");
                                try
                                {
                                    log.InfoBatch(logLoc, "Se realiza el envío del session_end de la base de datos local");
                                    log.InfoBatch(logLoc, "Enviando request al servidor...: " + requestUpdateFileToSOAP);
                                    stopW.Reset();
                                    stopW.Start();
                                    response = SMKCOM.SOAP.performSOAPOperation(requestUpdateFileToSOAP, "session_end4", config.endPoint_socrates, config.timeout_socrates);
                                    stopW.Stop();
                                    log.InfoBatch(logLoc, "Respuesta del servidor: " + response);
                                    log.InfoBatch(logLoc, "Tiempo de respuesta del servidor: " + stopW.Elapsed.ToString());
                                    string returnCode = SMKCOM.XML.getElement(response, "RETURN_CODE");
                                    if (returnCode == "0")
                                    {
                                        sql = "DELETE FROM sessionsSocrates WHERE session_id='" + sqlText(sessionID) + "'";
                                        if (SMKCOM.database.execQuery(sql))
                                        {
                                            log.InfoBatch(logLoc, "Borrado de la sesion de la base de datos correctamente");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Unlike the principal variant, no status 3 update follows
                                    // here. The row stays at 1 with the server id.
                                    log.ErrorBatch(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                                }
                            }
                            else
                            {
                                log.InfoBatch(logLoc, "No se ha podido actualizar la sesión de base de datos");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorBatch(logLoc, "Problema al conectar con el servidor: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorBatch(logLoc, "Error al enviar sesiones de base de datos local: " + ex.Message);
            }
        }

        /// <summary>
        /// Renames the replay and telemetry files in .\Temp whose name carries the offline session
        /// id, so they carry the server id instead. Any other file whose part after the first '_'
        /// matches is logged and left. The directory is resolved against the process's current
        /// directory.
        /// </summary>
        public void checkLocalFiles(string session_id, string idSessionWS)
        {
            string pseudoRename = "";
            string[] allfiles;
            string ruta = @".\Temp";
            int status = -1;
            // With a relative path, GetFiles returns names beginning with .\Temp\, which is what
            // the switch cases compare against. A missing directory makes GetFiles throw to the
            // caller.
            allfiles = Directory.GetFiles(ruta);
            foreach (var file in allfiles)
            {
                log.Info(logLoc, "Comienzo a procesos los ficheros de telemetría y replay con nombre: " + file);
                // Example: .\Temp\replay_-2.smkrz splits into .\Temp\replay and -2.smkrz; the
                // second part without its extension is -2. The split is on every '_', so
                // .\Temp\telemetry_-2_b.smkt also matches -2, and its trailing _b part is dropped
                // by the rename.
                string[] fileParts = file.Split(new Char[] { '_' });
                pseudoRename = "";
                // The text after the first '_', without its extension, must be the session id
                // itself, so session -1 does not take the files of session -12.
                if (fileParts.Length > 1 && Path.GetFileNameWithoutExtension(fileParts[1]) == session_id)
                {
                    // The new name is prefix, '_' and the server id, plus an extension chosen by
                    // the prefix rather than copied from the old name. Example: .\Temp\telemetry
                    // with id 345 becomes .\Temp\telemetry_345.smkt.
                    pseudoRename = fileParts[0] + "_" + idSessionWS;
                    switch (fileParts[0])
                    {
                        case @".\Temp\replay":
                            pseudoRename += ".smkrz";
                            status = 0;
                            break;
                        case @".\Temp\telemetry":
                            pseudoRename += ".smkt";
                            status = 0;
                            break;
                        default:
                            status = 1;
                            break;
                    }

                    if (status == 0)
                    {
                        // File.Move throws if the target name already exists. The exception leaves
                        // the loop, so any remaining files are not renamed in this call.
                        File.Move(file, pseudoRename);
                        log.Info(logLoc, "Renombro el fichero de telemetría y replay con nombre: " + file + " por " + pseudoRename);
                    }
                    else
                    {
                        log.Info(logLoc, "Error al renombrar el fichero con nombre: " + file + " no encuentro su extensión: " + fileParts[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Empties the four login tables in one batch, which ends the stored session for
        /// checkLoginData and checkLoginExists. free_practice, current_session_vars, settings and
        /// the pending sessions are not touched. closeDatabase sits after the catch, so it runs
        /// whether the delete succeeded or threw.
        /// </summary>
        public bool logoutUser()
        {
            bool result = false;
            string sql = "";
            try
            {
                database.connectDatabase();
                sql = "delete from login_info; delete from login_info_lectures; delete from login_info_units; delete from login_info_sessions;";
                if (SMKCOM.database.execQuery(sql))
                {
                    log.Info(logLoc, "Sesiones eliminadas de bases de datos");
                    result = true;
                }
                else
                {
                    log.Info(logLoc, "No se ha podido cerrar la sesión de base de datos");
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "Error al borrar sesión de base de datos: " + ex.Message);
            }
            database.closeDatabase();

            return result;
        }

        /// <summary>
        /// Wraps insertLoginInfo in its own connection. insertLoginInfo ends by setting its result
        /// to true, so this returns true whenever it returns at all. If insertLoginInfo throws, for
        /// example on a missing STUDENT_ID, the exception leaves before closeDatabase runs.
        /// </summary>
        public bool saveLogin(string request, string response, bool isLoginInitial)
        {
            bool result = false;

            database.connectDatabase(); //Conectar a base de datos
            if (insertLoginInfo(request, response, isLoginInitial)) //Guardar info del login
                result = true;
            else
                result = false;

            database.closeDatabase(); //Cerrar conexión con base de datos

            return result;
        }

        /// <summary>
        /// Opens a connection, runs saveFreePracticeParams and closes it, passing its result
        /// through. The result is false when the response has no
        /// SCHEDULED_EXERCISE/EXERCISE_CONFIG.
        /// </summary>
        public bool SetsaveFreePracticeParams(string response)
        {
            bool result = false;

            database.connectDatabase(); //Conectar a base de datos
            if (saveFreePracticeParams(response)) //Guardar la configuración para el ejercicio libre
                result = true;
            else
                result = false;

            database.closeDatabase(); //Cerrar conexión con base de datos

            return result;
        }

        /// <summary>
        /// Opens a connection, runs saveCurrentSessionParams and closes it, passing its result
        /// through.
        /// </summary>
        public bool SetsaveCurrentSessionParams(string response)
        {
            bool result = false;

            database.connectDatabase(); //Conectar a base de datos
            if (saveCurrentSessionParams(response)) //Guardar la configuración para la sesión actual
                result = true;
            else
                result = false;

            database.closeDatabase(); //Cerrar conexión con base de datos

            return result;
        }

        public void cleanSessionID()
        {
            database.connectDatabase(); //Conectar a base de datos

            // cleanSessionsDatabase opens no connection itself, so it runs inside the one opened
            // here.
            cleanSessionsDatabase(); //limpieza de BBDD

            database.closeDatabase(); //Cerrar conexión con base de datos
        }

        /// <summary>
        /// Runs four separate deletes: login_info_sessions, free_practice, current_session_vars and
        /// settings. A failed delete is logged and the next one still runs. login_info is left
        /// alone, so the stored login survives. The caller must have opened the connection.
        /// </summary>
        public void cleanSessionsDatabase()
        {
            //Se borran los ID de la tabla login_info_sessions
            string sql = "delete from login_info_sessions;";
            if (SMKCOM.database.execQuery(sql))
            {
                log.Info(logLoc, "Se han limpiado los identificadores de sesiones de la base de datos correctamente");
            }
            else
            {
                log.Error(logLoc, "Se ha producido un error al borrar los identificadores de sesiones de la base de datos");
            }

            sql = "delete from free_practice;";
            if (SMKCOM.database.execQuery(sql))
            {
                log.Info(logLoc, "Se han limpiado los parametros del ejercicio libre");
            }
            else
            {
                log.Error(logLoc, "Se ha producido un error al borrar los parametros del ejercicio libre");
            }

            sql = "delete from current_session_vars;";
            if (SMKCOM.database.execQuery(sql))
            {
                log.Info(logLoc, "Se han limpiado los parametros del ejercicio actual");
            }
            else
            {
                log.Error(logLoc, "Se ha producido un error al borrar los parametros del ejercicio actual");
            }

            sql = "delete from settings;";
            if (SMKCOM.database.execQuery(sql))
            {
                log.Info(logLoc, "Se han limpiado los parametros de settigs actuales");
            }
            else
            {
                log.Error(logLoc, "Se ha producido un error al borrar los parametros de settings actuales");
            }
        }

        /// <summary>
        /// Builds a COURSES fragment from the cursos and ejercicios tables that insertLoginInfo
        /// fills, so the plan can be shown without the server. A course with no exercises still
        /// yields a COURSE element. The fragment uses xsi and tns prefixes without declaring them,
        /// and the whole markup is built around its own connection.
        /// </summary>
        public string getOfflineFormativePlan()
        {
            string response = "";
            int i = 0;
            string course = "";
            string exerciseList = "";

            database.connectDatabase(); //Conectar a base de datos
            string sql = "select id,nombre,descripcion from cursos";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                i++;
                exerciseList = "";
                // The course id from the outer reader goes into the query as it is stored. The
                // exercise columns are then read by position 0 to 6, following this select list.
                sql = "select id,nombre,descripcion,tipo,calificacion,tm_file,tm_file_hash from ejercicios where idCurso=" + reader[0];
                SqliteDataReader reader_exercises = SMKCOM.database.executeSelect(sql);
                while (reader_exercises.Read())
                {
                    // Stored values are concatenated into the markup as they come. Example:
                    // exercise 55 of type 1 yields <EXERCISE_ID ...>55</EXERCISE_ID> through
                    // <EXERCISE_TMFILE_HASH ...>...</EXERCISE_TMFILE_HASH> inside one EXERCISE.
                    exerciseList += "<EXERCISE xsi:type=\"tns: exerciseCoursed\">" +
                            "<EXERCISE_ID xsi:type=\"xsd:int\">" + reader_exercises[0] + "</EXERCISE_ID>" +
                            "<EXERCISE_NAME xsi:type=\"xsd:string\">" + reader_exercises[1] + "</EXERCISE_NAME>" +
                            "<EXERCISE_DESCRIPTION xsi:type=\"xsd:string\">" + reader_exercises[2] + "</EXERCISE_DESCRIPTION>" +
                            "<EXERCISE_TYPE xsi:type=\"xsd:int\">" + reader_exercises[3] + "</EXERCISE_TYPE>" +
                            "<EXERCISE_CALIFICATION xsi:type=\"xsd:int\">" + reader_exercises[4] + "</EXERCISE_CALIFICATION>" +
                            "<EXERCISE_TMFILE xsi:type=\"xsd:string\">" + reader_exercises[5] + "</EXERCISE_TMFILE>" +
                            "<EXERCISE_TMFILE_HASH xsi:type=\"xsd:string\">" + reader_exercises[6] + "</EXERCISE_TMFILE_HASH>" +
                            "</EXERCISE>";
                }

                course += "<COURSE xsi:type=\"tns: courses4d\">" +
                    "<COURSE_ID xsi:type=\"xsd:int\">" + reader[0] + "</COURSE_ID>" +
                    "<COURSE_NAME xsi:type=\"xsd:string\">" + reader[1] + "</COURSE_NAME>" +
                    "<COURSE_DESCRIPTION xsi:type=\"xsd:string\">" + reader[2] + "</COURSE_DESCRIPTION>" +
                    exerciseList +
                    "</COURSE>";
            }

            // With an empty cursos table the result is an empty COURSES element with only its
            // xsi:type attribute.
            response = "<COURSES xsi:type=\"tns: courses4\">" + course + "</COURSES>";

            database.closeDatabase(); //Cerrar base de datos

            return response;
        }

        /// <summary>
        /// Saves one login in three independent parts. The first stores the training plan (courses,
        /// exercises, their config and infractions) from the response. The second stores the
        /// scheduled exercise into free_practice and settings. The third stores the profile and
        /// credentials into login_info and login_info_data, unless isLoginInitial is set or the
        /// student id is negative. The first two parts each catch their own errors, so a failure
        /// there does not stop the later parts.
        /// </summary>
        public bool insertLoginInfo(string request, string response, bool isLoginInitial)
        {
            bool resultado = false;
            string autopasoAgendado = "false";
            string idCursoSalon = "";
            string idEjercicioEvaluable = "";

            //Parseo de login response
            XmlDocument xmlDocResponse = new XmlDocument();

            // getElement is called twice per field, once to test and once to read. A result of
            // "false" is taken as an absent element and stored as "". Profile fields come from the
            // response and credential fields from the request.
            string id_alumno = SMKCOM.XML.getElement(response, "STUDENT_ID") == "false" ? "" : SMKCOM.XML.getElement(response, "STUDENT_ID");
            string nombre_alumno = SMKCOM.XML.getElement(response, "STUDENT_NAME") == "false" ? "" : SMKCOM.XML.getElement(response, "STUDENT_NAME");
            string edad_alumno = SMKCOM.XML.getElement(response, "STUDENT_AGE") == "false" ? "" : SMKCOM.XML.getElement(response, "STUDENT_AGE");
            string sexo_alumno = SMKCOM.XML.getElement(response, "STUDENT_GENDER") == "false" ? "" : SMKCOM.XML.getElement(response, "STUDENT_GENDER");
            string postal_code_alumno = SMKCOM.XML.getElement(response, "STUDENT_POSTAL_CODE") == "false" ? "" : SMKCOM.XML.getElement(response, "STUDENT_POSTAL_CODE");
            string imagen_alumno = SMKCOM.XML.getElement(response, "STUDENT_PICTURE") == "false" ? "" : SMKCOM.XML.getElement(response, "STUDENT_PICTURE");
            string id_instructor = SMKCOM.XML.getElement(response, "INSTRUCTOR_ID") == "false" ? "" : SMKCOM.XML.getElement(response, "INSTRUCTOR_ID");
            string nombre_instructor = SMKCOM.XML.getElement(response, "INSTRUCTOR_NAME") == "false" ? "" : SMKCOM.XML.getElement(response, "INSTRUCTOR_NAME");
            string imagen_instructor = SMKCOM.XML.getElement(response, "INSTRUCTOR_PICTURE") == "false" ? "" : SMKCOM.XML.getElement(response, "INSTRUCTOR_PICTURE");
            string session_time = SMKCOM.XML.getElement(response, "SESSION_TIME") == "false" ? "" : SMKCOM.XML.getElement(response, "SESSION_TIME");
            string session_id = SMKCOM.XML.getElement(response, "SESSION_ID") == "false" ? "" : SMKCOM.XML.getElement(response, "SESSION_ID");
            string freeEx_state = SMKCOM.XML.getElement(response, "FREE_EXERCISE_STATE") == "false" ? "" : SMKCOM.XML.getElement(response, "FREE_EXERCISE_STATE");
            string lecture_exercise_state = SMKCOM.XML.getElement(response, "LECTURE_EXERCISE_STATE") == "false" ? "" : SMKCOM.XML.getElement(response, "LECTURE_EXERCISE_STATE");
            string alcohol_test_state = SMKCOM.XML.getElement(response, "ALCOHOL_TEST_STATE") == "false" ? "" : SMKCOM.XML.getElement(response, "ALCOHOL_TEST_STATE");
            string student_fingerprint = SMKCOM.XML.getElement(request, "STUDENT_FINGERPRINT") == "false" ? "" : SMKCOM.XML.getElement(request, "STUDENT_FINGERPRINT");
            string student_bio = SMKCOM.XML.getElement(request, "ALUMN_BIO") == "false" ? "" : SMKCOM.XML.getElement(request, "ALUMN_BIO");
            // Falls back to the STUDENT_ names when the ALUMN_ name is absent or empty. Example: a
            // request carrying only STUDENT_BIO gives "" from the ALUMN_BIO lookup, and then
            // STUDENT_BIO's value.
            if (student_bio == "false" || student_bio == "" || student_bio == null)
                student_bio = SMKCOM.XML.getElement(request, "STUDENT_BIO") == "false" ? "" : SMKCOM.XML.getElement(request, "STUDENT_BIO");
            string student_cpf = SMKCOM.XML.getElement(request, "ALUMN_CPF") == "false" ? "" : SMKCOM.XML.getElement(request, "ALUMN_CPF");
            if (student_cpf == "false" || student_cpf == "" || student_cpf == null)
                student_cpf = SMKCOM.XML.getElement(request, "STUDENT_CPF") == "false" ? "" : SMKCOM.XML.getElement(request, "STUDENT_CPF");
            string student_cip = SMKCOM.XML.getElement(request, "STUDENT_CIP") == "false" ? "" : SMKCOM.XML.getElement(request, "STUDENT_CIP");
            string student_email = SMKCOM.XML.getElement(request, "STUDENT_EMAIL") == "false" ? "" : SMKCOM.XML.getElement(request, "STUDENT_EMAIL");
            string instructor_fingerprint = SMKCOM.XML.getElement(request, "INSTRUCTOR_FINGERPRINT") == "false" ? "" : SMKCOM.XML.getElement(request, "INSTRUCTOR_FINGERPRINT");
            string instructor_bio = SMKCOM.XML.getElement(request, "INSTRUCTOR_BIO") == "false" ? "" : SMKCOM.XML.getElement(request, "INSTRUCTOR_BIO");
            string instructor_cpf = SMKCOM.XML.getElement(request, "INSTRUCTOR_CPF") == "false" ? "" : SMKCOM.XML.getElement(request, "INSTRUCTOR_CPF");
            string instructor_cip = SMKCOM.XML.getElement(request, "INSTRUCTOR_CIP") == "false" ? "" : SMKCOM.XML.getElement(request, "INSTRUCTOR_CIP");

            //Critico los ejercicios del plan formativo
            try
            {
                // A response that isn't XML throws here. The catch logs it under "02" and skips
                // only the training plan; the scheduled part and the login tables still run.
                xmlDocResponse.LoadXml(response);

                //Si el response no es false
                if (xml.nodeExists(response, "//EXERCISES"))
                {
                    //Datos curso
                    int idCurso = -1;

                    //datos de ejercicio
                    int idEjercicio = -1;
                    // These values live outside the loops and are reassigned for each exercise
                    // before use, so nothing from one exercise leaks into the SQL of the next,
                    // except exerciseConfig.
                    int tipo = -1;
                    int calificacion = -1;
                    string nombreEjercicio = "";
                    string descripcionEjercicio = "";
                    string tmFile = "";
                    string tmFileHash = "";
                    //para calificación
                    string sql = "";
                    //para evaluador
                    string exerciseConfig = "";

                    //Puntos al inicio evaluador offline 
                    string eficienciaInicial = "0";
                    string seguridadInicial = "0";
                    string pfType = "";

                    log.Info(logLoc, "El alumno tiene un plan formativo configurado en Socrates");

                    // COURSE elements are found anywhere in the response. Their first three
                    // children are read by position as id, name and description, without checking
                    // names.
                    XmlNodeList cursoList = xmlDocResponse.GetElementsByTagName("COURSE");
                    foreach (XmlNode cursoNode in cursoList)
                    {
                        if (cursoNode.Name == "COURSE")
                        {
                            //Añado el curso a la BBDD
                            idCurso = Convert.ToInt32(cursoNode.ChildNodes[0].InnerXml);
                            // Convert.ToInt32 on the line above throws on a non-numeric course id.
                            // The exception ends the whole plan section through the "02" catch,
                            // leaving later courses unsaved.
                            string nombreCurso = cursoNode.ChildNodes[1].InnerXml;
                            nombreCurso = nombreCurso.Replace("'", "''");
                            string descripcionCurso = cursoNode.ChildNodes[2].InnerXml;
                            descripcionCurso = descripcionCurso.Replace("'", "''");
                            // Example: student id "17" and course 3 give insert or replace into
                            // cursos_alumnos (idAlumno,idCurso) values (17,3). sqlInteger leaves
                            // the id unquoted when numeric, and an absent student id becomes ''.
                            sql = "insert or replace into cursos (id,nombre,descripcion) values (" + idCurso.ToString() + ",'" + nombreCurso + "','" + descripcionCurso + "'); insert or replace into cursos_alumnos (idAlumno,idCurso) values (" + sqlInteger(id_alumno) + "," + idCurso.ToString() + ");";
                            if (SMKCOM.database.execQuery(sql))
                            {
                                log.Info(logLoc, "Se ha insertado la información del curso en la base de datos");
                            }
                            else
                            {
                                log.Error(logLoc, "No se ha podido insertar la información del curso en la base de datos");
                            }

                            string sqlEjercicios = "";
                            // Only direct children named EXERCISE are taken. The course's own id,
                            // name and description children fail the name test.
                            foreach (XmlNode exerciseNode in cursoNode.ChildNodes)
                            {
                                if (exerciseNode.Name == "EXERCISE")
                                {
                                    //Parseo información del ejercicio
                                    idEjercicio = Convert.ToInt32(exerciseNode.ChildNodes[0].InnerXml);
                                    // Children 0 to 4 are id, name, description, tipo and
                                    // calificacion, by position. Convert.ToInt16 accepts only
                                    // -32768 to 32767, so a calificacion of 40000 throws
                                    // OverflowException into the "02" catch.
                                    nombreEjercicio = exerciseNode.ChildNodes[1].InnerXml;
                                    nombreEjercicio = nombreEjercicio.Replace("'", "''");
                                    descripcionEjercicio = exerciseNode.ChildNodes[2].InnerXml;
                                    descripcionEjercicio = descripcionEjercicio.Replace("'", "''");
                                    tipo = Convert.ToInt16(exerciseNode.ChildNodes[3].InnerXml);
                                    calificacion = Convert.ToInt16(exerciseNode.ChildNodes[4].InnerXml);
                                    //Si el ejercicio es evaluador se parsean los datos
                                    if (tipo == 1)
                                    {
                                        // Tipo 1 reads tm_file, hash, eficiencia, seguridad and
                                        // pf_type at positions 5 to 9; any other tipo reads
                                        // eficiencia, seguridad and pf_type at 5 to 7. A missing
                                        // child makes the indexer return null and .InnerXml throw,
                                        // and each catch sets the default. Example: a tipo 2
                                        // exercise with six children takes eficiencia from index
                                        // 5, seguridad "0" and pf_type "".
                                        try
                                        {
                                            tmFile = exerciseNode.ChildNodes[5].InnerXml;
                                        }
                                        catch
                                        {
                                            tmFile = "";
                                        }

                                        try
                                        {
                                            tmFileHash = exerciseNode.ChildNodes[6].InnerXml;
                                        }
                                        catch
                                        {
                                            tmFileHash = "";
                                        }
                                        try
                                        {
                                            eficienciaInicial = exerciseNode.ChildNodes[7].InnerXml;
                                        }
                                        catch
                                        {
                                            eficienciaInicial = "0";
                                        }
                                        try
                                        {
                                            seguridadInicial = exerciseNode.ChildNodes[8].InnerXml;
                                        }
                                        catch
                                        {
                                            seguridadInicial = "0";
                                        }

                                        try
                                        {
                                            pfType = exerciseNode.ChildNodes[9].InnerXml; 
                                        }
                                        catch
                                        {
                                            pfType = "";
                                        }
                                    }
                                    else
                                    {
                                        //Si no es evaluador el mapa se deja vacío
                                        tmFile = "";
                                        tmFileHash = "";
                                        try
                                        {
                                            eficienciaInicial = exerciseNode.ChildNodes[5].InnerXml;
                                        }
                                        catch
                                        {
                                            eficienciaInicial = "0";
                                        }
                                        try
                                        {
                                            seguridadInicial = exerciseNode.ChildNodes[6].InnerXml;
                                        }
                                        catch
                                        {
                                            seguridadInicial = "0";
                                        }
                                        try
                                        {
                                            pfType = exerciseNode.ChildNodes[7].InnerXml;
                                        }
                                        catch
                                        {
                                            pfType = "";
                                        }
                                    }

                                    // Escaping happens after extraction, so the defaults pass
                                    // through it too. Name and description were already escaped
                                    // with Replace above, and every text value is then written
                                    // inside quotes.
                                    tmFile = sqlText(tmFile);
                                    tmFileHash = sqlText(tmFileHash);
                                    eficienciaInicial = sqlText(eficienciaInicial);
                                    seguridadInicial = sqlText(seguridadInicial);
                                    pfType = sqlText(pfType);

                                    //Agrego el ejercicio a la base de datos
                                    sqlEjercicios = "delete from ejercicios where id=" + idEjercicio.ToString() + "; " +
                                        "insert or replace into ejercicios (id,idCurso,nombre,descripcion,Tipo,Calificacion,tm_file,tm_file_hash,eficiencia_points,seguridad_points,pf_type) " +
                                        "values (" + idEjercicio.ToString() + "," + idCurso.ToString() + ",'" + nombreEjercicio + "','" + descripcionEjercicio + "'," + tipo.ToString() + ", " + calificacion.ToString() + ",'" + tmFile + "','" + tmFileHash + "','" + eficienciaInicial + "','" + seguridadInicial + "','" + pfType + "'); " +
                                        "update ejercicios set idCurso=" + idCurso.ToString() + ", nombre='" + nombreEjercicio + "', descripcion='" + descripcionEjercicio + "', tipo=" + tipo.ToString() + ", calificacion=" + calificacion.ToString() + ", tm_file='" + tmFile + "', tm_file_hash='" + tmFileHash + "', eficiencia_points='" + eficienciaInicial + "', seguridad_points='" + seguridadInicial + "', pf_type='" + pfType + "' where id=" + idEjercicio.ToString() + ";";

                                    // The batch deletes the row, inserts it again and then updates
                                    // it with the same values, so the net result is one ejercicios
                                    // row holding this exercise's values.
                                    if (SMKCOM.database.execQuery(sqlEjercicios))
                                    {
                                        log.Info(logLoc, "Se ha insertado la información del ejercicio en la base de datos");
                                    }
                                    else
                                    {
                                        log.Error(logLoc, "No se ha podido insertar la información del ejercicio en la base de datos");
                                    }

                                    //Criticado de exercise_config tanto para evaluador como para calificacion
                                    foreach (XmlNode exerciseChildNode in exerciseNode.ChildNodes)
                                    {
                                        //Para el tipo evalador
                                        if (exerciseChildNode.Name == "EXERCISE_CONFIG")
                                        {
                                            // Each child of EXERCISE_CONFIG becomes one row, with
                                            // its element name as name and its InnerXml as value,
                                            // so nested markup is kept as text.
                                            foreach (XmlNode exerciseConfigNode in exerciseChildNode.ChildNodes)
                                            {
                                                exerciseConfig = exerciseConfig + "insert into ejerciciosConfig (idEjercicio, name, value) values (" + idEjercicio.ToString() + ",'" + sqlText(exerciseConfigNode.Name) + "','" + sqlText(exerciseConfigNode.InnerXml) + "');";
                                            }
                                        }

                                        //Para las calificacions obtenemos cada infracción y la puntuación
                                        if (exerciseChildNode.Name == "EXERCISE_INFRACTIONS")
                                        {
                                            // Child 0 is the infraction id and child 1 its points;
                                            // missing points are stored as '0'. If child 0 is
                                            // missing as well, the catch itself throws, and the
                                            // "02" catch ends the plan section.
                                            foreach (XmlNode infractionNode in exerciseChildNode.ChildNodes)
                                            {
                                                try
                                                {
                                                    exerciseConfig = exerciseConfig + "insert into ejerciciosInfractions (idEjercicio, id_infraction, points) values (" + idEjercicio.ToString() + ",'" + sqlText(infractionNode.ChildNodes[0].InnerXml) + "','" + sqlText(infractionNode.ChildNodes[1].InnerXml) + "');";
                                                }
                                                catch
                                                {
                                                    exerciseConfig = exerciseConfig + "insert into ejerciciosInfractions (idEjercicio, id_infraction, points) values (" + idEjercicio.ToString() + ",'" + sqlText(infractionNode.ChildNodes[0].InnerXml) + "','0');";
                                                }
                                            }
                                        }
                                    }
                                    // exerciseConfig is cleared only after a successful run. A
                                    // failed batch is therefore carried into the next exercise's
                                    // batch and tried again after that exercise's deletes. An
                                    // exercise with no EXERCISE_CONFIG or EXERCISE_INFRACTIONS
                                    // child adds nothing, so its existing config and infraction
                                    // rows are kept.
                                    if (exerciseConfig != "")
                                    {
                                        //Insertamos los parámetros configurados en calificacion y evaluador
                                        exerciseConfig = "delete from ejerciciosConfig where idEjercicio=" + idEjercicio.ToString() + ";delete from ejerciciosInfractions where idEjercicio=" + idEjercicio.ToString() + ";" + exerciseConfig;
                                        if (SMKCOM.database.execQuery(exerciseConfig))
                                        {
                                            log.Info(logLoc, "Se ha insertado la información de configuración del ejercicio en la base de datos");
                                            exerciseConfig = "";
                                        }
                                        else
                                        {
                                            log.Error(logLoc, "No se ha podido insertar la información de configuración del ejercicio en la base de datos");
                                        }
                                    }

                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "02: " + ex.Message);
            }

            //Critico el ejercicio del día agendado (scheduledExercise)
            try
            {
                // A second, independent parse, so a failure in the plan section does not stop this
                // one. Its own failures are logged under "03".
                xmlDocResponse.LoadXml(response);

                //Si el response no es false
                if (xml.nodeExists(response, "//SCHEDULED_EXERCISE/EXERCISE_CONFIG"))
                {
                    // Set as soon as the path exists, even if nothing below is saved. It is stored
                    // in login_info.auto_mode, which openNextUnit compares with "true".
                    autopasoAgendado = "true";

                    string sql_scheduled = "";
                    // 1 is stored in settings when the scheduled block carries no EXERCISE_ID
                    // child.
                    int idEjercicio = 1;

                    //Recorremos el XML
                    XmlNodeList scheduledExercise = xmlDocResponse.GetElementsByTagName("SCHEDULED_EXERCISE");
                    foreach (XmlNode scheduledNode in scheduledExercise)
                    {
                        // The second child of SCHEDULED_EXERCISE is taken by position, whatever
                        // its name. Children with an empty or "false" InnerXml are skipped.
                        // Example: <EXERCISE_ID>55</EXERCISE_ID><SCENARIO>3</SCENARIO> gives two
                        // free_practice rows, and idEjercicio becomes 55.
                        foreach (XmlNode exerciseChild in scheduledNode.ChildNodes[1])
                        {
                            if (exerciseChild.InnerXml != "false" && exerciseChild.InnerXml != "")
                            {
                                sql_scheduled += "insert into free_practice (name,value) values ('" + sqlText(exerciseChild.Name) + "','" + sqlText(exerciseChild.InnerXml) + "');";
                                if (exerciseChild.Name == "EXERCISE_ID")
                                    idEjercicio = Convert.ToInt32(exerciseChild.InnerXml);
                            }
                        }
                    }
                    // Nothing is written unless FREE_EXERCISE_STATE was present in the response,
                    // even though autopasoAgendado has already become "true". free_practice is not
                    // emptied first; checkLoginData and cleanSessionsDatabase do that.
                    if (freeEx_state != "")
                    {
                        if (session_time != "false" && session_time != "")
                            sql_scheduled += "insert into free_practice (name,value) values ('SESSION_TIME','" + sqlText(session_time) + "');";
                        if (SMKCOM.database.execQuery(sql_scheduled))
                        {
                            log.Info(logLoc, "Se ha insertado la información de la practica libre en la base de datos");
                            resultado = true;

                            // The settings row is written only after the free-practice batch
                            // succeeds. It is appended without deleting earlier rows and is read
                            // back by checkSettingsLastAgendado.
                            sql_scheduled = "insert into settings (name,value) values ('ultimoLoginTieneAgendado','" + idEjercicio.ToString() + "')";
                            if (SMKCOM.database.execQuery(sql_scheduled))
                            {
                                log.Info(logLoc, "Se ha guardado los settings del agendamiento");
                            }
                        }
                        else
                        {
                            log.Error(logLoc, "Se ha producido un error al guardar la practica libre en la base de datos");
                        }
                    }
                }
                else
                {
                    autopasoAgendado = "false";
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "03: " + ex.Message);
            }

            // When isLoginInitial is set, only the login tables are skipped; the plan and
            // scheduled data above were already written.
            if (isLoginInitial)
            {
                log.Info(logLoc, "No se guarda la información del alumno en la base de datos ya que estaba previamente logeado");
            }
            else
            {
                //No se guardan en base de datos datos de login para usuarios invitados
                if (Int64.Parse(id_alumno) < 0)
                {
                    log.Info(logLoc, "No se guarda la información de la base de datos al tratarse de un usuario invitado");
                }
                else
                {
                    //Guardo La base de datos persistente
                    string sql = "delete from login_info; delete from login_info_data; insert into login_info (student_id,student_name,student_age,student_gender,student_postal_code,student_picture,instructor_id,instructor_name,instructor_picture,session_time,free_exercise_state,lecture_exercise_state,alcohol_test_state,auto_mode,scheduled_lectureID,scheduled_unitID) values ('" + sqlText(id_alumno) + "','" + sqlText(nombre_alumno) + "','" + sqlText(edad_alumno) + "','" + sqlText(sexo_alumno) + "','" + sqlText(postal_code_alumno) + "','" + sqlText(imagen_alumno) + "','" + sqlText(id_instructor) + "','" + sqlText(nombre_instructor) + "','" + sqlText(imagen_instructor) + "','" + sqlText(session_time) + "','" + sqlText(freeEx_state) + "','" + sqlText(lecture_exercise_state) + "','" + sqlText(alcohol_test_state) + "','" + autopasoAgendado + "','" + idCursoSalon + "','" + idEjercicioEvaluable + "'); insert into login_info_data (student_fingerprint,alumn_bio,alumn_cpf, alumn_cip,alumn_email,instructor_fingerprint,instructor_bio,instructor_cpf,instructor_cip) values ('" + sqlText(student_fingerprint) + "','" + sqlText(student_bio) + "','" + sqlText(student_cpf) + "','" + sqlText(student_cip) + "','" + sqlText(student_email) + "','" + sqlText(instructor_fingerprint) + "','" + sqlText(instructor_bio) + "','" + sqlText(instructor_cpf) + "','" + sqlText(instructor_cip) + "')";


                    // Both tables are emptied before their single inserts, which keeps at most one
                    // row in each for the readers in checkLoginData and checkLoginExists.
                    // scheduled_lectureID and scheduled_unitID get the empty idCursoSalon and
                    // idEjercicioEvaluable.
                    if (SMKCOM.database.execQuery(sql))
                    {
                        log.Info(logLoc, "Se ha insertado la información del alumno a la base de datos local");
                        resultado = true;
                    }
                    else
                    {
                        log.Info(logLoc, "No se ha podido insertar la información del alumno a la base de datos local");
                    }
                }
            }

            // The result is forced to true here, whatever the inserts above reported. Only an
            // exception makes the method end differently.
            resultado = true;
            return resultado;
        }

        /// <summary>
        /// Stores a fixed list of scenario and vehicle settings into free_practice, each read by
        /// name from the whole response. Unlike insertLoginInfo, a "false" from getElement is
        /// stored as it comes. Nothing is deleted first, and the caller must have opened the
        /// connection. Returns true only when the batch runs and reports success.
        /// </summary>
        public bool saveFreePracticeParams(string response)
        {
            bool resultado = false;
            string sql_notscheduled = "";
            //Critico ejercicio del día agendado (scheduledExercise)
            try
            {
                //Si el response no es false
                if (xml.nodeExists(response, "//SCHEDULED_EXERCISE/EXERCISE_CONFIG"))
                {
                    log.Info(logLoc, "EXERCISE_CONFIG existe");

                    // Each pair is a separate statement in one batch. Adding a setting means
                    // adding a line with its element name as both the stored name and the lookup
                    // key.
                    sql_notscheduled += "insert into free_practice (name,value) values ('SESSION_TIME','" + sqlText(SMKCOM.XML.getElement(response, "SESSION_TIME")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('SCENARIO','" + sqlText(SMKCOM.XML.getElement(response, "SCENARIO")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('SPAWN_POINT','" + sqlText(SMKCOM.XML.getElement(response, "SPAWN_POINT")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('DAYTIME','" + sqlText(SMKCOM.XML.getElement(response, "DAYTIME")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('WEATHER_TYPE','" + sqlText(SMKCOM.XML.getElement(response, "WEATHER_TYPE")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('WEATHER_INTENSITY','" + sqlText(SMKCOM.XML.getElement(response, "WEATHER_INTENSITY")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('WIND_INTENSITY','" + sqlText(SMKCOM.XML.getElement(response, "WIND_INTENSITY")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('WIND_DIRECTION','" + sqlText(SMKCOM.XML.getElement(response, "WIND_DIRECTION")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('TRAFFIC_INTENSITY','" + sqlText(SMKCOM.XML.getElement(response, "TRAFFIC_INTENSITY")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('VEHICLE_TYPE','" + sqlText(SMKCOM.XML.getElement(response, "VEHICLE_TYPE")) + "');";

                    sql_notscheduled += "insert into free_practice (name,value) values ('TRANSMISSION_TYPE','" + sqlText(SMKCOM.XML.getElement(response, "TRANSMISSION_TYPE")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('CHARGE_TYPE','" + sqlText(SMKCOM.XML.getElement(response, "CHARGE_TYPE")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('POSITION_CHARGE','" + sqlText(SMKCOM.XML.getElement(response, "POSITION_CHARGE")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('LAT_POSITION_CHARGE','" + sqlText(SMKCOM.XML.getElement(response, "LAT_POSITION_CHARGE")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('VERT_POSITION_CHARGE','" + sqlText(SMKCOM.XML.getElement(response, "VERT_POSITION_CHARGE")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('WEIGHT_CHARGE','" + sqlText(SMKCOM.XML.getElement(response, "WEIGHT_CHARGE")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('ABS','" + sqlText(SMKCOM.XML.getElement(response, "ABS")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('ASR','" + sqlText(SMKCOM.XML.getElement(response, "ASR")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('ESP','" + sqlText(SMKCOM.XML.getElement(response, "ESP")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('CHARGE_VISCOSITY','" + sqlText(SMKCOM.XML.getElement(response, "CHARGE_VISCOSITY")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('SPEED_LIMITER','" + sqlText(SMKCOM.XML.getElement(response, "SPEED_LIMITER")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('CRUISE_SPEED','" + sqlText(SMKCOM.XML.getElement(response, "CRUISE_SPEED")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('BLIND_SPOT_SENSOR','" + sqlText(SMKCOM.XML.getElement(response, "BLIND_SPOT_SENSOR")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('PARKING_SENSOR','" + sqlText(SMKCOM.XML.getElement(response, "PARKING_SENSOR")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('BREATHALYZER_LEVEL','" + sqlText(SMKCOM.XML.getElement(response, "BREATHALYZER_LEVEL")) + "');";
                    sql_notscheduled += "insert into free_practice (name,value) values ('TIREDNESS_LEVEL','" + sqlText(SMKCOM.XML.getElement(response, "TIREDNESS_LEVEL")) + "');";

                    if (SMKCOM.database.execQuery(sql_notscheduled))
                    {
                        log.Info(logLoc, "Se ha insertado la información de la practica libre en la base de datos");
                        resultado = true;
                    }
                    else
                    {
                        log.Error(logLoc, "Se ha producido un error al guardar la practica libre en la base de datos");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "03: " + ex.Message);
            }

            return resultado;
        }

        /// <summary>
        /// Adds the stored limits of vehicle to a SESSION_BEGIN_RESPONSE document as a VEHICLE_INFO
        /// element and returns the new XML. When no vehicle row matches, the response comes back
        /// unchanged and is never parsed.
        /// </summary>
        public string getVehicleDataToBeginResponse(string response, string vehicle)
        {
            database.connectDatabase(); //Conectar a base de datos

            string sql = "select * from vehicles where vehicle='" + sqlText(vehicle) + "'";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                //Convert the string to XmlDocument object
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(response);

                //Clone the node
                //From the root find the relevant node and get its value
                XmlNode node = xmlDoc.SelectSingleNode("SESSION_BEGIN_RESPONSE");

                // The root must be SESSION_BEGIN_RESPONSE, or node is null and AppendChild throws.
                // Since a clone is what enters the document, the new VEHICLE_INFO is found again
                // by path before its children are added.
                XmlNode replace_node = xmlDoc.CreateNode(XmlNodeType.Element, "VEHICLE_INFO", null);
                node.AppendChild(replace_node.Clone());

                XmlNode vehicle_root = xmlDoc.SelectSingleNode("SESSION_BEGIN_RESPONSE/VEHICLE_INFO");

                XmlNode speed_max_node = xmlDoc.CreateNode(XmlNodeType.Element, "SPEED_MAX", null);
                // Columns of select * are read by position 1 to 5, after the vehicle name. The
                // table must keep the column order that saveVehicles names: speed_max, rpm_max,
                // rpm_green, rpm_yellow, rpm_red.
                speed_max_node.InnerText = Convert.ToString(reader[1]);
                vehicle_root.AppendChild(speed_max_node.Clone());

                XmlNode rpm_max_node = xmlDoc.CreateNode(XmlNodeType.Element, "RPM_MAX", null);
                rpm_max_node.InnerText = Convert.ToString(reader[2]);
                vehicle_root.AppendChild(rpm_max_node.Clone());

                XmlNode rpm_green_node = xmlDoc.CreateNode(XmlNodeType.Element, "RPM_GREEN", null);
                rpm_green_node.InnerText = Convert.ToString(reader[3]);
                vehicle_root.AppendChild(rpm_green_node.Clone());

                XmlNode rpm_yellow_node = xmlDoc.CreateNode(XmlNodeType.Element, "RPM_YELLOW", null);
                rpm_yellow_node.InnerText = Convert.ToString(reader[4]);
                vehicle_root.AppendChild(rpm_yellow_node.Clone());

                XmlNode rpm_red_node = xmlDoc.CreateNode(XmlNodeType.Element, "RPM_RED", null);
                rpm_red_node.InnerText = Convert.ToString(reader[5]);
                vehicle_root.AppendChild(rpm_red_node.Clone());

                //Update the orginal xml request
                response = xmlDoc.OuterXml;
            }

            database.closeDatabase(); //Cerrar base de datos
            return response;
        }

        /// <summary>
        /// Same fixed list as saveFreePracticeParams, but written to current_session_vars. The
        /// condition is looser: an EXERCISE_CONFIG anywhere in the response is enough.
        /// getCurrentSessionConfiguration reads these pairs, and cleanSessionsDatabase empties
        /// them.
        /// </summary>
        public bool saveCurrentSessionParams(string response)
        {
            bool resultado = false;
            string sql_notscheduled = "";

            //Critico ejercicio del día agendado (scheduledExercise)
            try
            {
                //Si el response no es false
                if (xml.nodeExists(response, "//EXERCISE_CONFIG"))
                {
                    log.Info(logLoc, "EXERCISE_CONFIG existe");

                    sql_notscheduled += "insert into current_session_vars (name,value) values ('SESSION_TIME','" + sqlText(SMKCOM.XML.getElement(response, "SESSION_TIME")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('SCENARIO','" + sqlText(SMKCOM.XML.getElement(response, "SCENARIO")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('SPAWN_POINT','" + sqlText(SMKCOM.XML.getElement(response, "SPAWN_POINT")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('DAYTIME','" + sqlText(SMKCOM.XML.getElement(response, "DAYTIME")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('WEATHER_TYPE','" + sqlText(SMKCOM.XML.getElement(response, "WEATHER_TYPE")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('WEATHER_INTENSITY','" + sqlText(SMKCOM.XML.getElement(response, "WEATHER_INTENSITY")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('WIND_INTENSITY','" + sqlText(SMKCOM.XML.getElement(response, "WIND_INTENSITY")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('WIND_DIRECTION','" + sqlText(SMKCOM.XML.getElement(response, "WIND_DIRECTION")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('TRAFFIC_INTENSITY','" + sqlText(SMKCOM.XML.getElement(response, "TRAFFIC_INTENSITY")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('VEHICLE_TYPE','" + sqlText(SMKCOM.XML.getElement(response, "VEHICLE_TYPE")) + "');";

                    sql_notscheduled += "insert into current_session_vars (name,value) values ('TRANSMISSION_TYPE','" + sqlText(SMKCOM.XML.getElement(response, "TRANSMISSION_TYPE")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('CHARGE_TYPE','" + sqlText(SMKCOM.XML.getElement(response, "CHARGE_TYPE")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('POSITION_CHARGE','" + sqlText(SMKCOM.XML.getElement(response, "POSITION_CHARGE")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('LAT_POSITION_CHARGE','" + sqlText(SMKCOM.XML.getElement(response, "LAT_POSITION_CHARGE")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('VERT_POSITION_CHARGE','" + sqlText(SMKCOM.XML.getElement(response, "VERT_POSITION_CHARGE")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('WEIGHT_CHARGE','" + sqlText(SMKCOM.XML.getElement(response, "WEIGHT_CHARGE")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('ABS','" + sqlText(SMKCOM.XML.getElement(response, "ABS")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('ASR','" + sqlText(SMKCOM.XML.getElement(response, "ASR")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('ESP','" + sqlText(SMKCOM.XML.getElement(response, "ESP")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('CHARGE_VISCOSITY','" + sqlText(SMKCOM.XML.getElement(response, "CHARGE_VISCOSITY")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('SPEED_LIMITER','" + sqlText(SMKCOM.XML.getElement(response, "SPEED_LIMITER")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('CRUISE_SPEED','" + sqlText(SMKCOM.XML.getElement(response, "CRUISE_SPEED")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('BLIND_SPOT_SENSOR','" + sqlText(SMKCOM.XML.getElement(response, "BLIND_SPOT_SENSOR")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('PARKING_SENSOR','" + sqlText(SMKCOM.XML.getElement(response, "PARKING_SENSOR")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('BREATHALYZER_LEVEL','" + sqlText(SMKCOM.XML.getElement(response, "BREATHALYZER_LEVEL")) + "');";
                    sql_notscheduled += "insert into current_session_vars (name,value) values ('TIREDNESS_LEVEL','" + sqlText(SMKCOM.XML.getElement(response, "TIREDNESS_LEVEL")) + "');";

                    if (SMKCOM.database.execQuery(sql_notscheduled))
                    {
                        log.Info(logLoc, "Se ha insertado la información de la practica libre en la base de datos");
                        resultado = true;
                    }
                    else
                    {
                        log.Error(logLoc, "Se ha producido un error al guardar la practica libre en la base de datos");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(logLoc, "03: " + ex.Message);
            }

            return resultado;
        }

        /// <summary>
        /// Replaces the single login_info_sessions row in one batch, so getSessionIDDatabase always
        /// finds the latest id. Returns true when the batch reports success.
        /// </summary>
        public bool insertLoginSessionID(string studentID, string sessionID)
        {
            bool resultado = false;
            log.Info(logLoc, "Se inserta el identificador de la sesión programada para el alumno");
            database.connectDatabase();
            string sql = "delete from login_info_sessions; insert into login_info_sessions (student_id,session_id) values ('" + sqlText(studentID) + "','" + sqlText(sessionID) + "');";
            if (SMKCOM.database.execQuery(sql))
            {
                log.Info(logLoc, "Se ha insertado la sesión en la base de datos del alumno");
                resultado = true;
            }
            else
            {
                log.Info(logLoc, "Se ha producido un error al insertar la sesión del alumno en la base de datos");
            }
            database.closeDatabase();

            return resultado;
        }

        /// <summary>
        /// Reads auto_mode from the stored login. When it is "true" and the request holds
        /// LECTURE_RESULT elements, each result is classed as an evaluator exercise (type "9"), a
        /// failed exercise or a passed one. The branches differ only in what they log. The method
        /// opens and closes its own connection.
        /// </summary>
        public void openNextUnit(string request)
        {
            string sql = "";
            string autoMode = "false";

            database.connectDatabase();

            //Comprobando el modo del plan formativo
            log.Info(logLoc, "Se comprueba el modo en el que esta configurado el plan formativo del usuario");
            // With several login_info rows the last auto_mode wins; with none, autoMode keeps its
            // "false" default and the request is not parsed.
            sql = "SELECT auto_mode FROM login_info";
            SqliteDataReader reader = SMKCOM.database.executeSelect(sql);
            while (reader.Read())
            {
                autoMode = Convert.ToString(reader[0]);
                log.Info(logLoc, "Plan formativo en modo automático: " + autoMode);
            }

            //Si el modo del plan formativo es automático
            //El paso a la siguiente unidad solo se produce cuando viene dentro de un resultado de lectura se habilita el siguiente aula
            if (autoMode == "true")
            {
                XmlDocument xmlDocResponse = new XmlDocument();
                // A request that isn't XML throws here. Nothing in this method catches it, so
                // closeDatabase does not run.
                xmlDocResponse.LoadXml(request);

                //Verificamos si el request es un resultado de lectura
                if (xml.nodeExists(request, "//LECTURE_RESULT"))
                {
                    //Es un resultado de lectura, seguimos con el proceso
                    log.Info(logLoc, "Es una finalización de ejercicio, se continua el proceso");

                    XmlNodeList exerciseResult = xmlDocResponse.GetElementsByTagName("LECTURE_RESULT");
                    foreach (XmlNode exerciseRoot in exerciseResult)
                    {
                        // Read by position: child 0 of LECTURE_RESULT is the exercise type, and
                        // inside child 1, index 0 is the exercise id and index 3 the stars. A
                        // shorter structure makes the indexer return null and the InnerXml access
                        // throw.
                        log.Info(logLoc, "El ejercicio realizado es: " + exerciseRoot.ChildNodes[0].InnerXml + "." + exerciseRoot.ChildNodes[1].ChildNodes[0].InnerXml);
                        log.Info(logLoc, "Número de estrellas obtenidas: " + exerciseRoot.ChildNodes[1].ChildNodes[3].InnerXml);

                        string tipoEjercicio = exerciseRoot.ChildNodes[0].InnerXml;
                        string idEjercicio = exerciseRoot.ChildNodes[1].ChildNodes[0].InnerXml;
                        string numEstrellas = exerciseRoot.ChildNodes[1].ChildNodes[3].InnerXml;

                        //Si el tipo de ejercicio es evaluador el ejercicio se considera finalizado, no es necesario abrir la siguiente unidad
                        if (tipoEjercicio == "9")
                        {
                            log.Info(logLoc, "Es Evaluador, se abre el siguiente ejercicio");
                        }
                        //si es otro tipo de ejercicio hay que ver el resultado
                        else
                        {
                            log.Info(logLoc, "Es un ejercicio, se evalua si tiene que abrirse el siguiente ejercicio");
                            // Example: stars "" or "0" count as not passed, while any other text,
                            // such as "2", counts as passed. The type "9" branch above is taken
                            // without looking at stars.
                            if (numEstrellas == "" || numEstrellas == "0")
                            {
                                log.Info(logLoc, "Ejercicio no superado, no es necesario continuar el proceso");
                            }
                            else
                            {
                                log.Info(logLoc, "Ejercicio superado, se comprueba si hay que abrir el aula siguiente");
                            }
                        }
                    }
                }
                else
                {
                    //Es una finalización de la practica libre o no se ha podido realizar la comprobación de ejercicio
                    log.Info(logLoc, "Es una finalización de practica libre, no es necesario realizar más operaciones");
                }
            }

            database.closeDatabase();
        }
    }
}
