/*
 * Exercises the conduits that ConduitService hands out for each EnumDbBrand: the SQLite conduit,
 * the flat-file reader and the flat-file writer. Each test instance works in its own temporary
 * directory, which the field initialiser makes and Dispose deletes with its contents after every
 * test. The SQLite test follows the order a run uses: existence check, schema script,
 * transactions, adapter fill, a partial file merged by ATTACH, then drops. The reader tests cover
 * quoting, nulls, tab detection and a read position that survives Close; the writer test covers
 * appending across writer instances.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Risk.Platform.DbAccess.Connections;
using Xunit;

namespace Risk.Platform.Testing
{
    public class ConduitTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("conduit-tests-").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string WriteFile(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SqliteConduit_OpensLazily_RunsScriptsAndTransactions_AttachesPartialFiles()
        {
            var dbFile = Path.Combine(_dir, "result.db");
            // DateTimeFormat=Ticks makes System.Data.SQLite store DateTime values as integers; the
            // Data Source path is what GetDataSource is later expected to return unchanged.
            var service = new ConduitService(EnumDbBrand.Sqlite, $"Data Source={dbFile};Version=3;DateTimeFormat=Ticks;");
            var conduit = service.GetConduit();
            // GetConduit returns a new conduit on each call, not a shared one.
            Assert.NotSame(conduit, service.GetConduit());

            // a fresh conduit, never opened: the start-up check and schema script
            Assert.False(conduit.TableExists("info"));
            using (var cmd = conduit.GetCommand("CREATE TABLE info (id INTEGER, version TEXT); INSERT INTO info VALUES (1, 'a'); CREATE TABLE u_lossoasis (event_id INTEGER, loc_id INTEGER);"))
            {
                cmd.ExecuteNonQuery();
            }
            // The table lookup ignores case and accepts a null first argument.
            Assert.True(conduit.TableExists(null, "INFO"));

            // Id 2 is rolled back and id 3 committed, so info ends with ids 1 and 3: the sum below
            // is 1 + 3 = 4 and the fill returns 2 rows.
            var trans = conduit.GetTransaction();
            conduit.GetCommand(trans, "INSERT INTO info VALUES (2, 'b')").ExecuteNonQuery();
            trans.Rollback();
            trans = conduit.GetTransaction();
            conduit.GetCommand(trans, "INSERT INTO info VALUES (3, 'c')").ExecuteNonQuery();
            trans.Commit();

            // unqualified names, as the calculators build them with an alias inside
            var table = conduit.MakeMultipartIdentifier("syvavodbHAILAUS_v2_6.db", "info i");
            // SQLite returns integer sums as 64-bit values, hence 4L rather than 4.
            Assert.Equal(4L, conduit.GetCommand("SELECT sum(i.id) FROM " + table).ExecuteScalar());

            // an adapter fill, as the creators guard the batch size
            var adapter = conduit.GetSelectAdapter("SELECT * FROM info");
            if (conduit.CanAddBatchSize()) adapter.UpdateBatchSize = 1000;
            var data = new DataTable();
            adapter.Fill(data);
            Assert.Equal(2, data.Rows.Count);

            // a partial result in its own file beside the result db, merged by ATTACH
            var partial = new ConduitService(EnumDbBrand.Sqlite, $"Data Source={dbFile}7;Version=3;").GetConduit();
            partial.Open(false);
            using (var cmd = new SQLiteCommand("CREATE TABLE u_lossoasis7 (event_id INTEGER, loc_id INTEGER); INSERT INTO u_lossoasis7 VALUES (5, 6);", (SQLiteConnection)partial.DbConnection))
            {
                cmd.ExecuteNonQuery();
            }
            partial.Close();
            var dataSource = ((SqliteServerConduit)conduit).GetDataSource();
            Assert.Equal(dbFile, dataSource);
            // All three statements run from one command text; the copied row (5, 6) is read back
            // at the end, after the conduit has been closed and reopened.
            conduit.GetCommand($"ATTACH DATABASE  \"{dataSource}7\" as db7;  INSERT INTO u_lossoasis SELECT * FROM db7.u_lossoasis7;DETACH DATABASE db7").ExecuteNonQuery();

            // drops are concatenated into one script; Close twice, then use again
            conduit.GetCommand(conduit.DropTableSql("info") + conduit.DropTableSql("no_such_table")).ExecuteNonQuery();
            conduit.Close();
            conduit.Close();
            Assert.False(conduit.TableExists("info"));
            Assert.Equal(5L, conduit.GetCommand("SELECT event_id FROM u_lossoasis").ExecuteScalar());
            conduit.Close();
        }

        [Fact]
        public void FileReader_ReadsQuotedFieldsAndNulls_KeepsPositionAcrossClose()
        {
            var path = WriteFile("items.csv",
                "\uFEFFloc_id, best_res,latitude,props\r\n" +
                "1,7,-27.5,\"{\"\"YearBuilt\"\":1990,\"\"Storeys\"\":2}\"\r\n" +
                "2,1,,{}\r\n" +
                "\r\n" +
                "3,7,-33.9,\"{\"\"Roof\"\":\"\"a,\nb\"\"}\"\r\n" +
                "4,2,,\r\n" +
                "5,3,,\r\n\r\n");
            var conduit = (FileReaderConduit)new ConduitService(EnumDbBrand.FlatFileReader, path).GetConduit();

            // PeekLine does not consume: the ReadLine after it returns the same first row.
            var peeked = conduit.PeekLine();
            var row = conduit.ReadLine();
            Assert.Equal("1", peeked["LOC_ID"]);
            Assert.Equal("{\"YearBuilt\":1990,\"Storeys\":2}", row["props"]);
            Assert.Equal("7", row["best_res"]);
            // A returned row acts as a one-row reader: Read succeeds once, and its fields stay
            // readable afterwards.
            Assert.True(row.Read());
            Assert.False(row.Read());
            Assert.Equal("-27.5", row["latitude"]);
            Assert.Throws<IndexOutOfRangeException>(() => row["origin_file_line"]);
            // The peek now shows row 2, whose empty latitude reads as DBNull, not as an empty
            // string.
            Assert.Equal(DBNull.Value, conduit.PeekLine()["latitude"]);
            conduit.Close();

            // the loader closes after every chunk and reads on
            var ids = new List<string>();
            // Two lines per chunk, then Close, as the loader does: reading resumes at row 2, skips
            // the blank line, and EndOfStream turns true after row 5 despite the trailing blank
            // lines, so ids.Count 2 is loc 3 and ids.Count 4 is loc 5.
            while (!conduit.EndOfStream)
            {
                for (var i = 0; i < 2 && !conduit.EndOfStream; i++)
                {
                    var line = conduit.ReadLine();
                    ids.Add((string)line["loc_id"]);
                    if (ids.Count == 2) Assert.Equal("{\"Roof\":\"a,\nb\"}", line["props"]);
                    if (ids.Count == 4) Assert.Equal(DBNull.Value, line["props"]);
                }
                conduit.Close();
            }
            Assert.Equal(new[] { "2", "3", "4", "5" }, ids);
            // Reading past the end throws; Close stays callable afterwards.
            Assert.Throws<EndOfStreamException>(() => conduit.ReadLine());
            conduit.Close();
            conduit.Close();
        }

        [Fact]
        public void FileReader_UsesTabsWhenTheHeaderHoldsMoreTabs()
        {
            // The header has two tabs and one comma, so tab is the delimiter and note,a is one
            // column name; after the quoted part, the unquoted ,z stays in the same field, and the
            // empty middle field reads as DBNull.
            var path = WriteFile("coverages_rf.tsv", "origin_file_line\tcover_id\tnote,a\n1\t\t\"x\ty\",z\n");
            var conduit = new FileReaderConduit(path);
            var row = conduit.ReadLine();
            Assert.Equal(3, row.FieldCount);
            Assert.Equal(DBNull.Value, row["cover_id"]);
            Assert.Equal("x\ty,z", row["note,a"]);
            Assert.True(conduit.EndOfStream);
            conduit.Close();
        }

        [Fact]
        public void FileWriter_AppendsAcrossConduits_WithoutByteOrderMark()
        {
            // GetTempDir gives the same directory on each call; the GUID keeps this test's files
            // apart from others there.
            var tempDir = FileConduit.GetTempDir();
            Assert.Equal(tempDir, FileConduit.GetTempDir());
            var path = Path.Combine(tempDir, "u_lossoasis" + Guid.NewGuid().ToString("N"));
            var empty = path + "_empty";
            try
            {
                // Each text gets its own writer, so the second must append to the file the first
                // left rather than replace it.
                foreach (var text in new[] { "1,10,1,2.5", "2,11,1,0.5" })
                {
                    var writer = new FileWriterConduit(path);
                    writer.Open(false);
                    writer.AppendLine(new StringBuilder(text));
                    writer.Close();
                    writer.Close();
                }
                // Comparing against ASCII bytes shows there is no byte-order mark and that each
                // line ends in Environment.NewLine.
                Assert.Equal(Encoding.ASCII.GetBytes("1,10,1,2.5" + Environment.NewLine + "2,11,1,0.5" + Environment.NewLine), File.ReadAllBytes(path));

                // a worker that flushes no rows still leaves a file to combine
                var idle = new ConduitService(EnumDbBrand.FlatFileWriter, empty).GetConduit();
                idle.Open(false);
                idle.Close();
                Assert.Empty(File.ReadAllBytes(empty));
                // A file writer has no tables and no DbConnection, and it refuses SQL commands.
                Assert.False(idle.TableExists("u_exposure"));
                Assert.Null(idle.DbConnection);
                Assert.Throws<NotSupportedException>(() => idle.GetCommand("SELECT 1"));
            }
            finally
            {
                File.Delete(path);
                File.Delete(empty);
            }
        }
    }
}
