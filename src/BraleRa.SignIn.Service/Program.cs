using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using BraleRa.Core;

namespace BraleRa.SignIn;

public static class Program
{
    public static void Main() => System.ServiceProcess.ServiceBase.Run(new Service());
}

public sealed class Service : System.ServiceProcess.ServiceBase
{
    private CancellationTokenSource? _cts;
    private SignInPipe? _pipe;
    private AgentHttpServer? _http;
    private RelayHost? _relay;

    /// <summary>
    /// Must match the name Installer creates with sc.exe.
    /// </summary>
    public Service() => ServiceName = "BraleRaSignIn";

    protected override void OnStart(string[] args)
    {
        var root = new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraleRaSignIn"));
        var acl = new DirectorySecurity();
        // Protection on and inherited rules dropped: only SYSTEM and Administrators can reach
        // phones.json and relay.json.
        acl.SetAccessRuleProtection(true, false);
        acl.SetOwner(Pipes.Admins);
        foreach (var sid in new[] { Pipes.System, Pipes.Admins })
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        // An existing folder has its ACL reset on every start.
        if (!root.Exists) root.Create(acl);
        else root.SetAccessControl(acl);

        _cts = new CancellationTokenSource();
        _pipe = new SignInPipe();
        var service = new SignInService(Path.Combine(root.FullName, "phones.json"), _pipe);
        _http = new AgentHttpServer(SignInService.Paths, service.Handle, IPAddress.Any, Protocol.SignInPort,
            NetworkInfo.IsLanAddress);
        _http.Start();
        // Not awaited. The loop runs in the background until _cts is cancelled, as does EnrollPipe
        // below.
        _pipe.RunAsync(_cts.Token);

        var target = new RelayTarget();
        var host = _relay = new RelayHost("", new RelayHandler(target), target);
        var store = new RelayStore(Path.Combine(root.FullName, "relay.json"), host.Update);
        store.Start();
        EnrollPipe.RunAsync(service, store, _cts.Token);
    }

    protected override void OnStop()
    {
        // Cancelling first ends both pipe loops. Waiting at most 5 s for the HTTP server keeps
        // OnStop bounded.
        _cts?.Cancel();
        _relay?.Dispose();
        _http?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
    }
}

static class Pipes
{
    static public readonly SecurityIdentifier System = new(WellKnownSidType.LocalSystemSid, null);
    static public readonly SecurityIdentifier Interactive = new(WellKnownSidType.InteractiveSid, null);
    static public readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// One instance and FirstPipeInstance: creation throws if the name is already taken. Both loops
    /// catch that and retry after a delay.
    /// </summary>
    static public NamedPipeServerStream Create(string name, PipeDirection direction, params SecurityIdentifier[] allowed)
    {
        var security = new PipeSecurity();
        foreach (var sid in allowed)                                    // interactive users may read and write, the others get full control
            security.AddAccessRule(new PipeAccessRule(sid,
                sid == Interactive
                    ? PipeAccessRights.ReadWrite
                    : PipeAccessRights.FullControl,
                AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, direction, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 8192, security);
    }

    public const string SignIn = "BraleRaSignIn";
    public const string Enroll = "BraleRaSignInEnroll";
}

/// <summary>
/// Serves the credential pipe, readable only by SYSTEM: each frame is a 4-byte length followed by
/// the credential, and an empty frame every 500 ms serves as heartbeat.
/// </summary>
sealed class SignInPipe : ISignInTarget
{
    private readonly object _lock = new();
    private NamedPipeServerStream? _client;

    public bool Ready { get { lock (_lock) return _client is not null; } }
    public string Session => Sessions.Current();

    public bool Deliver(byte[] credential)
    {
        // The lock keeps a delivery and a heartbeat from interleaving their frames.
        lock (_lock) return Write(credential);
    }

    /// <summary>Verifies the credential with an interactive LogonUser.</summary>
    public CredentialCheck Check(byte[] credential) => Logon.Check(credential);

