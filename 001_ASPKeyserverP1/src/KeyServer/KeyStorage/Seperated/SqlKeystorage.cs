/*
 * Stores keys in one SQL table, pgpkeys, with a row per fingerprint holding the armor and a
 * lower-case search text. An IKeyParser reads and merges the armor. Search and removal match a
 * substring of that text with LIKE. All SQL goes through Execute and Query, which bind positional
 * values to the @names found in each statement.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PelreVel;

namespace KeyServer.KeyStorage.Seperated
{
    public partial class SqlKeystorage : IKeyStorage
    {
        private IKeyParser _parser;
        private IDbConnection _connection;

        public SqlKeystorage(IKeyParser parser, IDbConnection connection)
        {
            _parser = parser;
            _connection = connection;
            // The constructor opens the connection if needed and creates the table, so every
            // method may assume both.
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
            Execute("CREATE TABLE IF NOT EXISTS pgpkeys (fingerprint VARCHAR(64) PRIMARY KEY, searchtext TEXT NOT NULL, armor TEXT NOT NULL)");
        }

        public List<PrimaryKey> Add(string armor)
        {
            List<PrimaryKey> keys = _parser.ParseKeyBlock(armor);
            foreach (PrimaryKey key in keys)
            {
                string stored = ArmorOf(key.Fingerprint);
                // A new fingerprint stores the whole submitted armor, which may hold other keys
                // too. A known fingerprint has its stored armor merged with the upload and its
                // search text rebuilt from the merged key.
                if (stored == null)
                    Execute("INSERT INTO pgpkeys (fingerprint, searchtext, armor) VALUES (@fingerprint, @searchtext, @armor)",
                        key.Fingerprint, SearchText(key), armor);
                else
                {
                    string merged = _parser.MergeKeys(stored, armor);
                    // The merged block is parsed only to refresh the search text; First throws if
                    // parsing yields no key.
                    PrimaryKey mergedKey = _parser.ParseKeyBlock(merged).First();
                    Execute("UPDATE pgpkeys SET searchtext = @searchtext, armor = @armor WHERE fingerprint = @fingerprint",
                        SearchText(mergedKey), merged, key.Fingerprint);
                }
            }
            return keys;
        }

        public List<string> Find(string search)
        {
            // This returns armor texts rather than key objects, ordered by fingerprint.
            return Query("SELECT armor FROM pgpkeys WHERE searchtext LIKE @pattern ORDER BY fingerprint", Pattern(search))
                .Select(row => row[0]).ToList();
        }

        public bool Remove(string search)
        {
            List<string[]> rows = Query("SELECT fingerprint FROM pgpkeys WHERE searchtext LIKE @pattern", Pattern(search));
            // Removal happens only when exactly one row matches; none or several gives false with
            // nothing deleted.
            if (rows.Count != 1)
                return false;
            return Execute("DELETE FROM pgpkeys WHERE fingerprint = @fingerprint", rows[0][0]) == 1;
        }

        public void Clear()
        {
            Execute("DELETE FROM pgpkeys");
        }

        /// <summary>
        /// The LIKE pattern for keys whose search text contains search.
        /// </summary>
        private static string Pattern(string search)
        {
            // Lower-casing matches the lower-case search text, so the match ignores case. For
            // example, "Alice" becomes "%alice%", and a null search gives "%%", which matches
            // every row.
            return "%" + (search ?? "").ToLowerInvariant() + "%";
        }

        private string ArmorOf(string fingerprint)
        {
            return Query("SELECT armor FROM pgpkeys WHERE fingerprint = @fingerprint", fingerprint).Select(row => row[0]).FirstOrDefault();
        }

        /// <summary>
        /// Key IDs, fingerprint and every user ID, lower case, one a line.
        /// </summary>
        private static string SearchText(PrimaryKey key)
        {
            IEnumerable<string> parts = new[] { key.Fingerprint, key.LongKeyID, key.ShortKeyID, key.UserID.Value }
                .Concat(key.AdditionalUserIDs.Select(uid => uid.Value));
            return string.Join("\n", parts).ToLowerInvariant();
        }

        private IDbCommand Command(string sql, object[] values)
        {
            IDbCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            // The values fill the parameters in the order they appear in the statement.
            string[] names = System.Text.RegularExpressions.Regex.Matches(sql, "@\\w+").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray();
            for (int i = 0; i < values.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = names[i];
                parameter.Value = values[i];
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private int Execute(string sql, params object[] values)
        {
            // The command is disposed after running; the returned affected-row count is what
            // Remove compares with 1.
            using (IDbCommand command = Command(sql, values))
                return command.ExecuteNonQuery();
        }

        private List<string[]> Query(string sql, params object[] values)
        {
            List<string[]> rows = new List<string[]>();
            using (IDbCommand command = Command(sql, values))
            using (IDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string[] row = new string[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader.GetString(i);
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
