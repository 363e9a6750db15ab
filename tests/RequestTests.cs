/*
 * Covers the portal and request-list routes: accepted lists, section pages, search, phone calls by
 * day, missing audio, audio upload and overdue lists. Each test inserts requests through
 * Server.AddRequest with its own tag as the phone number. It keeps only rows with that tag in the
 * answers, because the database also holds rows from other tests. Apikey checks are tested both as
 * a header and as a field of the JSON body.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HCCAPI.Tests
{
    public class RequestTests
    {
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// A random section id from 1000 up, drawn fresh for each test instance, so sections
        /// inserted here are unlikely to clash.
        /// </summary>
        private readonly int sectionId = new Random().Next(1000, int.MaxValue);

        private int[] Ids(string json)
        {
            // Some routes wrap their rows in a status/data object and others return a bare array;
            // a leading brace tells them apart.
            var rows = json.StartsWith("{") ? JObject.Parse(json)["data"] : JArray.Parse(json);
            // The ids keep the server's order, which lets tests assert ordering.
            return rows.Where(r => (string)r["sdt"] == tag).Select(r => (int)r["id"]).ToArray();
        }

        [Fact]
        public void LatestAcceptedListStartsWithTheNewestAccepted()
        {
            // An accepted time fifty years ahead should put this request before any other, so it
            // is expected first.
            int id = Server.AddRequest(tag, acceptedTime: DateTime.Now.AddYears(50));
            Assert.Equal(id, (int)JArray.Parse(Server.Call("GET", "v1/requests/portal/latest/acceptedlist").Item2)[0]["id"]);
        }

        [Fact]
        public void SectionsShowTheirAcceptedRequestsNewestFirst()
        {
            Server.Sql("INSERT INTO section VALUES ($1, $2)", sectionId, tag);
            int older = Server.AddRequest(tag, sectionId: sectionId, acceptedTime: DateTime.Now.AddDays(-2));
            int newer = Server.AddRequest(tag, sectionId: sectionId, acceptedTime: DateTime.Now.AddDays(-1));
            // The third request has no accepted time and must not appear in the section.
            Server.AddRequest(tag, sectionId: sectionId);
            var section = JArray.Parse(Server.Call("GET", "v1/requests/portal/latest/sections").Item2).Single(s => (int)s["id"] == sectionId);
            Assert.Equal(tag, (string)section["name"]);
            // Newest first: the request accepted one day ago comes before the one accepted two
            // days ago.
            Assert.Equal(new[] { newer, older }, Ids(section["requests"].ToString()));
        }

        [Fact]
        public void LoadMoreGivesTenRequestsASegment()
        {
            // Eleven requests are accepted 0 to 10 hours ago, newest first; segment 0 holds the
            // first ten and segment 1 the eleventh.
            int[] ids = Enumerable.Range(0, 11).Select(i => Server.AddRequest(tag, sectionId: sectionId, acceptedTime: DateTime.Now.AddHours(-i))).ToArray();
            Assert.Equal(ids.Take(10), Ids(Server.Call("GET", "v1/requests/portal/section/loadmore/" + sectionId + "/0").Item2));
            Assert.Equal(ids.Skip(10), Ids(Server.Call("GET", "v1/requests/portal/section/loadmore/" + sectionId + "/1").Item2));
        }

        [Fact]
        public void SearchFindsTheRequestWithThatPhoneAndCode()
        {
            int id = Server.AddRequest(tag, "A");
            Server.AddRequest(tag, "B");
            // Both requests share the phone number, so only the code A tells them apart.
            Assert.Equal(new[] { id }, Ids(Server.Call("POST", "v1/requests/portal/search/phoneandcode", "{\"sdt\":\"" + tag + "\",\"code\":\"A\"}").Item2));
        }

        [Fact]
        public void PhoneCallsBetweenTwoDaysCarryTheirRedirectAndCanLeaveOutThoseWithAudio()
        {
            // The days 20310101 to 20310102 take in 00:05 on the first day and 23:55 on the
            // second, but not 00:05 on the third.
            int withAudio = Server.AddRequest(tag, callTime: new DateTime(2031, 1, 1, 0, 5, 0));
            int without = Server.AddRequest(tag, callTime: new DateTime(2031, 1, 2, 23, 55, 0));
            Server.AddRequest(tag, callTime: new DateTime(2031, 1, 3, 0, 5, 0));
            Server.Sql("INSERT INTO audio_file (request_id, file_path) VALUES ($1, $2)", withAudio, tag);
            Server.Sql("INSERT INTO phone_redirect VALUES ($1, $2, $3, $4)", withAudio, DateTime.Now, tag, "1022");
            string all = Server.Call("GET", "v1/requests/phonecall/fdtd/20310101/20310102", null, "apikey", "dev-apikey").Item2;
            Assert.Equal(new[] { withAudio, without }, Ids(all));
            // The redirect row's to_no value should appear under redir of the request that has
            // audio.
            Assert.Equal("1022", (string)JArray.Parse(all).First(r => (int)r["id"] == withAudio)["redir"]["to_no"]);
            // miss_audio_only leaves out the request that has an audio_file row.
            Assert.Equal(new[] { without }, Ids(Server.Call("GET", "v1/requests/phonecall/fdtd/20310101/20310102", null, "apikey", "dev-apikey", "miss_audio_only", "true").Item2));
        }

        [Fact]
        public void MissAudioListsCalledRequestsWithoutAudio()
        {
            int id = Server.AddRequest(tag, callTime: DateTime.Now);
            // The request with no call time is not listed.
            Server.AddRequest(tag);
            Assert.Equal(new[] { id }, Ids(Server.Call("POST", "v1/requests/audio/list/missaudio", "{\"apikey\":\"dev-apikey\"}").Item2));
        }

        [Fact]
        public void UploadBindsTheFileToAnExistingRequestOnly()
        {
            int id = Server.AddRequest(tag);
            // The {0} marker is swapped in with Replace, because the JSON's own braces would break
            // string.Format.
            string body = "{\"apikey\":\"dev-apikey\",\"id\":\"{0}\",\"file_name\":\"a.wav\",\"file_path\":\"" + tag + "\",\"file_size\":\"9\",\"uploader_id\":\"7\"}";
            Assert.Equal((200, "{\"status\":\"ok\",\"data\":1}"), Server.Call("POST", "v1/requests/audio/upload", body.Replace("{0}", "" + id)));
            Assert.Equal(id, (int)Server.Sql("SELECT request_id FROM audio_file WHERE file_path = $1", tag));
            // Request id -1 matches no request, so data is 0 and nothing is bound.
            Assert.Equal((200, "{\"status\":\"ok\",\"data\":0}"), Server.Call("POST", "v1/requests/audio/upload", body.Replace("{0}", "-1")));
        }

        [Theory]
        [InlineData("overdue/2")]
        [InlineData("processing/5/2")]
        public void OverdueListsTheLevelsRequestsPastTheirDeadline(string route)
        {
            int overdue = Server.AddRequest(tag, capdo: 2, deadline: DateTime.Now.AddHours(-1));
            Server.AddRequest(tag, capdo: 2, deadline: DateTime.Now.AddDays(1));
            Server.AddRequest(tag, capdo: 3, deadline: DateTime.Now.AddHours(-1));
            // Only the level-2 request past its deadline qualifies; the one not yet due and the
            // level-3 one are left out.
            Assert.Equal(new[] { overdue }, Ids(Server.Call("POST", "v1/requests/getlist/" + route, "{\"apikey\":\"dev-apikey\",\"user_id\":\"5\"}").Item2));
        }

        [Theory]
        [InlineData("v1/requests/audio/list/missaudio")]
        [InlineData("v1/requests/audio/upload")]
        [InlineData("v1/requests/getlist/overdue/2")]
        [InlineData("v1/requests/getlist/processing/5/2")]
        public void AWrongOrNullBodyApikeyIsRefused(string route)
        {
            // The body carries the fields these routes take, so the apikey is the only thing that
            // differs between the two calls.
            string body = ",\"id\":\"1\",\"file_name\":\"a\",\"file_path\":\"a\",\"file_size\":\"1\",\"uploader_id\":\"1\",\"user_id\":\"1\"}";
            Assert.Equal(401, Server.Call("POST", route, "{\"apikey\":\"wrong\"" + body).Item1);
            Assert.Equal(401, Server.Call("POST", route, "{\"apikey\":null" + body).Item1);
        }

        [Theory]
        [InlineData("GET", "v1/audio/checkandmatch")]
        [InlineData("POST", "v1/audio/latest/batch")]
        [InlineData("GET", "v2/audio/checkandmatch")]
        [InlineData("POST", "v2/audio/latest/batch")]
        [InlineData("POST", "v2/audio/binding")]
        [InlineData("GET", "v2/audio/request/files/1")]
        [InlineData("GET", "v1/requests/phonecall/fdtd/20310101/20310102")]
        public void AMissingOrWrongHeaderApikeyIsRefused(string method, string route)
        {
            string body = method == "POST" ? "[]" : null;
            // The first call sends no apikey header at all; the POST routes get an empty array as
            // the body.
            Assert.Equal(401, Server.Call(method, route, body).Item1);
            Assert.Equal(401, Server.Call(method, route, body, "apikey", "wrong").Item1);
        }
    }
}
