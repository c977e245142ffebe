using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MuseDesktop;

/// <summary>
/// The co-resident bridge: a small HTTP/1.1 server on 127.0.0.1 and this PC's Tailscale
/// addresses, which the user's Muse calls with a secret bearer token.
/// </summary>
internal sealed class BridgeServer : IDisposable
{
    public const int Port = 47615;

    /// <summary>Set by MainForm, so the bridge can run work on the UI thread.</summary>
    public static Action<Action>? UiThreadInvoke { get; set; }

    private readonly string _dataDir;
    private readonly List<TcpListener> _listeners = new();
    private readonly object _lock = new();

    public BridgeServer(string dataDir)
    {
        _dataDir = dataDir;
        Token = LoadOrCreateToken();
        ExpectedTokenFingerprint = Fingerprint(Token);
    }

    public string Token { get; }
    public string ExpectedTokenFingerprint { get; }
    public IReadOnlyList<string> BindAddresses { get; private set; } = Array.Empty<string>();
    public bool Running { get; private set; }
    public bool Paused { get; set; }
    public string? LastError { get; private set; }

    public int AuthFailureCount { get; private set; }
    public DateTime? LastAuthFailureAt { get; private set; }
    public string? LastAuthFailureCategory { get; private set; }
    public string? LastAuthFailureReceivedFingerprint { get; private set; }

    public void Start()
    {
        var addresses = new List<string> { "127.0.0.1" };
        addresses.AddRange(TailnetAddresses());
        try
        {
            foreach (var address in addresses)
            {
                var listener = new TcpListener(IPAddress.Parse(address), Port);
                listener.Start();
                _listeners.Add(listener);
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            StopListeners();
            throw;
        }
        BindAddresses = addresses;
        Running = true;
        foreach (var listener in _listeners) _ = AcceptLoop(listener);
    }

    public void Dispose()
    {
        Running = false;
        StopListeners();
    }

    private void StopListeners()
    {
        foreach (var listener in _listeners) listener.Stop();
        _listeners.Clear();
    }

    /// <summary>The IPv4 addresses inside 100.64.0.0/10 on this PC's interfaces that are up.</summary>
    public static List<string> TailnetAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && IsTailnet(ip.GetAddressBytes()))
            .Select(ip => ip.ToString())
            .ToList();
    }

    private static bool IsTailnet(byte[] ip) => ip[0] == 100 && (ip[1] & 0xC0) == 64;

    private async Task AcceptLoop(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                _ = Task.Run(() => Serve(client));
            }
        }
        catch (Exception ex)
        {
            // Dispose stops the listener, which ends the loop with an exception that is no error.
            if (Running) LastError = ex.Message;
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            var remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            // Only loopback and Tailscale peers, refused before a byte of their request is read.
            var peer = remote.MapToIPv4().GetAddressBytes();
            if (peer[0] != 127 && !IsTailnet(peer)) return;
            try
            {
                client.ReceiveTimeout = 10_000;
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = (reader.ReadLine() ?? "").Split(' ');
                string method = request[0];
                string path = request.Length > 1 ? request[1].Split('?')[0] : "";
                string? authorization = null;
                for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                {
                    int colon = line!.IndexOf(':');
                    if (colon > 0 && line.Substring(0, colon).Trim().Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                        authorization = line.Substring(colon + 1).Trim();
                }

                var (status, body, category) = Answer(method, path, authorization);
                Log(remote, method, path, status, category);
                var content = Encoding.UTF8.GetBytes(body);
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: application/json\r\n"
                    + $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
            }
            catch (IOException)
            {
                // The peer hung up or went quiet; there is nobody left to answer.
            }
        }
    }

    private (int Status, string Body, string Category) Answer(string method, string path, string? authorization)
    {
        string? received = authorization is not null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization.Substring(7).Trim()
            : authorization;
        // A value in the token's own form is another token; anything else is Muse's placeholder,
        // which was meant to be swapped for the token on the way here.
        string category = string.IsNullOrEmpty(received) ? "no_token"
            : FixedTimeEquals(received!, Token) ? "ok"
            : IsTokenForm(received!) ? "token_mismatch"
            : "surrogate_received";
        if (category != "ok")
        {
            lock (_lock)
            {
                AuthFailureCount++;
                LastAuthFailureAt = DateTime.Now;
                LastAuthFailureCategory = category;
                LastAuthFailureReceivedFingerprint = string.IsNullOrEmpty(received) ? null : Fingerprint(received!);
            }
            return (401, "{\"ok\":false,\"error\":\"" + category + "\"}", category);
        }
        if (Paused) return (503, "{\"ok\":false,\"error\":\"paused\"}", category);
        if (method == "GET" && path == "/status") return (200, "{\"ok\":true,\"app\":\"DeskBridge\"}", category);
        return (404, "{\"ok\":false,\"error\":\"not_found\"}", category);
    }

    private static string Reason(int status) => status switch
    {
        200 => "OK",
        401 => "Unauthorized",
        404 => "Not Found",
        _ => "Service Unavailable",
    };

    /// <summary>One JSON line per call; the token itself is never written.</summary>
    private void Log(IPAddress remote, string method, string path, int status, string auth)
    {
        var line = JsonSerializer.Serialize(new
        {
            time = DateTime.UtcNow.ToString("o"), remote = remote.ToString(), method, path, status, auth,
        });
        lock (_lock) File.AppendAllText(Path.Combine(_dataDir, "bridge-log.jsonl"), line + "\n");
    }

    // ---- token ----

    /// <summary>The token is kept in the data folder: a new one would strand the paired device.</summary>
    private string LoadOrCreateToken()
    {
        var path = Path.Combine(_dataDir, "bridge-token");
        if (File.Exists(path))
        {
            var saved = File.ReadAllText(path).Trim();
            if (IsTokenForm(saved)) return saved;
        }
        var secret = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(secret);
        var token = Hex(secret);
        File.WriteAllText(path, token);
        return token;
    }

    private static bool IsTokenForm(string value)
        => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The first 12 hex digits of the value's SHA-256: enough to tell tokens apart, and
    /// safe to show.</summary>
    private static string Fingerprint(string value)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Substring(0, 12);
    }

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

    /// <summary>Compares every character whatever the first difference, so the time taken does
    /// not tell a caller how much of a guess was right.</summary>
    private static bool FixedTimeEquals(string a, string b)
    {
        int diff = a.Length ^ b.Length;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }
}
