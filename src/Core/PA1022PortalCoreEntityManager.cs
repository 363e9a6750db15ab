using System;
using System.Collections.Generic;
using log4net;

namespace PA1022.Core
{
    public class PA1022PortalCoreEntityManager
    {
        public PA1022DataStore DS1022 { get; private set; }

        public PA1022PortalCoreEntityManager(string connectionString)
        {
            DS1022 = new PA1022DataStore(connectionString);
        }

        public List<Dictionary<string, object>> portal_latestAcceptedList()
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, object>> portal_latestSections(ILog log)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, object>> portal_sectionLoadMore(int sectionId, int segment)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, object>> portal_searchRequestByPhoneAndCode(string sdt, string code)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, object>> requests_getListMissAudio()
        {
            throw new NotImplementedException();
        }

        public int requests_uploadAudio(string requestId, string filePath, string fileName, string uploaderId, int fileSize)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, object>> requests_getList_Overdue(int capdo)
        {
            throw new NotImplementedException();
        }
    }
}
