/*
 * Runs the application's stored procedures: each public method names one procedure and passes its
 * arguments to query or exec as alternating names and values. Both go through call, which opens a
 * new connection for each call, adds the pairs as parameters through SqlStore, runs the reader and
 * closes the connection, so calls share no connection or transaction. exec turns the procedure's
 * scalar into an int, and the upload methods compare that int with 1.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Cutils;

namespace PA1022.Core
{
    public class PA1022DataStore
    {
        /// <summary>
        /// Kept for the store's lifetime and used to open a fresh connection on every call.
        /// </summary>
        private readonly string connectionString;

        public PA1022DataStore(string connectionString)
        {
            this.connectionString = connectionString;
        }

        // Calls the procedure with the parameters given as name, value pairs.
        private T call<T>(string procedure, Func<SqlStore, T> read, object[] parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlStore store = SqlStore.init(connection, procedure);
                // Reads the array two items at a time, so "@a", 1, "@b", 2 adds @a=1 and then
                // @b=2. With an odd length the last name is dropped, because i + 1 < Length fails.
                // A name that is not a string throws InvalidCastException.
                for (int i = 0; i + 1 < parameters.Length; i += 2)
                {
                    store.addParam((string)parameters[i], parameters[i + 1]);
                }
                // The reader runs inside the using block, so results must be fully read before the
                // connection closes.
                return read(store);
            }
        }

        internal List<Dictionary<string, object>> query(string procedure, params object[] parameters)
        {
            return call(procedure, store => store.query(), parameters);
        }

        internal int exec(string procedure, params object[] parameters)
        {
            // ExecuteScalar gives null when the procedure returns no row, and
            // Convert.ToInt32(null) is 0; a DBNull first value throws InvalidCastException
            // instead.
            return call(procedure, store => Convert.ToInt32(store.exec()), parameters);
        }

        public List<Dictionary<string, object>> requests_phonecallBetween(string fromYYYYMMDD, string toYYYYMMDD, bool missAudioOnly)
        {
            // The dates go through as the caller's strings with no check here, so the procedure
            // alone decides which format it accepts.
            return query("p_requests_phonecallBetween", "@from_date", fromYYYYMMDD, "@to_date", toYYYYMMDD, "@miss_audio_only", missAudioOnly);
        }

        // The index-th redirect of the request's call (0 the first), null when there is none.
        public Dictionary<string, object> request_getPhoneRedirectInfo(string requestId, int index)
        {
            // Any rows after the first are ignored.
            return query("p_request_getPhoneRedirectInfo", "@request_id", requestId, "@redirect_index", index).FirstOrDefault();
        }

        // How many unbound files were bound to a request.
        public int doCheckAndMatchAudio()
        {
            return exec("p_audio_checkAndMatch");
        }

        public int doCheckAndMatchAudioV2()
        {
            // Runs the same procedure as doCheckAndMatchAudio; the two differ in name only.
            return doCheckAndMatchAudio();
        }

        public bool uploadLatestAudio(string filePath, string fileName, int fileSize, DateTime recordTime, string lineNo, string dialNo, string sdt)
        {
            // This version sends no record date or time of day: both go as null.
            return uploadLatest(filePath, fileName, fileSize, recordTime, null, null, lineNo, dialNo, sdt);
        }

        public bool uploadLatestAudioV2(string filePath, string fileName, int fileSize, DateTime recordTime, int recordDate, int recordHms, string lineNo, string dialNo, string sdt)
        {
            return uploadLatest(filePath, fileName, fileSize, recordTime, recordDate, recordHms, lineNo, dialNo, sdt);
        }

        // True when the file is new, false when its path is stored already.
        private bool uploadLatest(string filePath, string fileName, int fileSize, DateTime recordTime, object recordDate, object recordHms, string lineNo, string dialNo, string sdt)
        {
            // Any scalar other than 1 gives false, including the 0 that a missing row turns into.
            return exec("p_audio_uploadLatest", "@file_path", filePath, "@file_name", fileName, "@file_size", fileSize, "@record_time", recordTime,
                "@record_date", recordDate, "@record_hms", recordHms, "@line_no", lineNo, "@dial_no", dialNo, "@sdt", sdt) == 1;
        }

        public bool request_addAudioInfo_andBinding(string requestId, string filePath, string fileName, int fileSize, DateTime recordTime, int recordDate, int recordHms, string lineNo, string dialNo, string sdt)
        {
            // No uploader is recorded on this path, and the 0 for a missing request becomes false.
            return addAudioInfoAndBinding(requestId, filePath, fileName, fileSize, recordTime, recordDate, recordHms, lineNo, dialNo, sdt, null) == 1;
        }

        // 1 when the file is stored bound to the request, 0 when there is no such request.
        internal int addAudioInfoAndBinding(string requestId, string filePath, string fileName, int fileSize, object recordTime, object recordDate, object recordHms, string lineNo, string dialNo, string sdt, string uploaderId)
        {
            // The record time, date and time of day are typed as object so that callers can send
            // null; requests_uploadAudio sends null for them and for the line, dial and sdt
            // values.
            return exec("p_request_addAudioInfo_andBinding", "@request_id", requestId, "@file_path", filePath, "@file_name", fileName, "@file_size", fileSize,
                "@record_time", recordTime, "@record_date", recordDate, "@record_hms", recordHms, "@line_no", lineNo, "@dial_no", dialNo, "@sdt", sdt, "@uploader_id", uploaderId);
        }

        public List<Dictionary<string, string>> request_getAudioFileInfo(string requestId)
        {
            // Each value becomes a string in the invariant culture, so an int 1234 gives "1234"
            // and a decimal 1.5 gives "1.5" whatever the machine's culture. A null value stays
            // null and does not become an empty string.
            return query("p_request_getAudioFileInfo", "@request_id", requestId)
                .Select(row => row.ToDictionary(c => c.Key, c => c.Value == null ? null : Convert.ToString(c.Value, CultureInfo.InvariantCulture)))
                .ToList();
        }
    }
}
