/*
 * Runs TokenAuthenticationAdapter against ServiceFixture's in-memory service. An upload returns a
 * results token. Uploading again with the same name and key gets 409 unless overwrite is set.
 * GetResults returns JSON that echoes the stored roster.
 */
using System.Net;
using Xunit;

namespace Safe.API.Tests
{
    public class AdapterTests(ServiceFixture service) : IClassFixture<ServiceFixture>
    {
        [Fact]
        public void UploadRoster_ReturnsToken_RefusesDuplicate_UnlessOverwrite()
        {
            var adapter = service.CreateAdapter();

            var first = adapter.UploadRoster("week1", "Name,Start\nA,08:00", "key1", false);
            var conflict = Assert.Throws<WebException>(() => adapter.UploadRoster("week1", "Name,Start\nB,09:00", "key1", false));
            var second = adapter.UploadRoster("week1", "Name,Start\nB,09:00", "key1", true);

            Assert.False(string.IsNullOrWhiteSpace(first));
            Assert.Equal(HttpStatusCode.Conflict, ((HttpWebResponse)conflict.Response).StatusCode);
            Assert.False(string.IsNullOrWhiteSpace(second));
            // Overwriting removes the held entry and stores the roster under a fresh Guid, so the
            // second token must differ from the first.
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void GetResults_ReturnsTheUploadedRosterForTheDataKey()
        {
            var adapter = service.CreateAdapter();
            var token = adapter.UploadRoster("week2", "Name,Start\nC,10:00", "key2", true, "pilots");

            var results = adapter.GetResults(token, DataKey.SleepPeriods, "key2");

            Assert.Contains("\"SleepPeriods\"", results);
            Assert.Contains("\"week2\"", results);
            Assert.Contains("\"pilots\"", results);
            Assert.Contains("C,10:00", results);

            // This passes only if the key reaches the query string intact. An unescaped '&' would
            // cut it short and '+' would read as a space, so the key check would give 404.
            var reservedKey = "a+b/c=&d";
            var reservedToken = adapter.UploadRoster("week2", "Name,Start\nE,11:00", reservedKey, true);
            Assert.Contains("E,11:00", adapter.GetResults(reservedToken, DataKey.Status, reservedKey));
        }
    }
}
