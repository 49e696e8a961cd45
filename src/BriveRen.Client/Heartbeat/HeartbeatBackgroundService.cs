/*
 * Keeps a license session alive by sending a heartbeat every five minutes after Start, and raises
 * LicenseLost after three failures in a row. Start stores the key, machine code and session token
 * that each timer tick reads. StopAsync stops the timer, tries to release the session, and then
 * clears those fields so that any later tick returns without sending. A server rejection and a
 * thrown exception both count as a failure, and any success resets the count.
 */
using BriveRen.Client.Http;
using BriveRen.Client.Models;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client.Heartbeat;

public class HeartbeatBackgroundService : IDisposable
{
    private readonly ILicenseApiClient _apiClient;
    private System.Threading.Timer? _timer;
    private string? _licenseKey;
    private string? _machineCode;
    private string? _sessionToken;
    private int _consecutiveFailures;
    private const int MaxConsecutiveFailures = 3;
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);

    public event EventHandler<LicenseLostEventArgs>? LicenseLost;

    public HeartbeatBackgroundService(ILicenseApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public void Start(string licenseKey, string machineCode, string sessionToken)
    {
        _licenseKey = licenseKey;
        _machineCode = machineCode;
        _sessionToken = sessionToken;
        _consecutiveFailures = 0;

        // Disposing the previous timer lets Start be called again without two timers sending
        // heartbeats.
        _timer?.Dispose();
        // The first tick comes one interval after Start, not immediately. SendHeartbeat catches
        // its own exceptions, so none escape the timer callback.
        _timer = new System.Threading.Timer(async _ => await SendHeartbeat(), null, HeartbeatInterval, HeartbeatInterval);
    }

    public async Task StopAsync()
    {
        _timer?.Dispose();
        _timer = null;

        // A release is attempted only if Start stored a session.
        if (_licenseKey != null && _sessionToken != null)
        {
            try
            {
                await _apiClient.ReleaseAsync(new ReleaseRequest
                {
                    LicenseKey = _licenseKey,
                    SessionToken = _sessionToken
                });
            }
            catch
            {
                // Best-effort release
            }
        }

        _licenseKey = null;
        _machineCode = null;
        _sessionToken = null;
    }

    private async Task SendHeartbeat()
    {
        // Ticks that arrive after StopAsync has cleared the session do nothing.
        if (_licenseKey == null || _machineCode == null || _sessionToken == null)
            return;

        try
        {
            var response = await _apiClient.HeartbeatAsync(new HeartbeatRequest
            {
                LicenseKey = _licenseKey,
                MachineCode = _machineCode,
                SessionToken = _sessionToken
            });

            if (response.Success)
            {
                _consecutiveFailures = 0;
            }
            else
            {
                HandleFailure(response.Message ?? "Heartbeat rejected by server.");
            }
        }
        catch (Exception ex)
        {
            HandleFailure($"Heartbeat failed: {ex.Message}");
        }
    }

    private void HandleFailure(string reason)
    {
        _consecutiveFailures++;
        // For example, failures at 5, 10 and 15 minutes raise the event at the third tick; one
        // success in between resets the count to zero.
        if (_consecutiveFailures >= MaxConsecutiveFailures)
        {
            // The timer stops before the event fires, so no further heartbeats are sent. The
            // session fields are kept, so StopAsync can still release the session.
            _timer?.Dispose();
            _timer = null;

            LicenseLost?.Invoke(this, new LicenseLostEventArgs
            {
                LicenseKey = _licenseKey ?? string.Empty,
                Reason = reason
            });
        }
    }

    public void Dispose()
    {
        // Dispose only stops the timer; unlike StopAsync, it sends no release.
        _timer?.Dispose();
    }
}
