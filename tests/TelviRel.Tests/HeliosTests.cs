/*
 * Seeds a throwaway SQLite file with the tables the helios reader queries, points the settings at
 * it through useHelios, and only then constructs heliosDatabase. The first test checks every
 * lookup against the seeded rows and whether the reader sees later writes. The second names a file
 * that is never created and expects each lookup to return an empty or sentinel value instead of
 * throwing.
 */
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace TelviRel.Tests
{
    public class HeliosTests
    {
        /// <summary>
        /// One multi-statement script run by a single ExecuteNonQuery. 'O''Neil' is SQL escaping
        /// for one apostrophe, so the lookups below must handle a code containing a quote.
        /// schema_metadata gets two rows, 2 and 5.
        /// </summary>
        private const string Schema =
            "create table students (member_id integer, username text, codigoPersonal text, codigoTelematics text, name text, last_name text, updatedon text);" +
            "create table courses (course_id integer, course_name text, product_type text);" +
            "create table exercises (exercise_id integer, name text, description text, product_type text, course_id integer, course_name text, exercise_type integer, tm_file text, tm_file_hash text, updatedon text);" +
            "create table courses_exercises (course_id integer, exercise_id integer);" +
            "create table exercises_config (exercise_id integer, var text, value text);" +
            "create table simulators_types (sw_type text, product_type text);" +
            "create table schema_metadata (version integer);" +
            "insert into students values (7, 'oneil', 'O''Neil', 'T-77', 'Sean', 'O''Neil', '2026-12-01');" +
            "insert into courses values (3, 'Camión', 'TRUCK');" +
            "insert into exercises values (31, 'Marcha atrás', 'Con remolque', 'TRUCK', 3, 'Camión', 1, 'ma.tm', 'abc', '2026-12-01');" +
            "insert into exercises values (32, 'Aparcamiento', 'En línea', 'TRUCK', 3, 'Camión', 2, '', '', '2026-12-01');" +
            "insert into courses_exercises values (3, 31); insert into courses_exercises values (3, 32);" +
            "insert into exercises_config values (31, 'SCENARIO', 'Puerto'); insert into exercises_config values (31, 'WEATHER_TYPE', 'niebla');" +
            "insert into simulators_types values ('4', 'TRUCK');" +
            "insert into schema_metadata values (2); insert into schema_metadata values (5);";

        [Fact]
        public void QueriesReadTheHeliosFileNamedInTheSettings()
        {
            using (Workspace ws = new Workspace(startServer: false))
            {
                string file = Path.Combine(ws.Folder, "helios.db");
                // Both objects are disposed before heliosDatabase is created, so the seeding
                // connection is closed by the time the reader opens the file.
                using (SqliteConnection conn = new SqliteConnection("Data Source=" + file))
                using (SqliteCommand command = new SqliteCommand(Schema, conn))
                {
                    conn.Open();
                    command.ExecuteNonQuery();
                }
                useHelios(file);

                heliosDatabase helios = new heliosDatabase(new socratesConfig(""));

                Assert.True(helios.isHeliosAvailable());
                Assert.Equal("Sean", helios.getStudentByCode("O'Neil")["name"]);
                Assert.Equal("O'Neil", helios.getStudentByTelematicsCode("T-77")["last_name"]);
                // The expected order puts exercise 32 before 31, the reverse of both insertion
                // order and id order.
                Assert.Equal(new[] { "Aparcamiento", "Marcha atrás" }, helios.getExercisesByCourseId(3).ConvertAll(e => e["name"]));
                // The two exercises_config rows for exercise 31 come back as a map from var to
                // value.
                Assert.Equal("niebla", helios.getExerciseConfig(31)["WEATHER_TYPE"]);
                Assert.Equal("TRUCK", helios.getProductTypeBySwType("4"));
                // 5 rather than 2, so the lookup must pick the larger of the two version rows, not
                // the first one inserted.
                Assert.Equal(5, helios.getSchemaVersion());

                // A separate connection in WAL journal mode rewrites every student name while the
                // reader is still alive. The check after it shows the reader returns the new value
                // rather than the earlier result.
                using (SqliteConnection conn = new SqliteConnection("Data Source=" + file + ";Journal Mode=WAL"))
                using (SqliteCommand command = new SqliteCommand("update students set name=@value", conn))
                {
                    command.Parameters.AddWithValue("@value", "Shawn");
                    conn.Open();
                    command.ExecuteNonQuery();
                }
                Assert.Equal("Shawn", helios.getStudentByCode("O'Neil")["name"]);
                // Closed inside the using block, while the workspace still exists.
                helios.closeConnection();
            }
        }

        [Fact]
        public void MissingFileLeavesEveryQueryEmpty()
        {
            using (Workspace ws = new Workspace(startServer: false))
            {
                // This file is never created, so the reader has nothing to open.
                useHelios(Path.Combine(ws.Folder, "no-existe.db"));

                heliosDatabase helios = new heliosDatabase(new socratesConfig(""));

                Assert.False(helios.isHeliosAvailable());
                Assert.Empty(helios.getStudentByCode("O'Neil"));
                Assert.Empty(helios.getExercisesByCourseId(3));
                // An empty string for the product type and -1 for the schema version are what an
                // unavailable database yields.
                Assert.Equal("", helios.getProductTypeBySwType("4"));
                Assert.Equal(-1, helios.getSchemaVersion());
            }
        }

        private static void useHelios(string file)
        {
            // Fills the empty heliosDatabase element of Data/socrates.xml in place, using a path
            // relative to the current directory. If the element already holds text, Replace
            // matches nothing and the file is left unchanged.
            File.WriteAllText("Data/socrates.xml", File.ReadAllText("Data/socrates.xml").Replace("<heliosDatabase></heliosDatabase>", "<heliosDatabase>" + file + "</heliosDatabase>"));
        }
    }
}
