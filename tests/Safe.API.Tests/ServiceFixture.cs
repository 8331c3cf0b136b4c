using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Safe.API.Tests
{
    /// <summary>
    /// Starts the stand-in service on a free loopback port, for a client whose secret holds a '+'
    /// and a space, and stops it after.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public static readonly string CLIENTID = "demo";
        public static readonly string CLIENTSECRET = "a+b c";

        private readonly WebApplication _app;

        public ServiceFixture()
        {
            _app = RosterService.Server.Build(new[] { "--urls", "http://127.0.0.1:0", "--ClientId", CLIENTID, "--ClientSecret", CLIENTSECRET });
            _app.StartAsync().Wait();
            Url = _app.Urls.First() + "/";
        }

        public string Url { get; }

        public TokenAuthenticationAdapter CreateAdapter(string clientSecret = null)
        {
            return new TokenAuthenticationAdapter(Url, Url, CLIENTID, clientSecret ?? CLIENTSECRET);
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
        }
    }
}
