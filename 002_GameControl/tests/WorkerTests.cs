using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GameControl;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

public sealed class WorkerTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string Family => Path.Combine(dir, "family");
    string Root => Path.Combine(dir, "agent");

    public void Dispose() => Directory.Delete(dir, true);

    WebApplication Server() => FamilyServer.Start(["--data", Family, "--urls", "http://127.0.0.1:0"]);

    // Setup's part: the stand-in's connection installed in the agent's root.
    void Install()
    {
        Directory.CreateDirectory(Root);
        File.Copy(Path.Combine(Family, "connection.json"), Path.Combine(Root, "connection.json"), true);
    }

    void EditParent(Action<JsonNode> edit)
    {
        var path = Path.Combine(Family, "parent.json");
        var parent = JsonNode.Parse(File.ReadAllText(path))!;
        edit(parent);
        File.WriteAllText(path, parent.ToJsonString());
    }

    // Runs the worker until its status file satisfies the condition.
    async Task<DisplayStatus> Run(Func<DisplayStatus, bool> until)
    {
        var worker = new Worker(NullLogger<Worker>.Instance, Root, Path.Combine(dir, "status.json"));
        await worker.StartAsync(default);
        try
        {
            for (var attempt = 0; attempt < 100; attempt++)
            {
                await Task.Delay(100);
                try
                {
                    var status = JsonSerializer.Deserialize<DisplayStatus>(File.ReadAllText(Path.Combine(dir, "status.json")), PolicyEngine.Json)!;
                    if (until(status)) return status;
                }
                catch (IOException) { }
            }
            throw new TimeoutException();
        }
        finally { await worker.StopAsync(default); }
    }

    [Fact]
    public async Task WritesTheFetchedPolicyToTheStatus()
    {
        await using var server = Server();
        // Without a connection the agent still writes a status, without a policy.
        Assert.False((await Run(_ => true)).HasPolicy);
        var task = Guid.NewGuid().ToString();
        EditParent(parent =>
        {
            parent["policy"]!["timezone"] = "Europe/Madrid";
            parent["policy"]!["chores"] = JsonNode.Parse($$"""{"revision": 3, "completed_day": "2026-01-01", "completed_ids": [], "tasks": [{"id": "{{task}}", "day": 1, "label": "Make the bed"}]}""");
        });
        Install();
        var status = await Run(s => s.HasPolicy);
        Assert.Equal(["craftsman"], status.Rules.Select(r => r.App));
        Assert.Equal("Europe/Madrid", status.Timezone);
        Assert.Equal(task, status.Chores!.Tasks.Single().Id);
        Assert.NotNull(status.LastSyncAt);
    }

    [Fact]
    public async Task RefusedPolicyLeavesTheLastGoodOneInForce()
    {
        DisplayStatus good;
        await using (Server()) { Install(); good = await Run(s => s.HasPolicy); }
        EditParent(parent => parent["policy"]!["rules"]![0]!["mode"] = "blocked");

        // A new server key: its answers no longer verify against the installed connection, while
        // the stored policy still does after the restart.
        var key = File.ReadAllText(Path.Combine(Family, "signing-key.pem"));
        File.Delete(Path.Combine(Family, "signing-key.pem"));
        await using (Server())
        {
            var restarted = DateTimeOffset.UtcNow;
            var kept = await Run(s => s.UpdatedAt > restarted.AddSeconds(2));
            Assert.Equal("schedule", kept.Rules.Single().Mode);
            Assert.Equal(good.LastSyncAt!.Value.ToUnixTimeSeconds(), kept.LastSyncAt!.Value.ToUnixTimeSeconds());
        }

        // The same key again, but the policy in force was issued later than the server's answer.
        File.WriteAllText(Path.Combine(Family, "signing-key.pem"), key);
        File.Delete(Path.Combine(Family, "connection.json"));
        await using (Server())
        {
            Install();
            using var rsa = RSA.Create();
            rsa.ImportFromPem(key);
            var stored = JsonNode.Parse(Convert.FromBase64String(JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "policy.json")))!["payload"]!.GetValue<string>()))!;
            stored["issued_at"] = DateTimeOffset.UtcNow.AddMinutes(4);
            var payload = Encoding.UTF8.GetBytes(stored.ToJsonString());
            File.WriteAllText(Path.Combine(Root, "policy.json"), JsonSerializer.Serialize(new Envelope(Convert.ToBase64String(payload),
                Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), "RS256"), PolicyEngine.Json));
            var started = DateTimeOffset.UtcNow;
            Assert.Equal("schedule", (await Run(s => s.UpdatedAt > started.AddSeconds(2))).Rules.Single().Mode);
        }
    }
}
