using System.IO;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// Local profile: pick an avatar + display name. Saves to disk.
/// No account/login — just your own stamp that persists locally.
/// </summary>
public class ProfileService
{
    private static readonly string ProfileDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL");
    private static readonly string ProfilePath = Path.Combine(ProfileDir, "profile.json");

    // Curated, safe emoji catalog — no uploads, no custom images.
    public static readonly string[] Avatars =
        { "👾", "🤖", "🔥", "🎮", "💥", "🧠", "🚀", "🗡️", "🔮", "🏆", "🐍", "🐉" };

    public string Username { get; set; } = "Gamer";
    public int AvatarIndex { get; set; }
    /// <summary>
    /// Falls back to the first avatar when the index was set out of range.
    /// </summary>
    public string AvatarDisplay =>
        AvatarIndex >= 0 && AvatarIndex < Avatars.Length ? Avatars[AvatarIndex] : Avatars[0];

    private const int MaxUsernameLength = 24;

    public void Load()
    {
        try
        {
            // With no file, or a file that won't parse, the current values stay as they are.
            if (!File.Exists(ProfilePath)) return;
            var data = JsonSerializer.Deserialize<ProfileData>(File.ReadAllText(ProfilePath));
            if (data is null) return;
            var u = string.IsNullOrWhiteSpace(data.Username) ? "Gamer" : data.Username.Trim();
            // Trims first, then cuts to 24 characters, so a 30-character name becomes its first
            // 24; a blank or whitespace name falls back to "Gamer".
            Username = u.Length > MaxUsernameLength ? u[..MaxUsernameLength] : u;
            // An index outside the avatar list resets to 0, so a hand-edited file can't point past
            // the end.
            AvatarIndex = data.AvatarIndex >= 0 && data.AvatarIndex < Avatars.Length
                ? data.AvatarIndex : 0;
        }
        catch { /* keep defaults */ }
    }

    private static readonly object _saveLock = new();

    public void Save()
    {
        // Lock so concurrent saves never write the same file at once
        // (which could drop an avatar/name change).
        lock (_saveLock)
        {
            try
            {
                // Creating the folder is a no-op when it already exists, so it runs on every save.
                Directory.CreateDirectory(ProfileDir);
                var json = JsonSerializer.Serialize(
                    new ProfileData { Username = Username, AvatarIndex = AvatarIndex },
                    new JsonSerializerOptions { WriteIndented = true });
                // Write to a temp file then atomically swap it in, so a crash or
                // a concurrent read never sees a half-written profile.json.
                var tmp = ProfilePath + ".tmp";
                File.WriteAllText(tmp, json);
                // The overwrite flag replaces an existing profile.json; without it the move throws
                // once the file exists and every later save is lost.
                File.Move(tmp, ProfilePath, true);
            }
            catch { }
        }
    }

    private class ProfileData
    {
        public string Username { get; set; } = "Gamer";
        public int AvatarIndex { get; set; }
    }
}
