using System.Net;
using System.Net.Http.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The alerts posted to a Discord webhook, the address the settings give at the time of the alert:
/// each one as the content of a message. Without an address nothing is sent.
/// </summary>
public sealed class DiscordAlertSink(HttpClient http, Func<string?> webhook) : IAlertSink
{
    public void Send(string message) => _ = SendAsync(message);

    public async Task<DiscordResult> SendAsync(string message)
    {
        if (!Uri.TryCreate(webhook()?.Trim(), UriKind.Absolute, out var address) || address.Scheme is not ("https" or "http"))
            return DiscordResult.Rejected;
        try
        {
            using var response = await http.PostAsJsonAsync(address, new { content = message }).ConfigureAwait(false);
            var result = response.IsSuccessStatusCode ? DiscordResult.Sent
                : response.StatusCode == HttpStatusCode.TooManyRequests ? DiscordResult.RateLimited
                : (int)response.StatusCode is >= 400 and < 500 ? DiscordResult.Rejected
                : DiscordResult.Failed;
            LoaderLog.Info("alert.sent", new { Result = result.ToString(), Status = (int)response.StatusCode });
            return result;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            LoaderLog.Error("alert.failed", error);
            return DiscordResult.Failed;
        }
    }
}
