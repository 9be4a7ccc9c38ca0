/*
 * Keeps the current licence evaluation fresh and reports whether the app is locked. StartAsync
 * restores the saved session, evaluates once, then starts a loop that refreshes a signed-in
 * session and its licence every 15 minutes before re-evaluating. Any AccountSession change also
 * re-evaluates. Each evaluation raises Changed, and the last constructed monitor is exposed as
 * Instance for static lock checks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using CalleVia.Accounts;
using CalleVia.Core;

namespace CalleVia.UI;

public sealed class LicenseMonitor : IScheduleLicenseGate, IDisposable
{
    public const string LockedStatus =
        "CalleVia bloqueado sem licença. Assine na aba Conta para voltar a usar; nada foi apagado.";

    private readonly CancellationTokenSource _shutdown = new();

    public static LicenseMonitor? Instance { get; private set; }

    public static bool IsLocked => Instance?.BlockReason is not null;

    /// <summary>
    /// Used until StartAsync runs: no profile, not offline, no highest-seen time.
    /// </summary>
    public LicenseEvaluation Current { get; private set; } =
        LicensePolicy.Evaluate(null, false, DateTimeOffset.UtcNow, null);

    public event EventHandler? Changed;

    public LicenseMonitor()
    {
        Instance = this;
        AccountSession.Changed += (_, _) => Update();
    }

    public bool AppliesToThisComputer =>
        AccountSession.Client.IsSignedIn || AccountSession.IsManagedComputer || AccountSession.Simulation is not null;

    /// <summary>
    /// The app locks only when the state is Expired on a computer this applies to; the evaluation's
    /// message becomes the reason.
    /// </summary>
    public string? BlockReason =>
        AppliesToThisComputer && Current.State == LicenseState.Expired
            ? Current.Message
            : null;

    public async Task StartAsync()
    {
        await AccountSession.Client.RestoreAsync();
        Update();
        // This runs without being awaited until Dispose cancels the token.
        _ = RunAsync(_shutdown.Token);
    }

    public void Update()
    {
        AccountSession.EnsureManagedMarker();
        Current = AccountSession.Evaluate(DateTimeOffset.UtcNow);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var client = AccountSession.Client;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(15));

        while (true)
        {
            if (client.IsSignedIn)
            {
                try
                {
                    // Failures only skip this round, but after shutdown is requested they
                    // propagate and end the loop.
                    await client.RefreshAsync();
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                }

                try
                {
                    await client.EvaluateLicenseAsync(DateTimeOffset.UtcNow);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                }
            }

            // This runs on every pass, even when signed out.
            Update();
            if (!await WaitAsync(timer, cancellationToken))
            {
                break;
            }
        }
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken cancellationToken)
    {
        try
        {
            // A disposed timer returns false, and cancellation is turned into false, so either one
            // ends the loop.
            return await timer.WaitForNextTickAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
}
