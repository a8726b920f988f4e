/*
 * Keeps scan events in a JSON-lines file on disk and in an in-memory list, both guarded by one
 * lock, and uploads them to a statistics endpoint. Record checks each event and appends it to the
 * file and the list. PeriodicAsync is meant to be called repeatedly. It sends up to 100 events for
 * the signed-in account, then rewrites the file without the ids the server acknowledged. The
 * constructor reloads the file, so unsent events survive restarts. The record at the end bundles
 * imported preferences, operational settings and a theme.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PVZScannerBridge;

internal sealed class ScannerStatisticsClient : IDisposable
{
    private const string Endpoint = "https://stats.example/api/v1/stats_ingest.php";
    /// <summary>
    /// A timeout after 14 seconds surfaces as TaskCanceledException, which PeriodicAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(14) };
    private sealed record QueuedScan(string Id, string At, string Uid);

    private readonly object gate = new();
    private readonly string queueFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PVZScannerBridge", "stats_outbox.jsonl");
    private readonly List<QueuedScan> pending = [];
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked, so only one flush runs at a time.
    /// </summary>
    private int flushing;
    /// <summary>
    /// The first upload happens no sooner than 20 seconds after construction.
    /// </summary>
    private DateTimeOffset nextFlush = DateTimeOffset.UtcNow.AddSeconds(20);
    private bool disposed;

    public ScannerStatisticsClient()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(queueFile)!);
            if (File.Exists(queueFile))
            {
                foreach (var line in File.ReadLines(queueFile))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        var scan = JsonSerializer.Deserialize<QueuedScan>(line);
                        // Lines that fail to parse, or lack a GUID id or a non-empty uid, are
                        // skipped. Because the rewrite in PeriodicAsync writes only loaded
                        // entries, such lines vanish from the file at that point.
                        if (scan!=null && Guid.TryParse(scan.Id,out _) && scan.Uid.Length>0) pending.Add(scan);
                    }
                    catch(JsonException){}
                }
            }
        }
        catch(IOException){}
        catch(UnauthorizedAccessException){}
    }
    public void Record(string uid,string id)
    {
        // The uid must parse as a positive long, so "0" or "abc" is rejected. The id is normalised
        // to lowercase hyphenated form, so "{ABC…}" and "abc…" count as the same event.
        if(disposed||!Guid.TryParse(id,out var scanId)||!long.TryParse(uid,out var number)||number<=0)return;
        var entry=new QueuedScan(scanId.ToString("D"),DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),uid);
        lock(gate)
        {
            // A repeated id is ignored.
            if(pending.Any(e=>e.Id==entry.Id))return;
            try
            {
                // The line is appended before the list is updated, so the list never holds an
                // entry that is not on disk. If the write fails, the event is dropped.
                File.AppendAllText(queueFile,JsonSerializer.Serialize(entry)+Environment.NewLine,new UTF8Encoding(false));
                pending.Add(entry);
            }
            catch(IOException){}
            catch(UnauthorizedAccessException){}
        }
    }
    public async Task PeriodicAsync(LicenseClient license)
    {
        if(disposed||DateTimeOffset.UtcNow<nextFlush)return;
        // While another flush is running, this call returns without moving nextFlush.
        if(Interlocked.CompareExchange(ref flushing,1,0)!=0)return;
        // The next slot is set before any network work, so failed uploads also wait 25 seconds.
        nextFlush=DateTimeOffset.UtcNow.AddSeconds(25);
        try
        {
            // Events whose uid differs from the current account stay queued untouched.
            if(license.StatsUserId is not {} uid||license.StatsTicket is not {} ticket)return;
            List<QueuedScan> batch;
            // The batch is copied under the lock, and the upload runs outside it.
            lock(gate)batch=pending.Where(e=>e.Uid==uid).Take(100).ToList();
            if(batch.Count==0)return;
            var request=new
            {
                device_id=license.StatsDeviceId,
                ticket=ticket,
                events=batch.Select(e=>new{id=e.Id,at=e.At}).ToArray()
            };
            using var content=new StringContent(JsonSerializer.Serialize(request),Encoding.UTF8,"application/json");
            using var response=await Http.PostAsync(Endpoint,content).ConfigureAwait(false);
            if(!response.IsSuccessStatusCode)return;
            using var json=JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root=json.RootElement;
            if(!root.TryGetProperty("ok",out var ok)||!ok.GetBoolean()||!root.TryGetProperty("ack",out var ack)||ack.ValueKind!=JsonValueKind.Array)return;
            // Only acknowledged ids that were actually sent count. Unknown ids are ignored.
            var sent=batch.Select(e=>e.Id).ToHashSet(StringComparer.Ordinal);
            var confirmed=new HashSet<string>(StringComparer.Ordinal);
            foreach(var item in ack.EnumerateArray())
            {
                if(item.ValueKind!=JsonValueKind.String)continue;
                var value=item.GetString();
                if(value!=null&&sent.Contains(value))confirmed.Add(value);
            }
            if(confirmed.Count==0)return;
            lock(gate)
            {
                if(disposed)return;
                // Built from the current list, so events recorded during the upload are kept.
                var remaining=pending.Where(e=>!confirmed.Contains(e.Id)).ToList();
                var tempPath=queueFile+".tmp";
                try
                {
                    // The temp file is written and then swapped in, so the queue file is fully
                    // replaced at once. The list changes only after the move succeeds.
                    File.WriteAllLines(tempPath,remaining.Select(e=>JsonSerializer.Serialize(e)),new UTF8Encoding(false));
                    File.Move(tempPath,queueFile,true);
                    pending.Clear();pending.AddRange(remaining);
                }
                catch(IOException){}
                catch(UnauthorizedAccessException){}
            }
        }
        catch(HttpRequestException){}
        catch(TaskCanceledException){}
        catch(JsonException){}
        catch(IOException){}
        catch(ObjectDisposedException){}
        finally{Interlocked.Exchange(ref flushing,0);}
    }
    /// <summary>
    /// Only sets the flag. The HttpClient is static and stays open.
    /// </summary>
    public void Dispose()=>disposed=true;
}

internal sealed record SettingsImportDraft(AppPreferences Preferences,IReadOnlyDictionary<string,JsonElement> OperationalSettings,string Theme);
