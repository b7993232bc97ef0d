using Mint.Client;
using Summon.Core;

namespace Summon;

/// <summary>The one licence client and the last status it gave, for the app and the Licence page.</summary>
public static class Licensing
{
    public static readonly MintClient Client = new(Paths.DataDir);

    public static LicenceStatus Status { get; private set; } = Client.Status;
    public static bool Full => Status.CanRun;
    public static UpdateInfo? PendingUpdate { get; set; }
    public static event Action? Changed;

    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    // The vendor's pages can't be known here; these sit under the reserved example domain.
    public const string StoreUrl = "https://example.com/summon/buy";
    public const string ManageUrl = "https://example.com/summon/account";

    /// <summary>What the client holds on this PC, with no server call.</summary>
    public static void Reload() => Status = Client.Status;

    public static void Set(LicenceStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Trial => $"Trial, {s.TrialDaysLeft} {(s.TrialDaysLeft == 1 ? "day" : "days")} left",
        LicenceState.TrialEnded => "Trial ended",
        _ => "Activated",
    };
}
