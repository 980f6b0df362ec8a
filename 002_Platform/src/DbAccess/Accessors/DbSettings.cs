/*
 * Stores named column mappings as one JSON document in a key/value settings table under the key
 * 'column mappings'. The constructor creates the table when it is missing. Each change reads the
 * whole document, edits the dictionary in memory, and writes it back as a single INSERT or UPDATE
 * chosen by whether the key row exists.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Newtonsoft.Json;
using Risk.Platform.DbAccess.Connections;

namespace Risk.Platform.DbAccess.Accessors
{
    public class DbSettings : AccessorBase
    {
        /// <summary>
        /// The existence check runs in a transaction committed at once; the create runs afterwards
        /// on its own. The dbo schema and VARCHAR(MAX) are SQL Server syntax.
        /// </summary>
        public DbSettings(ConduitService conduitService) : base(conduitService)
        {
            using (var trans = DbConn.GetTransaction())
            {
                var tableExists = DbConn.TableExists(trans, "settings");
                trans.Commit();
                if (tableExists) return;
            }
            using (var command = DbConn.GetCommand(" CREATE TABLE dbo.settings ( key_name VARCHAR(100) NOT NULL, data VARCHAR(MAX) NOT NULL)"))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// With no stored row this yields an empty dictionary, so callers can add to it directly.
        /// When a row exists, only the first returned row is read.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetColumnMappings()
        {
            using (var command = DbConn.GetCommand(
                                   " select * from settings where key_name = 'column mappings'")) 
            using (var reader = command.ExecuteReader())
            {
                if (!reader.HasRows)
                {
                    return new Dictionary<string, Dictionary<string, string>>();
                }

                reader.Read();
                return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(
                    Convert.ToString(reader["data"]));
            }
        }

        /// <summary>
        /// Removing a name that is not present leaves the dictionary as it was, but the document is
        /// still written back.
        /// </summary>
        public void DeleteColumnMapping(string mappingName)
        {
            var colMappings = GetColumnMappings();

            colMappings.Remove(mappingName);

            var colMapping = JsonConvert.SerializeObject(colMappings);
            AddOrUpdateSetting("column mappings", colMapping);
        }

        public void AddColumnMapping(string mappingName, Dictionary<string, string> colMapping)
        {
            var colMappings = GetColumnMappings();

            // An existing name is overwritten, since Add would throw on a duplicate key.
            if (colMappings.ContainsKey(mappingName))
            {
                colMappings[mappingName] = colMapping;
            }
            else
            {
                colMappings.Add(mappingName, colMapping);
            }
            var mapping = JsonConvert.SerializeObject(colMappings);
            AddOrUpdateSetting("column mappings", mapping);
        }

        /// <summary>
        /// Picks INSERT for a new key and UPDATE for an existing one; both statements take the same
        /// two parameters.
        /// </summary>
        private void AddOrUpdateSetting(string key, string value)
        {
            var insertSql = "insert into settings values (@key, @value)";
            if (HasKey(key))
            {
                insertSql = "update settings set data = @value where key_name = @key";
            }
            using (var command = DbConn.GetCommand(
                                   insertSql)) 
            {
                    AddParameter(command, "@key", key);
                    AddParameter(command, "@value", value);
                    command.ExecuteNonQuery();
            }
        }

        private bool HasKey(string key)
        {
            var sql = " select * from settings where key_name = @key";
            using (var command = DbConn.GetCommand(sql))
            {
                AddParameter(command, "@key", key);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static void AddParameter(DbCommand command, string name, string value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // Null becomes an empty string because both settings columns are NOT NULL.
            parameter.Value = value ?? string.Empty;
            command.Parameters.Add(parameter);
        }
    }
}
