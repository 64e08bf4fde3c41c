using System.Security.Cryptography;
using System.Text.Json;

namespace GameControl;

/// <summary>
/// The agent's loop: keeps the family's policy in sync and writes, every second, the status that
/// the tray and AutomaticUpdate read.
/// </summary>
public sealed class Worker : BackgroundService
{
    readonly ILogger<Worker> logger;
    readonly string root, status;
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    // The last verified policy and when it was fetched, swapped whole so both loops see one pair.
    (Policy? Policy, DateTimeOffset? Sync) current;

    public Worker(ILogger<Worker> logger, string? root = null, string? status = null)
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        this.logger = logger;
        this.root = root ?? Path.Combine(common, "GameControl");
        this.status = status ?? Path.Combine(common, "BelvobexStatus", "status.json");
    }

    string PolicyPath => Path.Combine(root, "policy.json");

    Connection? ReadConnection()
    {
        var path = Path.Combine(root, "connection.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Connection>(File.ReadAllText(path), PolicyEngine.Json) : null;
    }

    protected override Task ExecuteAsync(CancellationToken stop)
    {
        // The envelope kept on disk is verified again, so the rules hold through restarts and
        // outages; its write time is the last sync.
        try
        {
            if (ReadConnection() is { } connection && File.Exists(PolicyPath))
                current = (PolicyEngine.Verify(File.ReadAllText(PolicyPath), connection), File.GetLastWriteTimeUtc(PolicyPath));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or FormatException or CryptographicException or ArgumentException)
        {
            logger.LogWarning("Stored policy refused ({Type}).", error.GetType().Name);
        }
        // Syncing runs beside the status loop, so a slow server never lets the status go stale.
        return Task.WhenAll(Poll(stop), Tick(stop));
    }

    async Task Poll(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            await Sync(stop);
            try { await Task.Delay(TimeSpan.FromSeconds(current.Policy?.PollSeconds ?? 60), stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    async Task Sync(CancellationToken stop)
    {
        try
        {
            if (ReadConnection() is not { } connection) return;
            using var request = new HttpRequestMessage(HttpMethod.Get, connection.PolicyUrl);
            request.Headers.Authorization = new("Bearer", connection.Token);
            using var response = await http.SendAsync(request, stop);
            response.EnsureSuccessStatusCode();
            var envelope = await response.Content.ReadAsStringAsync(stop);
            // A policy older than the one in force is refused, so a replayed answer cannot roll
            // the rules back.
            var policy = PolicyEngine.Verify(envelope, connection, current.Policy?.IssuedAt);
            Directory.CreateDirectory(root);
            File.WriteAllText(PolicyPath + ".tmp", envelope);
            File.Move(PolicyPath + ".tmp", PolicyPath, true);
            current = (policy, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        // A failed or refused fetch keeps the last good policy and its sync time.
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidDataException or JsonException or FormatException or CryptographicException or ArgumentException)
        {
            logger.LogWarning("Policy sync failed ({Type}); the last policy stays in force.", error.GetType().Name);
        }
    }

    async Task Tick(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        do
        {
            try { WriteStatus(DateTimeOffset.UtcNow); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("Status not written ({Type}).", error.GetType().Name);
            }
        }
        while (await Ticked(timer, stop));
    }

    static async Task<bool> Ticked(PeriodicTimer timer, CancellationToken stop)
    {
        try { return await timer.WaitForNextTickAsync(stop); }
        catch (OperationCanceledException) { return false; }
    }

    void WriteStatus(DateTimeOffset now)
    {
        var (policy, sync) = current;
        var snapshot = DisplayStatus.Create(PolicyEngine.Effective(policy, now), now, sync);
        // Temp file and move, so the tray never reads half a status.
        Directory.CreateDirectory(Path.GetDirectoryName(status)!);
        File.WriteAllText(status + ".tmp", JsonSerializer.Serialize(snapshot, PolicyEngine.Json));
        File.Move(status + ".tmp", status, true);
    }
}
