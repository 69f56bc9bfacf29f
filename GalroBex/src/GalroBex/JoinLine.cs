using System.Text.RegularExpressions;
using static GalroBex.GalroBexPlugin;

namespace GalroBex;

/// <summary>
/// Replaces the log line the game writes when the local player joins a lobby with a configured message.
/// </summary>
internal static class JoinLine
{
    /// <summary>What the game puts at the end of a player's join line.</summary>
    private const string GameEnding = " joined the lobby";

    /// <summary>A message whose visible text is longer than this is refused and the game's line stays.</summary>
    private const int MaxLength = 120;

    /// <summary>
    /// Limit on the message including its rich-text tags, so a message cannot pile up tags
    /// while staying under the visible-length limit.
    /// </summary>
    private const int MaxWithTags = 400;

    internal static void Install()
    {
        // The prefix is only applied while a message is configured.
        GameHook.Add(typeof(PauseManager), "WriteLog", new[] { typeof(string) }, typeof(JoinLine), nameof(WriteLogPrefix), null,
            () => !string.IsNullOrWhiteSpace(JoinMessage.Value), -1, -1, null);

        JoinMessage.SettingChanged += (_, _) => GameHook.RefreshAll();
    }

    private static void WriteLogPrefix(ref string text)
    {
        try
        {
            // Only the local player's own join line is replaced; the match must be exact.
            if (text == null || !text.EndsWith(GameEnding, System.StringComparison.Ordinal)) return;

            PlayerNameGradientManager face = PlayerNameGradientManager.Instance;
            string me = face != null ? face.GetPersonaName() : null;
            // Other players' join lines end the same way. Only the exact line for the local
            // persona name matches.
            if (string.IsNullOrEmpty(me) || text != me + GameEnding) return;

            string rendered = Build(JoinMessage.Value, me);
            // null means the message was refused; the game's line goes through unchanged.
            if (rendered != null) text = rendered;
        }
        catch (System.Exception e) { LogErrorOnce(e, "WriteLogPrefix"); }
    }

    private static string Build(string template, string me)
    {
        if (string.IsNullOrWhiteSpace(template)) return null;

        // Line breaks become spaces so the message stays a single log line.
        string value = template.Replace("\r", " ").Replace("\n", " ").Trim();

        // Inside-out, until a pass changes nothing: removing the innermost pair exposes the
        // next, which a single pass never revisits.
        for (int pass = 0; pass < 8; pass++)
        {
            string before = value;
            // Keeps color, b, i, u, s and "#" tags. For example, "<size=50>hi</size>" becomes "hi"
            // and "<b>hi</b>" stays.
            value = Regex.Replace(value, @"<(?>/?)(?!(?:color|b|i|u|s)(?=[\s=>])|#)[^<>]*>", "");
            if (value == before) break;
        }
        value = value.Trim();

        // Visible length counts the text with every tag stripped. At most eight stripping passes
        // are made; whatever remains is still measured.
        if (Regex.Replace(value, @"<[^<>]*>", "").Length > MaxLength || value.Length > MaxWithTags) return null;
        // Placeholders are filled after the checks, so the limits apply to the template, not to
        // the name.
        return value
            .Replace("{name}", me)
            .Replace("{NAME}", me)
            .Replace("{USER}", me)
            .Replace("{user}", me);
    }
}
