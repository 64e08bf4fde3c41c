/*
 * Runs as a hosted background service that updates the desktop app, but only while the shared
 * status file reports an applied policy, is fresh, and lists no running or closing games. After a
 * start-up delay, each cycle first tries any update already downloaded into an "update-*" folder,
 * checking it again against the embedded public key. If none is usable, it removes stale folders
 * and checks online for a signed release at most once per six hours. It downloads the setup file
 * with size and SHA-256 checks, then saves the signed release data so the folder counts as staged.
 * The installer is launched at most once per 30 minutes for each folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace GameControl;

public sealed class AutomaticUpdate : BackgroundService
{
    static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"GameControl");
    static readonly string Status=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"BelvobexStatus","status.json");
    private ILogger<AutomaticUpdate> Logger;
    public AutomaticUpdate(ILogger<AutomaticUpdate> logger)=>Logger=logger;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        try
        {
            // Random.Next's upper bound is exclusive, so the first attempt waits 10 to 15 minutes
            // and later cycles wait 5 to 10.
            await Task.Delay(TimeSpan.FromMinutes(Random.Shared.Next(10,16)),stop);
            while(!stop.IsCancellationRequested)
            {
                // A failed attempt is logged and retried on the next cycle; only cancellation of
                // the service ends the loop.
                try{await Attempt(stop);}catch(OperationCanceledException) when(stop.IsCancellationRequested){return;}
                catch(Exception error){Logger.LogWarning("Automatic update deferred ({Type}); existing game controls remain active.",error.GetType().Name);}
                await Task.Delay(TimeSpan.FromMinutes(Random.Shared.Next(5,11)),stop);
            }
        }
        catch(OperationCanceledException) when(stop.IsCancellationRequested){}
    }

    /// <summary>
    /// Returns false if the status is older than 15 seconds or lacks a policy. It also returns
    /// false if RunningGames is missing or non-empty, or if the file cannot be read or parsed, so
    /// any doubt blocks the update.
    /// </summary>
    bool Idle()
    {
        try{var status=JsonSerializer.Deserialize<DisplayStatus>(File.ReadAllText(Status),PolicyEngine.Json);
            return status!=null&&status.HasPolicy&&DateTimeOffset.UtcNow-status.UpdatedAt<TimeSpan.FromSeconds(15)&&status.RunningGames?.Length==0&&(status.ClosingGames?.Length??0)==0;}
        catch{return false;}
    }

    /// <summary>
    /// The key is read before the idle check, so a missing resource fails here and is logged as a
    /// deferral.
    /// </summary>
    async Task Attempt(CancellationToken stop)
    {
        using Stream? key=Assembly.GetExecutingAssembly().GetManifestResourceStream("Belvobex.ReleaseKey");
        using var reader=new StreamReader(key!);
        string publicKey=reader.ReadToEnd();

        if(!Idle())return;
        // The first staged folder that still verifies wins and ends the attempt, even when Install
        // then declines to run.
        foreach(var pending in Directory.EnumerateDirectories(Root,"update-*"))
        {
            if(!File.Exists(Path.Combine(pending,"release.json")))continue;
            DesktopRelease verified;
            try{verified=await PendingUpdate.Verify(pending,publicKey,stop);}
            catch(Exception error) when(error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or CryptographicException or FormatException)
            {if((File.GetAttributes(pending)&FileAttributes.ReparsePoint)==0)Directory.Delete(pending,true);continue;}
            await Install(pending,verified,stop);return;
        }

        // Only reached when no staged folder verified; this clears folders without release.json
        // that are more than six hours old, such as interrupted downloads.
        foreach(var abandoned in Directory.EnumerateDirectories(Root,"update-*"))
        {
            try{if((File.GetAttributes(abandoned)&FileAttributes.ReparsePoint)==0&&Directory.GetCreationTimeUtc(abandoned)<DateTime.UtcNow.AddHours(-6))
                Directory.Delete(abandoned,true);}
            catch(IOException){}catch(UnauthorizedAccessException){}
        }

        if(!Idle())return;
        string stamp=Path.Combine(Root,"update-attempt.txt");
        DateTimeOffset last=default;
        // The stamp is written before the request, so failed checks also count toward the six-hour
        // limit; an unreadable stamp does not block a check.
        if(File.Exists(stamp)&&DateTimeOffset.TryParse(await File.ReadAllTextAsync(stamp,stop),out last)&&DateTimeOffset.UtcNow-last<TimeSpan.FromHours(6))return;
        await File.WriteAllTextAsync(stamp,DateTimeOffset.UtcNow.ToString("O"),stop);

        // Redirects are refused and buffered responses are capped at 16 KB, the same limit Verify
        // applies to the signed release data.
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10),MaxResponseContentBufferSize=16*1024};
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop); deadline.CancelAfter(TimeSpan.FromSeconds(30));
        string envelope=await http.GetStringAsync("https://updates.example/desktop/latest",deadline.Token);
        var release=DesktopRelease.Verify(envelope,publicKey);
        if(!release.IsNewer)return;

        string directory=Path.Combine(Root,"update-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string file=Path.Combine(directory,"Belvobex.Setup.exe");
        bool staged=false;
        try
        {
            using var download=CancellationTokenSource.CreateLinkedTokenSource(stop);download.CancelAfter(TimeSpan.FromMinutes(10));
            // The version query value is escaped; the response body is streamed rather than
            // buffered, so the 16 KB cap does not apply to it.
            using var response=await http.GetAsync(release.Url+"?v="+Uri.EscapeDataString(release.Version),HttpCompletionOption.ResponseHeadersRead,download.Token);
            response.EnsureSuccessStatusCode();
            using var input=await response.Content.ReadAsStreamAsync(download.Token);
            using(var output=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                var buffer=new byte[64*1024];long total=0;int count;
                while((count=await input.ReadAsync(buffer,download.Token))>0)
                {
                    // The check runs before the write, so with Size 1000 and chunks of 600 and 600
                    // it throws at total 1200 before the second chunk is written.
                    total+=count;if(total>release.Size)throw new InvalidDataException("Update size mismatch");
                    await output.WriteAsync(buffer.AsMemory(0,count),download.Token);
                }
                if(total!=release.Size)throw new InvalidDataException("Incomplete update");
            }

            using(var candidate=File.OpenRead(file))
            {
                if(!Convert.ToHexString(await SHA256.HashDataAsync(candidate,stop)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update hash mismatch");
            }
            // release.json is written only after the hash matches; its presence is what marks a
            // folder as staged.
            await File.WriteAllTextAsync(Path.Combine(directory,"release.json"),envelope,stop);
            staged=true;
            await Install(directory,release,stop);
        }
        finally{if(!staged)try{Directory.Delete(directory,true);}catch{}}
    }

    async Task Install(string directory, DesktopRelease release, CancellationToken stop)
    {
        // Idle is checked again right before launching, because the download may have taken
        // minutes.
        if(!Idle()||UpdateActivity.HasPossibleGame())return;
        string stamp=Path.Combine(directory,"install-attempt.txt");
        if(File.Exists(stamp)&&DateTimeOffset.TryParse(await File.ReadAllTextAsync(stamp,stop),out var last)&&DateTimeOffset.UtcNow-last<TimeSpan.FromMinutes(30))return;
        await File.WriteAllTextAsync(stamp,DateTimeOffset.UtcNow.ToString("O"),stop);
        var info=new ProcessStartInfo(Path.Combine(directory,"Belvobex.Setup.exe"),"--auto-upgrade"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=directory};
        using var installer=Process.Start(info)??throw new IOException("Installer did not start");
        Logger.LogInformation("Automatic update {Version} started.",release.Version);
        await installer.WaitForExitAsync(stop);
        // A non-zero exit keeps the folder, so the next cycle verifies it again and retries once
        // the 30-minute stamp has expired.
        if(installer.ExitCode!=0)Logger.LogWarning("Automatic update returned {Code}; candidate retained for retry.",installer.ExitCode);
    }
}
