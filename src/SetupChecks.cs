/*
 * Runs a series of read-only readiness checks and returns them as CheckItem rows in a fixed order:
 * Tailscale installed, a Tailscale address present, the bridge listening, sshd running, and which
 * authorized_keys file sshd will read. Run is the entry point and calls the check helpers in turn.
 * Most failures inside a check are caught and turned into a Missing row or a fallback value. The
 * key-file check combines an Administrators-group test with a small sshd_config parser. That test
 * tries local group lookup, then identity groups, then raw token groups. The parser resolves
 * AuthorizedKeysFile through Match blocks and token expansion. TryRunCommand runs the same checks
 * from the command line and writes either a text report or a rendered snapshot.
 */
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MuseDesktop;

/// One row of the setup check: whether something a Muse needs on this PC is in place.
internal sealed record CheckItem(string Id, string Title, CheckState State, string Detail);

/// The "is this PC ready to pair" checks, shown by the setup window. Pure checks only: they never
/// change anything.
internal static class SetupChecks
{
    public const string TailscaleDownloadUrl = "https://tailscale.com/download/windows";

    /// <summary>
    /// Builds the rows in display order. The Tailscale path found first is reused below, and a null
    /// path skips the slow status query in favour of the install hint. A null bridge makes
    /// CheckBridge probe the port over TCP instead of asking an in-process server; TryRunCommand
    /// passes null.
    /// </summary>
    public static List<CheckItem> Run(BridgeServer? bridge)
    {
        var items = new List<CheckItem>();

        string? tailscale = FindTailscale();
        items.Add(tailscale is null
            ? new CheckItem(
                "tailscale_installed", "Tailscale is installed", CheckState.Missing,
                "Not found. Tailscale is the private network your Muse uses to reach this PC.")
            : new CheckItem(
                "tailscale_installed", "Tailscale is installed", CheckState.Ok, tailscale));

        // Only a non-empty list of tailnet addresses marks Tailscale as connected; being installed
        // is not enough. With two addresses the detail reads "address1, address2".
        var tailnet = BridgeServer.TailnetAddresses();
        if (tailnet.Count > 0)
        {
            items.Add(new CheckItem(
                "tailscale_connected", "Tailscale is connected", CheckState.Ok,
                "This PC's Tailscale address: " + string.Join(", ", tailnet)));
        }
        else
        {
            // tailscale status is run only when the executable was found, so the hint can say
            // whether the user is signed out, stopped or still starting.
            string hint = tailscale is null ? "Install Tailscale first." : DescribeTailscaleState(tailscale);
            items.Add(new CheckItem(
                "tailscale_connected", "Tailscale is connected", CheckState.Missing,
                "No Tailscale address (100.64.0.0/10) on this PC. " + hint));
        }

        items.Add(CheckBridge(bridge));
        items.Add(CheckSshd());
        items.Add(CheckSshAuthorizedKeys());
        return items;
    }

    // ---- bridge ----

    private static CheckItem CheckBridge(BridgeServer? bridge)
    {
        // With an in-process server, its own state decides the result. Not running gives Missing,
        // with LastError appended when set. Paused gives Warn, and anything else gives Ok.
        if (bridge is not null)
        {
            if (!bridge.Running)
            {
                return new CheckItem(
                    "bridge_listening", "DeskBridge is listening", CheckState.Missing,
                    bridge.LastError is null
                        ? "The bridge did not start."
                        : "The bridge did not start: " + bridge.LastError);
            }

            // Pairs every bound address with the bridge port, so two bind addresses give "A:port,
            // B:port".
            string where = string.Join(", ",
                bridge.BindAddresses.Select(a => a + ":" + BridgeServer.Port));
            if (bridge.Paused)
            {
                return new CheckItem(
                    "bridge_listening", "DeskBridge is listening", CheckState.Warn,
                    "Paused from the tray menu. " + where);
            }

            return new CheckItem(
                "bridge_listening", "DeskBridge is listening", CheckState.Ok, where);
        }

        // No in-process bridge to ask. If DeskBridge is running it owns the port.
        try
        {
            // Without a server object, a loopback connect decides the result. Wait(1000) caps the
            // attempt at one second. A refused or timed-out connection, or an exception from the
            // connect, falls through to the Missing row.
            using var client = new TcpClient();
            if (client.ConnectAsync("127.0.0.1", BridgeServer.Port).Wait(1000) && client.Connected)
            {
                return new CheckItem(
                    "bridge_listening", "DeskBridge is listening", CheckState.Ok,
                    "127.0.0.1:" + BridgeServer.Port);
            }
        }
        catch
        {
        }

        return new CheckItem(
            "bridge_listening", "DeskBridge is listening", CheckState.Missing,
            "Nothing is listening on 127.0.0.1:" + BridgeServer.Port);
    }

