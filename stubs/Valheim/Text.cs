// Stand-in for the game's text (Localization, MessageHud, the Hoverable and Interactable interfaces): English only.
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Replaces $tokens with their registered words. $KEY_name tokens become the bound key's name; a token with no
/// word shows as [token].
/// </summary>
public class Localization
{
    static Localization s_instance;

    public static Localization instance => s_instance ??= new Localization();

    static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    // The default key bindings, by the action name after KEY_.
    static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
    {
        ["Use"] = "E",
        ["AltPlace"] = "Shift",
    };

    // The game's own interface words the mod shows.
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["piece_noaccess"] = "You have no access",
        ["piece_container_empty"] = "Empty",
        ["piece_fermenter_ready"] = "Ready",
        ["piece_fermenter_needroof"] = "Needs a roof",
        ["piece_fermenter_exposed"] = "Exposed",
        ["piece_fermenter_tap"] = "Tap",
        ["piece_fermenter_add"] = "Add",
        ["msg_added"] = "Added",
        ["msg_noprocessableitems"] = "You have nothing to process",
    };

    /// <summary>Registers (or replaces) the word for a token, given with or without its $.</summary>
    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, match =>
        {
            string key = match.Groups[1].Value;
            if (m_words.TryGetValue(key, out string word)) return word;
            if (key.StartsWith("KEY_")) return Keys.TryGetValue(key.Substring(4), out string bound) ? bound : key.Substring(4);
            return "[" + key + "]";
        });
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