    public async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = Pipes.Create(Pipes.SignIn, PipeDirection.Out, Pipes.System);
                // One client per pipe instance. Once the reader leaves, the loop creates a new
                // instance.
                await pipe.WaitForConnectionAsync(token);
                // _client is set only while a reader is connected, which is what Ready reports.
                lock (_lock) _client = pipe;
                try
                {
                    while (true)
                    {
                        lock (_lock) if (!Write([])) break;             // heartbeat: a failed write means the reader is gone
                        await Task.Delay(500, token);
                    }
                }
                finally { lock (_lock) _client = null; }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { await Task.Delay(1000, CancellationToken.None); }
        }
    }

    private bool Write(byte[] data)
    {
        if (_client is null) return false;
        // A 3-byte credential gives a 7-byte frame: length 3 little-endian, then the data. A
        // heartbeat is four zero bytes.
        var frame = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
        // Only this copy is cleared afterwards. The caller's credential array is left as it was.
        data.CopyTo(frame, 4);
        try
        {
            // The 2 s limit keeps a reader that stops reading from holding _lock. On timeout the
            // client is dropped.
            using var window = new CancellationTokenSource(2000);
            _client.WriteAsync(frame, window.Token).AsTask().GetAwaiter().GetResult();
            return true;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            _client = null;                                             // the reader is gone
            return false;
        }
        finally { Array.Clear(frame); }
    }
}

/// <summary>
/// Enroll/remove/away verbs, one request line per connection, answered with one line.
/// </summary>
static class EnrollPipe
{
    public static async Task RunAsync(SignInService service, RelayStore relay, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = Pipes.Create(Pipes.Enroll, PipeDirection.InOut,
                    Pipes.System, Pipes.Admins, Pipes.Interactive);
                await pipe.WaitForConnectionAsync(token);
                // When this 5 s limit expires, the OperationCanceledException arrives while token
                // is still live. It is handled as a client error and the loop goes on.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                limit.CancelAfter(TimeSpan.FromSeconds(5));
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(limit.Token);
                // A line of 1024 or more chars, or end of stream, gets no answer.
                if (line is not null && line.Length < 1024)
                    await writer.WriteLineAsync(Execute(service, relay, line).AsMemory(), limit.Token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
            { await Task.Delay(200, CancellationToken.None); }
        }
    }

    static string SetAway(RelayStore relay, bool on)
    {
        relay.SetEnabled(on);
        return "ok";
    }

    static string Execute(SignInService service, RelayStore relay, string line)
    {
        // Bad base64 throws FormatException and answers "no".
        try
        {
            // Split on single spaces, with exact word counts. A doubled space or an extra word
            // answers "unknown".
            switch (line.Split(' '))
            {
                case ["add", var guid, var name, var key]:
                    return service.Enroll(guid, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(name)),
                        Convert.FromBase64String(key)) ? "ok" : "no";
                case ["remove", var guid]:
                    // The non-short-circuit | runs both removals, even when the first succeeds.
                    return service.Remove(guid) | relay.Remove(guid) ? "ok" : "no";
                case ["away-add", var guid, var secret]:
                    return relay.Add(guid, Convert.FromBase64String(secret)) ? "ok" : "no";
                case ["away-set", var on]:
                    // Any word but "on" turns away mode off.
                    return SetAway(relay, on == "on");
                case ["away"]:
                    return relay.Enabled ? "on" : "off";
                default:
                    return "unknown";
            }
        }
        catch (FormatException) { return "no"; }
    }
}

/// <summary>
/// Runs relayed power actions as SYSTEM in session 0.
/// </summary>
sealed class RelayTarget : IRelayTarget
{
    public string Session => Sessions.Current();
    public string Name => Environment.MachineName;

    public void Run(string action)
    {
        // Unknown actions do nothing.
        switch (action)
        {
            // /f closes applications without asking. /t 0 means no delay.
            case PowerActions.Shutdown: Shutdown("/s /f /t 0"); break;
            case PowerActions.Restart: Shutdown("/r /f /t 0"); break;
            case PowerActions.Sleep: Suspend(); break;
            case PowerActions.Lock: Lock(); break;
        }
    }

