/*
 * Checks how the adapter fails. A wrong secret gets a 400 at sign-in, and a server that sends an
 * empty body raises NotSupportedException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Safe.API.Tests
{
    public class ErrorPathTests(ServiceFixture service) : IClassFixture<ServiceFixture>
    {
        [Fact]
        public void WrongClientSecret_FailsAtSignIn()
        {
            // This differs from the fixture's "a+b c" only in its last character, so the token
            // endpoint answers 400 invalid_client.
            var adapter = service.CreateAdapter("a+b d");

            var error = Assert.Throws<WebException>(() => adapter.UploadRoster("week3", "Name\nD", "key3", true));

            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public async Task EmptyBody_ThrowsNoResponseReturned()
        {
            // Binding port 0 lets the OS pick a free port, which is then released so HttpListener
            // can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var server = Task.Run(() =>
            {
                // Exactly two requests are expected: the token request, then the GetResults call.
                for (var i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    // The token path gets just enough JSON to sign in, and every other path gets a
                    // zero-length body.
                    var body = context.Request.Url.AbsolutePath == "/connect/token" ? Encoding.UTF8.GetBytes("{\"access_token\":\"x\"}") : new byte[0];
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            var error = Assert.Throws<NotSupportedException>(() => new TokenAuthenticationAdapter(url, url, "demo", "secret").GetResults("t", DataKey.Status, "k"));

            Assert.Equal("No response returned.", error.Message);
            // Awaiting the server task rethrows any exception the listener hit and confirms both
            // requests were served.
            await server;
        }
    }
}
