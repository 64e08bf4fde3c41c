using System.Security.Cryptography;
using System.Text.Json;
using GameControl;

public sealed class PolicyEngineTests
{
    [Fact]
    public void VerifiesSignedPolicy()
    {
        // A fresh key pair lets the test sign its own payload and hand the public half to Verify
        // as PEM.
        using var rsa = RSA.Create(2048);
        var time = DateTimeOffset.UtcNow;
        var policy = new Policy(1, "device", time, time.AddMinutes(30), "UTC", 60,
            [new("minecraft", ["javaw.exe"], "allowed", "22:00", "07:00", [1, 2, 3, 4, 5, 6, 7])]);
        // The payload must be serialized with the engine's own options, because Verify
        // deserializes with those same options.
        var payload = JsonSerializer.SerializeToUtf8Bytes(policy, PolicyEngine.Json);
        // The signature covers the raw payload bytes, not the envelope JSON, so both sides must
        // use the same byte array.
        var envelope = new Envelope("RS256", Convert.ToBase64String(payload), Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        Assert.Equal("minecraft", PolicyEngine.Verify(JsonSerializer.Serialize(envelope), new Connection("srv", "device", rsa.ExportRSAPublicKeyPem(), "f")).Rules[0].App);
    }

    [Fact]
    public void AppliesTemporarySchedule()
    {
        // At this instant the routine is active, because it runs from now until one hour later.
        var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var temporary = new[] { new Rule("roblox", ["RobloxPlayerBeta.exe"], "blocked", "21:00", "15:00", [1, 2, 3, 4, 5, 6, 7]) };
        var policy = new Policy(1, "d", now, now.AddHours(2), "UTC", 60, [], new(90, 0, 0, null, "notify", "all_known", null, "notify", 10),
            new("4b2ce69d-89ca-4c2e-b561-88b96d538b61", now, now.AddHours(1), "stop", "Clase", "Piscina", "infantil", "roblox", null, null, temporary, 90, null, null, null, null));
        // Inside the routine window, the routine's rules replace the empty base rules. So the
        // first rule is the routine's blocked one.
        Assert.Equal("blocked", PolicyEngine.Effective(policy, now).Rules[0].Mode);
    }

    [Fact]
    public void ExpandsSharedCatalogRule()
    {
        Assert.True(GameCatalog.Contains("craftsman"));
        Assert.False(GameCatalog.Contains("future_mod"));
        Assert.True(GameCatalog.Allows("craftsman", "craftsman"));
        Assert.True(GameCatalog.Allows("fortnite", "FortniteClient-Win64-Shipping.exe"));
        Assert.False(GameCatalog.Allows("minecraft", "prismlauncher.exe"));
        Assert.False(GameCatalog.Allows("minecraft", "unknown.exe"));
        // The time is 03:00 in Madrid, which puts it outside the shared rule's 09:00 to 18:00
        // schedule.
        var now = DateTimeOffset.Parse("2026-06-01T03:00:00+02:00");
        var policy = new Policy(1, "device", now, now.AddMinutes(30), "Europe/Madrid", 60, [new("all_known", [], "allowed", "09:00", "18:00", [1, 2, 3, 4, 5])]);
        var rule = Assert.Single(PolicyEngine.Effective(policy, now).Rules);
        // At least one catalog launcher must resolve to the same rule that Effective returned for
        // the shared entry.
        Assert.Contains(GameCatalog.Launchers, launcher => PolicyEngine.RuleFor(policy, launcher) == rule);
    }

    [Fact]
    public void AppliesBudgetExtrasAndGameStop()
    {
        var now = DateTimeOffset.Parse("2026-06-01T03:00:00+02:00");
        var allowed = new Rule("minecraft", ["javaw.exe"], "allowed", "22:00", "07:00", [1, 2, 3, 4, 5, 6, 7]);
        var policy = new Policy(1, "device", now, now.AddMinutes(30), "Europe/Madrid", 60, [allowed],
            new DailyBudget(60, 120, 30, "2026-06-01", "finish", "all_known", now.AddMinutes(40), "notify", 10));
        // The budget applies because its scope is all_known and the allowed-mode rule is currently
        // permitted.
        Assert.True(PolicyEngine.UsesBudget(policy, allowed, now));
        // An AllowedUntil five minutes in the future counts as extra time.
        Assert.True(PolicyEngine.HasExtraTime(allowed with { AllowedUntil = now.AddMinutes(5) }, now));
        policy.Verify(12);
        // A game stop with the action "ban" must be rejected.
        Assert.Throws<InvalidDataException>(() => policy with { GameStop = new(Guid.NewGuid().ToString(), now, now.AddMinutes(2), "ban", "Pelea", null, null, null, [], null, null, null) }.Verify(13));
    }

    [Fact]
    public void AppliesTemporaryAllowedOverrideOnly()
    {
        var now = DateTimeOffset.Parse("2026-06-01T10:00:00Z");
        var blocked = new Rule("minecraft", ["javaw.exe"], "blocked", "22:00", "07:00", [1, 2, 3, 4, 5, 6, 7],
            null, [new TimeWindow(["SUN"], "09:00", "10:00")], "allowed", now.AddMinutes(5));
        // The active "allowed" override takes precedence over the rule's blocked mode.
        Assert.True(PolicyEngine.IsAllowed(blocked, now, "UTC"));
        var policy = new Policy(1, "device", now, now.AddHours(30), "UTC", 60, [blocked]);
        Assert.Throws<InvalidDataException>(() => policy.Verify());
        Assert.Throws<InvalidDataException>(() => policy with {
            Rules = [blocked with { OverrideUntil = now.AddMinutes(5) }]
        }.Verify());
    }
}
