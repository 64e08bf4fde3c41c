// Stand-in for the family server, which this machine cannot reach. It plays the parent's side from
// an editable file, parent.json in its data folder (the policy to sign, the request states), signs
// each policy afresh with its own key, takes the child's requests and chore ticks into that file,
// keeps the last usage report in usage.json, and writes the connection.json that setup installs. It
// listens on 127.0.0.1 only.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class FamilyServer
{
    const string Sample = """
        {
          "policy": {
            "schema_version": 1,
            "timezone": "UTC",
            "poll_seconds": 60,
            "rules": [
              { "app": "craftsman", "processes": ["craftsman"], "mode": "schedule", "start": "16:00", "end": "20:00", "days": [1, 2, 3, 4, 5, 6, 7] }
            ],
            "daily_budget": { "weekday_minutes": 60, "weekend_minutes": 120, "scope": "selected", "action": "stop" }
          },
          "requests": []
        }
        """;

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    // The signed envelope both servers answer with: the payload's bytes signed RS256.
    public static string Envelope(byte[] payload, RSA key) => JsonSerializer.Serialize(new
    {
        payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        algorithm = "RS256"
    });

    public static WebApplication Start(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        var data = Path.GetFullPath(builder.Configuration["data"] ?? "family-data");
        Directory.CreateDirectory(data);
        var parent = Path.Combine(data, "parent.json");
        if (!File.Exists(parent)) File.WriteAllText(parent, Sample);
        // The key and the connection survive restarts, so an installed agent keeps trusting them.
        var keyFile = Path.Combine(data, "signing-key.pem");
        var key = RSA.Create(2048);
        if (File.Exists(keyFile)) key.ImportFromPem(File.ReadAllText(keyFile));
        else File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        var connectionFile = Path.Combine(data, "connection.json");
        var connection = File.Exists(connectionFile) ? JsonNode.Parse(File.ReadAllText(connectionFile))!.AsObject()
            : new JsonObject { ["schema_version"] = 1, ["device_id"] = 7, ["token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)) };
        var token = (string)connection["token"]!;

        var app = builder.Build();
        // Every call carries the connection's bearer token.
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + token) { context.Response.StatusCode = 401; return; }
            await next();
        });
        app.MapGet("/policy", () =>
        {
            var policy = JsonNode.Parse(File.ReadAllText(parent))!["policy"]!.AsObject();
            policy["device_id"] = connection["device_id"]!.DeepClone();
            policy["issued_at"] = DateTimeOffset.UtcNow;
            return Results.Text(Envelope(Encoding.UTF8.GetBytes(policy.ToJsonString()), key), "application/json");
        });
        // A time request waits in the parent's file, where the parent sets its status; a chore tick
        // is applied to the policy's checklist at once, against the revision the child saw.
        app.MapPost("/requests", async (HttpRequest http) =>
        {
            var request = (await JsonNode.ParseAsync(http.Body))!;
            var state = JsonNode.Parse(File.ReadAllText(parent))!;
            if ((string?)request["app"] == "chores")
            {
                var chores = state["policy"]!["chores"];
                var id = (string)request["task_id"]!;
                if (chores is null || (long)chores["revision"]! != (long)request["revision"]! ||
                    !chores["tasks"]!.AsArray().Any(task => (string)task!["id"]! == id)) return Results.Conflict();
                // Ticks of an earlier day no longer count.
                var done = (string)chores["completed_day"]! == (string)request["day"]! ? chores["completed_ids"]!.AsArray().Select(x => (string)x!).ToList() : [];
                done.Remove(id);
                if ((string?)request["option"] == "done") done.Add(id);
                chores["completed_day"] = (string)request["day"]!;
                chores["completed_ids"] = new JsonArray([.. done.Select(x => JsonValue.Create(x))]);
                chores["revision"] = (long)chores["revision"]! + 1;
            }
            else
            {
                request["status"] = "pending";
                request["at"] = DateTimeOffset.UtcNow;
                state["requests"]!.AsArray().Add(request);
            }
            File.WriteAllText(parent, state.ToJsonString(Indented));
            return Results.Ok();
        });
        app.MapGet("/requests", () => Results.Json(new
        {
            requests = JsonNode.Parse(File.ReadAllText(parent))!["requests"]!.AsArray()
                .Select(r => new { app = (string)r!["app"]!, status = (string)r["status"]!, option = (string)r["option"]! })
        }));
        // The last usage report is kept as sent; billing is not played here, so the answer is always
        // the unpaid state.
        app.MapPost("/usage", async (HttpRequest request) =>
        {
            File.WriteAllText(Path.Combine(data, "usage.json"), (await JsonNode.ParseAsync(request.Body))!.ToJsonString());
            return Results.Json(new { subscription_state = "unpaid" });
        });
        app.Start();
        // The address is known only once listening (a port of 0 picks a free one).
        connection["policy_url"] = app.Urls.First().TrimEnd('/') + "/policy";
        connection["public_key"] = key.ExportSubjectPublicKeyInfoPem();
        File.WriteAllText(connectionFile, connection.ToJsonString(Indented));
        UpdateServer.Start(app, data);
        return app;
    }
}
