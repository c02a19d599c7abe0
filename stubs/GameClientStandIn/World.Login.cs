// Stand-in for the game client with its agent loaded: the login steps a change of channel goes
// through, in their order: out to the channel list, a channel, the character, and into the game.
using System.Text.Json;
using SolnoRio.Loader.Core;

namespace SolnoRio.Loader.Stubs;

public sealed partial class World
{
    // The login step last taken; null while the character is in the game.
    string? _login;

    string? LoginStep(string step, JsonElement act)
    {
        switch (step, _login)
        {
            case ("leave", null):
                break;
            case ("channel", "leave"):
                Character.Channel = Int(act, "channel");
                break;
            case ("character", "channel") when FrameParsing.Text(act, "character") == Character.Name:
                break;
            case ("start", "character"):
                Epochs.Scene++;
                _login = null;
                return null;
            default:
                return "wrong_state";
        }
        _login = step;
        return null;
    }
}
