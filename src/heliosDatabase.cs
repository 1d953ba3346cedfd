/*
 * Reads students, courses, exercises, exercise settings, simulator product types and the schema
 * version from a SQLite database through a heliosConnection built from the configured path. Each
 * query method first asks the connection whether the database is available, which opens the
 * connection when needed. It then builds a SQL string, runs it through executeSelect,
 * executeScalar or numRows, and copies each column into a string dictionary keyed by column name,
 * with NULL stored as an empty string. Failures are logged and swallowed, so callers get an empty
 * dictionary or list, an empty string, false or -1 instead of an exception. Exercise settings can
 * also come from a static, lock-guarded memory cache that all instances share, with a 30-minute
 * lifetime per exercise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Data.Sqlite;
using SMKCOM;

namespace TelviRel
{
	/// <summary>
	/// Maneja todas las consultas específicas de Helios (SQLite MASTER)
	/// </summary>
	public class heliosDatabase
	{
		/// <summary>
		/// One connection per instance. It is created in the constructor but only opened by the
		/// first availability check, which calls connectDatabase when it is not yet connected.
		/// </summary>
		private heliosConnection connection;
		/// <summary>
		/// Only its heliosDatabase path is read, in the constructor. The locals named config in
		/// getExerciseConfig and getExerciseConfigCached hide this field inside those methods.
		/// </summary>
		private socratesConfig config;
		
		// Cache en memoria para configuraciones de ejercicio
		private static Dictionary<int, Dictionary<string, string>> _exerciseConfigCache = new Dictionary<int, Dictionary<string, string>>();
		/// <summary>
		/// Holds the time each cached entry was stored, keyed by exercise id. An entry counts as
		/// cached only when both maps hold the key.
		/// </summary>
		private static Dictionary<int, DateTime> _cacheTimestamps = new Dictionary<int, DateTime>();
		// Guards both maps, which concurrent requests read and change
		private static readonly object _cacheLock = new object();
		/// <summary>
		/// Compared with the fractional minutes since storage. An entry stored 29.9 minutes ago is
		/// served, while one stored 30 minutes ago is dropped and read again.
		/// </summary>
		private const int CACHE_TTL_MINUTES = 30; // Cache válido por 30 minutos
		private string logLoc = "socratesSOAP.HeliosDB";
		private LOG log = new LOG();
		/// <summary>
		/// Reset and started just before each executeSelect call and stopped right after it. It
		/// therefore covers only the time to obtain the reader, not the time to read the rows.
		/// </summary>
		private Stopwatch stopW = new Stopwatch();

		/// <summary>
		/// Constructor que inicializa la conexión a Helios
		/// </summary>
		public heliosDatabase(socratesConfig configuration)
		{
			config = configuration;
			// The path is passed on unchanged. Whether the file exists is checked only when a
			// query first runs.
			connection = new heliosConnection(config.heliosDatabase);
		}

		/// <summary>
		/// Escapa las comillas simples de un texto para usarlo en un literal SQL
		/// </summary>
		private static string escapeSqlText(string value)
		{
			// Doubling each single quote keeps the value inside the quoted literal: it's becomes
			// it''s, which SQLite reads back as it's. Null stays null, and string concatenation in
			// the callers turns it into an empty literal ''.
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Verifica si Helios está disponible
		/// </summary>
		public bool isHeliosAvailable()
		{
			try
			{
				// The connection returns false when the file is missing and opens itself on first
				// use. When it is already open, it runs a count on schema_metadata to prove that
				// it still answers.
				return connection.isHeliosAvailable();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error verificando disponibilidad de Helios: " + ex.Message);
				return false;
			}
		}

			
			/// <summary>
		/// Obtiene un estudiante por código personal
		/// </summary>
		public Dictionary<string, string> getStudentByCode(string codigoPersonal)
		{
			// Stays empty when the database is unavailable, no row matches or the query fails, so
			// callers test Count rather than null.
			Dictionary<string, string> studentInfo = new Dictionary<string, string>();
			
			try
			{
				// This check also opens a closed connection, so executeSelect below normally finds
				// it already connected.
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de estudiante");
					return studentInfo;
				}

				// LIMIT 1 means that when several rows share a codigoPersonal, the first row
				// SQLite returns is used.
				string query = "SELECT member_id, username, codigoPersonal, codigoTelematics, name, last_name, updatedon " +
				              "FROM students WHERE codigoPersonal = '" + escapeSqlText(codigoPersonal) + "' LIMIT 1";
				
				stopW.Reset();
				stopW.Start();
				
				// Returns null when the connection cannot be opened or the statement fails. The
				// null check below turns that into an empty result.
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				// Read is called only once, so at most one row is copied. Columns are read by
				// position, so the indexes must follow the SELECT list.
				if (reader != null && reader.Read())
				{
					// A NULL column arrives as DBNull, whose string form is empty, and the ??
					// covers a null reference, so every key holds a string.
					studentInfo["member_id"] = reader[0]?.ToString() ?? "";
					studentInfo["username"] = reader[1]?.ToString() ?? "";
					studentInfo["codigoPersonal"] = reader[2]?.ToString() ?? "";
					studentInfo["codigoTelematics"] = reader[3]?.ToString() ?? "";
					studentInfo["name"] = reader[4]?.ToString() ?? "";
					studentInfo["last_name"] = reader[5]?.ToString() ?? "";
					studentInfo["updatedon"] = reader[6]?.ToString() ?? "";
					
					log.Info(logLoc, "Estudiante encontrado en Helios: " + studentInfo["name"] + " " + studentInfo["last_name"]);
				}
				
				// The ?. skips closing when executeSelect returned null.
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando estudiante en Helios: " + ex.Message);
			}
			
			return studentInfo;
		}

		/// <summary>
		/// Obtiene un estudiante por código telemática
		/// </summary>
		public Dictionary<string, string> getStudentByTelematicsCode(string codigoTelematics)
		{
			// Same steps as getStudentByCode, but matched on codigoTelematics. The seven keys are
			// identical, so callers can treat both results alike.
			Dictionary<string, string> studentInfo = new Dictionary<string, string>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de estudiante por telemática");
					return studentInfo;
				}

				string query = "SELECT member_id, username, codigoPersonal, codigoTelematics, name, last_name, updatedon " +
				              "FROM students WHERE codigoTelematics = '" + escapeSqlText(codigoTelematics) + "' LIMIT 1";
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null && reader.Read())
				{
					studentInfo["member_id"] = reader[0]?.ToString() ?? "";
					studentInfo["username"] = reader[1]?.ToString() ?? "";
					studentInfo["codigoPersonal"] = reader[2]?.ToString() ?? "";
					studentInfo["codigoTelematics"] = reader[3]?.ToString() ?? "";
					studentInfo["name"] = reader[4]?.ToString() ?? "";
					studentInfo["last_name"] = reader[5]?.ToString() ?? "";
					studentInfo["updatedon"] = reader[6]?.ToString() ?? "";
					
					log.Info(logLoc, "Estudiante encontrado en Helios por telemática: " + studentInfo["name"] + " " + studentInfo["last_name"]);
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando estudiante por telemática en Helios: " + ex.Message);
			}
			
			return studentInfo;
		}

		/// <summary>
		/// Verifica si un estudiante existe en Helios
		/// </summary>
		public bool isStudentInHelios(string codigoPersonal)
		{
			try
			{
				if (!connection.isHeliosAvailable())
				{
					return false;
				}

				// numRows converts the COUNT(*) scalar and gives 0 when the value is empty or the
				// query fails, so a failure reads as "not found".
				string query = "SELECT COUNT(*) FROM students WHERE codigoPersonal = '" + escapeSqlText(codigoPersonal) + "'";
				int count = connection.numRows(query);
				
				return count > 0;
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error verificando existencia de estudiante en Helios: " + ex.Message);
				return false;
			}
		}


		/// <summary>
		/// Obtiene un curso por ID
		/// </summary>
		public Dictionary<string, string> getCourseById(int courseId)
		{
			Dictionary<string, string> courseInfo = new Dictionary<string, string>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de curso");
					return courseInfo;
				}

				// courseId is an int, so it goes into the SQL text without quotes or escaping; 42
				// gives WHERE course_id = 42 LIMIT 1.
				string query = "SELECT course_id, course_name, product_type FROM courses WHERE course_id = " + courseId + " LIMIT 1";
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null && reader.Read())
				{
					courseInfo["course_id"] = reader[0]?.ToString() ?? "";
					courseInfo["course_name"] = reader[1]?.ToString() ?? "";
					courseInfo["product_type"] = reader[2]?.ToString() ?? "";
					
					log.Info(logLoc, "Curso encontrado en Helios: " + courseInfo["course_name"]);
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando curso en Helios: " + ex.Message);
			}
			
			return courseInfo;
		}

		/// <summary>
		/// Obtiene todos los cursos
		/// </summary>
		public List<Dictionary<string, string>> getAllCourses()
		{
			List<Dictionary<string, string>> courses = new List<Dictionary<string, string>>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de cursos");
					return courses;
				}

				// Sorted by course_name, so callers receive courses in name order. An unavailable
				// database and an empty table both give an empty list.
				string query = "SELECT course_id, course_name, product_type FROM courses ORDER BY course_name";
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null)
				{
					while (reader.Read())
					{
						// A new dictionary is made for each row, so list elements share no state.
						Dictionary<string, string> course = new Dictionary<string, string>
						{
							["course_id"] = reader[0]?.ToString() ?? "",
							["course_name"] = reader[1]?.ToString() ?? "",
							["product_type"] = reader[2]?.ToString() ?? ""
						};
						
						courses.Add(course);
					}
					
					log.Info(logLoc, "Encontrados " + courses.Count + " cursos en Helios");
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando cursos en Helios: " + ex.Message);
			}
			
			return courses;
		}

		/// <summary>
		/// Obtiene un ejercicio por ID
		/// </summary>
		public Dictionary<string, string> getExerciseById(int exerciseId)
		{
			Dictionary<string, string> exerciseInfo = new Dictionary<string, string>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de ejercicio");
					return exerciseInfo;
				}

				// Ten columns are selected, and the indexes 0 to 9 below follow this order.
				string query = "SELECT exercise_id, name, description, product_type, course_id, course_name, " +
				              "exercise_type, tm_file, tm_file_hash, updatedon " +
				              "FROM exercises WHERE exercise_id = " + exerciseId + " LIMIT 1";
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null && reader.Read())
				{
					exerciseInfo["exercise_id"] = reader[0]?.ToString() ?? "";
					exerciseInfo["name"] = reader[1]?.ToString() ?? "";
					exerciseInfo["description"] = reader[2]?.ToString() ?? "";
					exerciseInfo["product_type"] = reader[3]?.ToString() ?? "";
					exerciseInfo["course_id"] = reader[4]?.ToString() ?? "";
					exerciseInfo["course_name"] = reader[5]?.ToString() ?? "";
					exerciseInfo["exercise_type"] = reader[6]?.ToString() ?? "";
					exerciseInfo["tm_file"] = reader[7]?.ToString() ?? "";
					exerciseInfo["tm_file_hash"] = reader[8]?.ToString() ?? "";
					exerciseInfo["updatedon"] = reader[9]?.ToString() ?? "";
					
					log.Info(logLoc, "Ejercicio encontrado en Helios: " + exerciseInfo["name"]);
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando ejercicio en Helios: " + ex.Message);
			}
			
			return exerciseInfo;
		}

		/// <summary>
		/// Obtiene todos los ejercicios de un curso
		/// </summary>
		public List<Dictionary<string, string>> getExercisesByCourseId(int courseId)
		{
			List<Dictionary<string, string>> exercises = new List<Dictionary<string, string>>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de ejercicios por curso");
					return exercises;
				}

				// Membership comes from the courses_exercises link table, so an exercise linked to
				// several courses appears under each of them. The course_id and course_name values
				// are read from exercises itself, not from the join.
				string query = "SELECT e.exercise_id, e.name, e.description, e.product_type, e.course_id, e.course_name, " +
				              "e.exercise_type, e.tm_file, e.tm_file_hash, e.updatedon " +
				              "FROM exercises e " +
				              "INNER JOIN courses_exercises ce ON e.exercise_id = ce.exercise_id " +
				              "WHERE ce.course_id = " + courseId + " " +
				              "ORDER BY e.name";
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null)
				{
					while (reader.Read())
					{
						Dictionary<string, string> exercise = new Dictionary<string, string>
						{
							["exercise_id"] = reader[0]?.ToString() ?? "",
							["name"] = reader[1]?.ToString() ?? "",
							["description"] = reader[2]?.ToString() ?? "",
							["product_type"] = reader[3]?.ToString() ?? "",
							["course_id"] = reader[4]?.ToString() ?? "",
							["course_name"] = reader[5]?.ToString() ?? "",
							["exercise_type"] = reader[6]?.ToString() ?? "",
							["tm_file"] = reader[7]?.ToString() ?? "",
							["tm_file_hash"] = reader[8]?.ToString() ?? "",
							["updatedon"] = reader[9]?.ToString() ?? ""
						};
						
						exercises.Add(exercise);
					}
					
					log.Info(logLoc, "Encontrados " + exercises.Count + " ejercicios para curso " + courseId + " en Helios");
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando ejercicios por curso en Helios: " + ex.Message);
			}
			
			return exercises;
		}

		/// <summary>
		/// Obtiene la configuración de un ejercicio
		/// </summary>
		public Dictionary<string, string> getExerciseConfig(int exerciseId)
		{
			Dictionary<string, string> config = new Dictionary<string, string>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de configuración de ejercicio");
					return config;
				}

				// Yields name/value pairs with no LIMIT, so every setting row for the exercise is
				// read.
				string query = "SELECT var, value FROM exercises_config WHERE exercise_id = " + exerciseId;
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null)
				{
					while (reader.Read())
					{
						string var = reader[0]?.ToString() ?? "";
						string value = reader[1]?.ToString() ?? "";
						
						// Rows with a NULL or empty var are skipped. When var repeats, the later
						// row overwrites the earlier one: rows (speed, 5) then (speed, 7) leave
						// speed = 7.
						if (!string.IsNullOrEmpty(var))
						{
							config[var] = value;
						}
					}
					
					log.Info(logLoc, "Encontradas " + config.Count + " configuraciones para ejercicio " + exerciseId + " en Helios");
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando configuración de ejercicio en Helios: " + ex.Message);
			}
			
			return config;
		}

		/// <summary>
		/// Verifica si un ejercicio existe en Helios
		/// </summary>
		public bool isExerciseInHelios(int exerciseId)
		{
			try
			{
				if (!connection.isHeliosAvailable())
				{
					return false;
				}

				// Same counting path as isStudentInHelios: an empty scalar or a failure counts as
				// 0 and returns false.
				string query = "SELECT COUNT(*) FROM exercises WHERE exercise_id = " + exerciseId;
				int count = connection.numRows(query);
				
				return count > 0;
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error verificando existencia de ejercicio en Helios: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Obtiene la configuración de un ejercicio con cache en memoria
		/// </summary>
		public Dictionary<string, string> getExerciseConfigCached(int exerciseId)
		{
			// The lock is held only around map access, not during the database read between the
			// two locked blocks. Two callers that miss the same id at once each query, and the
			// later store remains.
			try
			{
				// Verificar cache existente
				lock (_cacheLock)
				{
					// Both maps are checked because an entry is valid only with its timestamp.
					// Within this class they are added, removed and cleared together.
					if (_exerciseConfigCache.ContainsKey(exerciseId) && _cacheTimestamps.ContainsKey(exerciseId))
					{
						DateTime cacheTime = _cacheTimestamps[exerciseId];
						if (DateTime.Now.Subtract(cacheTime).TotalMinutes < CACHE_TTL_MINUTES)
						{
							log.Info(logLoc, "Configuración de ejercicio " + exerciseId + " obtenida desde cache");
							// The cached dictionary itself is returned, so every caller asking for
							// the same cached id gets the same instance.
							return _exerciseConfigCache[exerciseId];
						}
						else
						{
							// Cache expirado
							_exerciseConfigCache.Remove(exerciseId);
							// Expired entries are removed here, on the next lookup for that id,
							// not on a timer. Entries for ids never asked for again stay in memory
							// until clearExerciseConfigCache runs.
							_cacheTimestamps.Remove(exerciseId);
						}
					}
				}

				// Obtener datos frescos de Helios
				Dictionary<string, string> config = getExerciseConfig(exerciseId);
				
				// Guardar en cache si hay datos
				if (config.Count > 0)
				{
					// Empty results are not cached. An unavailable database, or an exercise with
					// no settings, is therefore queried again on every call instead of being
					// remembered as empty for 30 minutes.
					lock (_cacheLock)
					{
						_exerciseConfigCache[exerciseId] = config;
						_cacheTimestamps[exerciseId] = DateTime.Now;
					}
					log.Info(logLoc, "Configuración de ejercicio " + exerciseId + " guardada en cache");
				}

				return config;
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error en cache de configuración de ejercicio: " + ex.Message);
				// The uncached read catches its own errors, so at worst this returns an empty
				// dictionary.
				return getExerciseConfig(exerciseId); // Fallback a consulta directa
			}
		}

		/// <summary>
		/// Limpia el cache de configuraciones de ejercicio
		/// </summary>
		public static void clearExerciseConfigCache()
		{
			// Static and under the same lock, so it empties the cache for every instance. The next
			// lookup for each id reads the database again.
			lock (_cacheLock)
			{
				_exerciseConfigCache.Clear();
				_cacheTimestamps.Clear();
			}
		}

		/// <summary>
		/// Obtiene la versión del esquema de Helios
		/// </summary>
		public int getSchemaVersion()
		{
			try
			{
				if (!connection.isHeliosAvailable())
				{
					return -1;
				}

				// MAX(version) gives NULL on an empty table. executeScalar turns that DBNull into
				// an empty string, which maps to -1, the same value used for an unavailable
				// database or a failure.
				string query = "SELECT MAX(version) FROM schema_metadata";
				string versionStr = connection.executeScalar(query);
				
				// A non-integer value makes Convert.ToInt32 throw, and the catch below also
				// returns -1.
				return string.IsNullOrEmpty(versionStr) ? -1 : Convert.ToInt32(versionStr);
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error obteniendo versión de esquema de Helios: " + ex.Message);
				return -1;
			}
		}

		/// <summary>
		/// Cierra la conexión a Helios
		/// </summary>
		public void closeConnection()
		{
			try
			{
				// Only the connection is closed; the static cache survives. A later query on this
				// instance reopens the connection through the availability check, because
				// closeDatabase clears the connected flag.
				connection?.closeDatabase();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error cerrando conexión a Helios: " + ex.Message);
			}
		}

		/// <summary>
		/// Obtiene el product_type desde simulators_types basado en el sw_type
		/// </summary>
		public string getProductTypeBySwType(string swType)
		{
			// The empty string is returned for an unavailable database, an empty swType, no match
			// or a failure alike.
			string productType = "";
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de tipo de simulador");
					return productType;
				}

				// Checked after availability, so an empty swType still causes the connection to be
				// opened first.
				if (string.IsNullOrEmpty(swType))
				{
					log.Info(logLoc, "sw_type vacío, no se puede consultar product_type");
					return productType;
				}

				string query = "SELECT product_type FROM simulators_types WHERE sw_type = '" + escapeSqlText(swType) + "' LIMIT 1";
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null && reader.Read())
				{
					productType = reader[0]?.ToString() ?? "";
					log.Info(logLoc, "Product type encontrado para sw_type '" + swType + "': " + productType);
				}
				else
				{
					log.Info(logLoc, "No se encontró product_type para sw_type: " + swType);
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando product_type en Helios: " + ex.Message);
				log.Error(logLoc, "sw_type consultado: " + swType);
			}
			
			return productType;
		}

		/// <summary>
		/// Obtiene todos los cursos que pertenecen a un product_type específico
		/// </summary>
		public List<Dictionary<string, string>> getCoursesByProductType(string productType)
		{
			List<Dictionary<string, string>> courses = new List<Dictionary<string, string>>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de cursos");
					return courses;
				}

				if (string.IsNullOrEmpty(productType))
				{
					log.Info(logLoc, "product_type vacío, no se pueden consultar cursos");
					return courses;
				}

				// Unlike getAllCourses there is no ORDER BY, so rows come in whatever order SQLite
				// returns them.
				string query = "SELECT course_id, course_name, product_type FROM courses WHERE product_type = '" + escapeSqlText(productType) + "'";
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null)
				{
					while (reader.Read())
					{
						Dictionary<string, string> course = new Dictionary<string, string>();
						course["course_id"] = reader[0]?.ToString() ?? "";
						course["course_name"] = reader[1]?.ToString() ?? "";
						course["product_type"] = reader[2]?.ToString() ?? "";
						courses.Add(course);
					}
					log.Info(logLoc, "Encontrados " + courses.Count + " cursos para product_type: " + productType);
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando cursos por product_type en Helios: " + ex.Message);
				log.Error(logLoc, "product_type consultado: " + productType);
			}
			
			return courses;
		}

		/// <summary>
		/// Obtiene los exercise_ids de un curso específico desde courses_exercises
		/// </summary>
		public List<int> getExerciseIdsByCourseId(int courseId)
		{
			List<int> exerciseIds = new List<int>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de ejercicios de curso");
					return exerciseIds;
				}

				// Reads only the link table. Ids are not checked against exercises, so
				// getExerciseDetailsByExerciseId may return an empty dictionary for some of them.
				string query = "SELECT exercise_id FROM courses_exercises WHERE course_id = " + courseId;
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				if (reader != null)
				{
					while (reader.Read())
					{
						int exerciseId = 0;
						// A NULL exercise_id gives an empty string, which TryParse rejects. Rows
						// that are NULL or not integers are skipped instead of failing the whole
						// list.
						if (int.TryParse(reader[0]?.ToString(), out exerciseId))
						{
							exerciseIds.Add(exerciseId);
						}
					}
					log.Info(logLoc, "Encontrados " + exerciseIds.Count + " ejercicios para curso " + courseId);
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando exercise_ids por course_id en Helios: " + ex.Message);
				log.Error(logLoc, "course_id consultado: " + courseId);
			}
			
			return exerciseIds;
		}

		/// <summary>
		/// Obtiene los detalles de un ejercicio específico por su exercise_id
		/// </summary>
		public Dictionary<string, string> getExerciseDetailsByExerciseId(int exerciseId)
		{
			Dictionary<string, string> exerciseDetails = new Dictionary<string, string>();
			
			try
			{
				if (!connection.isHeliosAvailable())
				{
					log.Info(logLoc, "Helios no disponible para consulta de detalles de ejercicio");
					return exerciseDetails;
				}

				// There is no LIMIT, but only the first row is read. The five columns are a subset
				// of getExerciseById, without the course fields, tm_file, tm_file_hash or
				// updatedon.
				string query = "SELECT exercise_id, name, description, exercise_type, product_type FROM exercises WHERE exercise_id = " + exerciseId;
				
				stopW.Reset();
				stopW.Start();
				
				SqliteDataReader reader = connection.executeSelect(query);
				
				stopW.Stop();
				
				// Unlike the student and course lookups, a miss is logged here as well.
				if (reader != null && reader.Read())
				{
					exerciseDetails["exercise_id"] = reader[0]?.ToString() ?? "";
					exerciseDetails["name"] = reader[1]?.ToString() ?? "";
					exerciseDetails["description"] = reader[2]?.ToString() ?? "";
					exerciseDetails["exercise_type"] = reader[3]?.ToString() ?? "";
					exerciseDetails["product_type"] = reader[4]?.ToString() ?? "";
				}
				else
				{
					log.Info(logLoc, "No se encontraron detalles para exercise_id: " + exerciseId);
				}
				
				reader?.Close();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error consultando detalles de ejercicio en Helios: " + ex.Message);
				log.Error(logLoc, "exercise_id consultado: " + exerciseId);
			}
			
			return exerciseDetails;
		}
	}
}
