// Stand-in for the token server and the roster web API that TokenAuthenticationAdapter calls. It keeps
// what it is sent in memory and computes no results: GetResults answers with the roster it holds.
using System.Text;
using System.Web;

// Runs an in-memory roster API. /connect/token checks the Basic client credentials and issues a
// bearer token. UploadRoster and GetResults accept only that token. Each upload is stored under a
// new results token, and GetResults returns it only when that token and the same key are given.
RosterService.Server.Build(args).Run();

namespace RosterService
{
    /// <summary>
    /// The body of an upload, under the member names of Safe.API.UploadRequest.
    /// </summary>
    public record Roster(string RosterName, string RosterData, string DateFormat, string RosterCategory, string Username, string Key, bool Overwrite);

    /// <summary>
    /// Builds the app; the client it accepts comes from the settings ClientId and ClientSecret.
    /// </summary>
    public static class Server
    {
        private static readonly string[] DATAKEYS =
        {
            "Status", "Feedback", "HundredPointAlertness", "SamnPerelliAlertness", "KarolinskaAlertness",
            "KarolinskaProbability", "VigilanceDegradation", "ComplexReactionDegradation",
            "PercentageMissedResponses", "SleepPeriods", "Schedule", "TimeAboveThreshold", "TableOfScheduleDetailsIds"
        };

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var clientId = app.Configuration["ClientId"];
            var clientSecret = app.Configuration["ClientSecret"];
            var accessTokens = new HashSet<string>();
            // Results token -> roster.
            var rosters = new Dictionary<string, Roster>();

            bool Authorized(HttpRequest request)
            {
                var header = request.Headers.Authorization.ToString();
                lock (accessTokens)
                {
                    return header.StartsWith("Bearer ") && accessTokens.Contains(header.Substring(7));
                }
            }

            app.MapPost("/connect/token", async (HttpRequest request) =>
            {
                var header = request.Headers.Authorization.ToString();
                string credentials;
                try
                {
                    credentials = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))) : "";
                }
                catch (FormatException)
                {
                    credentials = "";
                }
                var colon = credentials.IndexOf(':');
                if (clientId == null || colon < 0
                    || HttpUtility.UrlDecode(credentials.Substring(0, colon)) != clientId
                    || HttpUtility.UrlDecode(credentials.Substring(colon + 1)) != clientSecret)
                    return Results.Json(new { error = "invalid_client" }, statusCode: 400);
                if (!request.HasFormContentType || (await request.ReadFormAsync())["grant_type"] != "client_credentials")
                    return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);

                var token = Guid.NewGuid().ToString("N");
                lock (accessTokens)
                {
                    accessTokens.Add(token);
                }
                // The reply says the token lasts 3600 seconds, but this stub never removes one. An
                // OAuth 2.0 token server lets a token lapse once expires_in has passed.
                return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
            });

            app.MapPost("/api/UploadRoster", async (HttpRequest request) =>
            {
                if (!Authorized(request))
                    return Results.Text("Unauthorized.", statusCode: 401);
                Roster roster;
                try
                {
                    roster = await request.ReadFromJsonAsync<Roster>();
                }
                catch (Exception e) when (e is InvalidOperationException || e is System.Text.Json.JsonException)
                {
                    roster = null;
                }
                if (String.IsNullOrEmpty(roster?.RosterName) || String.IsNullOrEmpty(roster.RosterData))
                    return Results.Text("RosterName and RosterData are required.", statusCode: 400);

                lock (rosters)
                {
                    var held = rosters.Where(r => r.Value.Key == roster.Key && r.Value.RosterName == roster.RosterName).Select(r => r.Key).ToList();
                    if (held.Count > 0 && !roster.Overwrite)
                        return Results.Text("A roster with this name and key is already uploaded.", statusCode: 409);
                    held.ForEach(t => rosters.Remove(t));
                    var token = Guid.NewGuid().ToString("N");
                    rosters[token] = roster;
                    return Results.Text(token);
                }
            });

            app.MapGet("/api/GetResults", (HttpRequest request) =>
            {
                if (!Authorized(request))
                    return Results.Text("Unauthorized.", statusCode: 401);
                Roster roster;
                lock (rosters)
                {
                    if (!rosters.TryGetValue(request.Query["token"].ToString(), out roster) || roster.Key != request.Query["key"])
                        return Results.Text("No roster for this token and key.", statusCode: 404);
                }
                var dataKey = request.Query["dataKey"].ToString();
                if (!DATAKEYS.Contains(dataKey))
                    return Results.Text("Unknown dataKey.", statusCode: 400);
                return Results.Json(new { dataKey, rosterName = roster.RosterName, rosterCategory = roster.RosterCategory, rosterData = roster.RosterData });
            });

            return app;
        }
    }
}
