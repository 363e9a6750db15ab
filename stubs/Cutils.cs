// Stand-in for the maker's Cutils utilities: only the members HCCAPI calls, over System.Data.SqlClient.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;

namespace Cutils
{
    public class SqlStore
    {
        private readonly SqlCommand command;

        private SqlStore(SqlCommand command)
        {
            this.command = command;
        }

        public static SqlStore init(SqlConnection connection, string procedureName)
        {
            return new SqlStore(new SqlCommand(procedureName, connection) { CommandType = CommandType.StoredProcedure });
        }

        public SqlStore addParam(string name, object value)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return this;
        }

        public object exec()
        {
            return command.ExecuteScalar();
        }

        // The rows of the procedure's result, each column name with its value (null for NULL).
        public List<Dictionary<string, object>> query()
        {
            var rows = new List<Dictionary<string, object>>();
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
                }
            }
            return rows;
        }
    }

    public static class SQLUtils
    {
        // The connection string's keys in lower case, each with its value; null when it can't be parsed.
        public static Dictionary<string, string> parseConnectionString(string connectionString)
        {
            try
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                return builder.Keys.Cast<string>().ToDictionary(k => k.ToLower(), k => "" + builder[k]);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    public static class StringUtils
    {
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        public static string randNumString(int len)
        {
            var digits = new char[len];
            var bytes = new byte[1];
            for (int i = 0; i < len; i++)
            {
                do
                {
                    random.GetBytes(bytes);
                } while (bytes[0] >= 250);
                digits[i] = (char)('0' + bytes[0] % 10);
            }
            return new string(digits);
        }
    }

    public static class DictUtils
    {
        public static int getInt(Dictionary<string, string> dict, string key, int defaultValue)
        {
            string text;
            int value;
            return dict.TryGetValue(key, out text) && int.TryParse(text, out value) ? value : defaultValue;
        }
    }
}
