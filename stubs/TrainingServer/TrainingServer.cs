// Stand-in for the training server, which is not here. A small HTTP server on 127.0.0.1 that
// answers every operation the plug-in calls: SOAP by its SOAPAction, JSON by the last segment of
// its path, and the GET of an exercise package. Each answer is worked out from the request and
// from data.xml beside it (or the file named after the port), read again on every request.
// It is not a rebuild of the real server.
//   usage: TrainingServer.exe PORT [DATA_FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TrainingServerStub
{
    /// <summary>
    /// Start opens the listener and a background thread that takes each connection and hands it to
    /// the thread pool, so requests are answered concurrently; Stop closes the listener, which ends
    /// that loop. Each request is first added under a lock to Requests, which callers can inspect,
    /// and only then dispatched by method, SOAPAction or path. Session and mission ids come from
    /// one counter shared by the SOAP and JSON operations, incremented atomically from 5000. An
    /// unknown operation or package gives 404, and any other failure, such as an unparseable body,
    /// gives 500, both with the exception message as plain text.
    /// </summary>
    public class TrainingServer
    {
        private static readonly XNamespace soapEnv = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace tns = "urn:socratesWSDL";

        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFile;
        private int lastId = 5000;

        /// <summary>"path SOAPAction: body" of every request received, oldest first.</summary>
        public readonly List<string> Requests = new List<string>();

        public TrainingServer(int port, string dataFile)
        {
            this.dataFile = dataFile;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml");
            new TrainingServer(port, data).Start();
            Console.WriteLine("Servidor de formación (stand-in) escuchando en http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => answer(context));
            }
        }

        private void answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string action = request.Headers["SOAPAction"]?.Trim('"');
            string name = request.Url.AbsolutePath + (action == null ? "" : " " + action);
            lock (Requests) Requests.Add(name + ": " + body);
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + request.HttpMethod + " " + name);

            byte[] reply;
            string contentType = "text/xml; charset=utf-8";
            int status = 200;
            try
            {
                XElement data = XElement.Load(dataFile);
                string baseUrl = request.Url.GetLeftPart(UriPartial.Authority);
                if (request.HttpMethod == "GET" && request.Url.AbsolutePath.StartsWith("/packages/"))
                {
                    contentType = "application/zip";
                    reply = package(data, Path.GetFileNameWithoutExtension(request.Url.AbsolutePath));
                }
                else if (action != null)
                {
                    reply = Encoding.UTF8.GetBytes(soap(action, XElement.Parse(body), data, baseUrl));
                }
                else
                {
                    contentType = "application/json; charset=utf-8";
                    string service = request.Url.Segments.Last();
                    reply = Encoding.UTF8.GetBytes(json(service, JObject.Parse(body), data).ToString(Formatting.None));
                }
            }
            catch (Exception e)
            {
                status = e is KeyNotFoundException ? 404 : 500;
                contentType = "text/plain; charset=utf-8";
                reply = Encoding.UTF8.GetBytes(e.Message);
            }

            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        private string soap(string action, XElement request, XElement data, string baseUrl)
        {
            switch (action)
            {
                case "login5":
                    return login(request, data, baseUrl);
                case "session_begin4":
                    return envelope(action, ok(), new XElement("SESSION_ID", Interlocked.Increment(ref lastId)));
                case "session_end4":
                case "saveTelemetry":
                    string sessionId = value(request, "SESSION_ID");
                    if (sessionId == "") return envelope(action, code(1, "Sesión no indicada"));
                    return envelope(action, ok(), new XElement("SESSION_ID", sessionId));
                case "product_infractions":
                    XElement product = data.Elements("product").FirstOrDefault(p => (string)p.Attribute("model") == value(request, "PRODUCT_MODEL"));
                    if (product == null) return envelope(action, code(2, "Producto no encontrado"));
                    return envelope(action, new XElement("INFRACTIONS", product.Elements()), ok());
                case "vehicleData":
                    XElement[] vehicles = data.Elements("vehicle").Select(v => new XElement("VEHICLE", v.Elements())).ToArray();
                    // RETURN_CODE is the number of vehicles.
                    return envelope(action, new XElement("VEHICLES", vehicles), code(vehicles.Length, "Mensaje OK"));
                case "downloadManager":
                    return envelope(action, new XElement("DOWNLOAD_EXERCISES",
                        packaged(data).Select(e => new XElement("EXERCISE",
                            e.Element("EXERCISE_ID"),
                            new XElement("EXERCISE_URL", packageUrl(baseUrl, e)),
                            new XElement("EXERCISE_HASH", hash(e))))), ok());
                default:
                    throw new KeyNotFoundException("Operación desconocida: " + action);
            }
        }

        /// <summary>The student that any identifier of the request names, with courses and exercises.</summary>
        private string login(XElement request, XElement data, string baseUrl)
        {
            string[][] identifiers = { new[] { "ALUMN_BIO", "STUDENT_BIO" }, new[] { "ALUMN_CPF", "STUDENT_CPF" }, new[] { "STUDENT_EMAIL" }, new[] { "STUDENT_CIP" } };
            XElement student = data.Elements("student").FirstOrDefault(s => identifiers.Any(names =>
            {
                string given = value(request, names);
                return given != "" && given == (string)s.Element(names.Last());
            }));
            if (student == null) return envelope("login5", code(3, "Alumno no encontrado"));

            IEnumerable<XElement> courses = data.Elements("course")
                .Where(c => student.Elements("COURSE_ID").Any(id => id.Value == c.Element("COURSE_ID").Value))
                .Select(c => new XElement("COURSE", fields(c, "COURSE_ID", "COURSE_NAME", "COURSE_DESCRIPTION"),
                    c.Elements("EXERCISE_ID").Select(id => loginExercise(data.Elements("exercise").First(e => e.Element("EXERCISE_ID").Value == id.Value), baseUrl))));
            return envelope("login5",
                new XElement("STUDENT_PROFILE", fields(student, "STUDENT_ID", "STUDENT_NAME", "STUDENT_AGE", "STUDENT_GENDER", "STUDENT_POSTAL_CODE", "STUDENT_PICTURE")),
                new XElement("INSTRUCTOR_PROFILE", fields(student, "INSTRUCTOR_ID", "INSTRUCTOR_NAME", "INSTRUCTOR_PICTURE")),
                fields(student, "SESSION_TIME"),
                new XElement("FREE_EXERCISE", fields(student, "FREE_EXERCISE_STATE")),
                new XElement("LECTURE_EXERCISE", fields(student, "LECTURE_EXERCISE_STATE")),
                new XElement("ALCOHOL_TEST", fields(student, "ALCOHOL_TEST_STATE")),
                new XElement("EXERCISES", new XElement("EXERCISE_STATE", 1), new XElement("COURSES", courses)),
                student.Element("SESSION_ID"),
                ok());
        }

        /// <summary>The exercise as a login lists it: a type 1 exercise names its package and hash after its calification.</summary>
        private static XElement loginExercise(XElement exercise, string baseUrl)
        {
            XElement result = new XElement("EXERCISE");
            foreach (XElement child in exercise.Elements().Where(c => c.Name != "TM"))
            {
                result.Add(child);
                if (child.Name == "EXERCISE_CALIFICATION" && exercise.Element("TM") != null)
                {
                    result.Add(new XElement("EXERCISE_TMFILE", packageUrl(baseUrl, exercise)), new XElement("EXERCISE_TMFILE_HASH", hash(exercise)));
                }
            }
            return result;
        }

        private JObject json(string service, JObject request, XElement data)
        {
            switch (service)
            {
                case "sessionBegin":
                    return new JObject { ["RETURN_CODE"] = "0", ["RETURN_MESSAGE"] = "Mensaje OK", ["SESSION_ID"] = Interlocked.Increment(ref lastId), ["STUDENT_ID"] = request["STUDENT_ID"] };
                case "sessionEnd":
                    return new JObject { ["RETURN_CODE"] = "0", ["RETURN_MESSAGE"] = "Mensaje OK", ["SESSION_ID"] = request["SESSION_ID"] };
                case "exerciseInfo":
                    XElement exercise = data.Elements("exercise").FirstOrDefault(e => e.Element("EXERCISE_ID").Value == (string)request["EXERCISE_ID"]);
                    if (exercise == null) return new JObject { ["RETURN_CODE"] = "1", ["RETURN_MESSAGE"] = "Ejercicio no encontrado" };
                    JObject info = row(exercise, "EXERCISE_ID", "EXERCISE_NAME", "EXERCISE_TYPE");
                    info["EXERCISE_CONFIG"] = row(exercise.Element("EXERCISE_CONFIG"));
                    info.AddFirst(new JProperty("RETURN_MESSAGE", "Mensaje OK"));
                    info.AddFirst(new JProperty("RETURN_CODE", "0"));
                    return info;
                case "createMissionID":
                    return new JObject { ["RETURN_CODE"] = "0", ["RETURN_MESSAGE"] = "Mensaje OK", ["MISSION_ID"] = Interlocked.Increment(ref lastId) };
                case "simulatorSceneries":
                    return list(request, "SCENERIES", data.Elements("scenery").Select(e => row(e)));
                case "simulatorVehicles":
                    return list(request, "VEHICLES", data.Elements("vehicle").Select(e => row(e)));
                case "centerSimulators":
                    return list(request, "SIMULATORS", data.Elements("simulator").Select(e => row(e)));
                case "centerStudents":
                    return list(request, "STUDENTS", data.Elements("student").Select(e => row(e, "STUDENT_ID", "STUDENT_NAME")));
                case "centerExercises":
                    string term = (string)request["SEARCH_TERM"] ?? "";
                    return list(request, "EXERCISES", data.Elements("exercise")
                        .Where(e => e.Element("EXERCISE_NAME").Value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(e => row(e, "EXERCISE_ID", "EXERCISE_NAME", "EXERCISE_TYPE")));
                case "centerSessions":
                    return list(request, "SESSIONS", data.Elements("session").Select(e => row(e)));
                default:
                    throw new KeyNotFoundException("Servicio desconocido: " + service);
            }
        }

        private static JObject list(JObject request, string name, IEnumerable<JObject> rows)
        {
            return new JObject { ["RETURN_CODE"] = "0", ["RETURN_MESSAGE"] = "Mensaje OK", ["SERIAL_NUMBER"] = request["SERIAL_NUMBER"], [name] = new JArray(rows) };
        }

        /// <summary>The named children of element (all of them when none is named) as a JSON object.</summary>
        private static JObject row(XElement element, params string[] names)
        {
            return new JObject(element.Elements()
                .Where(c => names.Length == 0 || names.Contains(c.Name.LocalName))
                .Select(c => new JProperty(c.Name.LocalName, c.Value)));
        }

        private static byte[] package(XElement data, string exerciseId)
        {
            XElement exercise = packaged(data).FirstOrDefault(e => e.Element("EXERCISE_ID").Value == exerciseId);
            if (exercise == null) throw new KeyNotFoundException("Paquete no encontrado: " + exerciseId);
            using (ZipFile zip = new ZipFile())
            using (MemoryStream stream = new MemoryStream())
            {
                zip.AddEntry(exerciseId + ".tm", exercise.Element("TM").Value, Encoding.UTF8);
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>Exercises that have a package: those holding a .tm file.</summary>
        private static IEnumerable<XElement> packaged(XElement data)
        {
            return data.Elements("exercise").Where(e => e.Element("TM") != null);
        }

        private static string packageUrl(string baseUrl, XElement exercise)
        {
            return baseUrl + "/packages/" + exercise.Element("EXERCISE_ID").Value + ".zip";
        }

        /// <summary>Hex MD5 of the exercise's .tm content, so that the hash changes with it.</summary>
        private static string hash(XElement exercise)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(exercise.Element("TM").Value))).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>The first value, neither empty nor "false", of any element of the request with one of these names.</summary>
        private static string value(XElement request, params string[] names)
        {
            return request.Descendants().Where(e => names.Contains(e.Name.LocalName) && !e.HasElements)
                .Select(e => e.Value).FirstOrDefault(v => v != "" && v != "false") ?? "";
        }

        private static XElement[] fields(XElement source, params string[] names)
        {
            return names.Select(n => new XElement(n, (string)source.Element(n))).ToArray();
        }

        private static XElement[] code(int returnCode, string message)
        {
            return new[] { new XElement("RETURN_CODE", returnCode), new XElement("RETURN_MESSAGE", message) };
        }

        private static XElement[] ok()
        {
            return code(0, "Mensaje OK");
        }

        private static string envelope(string operation, params object[] content)
        {
            XElement reply = new XElement(soapEnv + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP-ENV", soapEnv),
                new XElement(soapEnv + "Body",
                    new XElement(tns + (operation + "Response"), new XAttribute(XNamespace.Xmlns + "ns1", tns),
                        new XElement(operation, content))));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + reply.ToString(SaveOptions.DisableFormatting);
        }
    }
}
