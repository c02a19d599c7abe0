using SolnoRio.Loader.Core.Scripting;

namespace SolnoRio.Loader.Core;

/// <summary>
/// A change of channel, scripted through the agent's login steps: out to the channel list, the
/// channel, the character, and back into the game, with a pause between steps for the game to
/// answer. It went through once the agent says the character is on the channel.
/// </summary>
public static class ChannelHop
{
    /// <summary>The pause after each step.</summary>
    public static readonly TimeSpan StepWait = TimeSpan.FromSeconds(2);

    public static async Task<ScriptResult> RunAsync(IPlatformServices platform, AgentSession session, int channel,
        Func<TimeSpan, CancellationToken, Task> delay, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(delay);
        var state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
        if (state.Identity.Value is not { Name: { } name } || state.Map.Value is not { } here)
            return new ScriptResult(false) { StoppedAt = "read", Reason = "the character is not readable" };
        if (here.Channel == channel)
            return new ScriptResult(true);
        foreach (var step in new[] { "leave", "channel", "character", "start" })
        {
            state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
            if (state.Identity.Value is not { } identity || state.Map.Value is not { } map)
                return new ScriptResult(false) { StoppedAt = step, Reason = "the character is not readable" };
            var result = await platform.ActAsync(session, AgentActRequest.LoginStep(new ActionContext(identity.Id, map.Id, state.Epochs.Scene),
                step, channel, name), cancellationToken).ConfigureAwait(false);
            if (!result.Sent)
                return new ScriptResult(false) { StoppedAt = step, Reason = result.Reason };
            await delay(StepWait, cancellationToken).ConfigureAwait(false);
        }
        state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
        return state.Map.Value?.Channel == channel
            ? new ScriptResult(true)
            : new ScriptResult(false) { StoppedAt = "start", Reason = "the character is not on the channel" };
    }
}
