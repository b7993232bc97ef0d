// A stand-in for the vendor's licence client (Mint.Client), which can't be had here. It keeps the
// 14-day trial from a record in the data folder and has no licence server behind it: every key is
// refused, and there is no update server.
namespace Mint.Client;

public enum LicenceState { Trial, TrialEnded, Activated }

public enum CheckOutcome { Confirmed, Unreachable, Revoked }

public sealed class Licence
{
    public DateTimeOffset UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class LicenceStatus
{
    public LicenceState State { get; init; }
    public bool CanRun { get; init; }
    public string Message { get; init; } = "";
    public int TrialDaysLeft { get; init; }
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);
public sealed record CheckResult(LicenceStatus Status, CheckOutcome Outcome);
public sealed record UpdateInfo(string Version, long Size, string Notes);
public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException(string message) : Exception(message);
public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintClient(string folder)
{
    public const int TrialDays = 14;

    /// <summary>The status held on this PC: the trial, counted from the day it was first asked for.</summary>
    public LicenceStatus Status
    {
        get
        {
            var file = Path.Combine(folder, "trial");
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(file, now.ToString());
            }
            // A record that does not read as a start in the past ends the trial rather than starting it again.
            var days = long.TryParse(File.ReadAllText(file), out var start) && start <= now ? (now - start) / 86400 : TrialDays;
            var left = (int)Math.Max(0, TrialDays - days);
            return left > 0
                ? new LicenceStatus { State = LicenceState.Trial, CanRun = true, TrialDaysLeft = left, Message = $"{left} days left in the trial." }
                : new LicenceStatus { State = LicenceState.TrialEnded, Message = "The trial has ended." };
        }
    }

    public Task<ActivationResult> ActivateAsync(string key)
        => Task.FromResult(new ActivationResult(false, "That licence key was not accepted.", Status));

    public Task<CheckResult> RefreshAsync(bool force = false) => Task.FromResult(new CheckResult(Status, CheckOutcome.Unreachable));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => throw new MintUnreachableException("There is no update server.");

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress)
        => throw new MintUnreachableException("There is no update server.");

    public void LaunchInstaller(string installer, UpdateInfo update, string arguments)
        => throw new UpdateVerificationException("There is no verified installer.");
}
