/*
 * Hosts the program under test in-process and gives the tests plain HTTP and SQL helpers, with
 * xUnit parallel runs turned off so that tests use the one server and database in turn. The static
 * constructor runs once, on first use, and waits for the server to answer. Call returns a status
 * and body for each outcome instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HCCAPI.Tests
{
    // Starts the program once, as Program and Startup join it, and calls it over HTTP on 127.0.0.1.
    public static class Server
    {
        private const string Url = "http://127.0.0.1:18080/";

        static Server()
        {
            // Main runs on a background thread so that it does not keep the test process alive
            // after the tests finish.
            new Thread(() => Program.Main(new[] { Url })) { IsBackground = true }.Start();
            // Polls the dora route up to 100 times, 100 ms apart, about ten seconds, and then goes
            // on without an error even if the server never answered.
            for (int i = 0; i < 100 && Call("GET", "dora").Item1 != 200; i++)
            {
                Thread.Sleep(100);
            }
        }

        // Runs SQL with the values as $1, $2, ... against the database behind the stand-in; gives the first value.
        public static object Sql(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection("Host=127.0.0.1;Username=hcc;Password=hcc;Database=hcc"))
            {
                connection.Open();
                var command = new NpgsqlCommand(sql, connection);
                // Nulls become DBNull, so the optional AddRequest arguments are stored as SQL
                // NULL.
                command.Parameters.AddRange(values.Select(v => new NpgsqlParameter { Value = v ?? DBNull.Value }).ToArray());
                // ExecuteScalar gives the first column of the first row, or null when the
                // statement returns no rows.
                return command.ExecuteScalar();
            }
        }

        public static int AddRequest(string sdt, string code = null, int? sectionId = null, int capdo = 1, string acccode = null,
            DateTime? acceptedTime = null, DateTime? deadline = null, DateTime? callTime = null)
        {
            // The status is always 'new'; RETURNING id makes Sql hand back the new row's id.
            return (int)Sql("INSERT INTO request (sdt, code, section_id, capdo, acccode, accepted_time, deadline, call_time, status) " +
                "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, 'new') RETURNING id", sdt, code, sectionId, capdo, acccode, acceptedTime, deadline, callTime);
        }

        public static (int, string) Call(string method, string path, string body = null, params string[] headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + path);
            request.Method = method;
            // Headers come as name and value pairs; a trailing name with no value is ignored.
            for (int i = 0; i + 1 < headers.Length; i += 2)
            {
                request.Headers[headers[i]] = headers[i + 1];
            }
            try
            {
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.GetRequestStream().Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return ((int)response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                // Error statuses still carry a response, so their code and body are returned the
                // same way as a success.
                return ((int)((HttpWebResponse)e.Response).StatusCode, new StreamReader(e.Response.GetResponseStream()).ReadToEnd());
            }
            catch (WebException)
            {
                // No response at all, such as a refused connection, gives status 0 and an empty
                // body, which the start-up poll treats as not ready.
                return (0, "");
            }
        }
    }
}
