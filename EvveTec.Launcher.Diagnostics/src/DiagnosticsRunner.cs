/*
 * Runs a fixed series of environment and connectivity checks for a launcher client, then packages
 * the results with recent logs into a zip. RunAsync awaits each check in turn through CheckAsync,
 * which times it and turns any exception into a failed result, so one failing probe never stops
 * the rest. The returned list is what CreateSupportBundle writes into its text report.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO.Compression;
using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Diagnostics;

public sealed class DiagnosticsRunner
{
    /// <summary>
    /// Owned by the caller; nothing here disposes it.
    /// </summary>
    private readonly HttpClient _http;
    public DiagnosticsRunner(HttpClient http)=>_http=http;

    /// <summary>
    /// Checks run one after another in this order; the TCP check is skipped when game is null or
    /// its host is blank, and the voice check when voice is null or HealthUrl is not an absolute
    /// URI.
    /// </summary>
    public async Task<IReadOnlyList<DiagnosticCheck>> RunAsync(string clientRoot, Uri website, GameSettings? game, VoiceSettings? voice, CancellationToken token=default)
    {
        var checks=new List<DiagnosticCheck>();
        checks.Add(await CheckAsync("Client folder writable",()=>CheckWritableAsync(clientRoot,token)));
        checks.Add(await CheckAsync("Free disk space",()=>Task.FromResult(CheckDisk(clientRoot))));
        // ResponseHeadersRead returns once headers arrive, so only the status code is fetched, not
        // the body.
        checks.Add(await CheckAsync("Website HTTPS",async()=>{using var r=await _http.GetAsync(website,HttpCompletionOption.ResponseHeadersRead,token);return (r.IsSuccessStatusCode,$"HTTP {(int)r.StatusCode}");}));
        // Passes when any address resolves; the detail lists at most the first three.
        checks.Add(await CheckAsync("Website DNS",async()=>{var a=await Dns.GetHostAddressesAsync(website.Host,token);return (a.Length>0,string.Join(", ",a.Take(3).Select(x=>x.ToString())));}));
        if(game is not null && !string.IsNullOrWhiteSpace(game.Host)) checks.Add(await CheckAsync("Login server TCP",()=>CheckTcpAsync(game.Host,game.LoginPort,token)));
        if(voice is not null && Uri.TryCreate(voice.HealthUrl,UriKind.Absolute,out var health)) checks.Add(await CheckAsync("Voice Gateway health",async()=>{using var r=await _http.GetAsync(health,token);return (r.IsSuccessStatusCode,$"HTTP {(int)r.StatusCode}");}));
        return checks;
    }

    public static string CreateSupportBundle(string outputDirectory,string logDirectory,IReadOnlyList<DiagnosticCheck> checks)
    {
        Directory.CreateDirectory(outputDirectory);
        var zipPath=Path.Combine(outputDirectory,$"evvetec-support-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
        using var zip=ZipFile.Open(zipPath,ZipArchiveMode.Create);
        // The entry writer is closed before log entries are added, because a zip in Create mode
        // allows only one open entry at a time.
        using (var writer=new StreamWriter(zip.CreateEntry("diagnostics.txt").Open()))
        {
            writer.WriteLine($"Generated UTC: {DateTimeOffset.UtcNow:O}");
            writer.WriteLine($"OS: {Environment.OSVersion}");
            writer.WriteLine($"Runtime: {Environment.Version}");
            foreach(var check in checks)writer.WriteLine($"{(check.Passed?"PASS":"FAIL")} | {check.Name} | {check.Detail} | {check.Duration.TotalMilliseconds:F0} ms");
        }
        // Copies the three most recently written .log files, placed under a logs folder inside the
        // archive.
        if(Directory.Exists(logDirectory))foreach(var log in Directory.EnumerateFiles(logDirectory,"*.log").OrderByDescending(File.GetLastWriteTimeUtc).Take(3))zip.CreateEntryFromFile(log,Path.Combine("logs",Path.GetFileName(log)),CompressionLevel.Optimal);
        return zipPath;
    }

    /// <summary>
    /// Elapsed time is recorded on failure too, and the exception message becomes the detail.
    /// </summary>
    private static async Task<DiagnosticCheck> CheckAsync(string name,Func<Task<(bool Passed,string Detail)>> action)
    { var clock=Stopwatch.StartNew(); try { var result=await action(); return new(name,result.Passed,result.Detail,clock.Elapsed);} catch(Exception ex){return new(name,false,ex.Message,clock.Elapsed);} }
    /// <summary>
    /// Passing means a file could be written and deleted in root; any I/O error fails the check
    /// through CheckAsync.
    /// </summary>
    private static async Task<(bool,string)> CheckWritableAsync(string root,CancellationToken token){Directory.CreateDirectory(root);var test=Path.Combine(root,$".write-test-{Guid.NewGuid():N}");await File.WriteAllTextAsync(test,"ok",token);File.Delete(test);return (true,root);}
    private static (bool,string) CheckDisk(string root)
    { Directory.CreateDirectory(root); var info=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!); var gib=info.AvailableFreeSpace/1024D/1024/1024; return (gib>=35,$"{gib:F1} GiB free (35 GiB recommended)"); }
    /// <summary>
    /// WaitAsync caps the connect at five seconds; a timeout throws and is reported as a failure.
    /// </summary>
    private static async Task<(bool,string)> CheckTcpAsync(string host,int port,CancellationToken token){using var tcp=new TcpClient();await tcp.ConnectAsync(host,port,token).AsTask().WaitAsync(TimeSpan.FromSeconds(5),token);return(true,$"{host}:{port}");}
}
