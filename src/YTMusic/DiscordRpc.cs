/*
 * Shows the playing track as the chat client's status over its local named pipe. Each message is a
 * frame of opcode, body length and UTF-8 JSON. ConnectAsync finds a pipe and does the handshake,
 * UpdateAsync sends a SET_ACTIVITY frame when the state changes, and every write is followed by
 * reading the reply. _gate keeps one exchange on the pipe at a time, and a failed exchange drops
 * the pipe so the next update reconnects.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace YTMusic;

/// Minimal Discord Rich Presence client speaking the local IPC pipe protocol
/// directly. Everything is optional: if Discord isn't running, calls no-op.
sealed class DiscordRpc : IDisposable
{
    readonly string _appId;
    NamedPipeClientStream? _pipe;
    readonly SemaphoreSlim _gate = new(1, 1);
    string _lastKey = "";
    DateTime _lastSend = DateTime.MinValue;
    DateTime _lastFail = DateTime.MinValue;

    public DiscordRpc(string appId) => _appId = appId;

    async Task<bool> ConnectAsync()
    {
        if (_pipe is { IsConnected: true }) return true;
        // After a full failed scan, attempts pause for 20 seconds rather than costing up to ten
        // 300 ms timeouts on every update.
        if (DateTime.UtcNow - _lastFail < TimeSpan.FromSeconds(20)) return false;
        for (int i = 0; i < 10; i++)
        {
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(300);
                // Set before the handshake because WriteAsync and ReadAsync go through _pipe.
                _pipe = pipe;
                await WriteAsync(0, new { v = 1, client_id = _appId });
                await ReadAsync();
                return true;
            }
            catch { pipe.Dispose(); _pipe = null; }
        }
        _lastFail = DateTime.UtcNow;
        return false;
    }

    async Task WriteAsync(int op, object payload)
    {
        var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        var buf = new byte[8 + json.Length];
        // The header is two 32-bit integers in machine byte order, opcode then body length.
        BitConverter.GetBytes(op).CopyTo(buf, 0);
        BitConverter.GetBytes(json.Length).CopyTo(buf, 4);
        json.CopyTo(buf, 8);
        await _pipe!.WriteAsync(buf);
        await _pipe.FlushAsync();
    }

    async Task ReadAsync()
    {
        var head = new byte[8];
        int got = 0;
        // One 2-second budget covers both header and body. A timeout or a zero-byte read throws,
        // and the body is read only to be discarded.
        using var cts = new CancellationTokenSource(2000);
        while (got < 8)
        {
            int n = await _pipe!.ReadAsync(head.AsMemory(got), cts.Token);
            if (n == 0) throw new IOException();
            got += n;
        }
        int len = BitConverter.ToInt32(head, 4);
        var body = new byte[len];
        got = 0;
        while (got < len)
        {
            int n = await _pipe.ReadAsync(body.AsMemory(got), cts.Token);
            if (n == 0) throw new IOException();
            got += n;
        }
    }

    public async Task UpdateAsync(string title, string artist, string art, bool playing, double pos, double dur)
    {
        // Pin the start timestamp to the observed position, and only push a
        // fresh one when it actually moves (play/pause, seek, track change, or
        // drift beyond a few seconds) so small jitter neither floods the pipe
        // nor resets the timer.
        long startSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)pos;
        // At position 30 s and clock 1000 the start is 970, bucket 323. Five seconds later it is
        // still 970, but a seek to 100 s then gives 905, bucket 301, and a new key.
        string key = title + "|" + artist + "|" + playing + "|" + startSec / 3;
        if (key == _lastKey) return;
        // Within 4 s of a send, changes only to the artist or the start bucket wait. _lastKey
        // stays old, so a later call sends them.
        if (DateTime.UtcNow - _lastSend < TimeSpan.FromSeconds(4)
            && key.Split('|')[0] == _lastKey.Split('|')[0] && key.Split('|')[2] == _lastKey.Split('|')[2]) return;

        await _gate.WaitAsync();
        try
        {
            if (!await ConnectAsync()) return;
            object? actObj = null;
            // A null activity, sent when paused or untitled, clears the status.
            if (playing && title.Length > 0)
            {
                actObj = new
                {
                    type = 2,
                    details = Clip(title),
                    state = Clip(artist.Length > 0 ? artist : "YouTube Music"),
                    timestamps = dur > 0 ? new { start = startSec * 1000L, end = (startSec + (long)dur) * 1000L } : null,
                    assets = art.StartsWith("https://") ? new { large_image = art, large_text = Clip(title) } : null
                };
            }
            await WriteAsync(1, new
            {
                cmd = "SET_ACTIVITY",
                args = new { pid = Environment.ProcessId, activity = actObj },
                nonce = Guid.NewGuid().ToString()
            });
            await ReadAsync();
            _lastKey = key;
            _lastSend = DateTime.UtcNow;
        }
        catch
        {
            _pipe?.Dispose();
            _pipe = null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Keeps text between 2 and 120 characters: "A" becomes "A ", and longer text is cut to 117
    /// characters plus "...".
    /// </summary>
    static string Clip(string s) => s.Length <= 2 ? s.PadRight(2) : s.Length <= 120 ? s : s[..117] + "...";

    public void Dispose() { try { _pipe?.Dispose(); } catch { } }
}
