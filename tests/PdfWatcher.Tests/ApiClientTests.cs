/*
 * Tests ApiClient against a TestApi listener on a free loopback port, which records every request
 * in Requests and answers with whatever its Reply function returns. Each test first sets Reply to
 * choose the case, then makes the call and reads back what was sent. Requests keeps growing across
 * Reply changes within one test, so only the first request is checked in detail.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Shared;
using Xunit;

namespace PdfWatcher.Tests
{
    public class ApiClientTests
    {
        private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

        [Fact]
        public async Task LoginAsync_ReturnsToken_ThrowsWithoutTokenOrOnErrorStatus()
        {
            using var api = new TestApi();

            api.Reply = _ => (200, "application/json", Utf8("{\"token\":\"tok-1\"}"));
            Assert.Equal("tok-1", await ApiClient.LoginAsync(api.BaseUrl, "user", "pw"));
            // Single() also proves that one login makes exactly one request.
            var login = api.Requests.Single();
            Assert.Equal("/auth/login", login.Path);
            // The body is checked for lower-case JSON field names, so a change in how the login
            // body is serialised breaks this test.
            Assert.Contains("\"username\":\"user\"", Encoding.UTF8.GetString(login.Body));
            Assert.Contains("\"password\":\"pw\"", Encoding.UTF8.GetString(login.Body));

            // A 200 reply that parses but has no token field is not a success: LoginAsync throws
            // InvalidOperationException with this exact message instead of returning null or an
            // empty string.
            api.Reply = _ => (200, "application/json", Utf8("{}"));
            var missing = await Assert.ThrowsAsync<System.InvalidOperationException>(
                () => ApiClient.LoginAsync(api.BaseUrl, "user", "pw"));
            Assert.Equal("No token in response", missing.Message);

            api.Reply = _ => (401, "text/plain", Utf8("no"));
            // An error status comes out as HttpRequestException, the other exception type the
            // Login example catches.
            await Assert.ThrowsAsync<HttpRequestException>(() => ApiClient.LoginAsync(api.BaseUrl, "user", "bad"));
        }

        [Fact]
        public async Task PostAsync_AddsLeadingSlash_AndCarriesApiKey()
        {
            using var api = new TestApi();
            api.Reply = _ => (200, "text/plain", Utf8("ok"));
            using var client = new ApiClient(api.BaseUrl, "key-8");

            // The relative path has no leading slash, but the recorded path below has one, and the
            // key given to the constructor arrives as the X-API-Key header.
            using var reply = await client.PostAsync("receipts/pdf/process", new StringContent("x"));

            Assert.True(reply.IsSuccessStatusCode);
            var request = api.Requests.Single();
            Assert.Equal("/receipts/pdf/process", request.Path);
            Assert.Equal("key-8", request.ApiKey);
        }
    }
}
