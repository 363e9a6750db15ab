using System;
using System.Collections.Generic;

namespace PA1022.Core
{
    public class PA1022DataStore
    {
        private readonly string connectionString;

        public PA1022DataStore(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public List<Dictionary<string, object>> requests_phonecallBetween(string fromYYYYMMDD, string toYYYYMMDD, bool missAudioOnly)
        {
            throw new NotImplementedException();
        }

        public Dictionary<string, object> request_getPhoneRedirectInfo(string requestId, int index)
        {
            throw new NotImplementedException();
        }

        public int doCheckAndMatchAudio()
        {
            throw new NotImplementedException();
        }

        public int doCheckAndMatchAudioV2()
        {
            throw new NotImplementedException();
        }

        public bool uploadLatestAudio(string filePath, string fileName, int fileSize, DateTime recordTime, string lineNo, string dialNo, string sdt)
        {
            throw new NotImplementedException();
        }

        public bool uploadLatestAudioV2(string filePath, string fileName, int fileSize, DateTime recordTime, int recordDate, int recordHms, string lineNo, string dialNo, string sdt)
        {
            throw new NotImplementedException();
        }

        public bool request_addAudioInfo_andBinding(string requestId, string filePath, string fileName, int fileSize, DateTime recordTime, int recordDate, int recordHms, string lineNo, string dialNo, string sdt)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, string>> request_getAudioFileInfo(string requestId)
        {
            throw new NotImplementedException();
        }
    }
}
