using System;
using Mono.Data.Sqlite;
using SMKCOM;

namespace TelviRel
{
	/// <summary>
	/// Maneja la conexión con la base de datos de Helios (SQLite)
	/// </summary>
	public class heliosConnection
	{
		/// <summary>
		/// Path is kept as given. Each connect checks that the file exists before opening, so a
		/// missing file gives false rather than creating a new database.
		/// </summary>
		private string heliosDatabasePath;
		private SqliteConnection heliosConn;
		private string logLoc = "socratesSOAP.HeliosConnection";
		private LOG log = new LOG();
		/// <summary>
		/// Set true only at the end of a successful openDatabase, and set false again by a failed
		/// open or by closeDatabase. Every query method relies on it to decide whether to connect
		/// first.
		/// </summary>
		private bool isConnected = false;

		/// <summary>
		/// Constructor que recibe la ruta de la base de datos de Helios
		/// </summary>
		public heliosConnection(string databasePath)
		{
			heliosDatabasePath = databasePath;
		}

		/// <summary>
		/// Establece la conexión con la base de datos de Helios
		/// </summary>
		public bool connectDatabase()
		{
			try
			{
				// Returns false for a missing file. Any exception from openDatabase is logged here
				// and also turned into false, so callers never see it.
				if (System.IO.File.Exists(heliosDatabasePath))
				{
					openDatabase();
					return true;
				}
				else
				{
					log.Error(logLoc, "Base de datos de Helios no encontrada en: " + heliosDatabasePath);
					return false;
				}
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error al conectar con la base de datos de Helios: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Verifica si la base de datos de Helios está disponible
		/// </summary>
		public bool isHeliosAvailable()
		{
			try
			{
				if (!System.IO.File.Exists(heliosDatabasePath))
				{
					return false;
				}

				// Intentar conectar si no está conectado
				if (!isConnected)
				{
					// The first call opens the connection instead of probing it, so the result is
					// just the outcome of connectDatabase.
					return connectDatabase();
				}

				// Verificar que la conexión sigue activa
				string checkQuery = "SELECT COUNT(*) FROM schema_metadata";
				// Probes the open connection with a query on schema_metadata. Any exception, such
				// as a closed handle, a missing table or a lock, reports unavailable, but
				// isConnected stays true.
				SqliteCommand cmd = new SqliteCommand(checkQuery, heliosConn);
				cmd.ExecuteScalar();
				
				return true;
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Helios no está disponible: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Ejecuta una consulta SELECT y retorna un SqliteDataReader
		/// </summary>
		public SqliteDataReader executeSelect(string sqlCommand)
		{
			// Returns null when the connection cannot be made or the query throws. A non-null
			// reader belongs to the caller, who must close it.
			SqliteDataReader result = null;
			
			try
			{
				if (!isConnected)
				{
					if (!connectDatabase())
					{
						log.Error(logLoc, "No se pudo conectar a Helios para ejecutar consulta");
						return null;
					}
				}

				SqliteCommand cmd = new SqliteCommand(sqlCommand, heliosConn);
				result = cmd.ExecuteReader();
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error al ejecutar consulta en Helios: " + ex.Message);
				log.Error(logLoc, "Query: " + sqlCommand);
			}
			
			return result;
		}

		/// <summary>
		/// Ejecuta una consulta y retorna un solo valor
		/// </summary>
		public string executeScalar(string sqlCommand)
		{
			string result = null;
			
			try
			{
				if (!isConnected)
				{
					if (!connectDatabase())
					{
						log.Error(logLoc, "No se pudo conectar a Helios para ejecutar scalar");
						return null;
					}
				}

				using (SqliteCommand cmd = new SqliteCommand(sqlCommand, heliosConn))
				{
					object scalarResult = cmd.ExecuteScalar();
					// A SQL NULL result comes back as DBNull, whose ToString is an empty string. A
					// query with no rows gives null.
					result = scalarResult != null ? scalarResult.ToString() : null;
				}
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error al ejecutar scalar en Helios: " + ex.Message);
				log.Error(logLoc, "Query: " + sqlCommand);
			}
			
			return result;
		}

		/// <summary>
		/// Cuenta el número de filas de una consulta
		/// </summary>
		public int numRows(string sqlCommand)
		{
			int result = 0;
			
			try
			{
				string countResult = executeScalar(sqlCommand);
				if (!string.IsNullOrEmpty(countResult))
				{
					// Null and empty results both count as 0. A non-numeric value makes Convert
					// throw, which is caught here and also yields 0.
					result = Convert.ToInt32(countResult);
				}
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error al contar filas en Helios: " + ex.Message);
			}
			
			return result;
		}

		/// <summary>
		/// Abre la conexión con la base de datos de Helios
		/// Implementa estrategias robustas para evitar bloqueos
		/// </summary>
		private void openDatabase()
		{
			try
			{
				log.Info(logLoc, "Abriendo base de datos de Helios...");
				log.Info(logLoc, "Ruta de la base de datos: " + heliosDatabasePath);
				
				if (!System.IO.File.Exists(heliosDatabasePath))
				{
					log.Error(logLoc, "El archivo de base de datos de Helios no existe: " + heliosDatabasePath);
					isConnected = false;
					return;
				}
				
				bool connectionSuccessful = false;
				Exception lastException = null;
				
				// Estrategia 1: Conexión con WAL mode (preferida)
				try
				{
					log.Info(logLoc, "Intento 1: Conexión con WAL mode...");
					// The first attempt uses WAL journaling with a 10 s busy timeout. A plain
					// SELECT proves the connection accepts statements without opening a
					// transaction, so every later query reads the current data.
					string walConnectionString = "Data Source=" + heliosDatabasePath + ";Version=3;" +
					                           "Journal Mode=WAL;" +
					                           "Read Uncommitted=true;" +
					                           "BusyTimeout=10000;";
					
					heliosConn = new SqliteConnection(walConnectionString);
					heliosConn.Open();
					
					SqliteCommand checkWal = new SqliteCommand("SELECT 1;", heliosConn);
					checkWal.ExecuteScalar();
					
					connectionSuccessful = true;
					log.Info(logLoc, "✅ Conexión WAL establecida exitosamente");
				}
				catch (Exception walEx)
				{
					lastException = walEx;
					log.Info(logLoc, "Intento 1 falló: " + walEx.Message);
					
					// A half-opened connection is dropped so that the next strategy starts from
					// null.
					if (heliosConn != null)
					{
						try { heliosConn.Close(); } catch { }
						heliosConn = null;
					}
				}
				
				// Estrategia 2: Conexión estándar con timeout corto y reintentos
				if (!connectionSuccessful)
				{
					log.Info(logLoc, "Intento 2: Conexión estándar con reintentos...");
					// The fallback makes up to 3 attempts with a 2 s busy timeout and a 1 s pause
					// between them. That is at most about 3×2 + 2 = 8 s of waiting after the WAL
					// attempt.
					string standardConnectionString = "Data Source=" + heliosDatabasePath + ";Version=3;BusyTimeout=2000;";
					
					for (int retries = 0; retries < 3 && !connectionSuccessful; retries++)
					{
						try
						{
							heliosConn = new SqliteConnection(standardConnectionString);
							heliosConn.Open();
							
							// Verificación rápida
							SqliteCommand testCmd = new SqliteCommand("SELECT 1;", heliosConn);
							testCmd.ExecuteScalar();
							
							connectionSuccessful = true;
							log.Info(logLoc, "✅ Conexión estándar establecida en intento " + (retries + 1));
						}
						catch (Exception retryEx)
						{
							lastException = retryEx;
							log.Info(logLoc, "Intento " + (retries + 1) + " falló: " + retryEx.Message);
							
							if (heliosConn != null)
							{
								try { heliosConn.Close(); } catch { }
								heliosConn = null;
							}
							
							// Esperar antes del siguiente intento
							if (retries < 2) System.Threading.Thread.Sleep(1000);
						}
					}
				}
				
				if (!connectionSuccessful)
				{
					// Rethrows the last failure. The outer catch logs it and wraps only its
					// message in a new Exception.
					throw lastException ?? new Exception("No se pudo establecer conexión después de múltiples intentos");
				}
				
				isConnected = true;
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "❌ Error al conectar con Helios: " + ex.Message);
				log.Error(logLoc, "Ruta: " + heliosDatabasePath);
				isConnected = false;
				throw new Exception("Error al conectar con Helios: " + ex.Message);
			}
		}

		/// <summary>
		/// Cierra la conexión con la base de datos de Helios
		/// </summary>
		public void closeDatabase()
		{
			try
			{
				// Only acts while isConnected is true, so a connection whose flag has already been
				// cleared is not closed here.
				if (heliosConn != null && isConnected)
				{
					// Finalizar cualquier transacción pendiente
					try
					{
						// Ends any transaction still open on the connection. When none is open
						// this fails, and the failure is ignored.
						SqliteCommand rollback = new SqliteCommand("ROLLBACK;", heliosConn);
						rollback.ExecuteNonQuery();
					}
					catch { }
					
					heliosConn.Close();
					heliosConn.Dispose();
					isConnected = false;
					log.Info(logLoc, "Conexión a Helios cerrada");
				}
			}
			catch (Exception ex)
			{
				log.Error(logLoc, "Error al cerrar la conexión de Helios: " + ex.Message);
			}
		}

		/// <summary>
		/// Libera los recursos de la conexión
		/// </summary>
		public void Dispose()
		{
			closeDatabase();
		}
	}
}
