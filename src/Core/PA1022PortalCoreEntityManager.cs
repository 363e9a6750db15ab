/*
 * Gives the portal its data calls through one PA1022DataStore built from the connection string,
 * and most methods pass their arguments straight to a named procedure through query.
 * portal_latestSections combines calls: one query for the sections, then one more for each
 * section. requests_uploadAudio uses the store's internal binding call with only the request, file
 * and uploader filled in.
 */
using System.Collections.Generic;
using log4net;

namespace PA1022.Core
{
    public class PA1022PortalCoreEntityManager
    {
        /// <summary>
        /// Set only in the constructor; it is public so callers can reach the store calls that are
        /// not wrapped here.
        /// </summary>
        public PA1022DataStore DS1022 { get; private set; }

        public PA1022PortalCoreEntityManager(string connectionString)
        {
            DS1022 = new PA1022DataStore(connectionString);
        }

        public List<Dictionary<string, object>> portal_latestAcceptedList()
        {
            return DS1022.query("p_portal_latestAcceptedList");
        }

        // Each section with its first segment of requests under "requests".
        public List<Dictionary<string, object>> portal_latestSections(ILog log)
        {
            List<Dictionary<string, object>> sections = DS1022.query("p_portal_sections");
            foreach (Dictionary<string, object> section in sections)
            {
                // The id is unboxed with a cast, so it must come back as an int: a bigint column
                // throws InvalidCastException and a null id throws NullReferenceException. Each
                // section costs one more round trip, so five sections make six queries.
                var requests = portal_sectionLoadMore((int)section["id"], 0);
                // The key is added to the section row itself and replaces any column already named
                // requests.
                section["requests"] = requests;
                log.Debug(string.Format("section {0}: {1} requests", section["id"], requests.Count));
            }
            return sections;
        }

        public List<Dictionary<string, object>> portal_sectionLoadMore(int sectionId, int segment)
        {
            return DS1022.query("p_portal_sectionLoadMore", "@section_id", sectionId, "@segment", segment);
        }

        public List<Dictionary<string, object>> portal_searchRequestByPhoneAndCode(string sdt, string code)
        {
            return DS1022.query("p_portal_searchRequestByPhoneAndCode", "@sdt", sdt, "@code", code);
        }

        public List<Dictionary<string, object>> requests_getListMissAudio()
        {
            return DS1022.query("p_requests_getListMissAudio");
        }

        public int requests_uploadAudio(string requestId, string filePath, string fileName, string uploaderId, int fileSize)
        {
            // Returns the procedure's raw scalar, 1 when the file is bound and 0 when the request
            // is missing, instead of a bool.
            return DS1022.addAudioInfoAndBinding(requestId, filePath, fileName, fileSize, null, null, null, null, null, null, uploaderId);
        }

        public List<Dictionary<string, object>> requests_getList_Overdue(int capdo)
        {
            return DS1022.query("p_requests_getList_Overdue", "@capdo", capdo);
        }

        public List<Dictionary<string, object>> requests_countAllByStatus()
        {
            return DS1022.query("p_requests_countAllByStatus");
        }

        public List<Dictionary<string, object>> requests_xulycapdo(int capdo, string acccode)
        {
            return DS1022.query("p_requests_xulycapdo", "@capdo", capdo, "@acccode", acccode);
        }

        public List<Dictionary<string, object>> dvhc_listHuyenPhuong()
        {
            return DS1022.query("p_dvhc_listHuyenPhuong");
        }
    }
}
