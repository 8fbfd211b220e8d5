/*
 * Checks the data files shipped in the app assembly. The release notes must carry the assembly's
 * version and some notes, and the game profile files must load with no rejects. A bad row drops
 * only that row, while a wrong schema refuses the whole file.
 */
using System.Resources;
using System.Text;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class DataFileTests
{
    [Fact]
    public void ShippedReleaseNotesAreThisVersionsAndHaveNotes()
    {
        // The pack URI /Resources/release-notes.json is this entry of the app's WPF resources.
        var app = typeof(ReleaseNotes).Assembly;
        // WPF compiles the app's resources into this one embedded resource, whose keys are
        // lowercase paths, so the lookup uses the lowercase name.
        using var reader = new ResourceReader(app.GetManifestResourceStream("TelneVia.g.resources")!);
        var stream = reader.Cast<System.Collections.DictionaryEntry>()
            .Single(e => (string)e.Key == "resources/release-notes.json").Value as Stream;
        Assert.NotNull(stream);

        var notes = ReleaseNotes.Parse(stream!);
        var v = app.GetName().Version!;
        Assert.NotNull(notes);
        // Only major, minor and build are compared, so the revision is ignored.
        Assert.Equal($"{v.Major}.{v.Minor}.{v.Build}", notes!.Version);
        Assert.NotEmpty(notes.Notes);
    }

    [Fact]
    public void ShippedGameProfilesLoadWhole()
    {
        Assert.Empty(GameProfileData.PcRejects);
        Assert.Empty(GameProfileData.MobileRejects);
        Assert.NotEmpty(GameProfileData.Pc);
        Assert.NotEmpty(GameProfileData.MobileOffered);
    }

    [Fact]
    public void ABrokenRowIsLeftOutAndAWrongSchemaRefusesTheFile()
    {
        var pc = Encoding.UTF8.GetString(GameProfileData.ReadResource(GameProfileData.PcResource)!);
        // The first row's process name written with its extension breaks only that row.
        var loaded = GameProfileData.LoadPc(Encoding.UTF8.GetBytes(pc.Replace("\"cs2\"]", "\"cs2.exe\"]")));
        Assert.Equal(GameProfileData.Pc.Length - 1, loaded.Profiles.Length);
        Assert.Contains("'cs2'", Assert.Single(loaded.Rejects));

        // Bumping the schema empties the profile list and leaves a single reject naming the file
        // and the required schema.
        var refused = GameProfileData.LoadPc(Encoding.UTF8.GetBytes(pc.Replace("\"schema\": 1", "\"schema\": 2")));
        Assert.Empty(refused.Profiles);
        Assert.Equal("pc-profiles.json: schema must be 1", Assert.Single(refused.Rejects));
    }
}
