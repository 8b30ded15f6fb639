using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Whether there is a chatter to draw at all, which is the same question on every station.
/// </summary>
/// <remarks>
/// A crew that already has a chat mod must run one chat, not two over the same turn, and that check has to return the same answer on every station
/// or the station that stands down is the one that stops sending its players' lines at all.
/// </remarks>
public static class ChatStandDown
{
    /// <summary>
    /// Matched case-insensitively against loaded plugin ids.
    /// </summary>
    public const string ChatterGuid = "bravitec.shiftatmidnight.chatter";

    public static ChatVerdict Evaluate(bool enabledInConfig, IEnumerable<string>? loadedPluginGuids)
    {
        // The config switch wins even when no other chat is loaded.
        if (!enabledInConfig)
        {
            return ChatVerdict.TurnedOff;
        }

        // A null plugin list counts as no other chat.
        if (loadedPluginGuids != null)
        {
            foreach (var guid in loadedPluginGuids)
            {
                if (string.Equals(guid, ChatterGuid, System.StringComparison.OrdinalIgnoreCase))
                {
                    return ChatVerdict.AnotherChatIsLoaded;
                }
            }
        }

        return ChatVerdict.Active;
    }
}
