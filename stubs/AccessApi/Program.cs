// Stand-in for the access-control web API that the worker reads: signs in against data.json and
// serves its org's users, credentials and groups to holders of a token that it issued.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var tokens = new ConcurrentDictionary<string, bool>();

app.MapPost("/auth/login", (JsonObject login) =>
{
    if ((string?)login["email"] != (string?)data["email"] || (string?)login["password"] != (string?)data["password"])
    {
        return Results.Unauthorized();
    }
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    return Results.Json(new { data = new { token } });
});

app.MapGet("/orgs/{org}/{list:regex(^(users|credentials|groups)$)}", (string org, string list, HttpRequest request) =>
{
    string authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7)))
    {
        return Results.Unauthorized();
    }
    if (org != (string?)data["org"])
    {
        return Results.NotFound();
    }
    return Results.Json(new { data = data[list] });
});

app.Run();