    static void Shutdown(string arguments)
    {
        var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), arguments)
        { CreateNoWindow = true, UseShellExecute = false };
        // Not waited for. The handle is only disposed.
        using var process = System.Diagnostics.Process.Start(info);
    }

    [DllImport("powrprof.dll", SetLastError = true)]
    static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    [DllImport("ntdll.dll")] static extern int RtlAdjustPrivilege(int privilege, bool enable, bool currentThread, out bool previous);

    /// <summary>Enables SeShutdownPrivilege (19) for the process, then suspends.</summary>
    static void Suspend()
    {
        // Both return values are ignored. The first false asks for sleep, not hibernation.
        RtlAdjustPrivilege(19, true, false, out _);
        SetSuspendState(false, false, false);
    }

    /// <summary>Disconnects the console session.</summary>
    static void Lock()
    {
        var session = WTSGetActiveConsoleSessionId();
        WTSDisconnectSession(IntPtr.Zero, session, wait: false);           // disconnect, not logoff: applications keep running
    }

    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSDisconnectSession(IntPtr server, uint session, [MarshalAs(UnmanagedType.Bool)] bool wait);
}

/// <summary>
/// Session state via wtsapi32.
/// </summary>
static class Sessions
{
    /// <summary>
    /// Version 1 entry layout: Id, a name pointer that is unused here, and the state.
    /// </summary>
    struct SessionInfo { public int Id; public IntPtr Name; public int State; }

    private const int Active = 0, Disconnected = 4, InfoEx = 25, Unlocked = 1;

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr list, out int count);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SessionInfoEx
    {
        /// <summary>
        /// Pad puts Id at offset 8, where the level data starts after Level.
        /// </summary>
        public int Level, Pad, Id, State, Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string Station;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
    }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    static extern bool WTSQuerySessionInformation(IntPtr server, int session, int kind, out IntPtr data, out int bytes);

    [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr data);

    /// <summary>
    /// "signed_in" for an active, unlocked session with a user; "locked" when a user's session exists
    /// but none is both; "signed_out" when no session has a user; "unknown" when enumeration fails.
    /// </summary>
    public static string Current()
    {
        // Zero sessions leaves the result at signed_out.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var list, out var count)) return "unknown";
        try
        {
            var result = "signed_out";
            for (var i = 0; i < count; i++)
            {
                // Entries lie back to back, one struct size apart.
                var session = Marshal.PtrToStructure<SessionInfo>(list + i * Marshal.SizeOf<SessionInfo>());
                if (session.State is not (Active or Disconnected)) continue;
                if (!WTSQuerySessionInformation(IntPtr.Zero, session.Id, InfoEx, out var data, out _)) continue;
                try
                {
                    var info = Marshal.PtrToStructure<SessionInfoEx>(data);
                    // Sessions without a user, such as the services session, are skipped.
                    if (string.IsNullOrEmpty(info.UserName)) continue;
                    // The first active, unlocked user session wins at once. A disconnected one, as
                    // after Lock, counts as locked.
                    if (session.State == Active && info.Flags == Unlocked) return "signed_in";
                    result = "locked";
                }
                finally { WTSFreeMemory(data); }
            }
            return result;
        }
        finally { WTSFreeMemory(list); }
    }
}

/// <summary>
/// Verifies a credential, the UTF-16 user name and password separated by a NUL, with an interactive LogonUser.
/// </summary>
static class Logon
{
    private const int Interactive = 2, DefaultProvider = 0;
    private const int BadPassword = 1326, AccountRestriction = 1327;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LogonUser(string user, string? domain, string password, int type, int provider, out IntPtr token);

    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    public static CredentialCheck Check(byte[] credential)
    {
        // Splits at the first NUL only, so later NULs stay in the password. No NUL at all answers
        // WrongPassword.
        var parts = System.Text.Encoding.Unicode.GetString(credential).Split('\0', 2);
        if (parts is not [var name, var password]) return CredentialCheck.WrongPassword;
        var split = name.IndexOf('\\');
        // "WORK\ann" gives domain WORK and user ann. A bare "ann" uses ".", the local account
        // database.
        var domain = split < 0 ? "." : name[..split];
        if (LogonUser(split < 0 ? name : name[(split + 1)..], domain, password, Interactive, DefaultProvider, out var token))
        {
            // The token only proves the password and is closed at once.
            CloseHandle(token);
            return CredentialCheck.Ok;
        }
        // Error 1326 means a wrong name or password. Any other failure, save the blank-password
        // case, is Unavailable.
        return Marshal.GetLastWin32Error() switch
        {
            BadPassword => CredentialCheck.WrongPassword,
            AccountRestriction when password.Length == 0 => CredentialCheck.Ok,     // a blank password is correct but barred by policy
            _ => CredentialCheck.Unavailable,
        };
    }
}