    // ---- sshd ----

    private static CheckItem CheckSshd()
    {
        // Counts as installed when sshd.exe sits under System32\OpenSSH or an sshd service key
        // exists. The registry probe runs only when the file is absent, and a failed read leaves
        // installed false.
        bool installed = File.Exists(Path.Combine(
            Environment.SystemDirectory, "OpenSSH", "sshd.exe"));
        if (!installed)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\sshd");
                installed = key is not null;
            }
            catch
            {
            }
        }

        if (!installed)
        {
            return new CheckItem(
                "sshd", "OpenSSH Server (sshd) is running", CheckState.Missing,
                "Not installed. Needed only if your Muse should run commands on this PC over SSH.");
        }

        bool running = false;
        try
        {
            // Running means any process named sshd exists, not the service state. The Process
            // objects are disposed because only the count is used. If enumeration throws, running
            // stays false.
            var procs = Process.GetProcessesByName("sshd");
            running = procs.Length > 0;
            foreach (var p in procs)
            {
                p.Dispose();
            }
        }
        catch
        {
        }

        if (!running)
        {
            return new CheckItem(
                "sshd", "OpenSSH Server (sshd) is running", CheckState.Missing,
                "Installed but not running. Needed only if your Muse should run commands on this PC over SSH.");
        }

        return new CheckItem("sshd", "OpenSSH Server (sshd) is running", CheckState.Ok, "Running.");
    }

    // ---- ssh key file ----

    private static CheckItem CheckSshAuthorizedKeys()
    {
        // Works out which authorized_keys file sshd will use for this account. It warns only when
        // the user file holds a key but sshd reads a different file.
        using var identity = WindowsIdentity.GetCurrent();
        bool admin = IsBuiltinAdministratorsMember(identity);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string userFile = Path.Combine(profile, ".ssh", "authorized_keys");
        string adminFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ssh",
            "administrators_authorized_keys");
        string configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ssh",
            "sshd_config");

        // Starts from the per-user file so a non-admin still gets that file reported if parsing
        // throws.
        string expected = userFile;
        string source = "OpenSSH default (.ssh/authorized_keys)";
        try
        {
            var resolved = ParseEffectiveAuthorizedKeys(configPath, profile, admin, userFile);
            expected = resolved.Path;
            source = resolved.Source;
        }
        catch
        {
            // When sshd_config cannot be parsed, an administrator is assumed to use the
            // ProgramData administrators_authorized_keys file instead.
            if (admin)
            {
                expected = adminFile;
                source = "this account is in Administrators (sshd_config was not parsed)";
            }
        }

        // Only the per-user file is searched for a key. The paths are compared as full paths,
        // case-insensitively, so differently cased or relative forms of the same file count as the
        // same place.
        bool hasKey = FileHasPublicKeyLine(userFile);
        bool rightPlace = string.Equals(
            Path.GetFullPath(expected),
            Path.GetFullPath(userFile),
            StringComparison.OrdinalIgnoreCase);

        // No key in the user file, or the user file already being the right one, both give Ok.
        // Warn covers only the case where a key there would be ignored.
        if (hasKey && !rightPlace)
        {
            return new CheckItem(
                "ssh_authorized_keys", "sshd will read Muse's key from the right file",
                CheckState.Warn,
                "This Windows account is in the Administrators group, so sshd reads "
                + expected + " (" + source + "), not " + userFile
                + ". A public key in the user file will be ignored. Run Set up Muse connection, "
                + "or: powershell -ExecutionPolicy Bypass -File helpers\\setup-ssh.ps1 -KeysOnly -MigrateWrongKeys");
        }

        return new CheckItem(
            "ssh_authorized_keys", "sshd will read Muse's key from the right file", CheckState.Ok,
            "sshd will read " + expected + " (" + source + ").");
    }

    // ---- Administrators group (local + domain) ----

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetUserGetLocalGroups")]
    private static extern int NetUserGetLocalGroups(
        string? serverName,
        string userName,
        int level,
        int flags,
        out IntPtr buf,
        uint prefMaxLen,
        out int entriesRead,
        out int totalEntries);

    /// <summary>
    /// Releases the buffer that NetUserGetLocalGroups allocated; it is needed once per returned
    /// buffer.
    /// </summary>
    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// TokenHasAdministratorsSid calls this twice: first with no buffer to learn the size, then
    /// with a buffer of that size.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "GetTokenInformation")]
    private static extern bool GetTokenInformation(
        IntPtr tokenHandle,
        int tokenInformationClass,
        IntPtr tokenInformation,
        int tokenInformationLength,
        out int returnLength);

    /// <summary>
    /// Asks NetUserGetLocalGroups to include groups reached through other groups, not only direct
    /// memberships.
    /// </summary>
    private const int LgIncludeIndirect = 0x0001;
    /// <summary>
    /// Lets the API allocate as much as it needs, so all entries come back in one call.
    /// </summary>
    private const uint MaxPreferredLength = 0xFFFFFFFF;
    /// <summary>
    /// The TokenGroups information class for GetTokenInformation.
    /// </summary>
    private const int TokenGroupsClass = 2;

    /// <summary>
    /// Layout of one level-0 entry: a single pointer to a Unicode group name, which the marshaller
    /// converts to a string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LocalGroupUsersInfo0
    {
        public string Name;
    }

    /// <summary>
    /// Mirrors the native SID_AND_ATTRIBUTES entry: a SID pointer plus flag bits. Its marshalled
    /// size, padding included, is the stride used to walk the token's group array.
    /// </summary>
    private struct SidAndAttributes
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    /// True when this account is in the built-in Administrators group directly, through a
    /// group (e.g. a domain Admins group), or via its local group memberships.
    private static bool IsBuiltinAdministratorsMember(WindowsIdentity identity)
    {
        // Tries three sources in order and stops at the first hit. These are local group lookup by
        // account name, the identity's translated group SIDs, then the raw token groups.
        string? name = identity.Name;
        if (string.IsNullOrEmpty(name))
        {
            name = Environment.UserName;
        }

        int slash = name.LastIndexOf('\\');
        string sam = slash >= 0 ? name[(slash + 1)..] : name;
        if (NetUserIsLocalAdministratorsMember(sam))
        {
            return true;
        }

        try
        {
            var builtinAdmins = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null);
            // Each group is translated to a SID before comparing. A group that fails to translate
            // is skipped instead of ending the search.
            if (identity.Groups is not null)
            {
                foreach (IdentityReference group in identity.Groups)
                {
                    try
                    {
                        if (builtinAdmins.Equals(group.Translate(typeof(SecurityIdentifier))))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        // Reached only when neither earlier source matched.
        return TokenHasAdministratorsSid(identity);
    }

    /// <summary>
    /// Asks the local machine (null server name) for the account's local groups, indirect ones
    /// included. A group matches by name, either "Administrators" alone or with a prefix such as
    /// "BUILTIN\Administrators". A false here still leaves the SID-based checks to run.
    /// </summary>
    private static bool NetUserIsLocalAdministratorsMember(string sam)
    {
        if (string.IsNullOrEmpty(sam))
        {
            return false;
        }

        IntPtr buf = IntPtr.Zero;
        try
        {
            int rc = NetUserGetLocalGroups(
                null,
                sam,
                0,
                LgIncludeIndirect,
                out buf,
                MaxPreferredLength,
                out int entriesRead,
                out _);
            // A nonzero return code, a null buffer or zero entries all count as not a member.
            if (rc != 0 || buf == IntPtr.Zero || entriesRead <= 0)
            {
                return false;
            }

            // Entries sit back to back, so entry i starts at buf + i * size.
            int size = Marshal.SizeOf<LocalGroupUsersInfo0>();
            for (int i = 0; i < entriesRead; i++)
            {
                var entry = Marshal.PtrToStructure<LocalGroupUsersInfo0>(buf + i * size);
                string groupName = entry.Name ?? "";
                if (groupName.Equals("Administrators", StringComparison.OrdinalIgnoreCase)
                    || groupName.EndsWith(@"\Administrators", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on every exit path, including a return from inside the loop, so the buffer is
            // always released.
            if (buf != IntPtr.Zero)
            {
                NetApiBufferFree(buf);
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the TOKEN_GROUPS structure from the access token and compares each SID in it to the
    /// built-in Administrators SID.
    /// </summary>
    private static bool TokenHasAdministratorsSid(WindowsIdentity identity)
    {
        try
        {
            var handle = identity.AccessToken;
            if (handle.IsInvalid)
            {
                return false;
            }

            // Size probe: the call's result is ignored and only the required length is kept.
            GetTokenInformation(
                handle.DangerousGetHandle(),
                TokenGroupsClass,
                IntPtr.Zero,
                0,
                out int needed);
            // No reported size means there is nothing to read, so the account is treated as not a
            // member.
            if (needed <= 0)
            {
                return false;
            }

            IntPtr buf = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetTokenInformation(
                        handle.DangerousGetHandle(),
                        TokenGroupsClass,
                        buf,
                        needed,
                        out needed))
                {
                    return false;
                }

                // TOKEN_GROUPS starts with a 32-bit count. The array begins one pointer-size later
                // because of alignment, at offset 8 on a 64-bit process and 4 on a 32-bit one.
                int count = Marshal.ReadInt32(buf);
                IntPtr cursor = buf + IntPtr.Size;
                var builtinAdmins = new SecurityIdentifier(
                    WellKnownSidType.BuiltinAdministratorsSid, null);
                int entrySize = Marshal.SizeOf<SidAndAttributes>();
                for (int i = 0; i < count; i++)
                {
                    var entry = Marshal.PtrToStructure<SidAndAttributes>(cursor + i * entrySize);
                    // Null SID pointers are skipped. A SID that fails to convert is ignored and
                    // the scan continues.
                    if (entry.Sid == IntPtr.Zero)
                    {
                        continue;
                    }

                    try
                    {
                        var sid = new SecurityIdentifier(entry.Sid);
                        if (builtinAdmins.Equals(sid))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Freed in finally so that returning on a match does not leak the buffer.
                Marshal.FreeHGlobal(buf);
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Returns true at the first non-blank, non-comment line that begins with one of the listed key
    /// types. For example, a line "ssh-ed25519 AAAA..." counts, while a line starting with anything
    /// else does not. A missing or unreadable file gives false.
    /// </summary>
    private static bool FileHasPublicKeyLine(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                if (line.StartsWith("ssh-ed25519 ", StringComparison.Ordinal)
                    || line.StartsWith("ssh-rsa ", StringComparison.Ordinal)
                    || line.StartsWith("ecdsa-sha2-", StringComparison.Ordinal)
                    || line.StartsWith("sk-ssh-", StringComparison.Ordinal)
                    || line.StartsWith("sk-ecdsa-", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Pairs the resolved path with a note on where the setting came from; the note appears in the
    /// check's detail text.
    /// </summary>
    private readonly record struct ParsedKeyFile(string Path, string Source);

    /// The effective AuthorizedKeysFile path for this account and where that setting came from.
    private static ParsedKeyFile ParseEffectiveAuthorizedKeys(
        string configPath,
        string profile,
        bool isAdmin,
        string userFile)
    {
        // This default stands until a global AuthorizedKeysFile line replaces it, and a later
        // global line replaces an earlier one.
        var global = new[] { ".ssh/authorized_keys" };
        bool sawGlobal = false;
        string[]? matched = null;
        string? matchLabel = null;
        string? blockLabel = null;
        // Once a Match line is seen, inMatch stays true to the end of the file. Every later
        // AuthorizedKeysFile therefore belongs to the most recent Match block, which runs until
        // the next Match.
        bool inMatch = false;
        bool matchApplies = false;

        if (File.Exists(configPath))
        {
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                // Cuts a trailing comment, so "AuthorizedKeysFile .ssh/keys # note" becomes
                // "AuthorizedKeysFile .ssh/keys".
                int commentAt = line.IndexOf('#');
                if (commentAt > 0)
                {
                    line = line[..commentAt].TrimEnd();
                }

                // A null separator array splits on any whitespace, and dropping empty entries
                // stops repeated spaces from producing tokens.
                string[] tokens = line.Split(
                    (char[]?)null,
                    StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                {
                    continue;
                }

                // Each Match line re-decides whether its block applies and records a label. For
                // example, "Match Group administrators" gives the label "sshd_config Match Group
                // administrators".
                if (tokens[0].Equals("Match", StringComparison.OrdinalIgnoreCase))
                {
                    inMatch = true;
                    matchApplies = MatchApplies(tokens.Skip(1).ToArray(), isAdmin);
                    blockLabel = "sshd_config Match " + string.Join(" ", tokens.Skip(1));
                    continue;
                }

                // The keyword is matched case-insensitively, and a line with no value after it is
                // ignored.
                if (!tokens[0].Equals("AuthorizedKeysFile", StringComparison.OrdinalIgnoreCase)
                    || tokens.Length < 2)
                {
                    continue;
                }

                // All values are kept, but only the first is used when the path is expanded.
                string[] values = tokens.Skip(1).ToArray();
                if (!inMatch)
                {
                    sawGlobal = true;
                    global = values;
                    continue;
                }

                // sshd keeps the first value that an applying block sets, and the label names that
                // block.
                if (matchApplies && matched is null)
                {
                    matched = values;
                    matchLabel = blockLabel;
                }
            }
        }

        string[] effective;
        string source;
        // Precedence order: an applying Match block wins over a global setting, and a global
        // setting wins over the built-in default.
        if (matched is not null)
        {
            effective = matched;
            source = matchLabel ?? "sshd_config Match";
        }
        else if (sawGlobal)
        {
            effective = global;
            source = "sshd_config AuthorizedKeysFile";
        }
        else
        {
            effective = global;
            source = "OpenSSH default (.ssh/authorized_keys)";
        }

        // Only the first listed file is resolved, so ".ssh/authorized_keys .ssh/authorized_keys2"
        // yields the first.
        string path = ExpandSshdPath(effective[0], profile);
        return new ParsedKeyFile(path, source);
    }

    /// Conservative subset of sshd Match conditions: Group administrators, User name and All.
    private static bool MatchApplies(string[] tokens, bool isAdmin)
    {
        // Walks the conditions as keyword/value pairs. Group restricts only when its value is
        // "administrators"; other group names, and keywords other than Group and User, pass. For
        // example, "Group administrators" returns false for a non-admin, while for an admin the
        // two tokens reach the final test and the block applies.
        for (int i = 0; i + 1 < tokens.Length; i += 2)
        {
            string key = tokens[i];
            string value = tokens[i + 1];
            if (key.Equals("Group", StringComparison.OrdinalIgnoreCase))
            {
                bool wantsAdmins = value.Equals("administrators", StringComparison.OrdinalIgnoreCase);
                if (wantsAdmins && !isAdmin)
                {
                    return false;
                }

                continue;
            }

            if (key.Equals("User", StringComparison.OrdinalIgnoreCase))
            {
                // Compares against the current Windows user name, and "*" is the only wildcard
                // recognised.
                string me = Environment.UserName;
                if (value != "*" && !value.Equals(me, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }

        // "Match All" applies to everyone; a bare "Match" with no condition pairs never applies.
        return tokens.Length >= 2
            || (tokens.Length == 1 && tokens[0].Equals("All", StringComparison.OrdinalIgnoreCase));
    }

    /// Map an sshd AuthorizedKeysFile token to a concrete path.
    private static string ExpandSshdPath(string token, string profile)
    {
        // Quotes are stripped first, then the __PROGRAMDATA__ and __PROGRAMFILES__ markers are
        // replaced, then the % tokens.
        string path = token.Trim().Trim('"').Trim('\'');
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(programData))
        {
            path = path.Replace("__PROGRAMDATA__", programData);
        }

        if (!string.IsNullOrEmpty(programFiles))
        {
            path = path.Replace("__PROGRAMFILES__", programFiles);
        }

        // sshd's tokens: %h is the home directory, %u the user name and %% a literal '%'.
        path = Regex.Replace(path, "%[%hu]", m => m.Value[1] switch
        {
            'h' => profile,
            'u' => Environment.UserName,
            _ => "%",
        });
        // Slashes become backslashes before the rooted test. For example,
        // "__PROGRAMDATA__/ssh/administrators_authorized_keys" ends up as
        // ProgramData\ssh\administrators_authorized_keys.
        path = path.Replace('/', Path.DirectorySeparatorChar);
        // A leading "~" stands for the profile. Any other relative path is taken relative to the
        // profile, so ".ssh/authorized_keys" becomes profile\.ssh\authorized_keys.
        if (path.StartsWith('~'))
        {
            string tail = path.TrimStart('~').TrimStart('\\', '/');
            path = string.IsNullOrEmpty(tail) ? profile : Path.Combine(profile, tail);
        }
        else if (!Path.IsPathRooted(path))
        {
            path = Path.Combine(profile, path);
        }

        // Normalises the path. If GetFullPath rejects it, the unnormalised string is returned
        // rather than failing the check.
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    // ---- Tailscale ----

    /// The installed tailscale.exe, or null.
    internal static string? FindTailscale()
    {
        // The standard install folders are tried before the PATH entries. The first candidate that
        // exists wins, and null is returned when none exists.
        var candidates = new List<string>();
        string[] roots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        foreach (string root in roots)
        {
            if (!string.IsNullOrEmpty(root))
            {
                candidates.Add(Path.Combine(root, "Tailscale", "tailscale.exe"));
            }
        }

        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is split on ";" and surrounding quotes are removed. An entry that Path.Combine
        // rejects is skipped.
        foreach (string dir in path.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                candidates.Add(Path.Combine(dir.Trim().Trim('"'), "tailscale.exe"));
            }
            catch (ArgumentException)
            {
            }
        }

        return candidates.FirstOrDefault(File.Exists);
    }

    /// A short human description of why Tailscale has no address here, from its own status
    /// report. Shelling out can take a moment, so the UI runs the whole check off-thread.
    private static string DescribeTailscaleState(string tailscaleExe)
    {
        try
        {
            // Runs "tailscale status --json" with no window and with both output streams captured.
            var psi = new ProcessStartInfo(tailscaleExe, "status --json")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            if (p is null)
            {
                return "Open Tailscale and sign in.";
            }

            // Drain both pipes before anything that could block: if tailscale.exe writes more
            // than the pipe buffer and wedges, this returns the generic hint instead of hanging
            // the check thread forever.
            var stdout = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // Waits up to four seconds. On timeout the process is killed and the generic hint is
            // returned.
            if (!p.WaitForExit(4000))
            {
                try
                {
                    p.Kill();
                }
                catch
                {
                }

                return "Open Tailscale and sign in.";
            }

            using JsonDocument doc = JsonDocument.Parse(stdout.Result);
            // Only BackendState is read. A missing property or an unlisted state falls back to the
            // generic hint, as does a parse failure through the catch.
            string? state = doc.RootElement.TryGetProperty("BackendState", out var s)
                ? s.GetString() : null;
            return state switch
            {
                "NeedsLogin" or "NoState" => "Tailscale is installed but you are not signed in: open Tailscale and sign in.",
                "Stopped" => "Tailscale is installed but turned off: open Tailscale and click Connect.",
                "Starting" => "Tailscale is still starting; check again in a moment.",
                "Running" => "Tailscale reports it is running; check again in a moment.",
                _ => "Open Tailscale and sign in.",
            };
        }
        catch
        {
            return "Open Tailscale and sign in.";
        }
    }

    /// Plain text, one line per check, for tests.
    public static string FormatReport(IEnumerable<CheckItem> items)
    {
        // Each row becomes "id: STATE - detail", for example "sshd: OK - Running.".
        var sb = new StringBuilder();
        foreach (CheckItem it in items)
        {
            sb.Append(it.Id).Append(": ")
                .Append(it.State.ToString().ToUpperInvariant())
                .Append(" - ").AppendLine(it.Detail);
        }

        return sb.ToString();
    }

    /// Test / screenshot entry. Returns true when `args` is a setup-report command; false means
    /// fall through to the normal tray app.
    public static bool TryRunCommand(string[] args, out int exitCode)
    {
        // The exit code stays 0 on success. It is 2 when the output path is missing or when
        // checking or writing fails.
        exitCode = 0;
        if (args.Length == 0)
        {
            return false;
        }

        // The flag is recognised only as the first argument, case-insensitively, and the output
        // path must be the second.
        bool report = args[0].Equals("--setup-report", StringComparison.OrdinalIgnoreCase);
        bool snapshot = args[0].Equals("--setup-snapshot", StringComparison.OrdinalIgnoreCase);
        if (!report && !snapshot)
        {
            return false;
        }

        if (args.Length < 2)
        {
            exitCode = 2;
            return true;
        }

        try
        {
            // There is no in-process bridge here, so the bridge row comes from the loopback probe.
            List<CheckItem> items = Run(null);

            if (report)
            {
                // The report is written as UTF-8 without a byte-order mark.
                File.WriteAllText(args[1], FormatReport(items), new UTF8Encoding(false));
            }
            else
            {
                // The snapshot path needs WinForms initialised before SetupForm is created.
                ApplicationConfiguration.Initialize();
                using var form = new SetupForm(null);
                form.RenderSnapshot(items, args[1]);
            }
        }
        catch
        {
            exitCode = 2;
        }

        return true;
    }
}
