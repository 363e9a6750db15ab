/*
 * Exercises the audio routes over HTTP, posting JSON arrays of file records built from a
 * per-instance tag so that each test's rows can be told apart from those of other tests. The batch
 * tests check which items the server reports as newly stored. The matching and binding tests
 * create a request with Server.AddRequest and read its bound file names back through the v2 files
 * route.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HCCAPI.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own 12-character tag,
        /// used as the phone number and as the file path prefix.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 12);

        // The audio routes take the API key in the apikey header.
        private static (int, string) Call(string method, string route, string body = null)
        {
            return Server.Call(method, route, body, "apikey", "dev-apikey");
        }

        private string File(string id, string time, string requestId = "")
        {
            // The path is the tag plus the id, so posting the same id twice in one test repeats
            // the path; the date is fixed and the time is HHmmss text.
            return "{\"id\":\"" + id + "\",\"fn\":\"" + id + ".wav\",\"fp\":\"" + tag + id + "\",\"lno\":\"1\",\"dno\":\"2\",\"sdt\":\"" + tag +
                "\",\"fs\":\"9\",\"date\":\"20301231\",\"time\":\"" + time + "\",\"rid\":\"" + requestId + "\"}";
        }

        private string[] Files(int requestId)
        {
            return JObject.Parse(Call("GET", "v2/audio/request/files/" + requestId).Item2)["data"].Select(f => (string)f["file_name"]).ToArray();
        }

        [Theory]
        [InlineData("v1")]
        [InlineData("v2")]
        public void LatestBatchStoresEachFilePathOnce(string version)
        {
            string route = version + "/audio/latest/batch";
            Assert.Equal((200, "{\"status\":\"ok\",\"data\":[\"a\",\"b\"]}"), Call("POST", route, "[" + File("a", "100000") + "," + File("b", "100500") + "]"));
            // Posting a again repeats its path, so nothing new is reported and the table still
            // holds two rows for the tag.
            Assert.Equal((200, "{\"status\":\"ok\",\"data\":[]}"), Call("POST", route, "[" + File("a", "100000") + "]"));
            Assert.Equal(2L, Server.Sql("SELECT count(*) FROM audio_file WHERE sdt = $1", tag));
        }

        [Fact]
        public void V2LatestBatchNamesAMalformedItemAndKeepsTheOthers()
        {
            // The time bad makes item b come back as its date and -1 instead of its id, while a is
            // still reported.
            Assert.Equal((200, "{\"status\":\"ok\",\"data\":[\"a\",\"20301231 -1\"]}"),
                Call("POST", "v2/audio/latest/batch", "[" + File("a", "100000") + "," + File("b", "bad") + "]"));
        }

        [Theory]
        [InlineData("v1")]
        [InlineData("v2")]
        public void CheckAndMatchBindsFilesRecordedWithinTenMinutesOfTheCall(string version)
        {
            // The call is at 10:00; near is recorded at 10:05, within ten minutes, and far at
            // 11:00, outside them.
            int id = Server.AddRequest(tag, callTime: new DateTime(2030, 12, 31, 10, 0, 0));
            Call("POST", "v2/audio/latest/batch", "[" + File("near", "100500") + "," + File("far", "110000") + "]");
            var (status, bound) = Call("GET", version + "/audio/checkandmatch");
            Assert.Equal(200, status);
            // Requests from other tests may also match, so the count is only bounded from below.
            Assert.True(int.Parse(bound) >= 1);
            Assert.Equal(new[] { "near.wav" }, Files(id));
        }

        [Fact]
        public void BindingStoresTheFilesBoundToTheirRequest()
        {
            int id = Server.AddRequest(tag);
            // c carries request id -1 and d an unreadable time, so only a and b come back; the
            // expected order puts b, recorded at 09:00, before a at 10:00.
            Assert.Equal((200, "{\"status\":\"ok\",\"data\":[\"a\",\"b\"]}"),
                Call("POST", "v2/audio/binding", "[" + File("a", "100000", "" + id) + "," + File("b", "090000", "" + id) + "," + File("c", "090000", "-1") + "," + File("d", "bad", "" + id) + "]"));
            Assert.Equal(new[] { "b.wav", "a.wav" }, Files(id));
        }
    }
}
