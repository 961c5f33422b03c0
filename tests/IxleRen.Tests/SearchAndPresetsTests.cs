/*
 * Covers TweakCatalog.Search ranking, filtering and state labels, PresetCatalog step filtering,
 * and two quick actions run against files under the AppDataFolder Root. Each search hit carries an
 * entry, a score, an availability and a state string. The tests pin how these combine, so changes
 * to catalog content or scoring weights show up here as failing counts, ids or scores.
 */
using IxleRen.Models;
using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

/// <summary>On Linux the Windows build reads as 0: Windows11Only entries are what this system cannot run.</summary>
public class SearchTests : AppDataFolder
{
    [Fact]
    public void An_empty_query_lists_the_sections_then_the_tweaks()
    {
        var hits = TweakCatalog.Search("   ");

        // A whitespace-only query counts as empty; 40 ties the test to the current number of
        // sections plus tweaks, so adding or removing one changes it.
        Assert.Equal(40, hits.Count);
        Assert.Equal(TweakCatalog.Sections, hits.Take(TweakCatalog.Sections.Count).Select(h => h.Entry));
        Assert.All(hits.Skip(TweakCatalog.Sections.Count), h => Assert.Equal(TweakKind.Tweak, h.Entry.Kind));
        Assert.Equal("tweak:show-hidden", hits[TweakCatalog.Sections.Count].Entry.Id);
    }

    [Fact]
    public void Every_token_must_match()
    {
        Assert.Contains(TweakCatalog.Search("кэш dns"), h => h.Entry.Id == "act:clear-dns");
        // The third token matches nothing in that entry, so the entry drops out even though the
        // first two tokens still match.
        Assert.DoesNotContain(TweakCatalog.Search("кэш dns шейдеров"), h => h.Entry.Id == "act:clear-dns");
    }

    [Fact]
    public void A_title_prefix_outranks_a_title_word_and_a_keyword()
    {
        var hits = TweakCatalog.Search("контекстное меню");

        Assert.Equal("sec:contextmenu", hits[0].Entry.Id);
        // The exact scores pin the weights: the section whose title starts with the query gets
        // 210, while a tweak matching less directly gets 180.
        Assert.Equal(210, hits[0].Score);
        var byId = hits.ToDictionary(h => h.Entry.Id);
        Assert.Equal(180, byId["tweak:old-context"].Score);

        var dns = TweakCatalog.Search("dns");
        // A quick action matching dns outranks the broader network section.
        Assert.True(dns.Single(h => h.Entry.Id == "act:clear-dns").Score > dns.Single(h => h.Entry.Id == "sec:network").Score);
    }

    [Fact]
    public void What_this_system_cannot_run_sorts_last()
    {
        var hits = TweakCatalog.Search("меню");

        var oldMenu = hits.Single(h => h.Entry.Id == "tweak:old-context");
        Assert.False(oldMenu.Availability.IsAvailable);
        // An unavailable entry goes after every available one, even after hits with a lower score,
        // so availability is ordered before score.
        Assert.Same(oldMenu, hits[^1]);
        Assert.Contains(hits, h => h.Availability.IsAvailable && h.Score < oldMenu.Score);
    }

    [Fact]
    public void The_state_column_reads_the_saved_settings_and_stays_empty_when_unknown()
    {
        var settings = AppSettings.Load();
        settings.DisableNagle = true;
        settings.Save();

        // DisableNagle saved as true gives the first label, and the TCP ack tweak, left unsaved,
        // gives the second.
        Assert.Equal("Включено", TweakCatalog.Search("nagle").Single(h => h.Entry.Id == "tweak:nagle").State);
        Assert.Equal("Выключено", TweakCatalog.Search("tcpackfrequency").Single(h => h.Entry.Id == "tweak:tcpack").State);
        // The registry cannot be read here, so the live HAGS state is unknown.
        Assert.Equal(string.Empty, TweakCatalog.Search("hags").Single(h => h.Entry.Id == "tweak:hags").State);
        // A flag that nothing here writes is unknown too, not off.
        Assert.Equal(string.Empty, TweakCatalog.Search("hidden").Single(h => h.Entry.Id == "tweak:show-hidden").State);
    }
}

public class PresetTests
{
    [Fact]
    public void The_search_finds_each_preset()
    {
        foreach (var preset in PresetCatalog.All)
        {
            // Each preset is reachable by its own title and comes back as a Preset entry carrying
            // that preset's id.
            Assert.Contains(TweakCatalog.Search(preset.Title), h => h.Entry.Kind == TweakKind.Preset && h.Entry.PresetId == preset.Id);
        }
    }

    [Fact]
    public void Steps_this_system_cannot_run_are_skipped()
    {
        static Task Nothing(AppSettings _) => Task.CompletedTask;
        var everywhere = new PresetStep { Label = "a", Apply = Nothing };
        var newBuild = new PresetStep { Label = "b", Apply = Nothing, MinBuild = 22000 };
        var windows11 = new PresetStep { Label = "c", Apply = Nothing, Windows11Only = true };
        var edition = new PresetStep { Label = "d", Apply = Nothing, RequiredEdition = "Professional" };
        var preset = new PresetDefinition { Id = "t", Title = "t", Steps = [everywhere, newBuild, windows11, edition] };

        // An unknown build (0) passes build limits but not Windows11Only or an edition.
        Assert.Equal(new[] { everywhere, newBuild }, PresetCatalog.StepsFor(preset));
        // A preset-level Windows11Only flag makes the whole preset unavailable rather than only
        // filtering its steps.
        Assert.False(PresetCatalog.CheckAvailability(new PresetDefinition { Id = "w", Title = "w", Windows11Only = true }).IsAvailable);
    }
}

public class QuickActionTests : AppDataFolder
{
    /// <summary>
    /// Single throws if the id is missing or duplicated; Run is nullable, so an entry with no
    /// action fails here on a null delegate.
    /// </summary>
    private static Task Run(string id) => TweakCatalog.All.Single(e => e.Id == id).Run!();

    [Fact]
    public async Task Clearing_thumbnails_deletes_explorers_thumbnail_cache_only()
    {
        var explorer = Path.Combine(Root, "Microsoft", "Windows", "Explorer");
        Directory.CreateDirectory(explorer);
        File.WriteAllText(Path.Combine(explorer, "thumbcache_256.db"), "x");
        File.WriteAllText(Path.Combine(explorer, "iconcache_32.db"), "x");

        await Run("act:clear-thumbnails");

        // Only the thumbcache file goes, and the iconcache file beside it stays.
        Assert.Equal(new[] { "iconcache_32.db" }, Directory.GetFiles(explorer).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Clearing_shaders_empties_the_cache_folders_but_keeps_them()
    {
        var d3d = Path.Combine(Root, "D3DSCache", "game");
        var amd = Path.Combine(Root, "AMD", "VkCache");
        Directory.CreateDirectory(d3d);
        Directory.CreateDirectory(amd);
        File.WriteAllText(Path.Combine(d3d, "shader.bin"), "x");
        File.WriteAllText(Path.Combine(amd, "pipeline.bin"), "x");
        File.WriteAllText(Path.Combine(Root, "keep.txt"), "x");

        await Run("act:clear-shaders");

        // The game subfolder is removed with its contents, but D3DSCache itself must remain,
        // because GetFileSystemEntries throws on a missing folder; keep.txt shows that files
        // outside the cache paths are untouched.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Root, "D3DSCache")));
        Assert.Empty(Directory.GetFileSystemEntries(amd));
        Assert.True(File.Exists(Path.Combine(Root, "keep.txt")));
    }

}
