/*
 * Holds one lazily built account client for the UI and derives licence state from it. The first
 * read of Client builds two HTTP clients that share one handler and the same device headers, a
 * protected session cache and a checked server origin. Evaluate and NotifyChanged feed listeners
 * of Changed, such as the licence monitor.
 */
using System;
using System.IO;
using System.Net.Http;

using CalleVia.Accounts;

namespace CalleVia.UI;

public static class AccountSession
{
    private static readonly Lazy<AccountClient> LazyClient = new(Create);

    public static AccountClient Client => LazyClient.Value;

    /// <summary>
    /// Read once; LicensePolicy.Simulate receives it on every Evaluate, and a non-null result from
    /// it replaces the real evaluation.
    /// </summary>
    public static string? Simulation { get; } =
        Environment.GetEnvironmentVariable("CALLEVIA_SIMULAR_LICENCA");

    private static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalleVia");

    private static string ManagedMarkerPath => Path.Combine(DataDirectory, "license-managed");

    public static bool IsManagedComputer => true;

    public static bool AllowsFreeImport =>
        LicensePolicy.AllowsFreeImport(Client.IsSignedIn, IsManagedComputer, Client.Profile);

    public static event EventHandler? Changed;

    public static void NotifyChanged()
    {
        EnsureManagedMarker();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void EnsureManagedMarker()
    {
        // The marker is written only for a signed-in session on a computer not treated as managed.
        if (!Client.IsSignedIn || IsManagedComputer)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(DataDirectory);
            // Stores the UTC time in round-trip format; file system errors are swallowed so
            // notifications still go out.
            File.WriteAllText(ManagedMarkerPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The simulation result comes first. Next is a real evaluation when signed in or on an
    /// unmanaged computer, with the profile passed only when signed in. Otherwise the fixed
    /// signed-out managed-computer result applies.
    /// </summary>
    public static LicenseEvaluation Evaluate(DateTimeOffset now) =>
        LicensePolicy.Simulate(Simulation, now)
        ?? (Client.IsSignedIn || !IsManagedComputer
            ? LicensePolicy.Evaluate(
                Client.IsSignedIn ? Client.Profile : null,
                Client.IsOffline,
                now,
                Client.HighestSeenAt)
            : LicensePolicy.SignedOutManagedComputer());

    private static string DeviceId()
    {
        var path = Path.Combine(DataDirectory, "device-id");
        try
        {
            // A saved ID is reused only when it parses as a GUID other than Guid.Empty; otherwise
            // a new one is generated and saved.
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var saved)
                && saved != Guid.Empty)
            {
                return saved.ToString("D");
            }

            Directory.CreateDirectory(DataDirectory);
            var created = Guid.NewGuid();
            File.WriteAllText(path, created.ToString("D"));
            return created.ToString("D");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the folder cannot be written, the ID lasts only for this process.
            return Guid.NewGuid().ToString("D");
        }
    }

    private static AccountClient Create()
    {
        // The transfer client shares this handler, so neither client follows redirects.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };

        var control = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        control.DefaultRequestHeaders.Add(DeviceHeaders.Id, DeviceId());
        control.DefaultRequestHeaders.Add(DeviceHeaders.Name, Uri.EscapeDataString(Environment.MachineName));
        control.DefaultRequestHeaders.Add(DeviceHeaders.Version, typeof(AccountSession).Assembly.GetName().Version?.ToString(3) ?? "");

        // An override must be an absolute https root URI with no user info or query; otherwise the
        // built-in origin is used.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("CALLEVIA_ACCOUNT_ORIGIN"), UriKind.Absolute, out var origin)
            || origin.Scheme != "https"
            || origin.AbsolutePath != "/"
            || origin.UserInfo.Length > 0
            || origin.Query.Length > 0)
        {
            origin = new Uri("https://account-server.example/");
        }

        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalleVia", "account-session.dat");

        // disposeHandler false keeps the shared handler alive if this client is disposed.
        var transfers = new HttpClient(handler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromMinutes(2)
        };

        // Gives transfer requests the same device headers.
        foreach (var header in control.DefaultRequestHeaders)
        {
            transfers.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
        }

        return new AccountClient(
            control,
            new Data.ProtectedAccountCache(cachePath),
            origin,
            transfers);
    }
}
