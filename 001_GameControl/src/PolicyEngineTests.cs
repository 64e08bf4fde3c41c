/*
 * Exercises PolicyEngine with freshly generated 2048-bit RSA keys: each test builds a Policy in
 * code, and where Verify is involved, signs its JSON with the engine's own serializer options and
 * passes the public key through a Connection. The tests cover signature round trips, temporary
 * schedules, the shared all_known rule, budget and game-stop checks, and override precedence in
 * IsAllowed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GameControl;

public sealed class PolicyEngineTests
{
    [Fact]
    public void VerifiesSignedPolicy()
    {
        using var rsa = RSA.Create(2048);
        var time = DateTimeOffset.UtcNow;
        // Device id 7 matches the one ConnectionTo gives the connection, and 60 is the only poll
        // interval Verify accepts.
        var policy = new Policy(1, 7, time, "UTC", 60,
            [new("minecraft", ["javaw.exe"], "allowed", "22:00", "07:00", [1, 2, 3, 4, 5, 6, 7])]);
        var payload = JsonSerializer.SerializeToUtf8Bytes(policy, PolicyEngine.Json);
        // Same envelope shape Signed builds: base64 payload, base64 PKCS#1 SHA-256 signature, and
        // the RS256 label Verify requires.
        var envelope = new Envelope(Convert.ToBase64String(payload), Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), "RS256");
        Assert.Equal("minecraft", PolicyEngine.Verify(JsonSerializer.Serialize(envelope, PolicyEngine.Json), ConnectionTo(rsa)).Rules[0].App);
    }

    [Fact]
    public void AppliesTemporarySchedule()
    {
        var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var temporary = new[] { new Rule("roblox", ["RobloxPlayerBeta.exe"], "blocked", "21:00", "15:00", [1, 2, 3, 4, 5, 6, 7]) };
        // Effective is asked at exactly StartsAt, which counts as inside the temporary span, so
        // the blocked temporary rule replaces the empty main list.
        var policy = new Policy(1, 7, now, "UTC", 60, [], new BudgetLimit(90, 90, "all_known", "notify"),
            new TemporarySchedule(now, now.AddHours(1), temporary));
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
        var now = DateTimeOffset.Parse("2026-06-01T03:00:00+02:00");
        var policy = new Policy(1, 7, now, "Europe/Madrid", 60, [new("all_known", [], "allowed", "09:00", "18:00", [1, 2, 3, 4, 5])]);
        // With no temporary schedule, Effective returns this same policy and its single all_known
        // rule.
        var rule = Assert.Single(PolicyEngine.Effective(policy, now).Rules);
        // At least one catalog game must inherit the same rule that Effective returned for the
        // shared entry.
        Assert.Contains(GameCatalog.All, game => PolicyEngine.RuleFor(policy, game.Key) is { } inherited &&
            inherited with { App = rule.App, Processes = rule.Processes } == rule);
    }

    [Fact]
    public void AppliesBudgetExtrasAndGameStop()
    {
        var now = DateTimeOffset.Parse("2026-06-01T03:00:00+02:00");
        var allowed = new Rule("minecraft", ["javaw.exe"], "allowed", "22:00", "07:00", [1, 2, 3, 4, 5, 6, 7]);
        var policy = new Policy(1, 7, now, "Europe/Madrid", 60, [allowed],
            new BudgetLimit(60, 120, "all_known", "finish", 30, "2026-06-01"));
        // Scope all_known and an allowed-mode rule make the budget apply at any hour.
        Assert.True(PolicyEngine.UsesBudget(policy, allowed, now));
        // An AllowedUntil five minutes ahead counts as extra time.
        Assert.True(PolicyEngine.HasExtraTime(allowed with { AllowedUntil = now.AddMinutes(5) }, now));
        using var rsa = RSA.Create(2048);
        PolicyEngine.Verify(Signed(policy, rsa), ConnectionTo(rsa));
        // ban is not one of the four game-stop actions, so Verify throws.
        Assert.Throws<InvalidDataException>(() => PolicyEngine.Verify(Signed(policy with { GameStop = new(Guid.NewGuid().ToString(), "ban", now, now.AddMinutes(2)) }, rsa), ConnectionTo(rsa)));
    }

    [Fact]
    public void AppliesTemporaryAllowedOverrideOnly()
    {
        var now = DateTimeOffset.Parse("2026-06-01T10:00:00Z");
        // The mode says blocked, but the allowed override ending in five minutes is checked first,
        // so IsAllowed returns true.
        var blocked = new Rule("minecraft", ["javaw.exe"], "blocked", "22:00", "07:00", [1, 2, 3, 4, 5, 6, 7],
            null, [new TimeWindow("09:00", "10:00", [7])], "allowed", now.AddMinutes(5));
        Assert.True(PolicyEngine.IsAllowed(blocked, now, "UTC"));
        var policy = new Policy(1, 7, now, "UTC", 60, [blocked]);
        using var rsa = RSA.Create(2048);
        // An override may end at most 26 hours after issue, and never comes without its end.
        Assert.Throws<InvalidDataException>(() => PolicyEngine.Verify(Signed(policy with {
            Rules = [blocked with { OverrideUntil = now.AddHours(30) }]
        }, rsa), ConnectionTo(rsa)));
        Assert.Throws<InvalidDataException>(() => PolicyEngine.Verify(Signed(policy with {
            Rules = [blocked with { OverrideUntil = null }]
        }, rsa), ConnectionTo(rsa)));
    }

    /// <summary>
    /// Exports only the public half as PEM, which Verify imports to check the signature; device id
    /// 7 matches every test policy.
    /// </summary>
    static Connection ConnectionTo(RSA rsa) => new(1, 7, "https://family.example/policy", "f", rsa.ExportRSAPublicKeyPem());

    /// <summary>
    /// Signs the exact bytes it base64-encodes, so Verify checks the signature over what it will
    /// deserialize.
    /// </summary>
    static string Signed(Policy policy, RSA rsa)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(policy, PolicyEngine.Json);
        return JsonSerializer.Serialize(new Envelope(Convert.ToBase64String(payload),
            Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), "RS256"), PolicyEngine.Json);
    }
}
