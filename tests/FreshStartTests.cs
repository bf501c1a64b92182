/*
 * The cases that need a fresh start, each in a process of its own: the example run on a prepared
 * config folder (old settings, old page order, malformed saved menus, and the start after that),
 * and the example run from a copy of its folder without BrigadeModMenu.dll.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Each test starts the example as a separate dotnet process, so the static state that the "loaded"
/// fixture builds in this process never reaches these runs.
/// </summary>
public class FreshStartTests
{
    /// <summary>
    /// Maps this test assembly's output folder to the example's by swapping the tests/bin segment
    /// for example/bin. For example, .../tests/bin/X/ becomes .../example/bin/X/. If the segment is
    /// not found, the path is left as it is.
    /// </summary>
    private static readonly string ExampleFolder = AppContext.BaseDirectory.Replace(
        $"{Path.DirectorySeparatorChar}tests{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}",
        $"{Path.DirectorySeparatorChar}example{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}");
    /// <summary>
    /// Expected config lines are checked with NL on both sides, so a match pins a whole line and
    /// not the start of a longer value.
    /// </summary>
    private static readonly string NL = Environment.NewLine;

    /// <summary>
    /// Each call makes a new folder under the temp path, named with a GUID, so no two runs share a
    /// config.
    /// </summary>
    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bsm-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Starts example.dll with the config folder as its only argument and returns what it wrote to
    /// standard output. The test fails if the process runs past two minutes or exits nonzero, and
    /// both streams then go into the failure message.
    /// </summary>
    private static string Run(string configFolder, string exampleFolder)
    {
        // When DOTNET_HOST_PATH is set, it names the dotnet executable to start; otherwise
        // "dotnet" is found on the search path.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = exampleFolder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(exampleFolder, "example.dll"));
        start.ArgumentList.Add(configFolder);
        using var process = Process.Start(start);
        // Standard error is read in the background while standard output is read to the end, so
        // neither pipe can fill up and block the child.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000));
        Assert.True(process.ExitCode == 0, output + errors.Result);
        return output;
    }

    [Fact]
    public void OldSettingsAndOrderCarryOverOnceAndSavedMenusReadBack()
    {
        var folder = NewFolder();
        var path = Path.Combine(folder, "SpellBrigade.BetterStatsMenu.cfg");
        // Writes a config in the old layout: order keys for two pages, PartyPage = false, an
        // ExtraMenus value with malformed entries, and a [StatSoftCaps] section whose Enabled =
        // false and RedTint = 0.3 the first run must carry over.
        File.WriteAllText(path, string.Join(NL, "[BetterStatsMenu]", "OrderScrolls = 1", "OrderYourStats = 2", "PartyPage = false",
            "ExtraMenus = 1|Low|Stats1+;x|Bad|Stats1+;3|Short;5|A%7CB%3BC|Spells2+,Nope+,Spells2-,S", "",
            "[StatSoftCaps]", "Enabled = false", "RedTint = 0.3", ""));

        var first = Run(folder, ExampleFolder);
        var config = File.ReadAllText(path);
        Assert.Contains("moved the Stat Soft Caps settings over", first);
        Assert.Contains(NL + "SoftCaps = false" + NL, config);
        Assert.Contains(NL + "RedTint = 0.3" + NL, config);
        Assert.Contains(NL + "MigratedFromStatSoftCaps = true" + NL, config);
        // The old orders 1 and 2 put Scrolls and YourStats first, and PartyPage = false comes
        // through as Party- in the new page list.
        Assert.Contains(NL + "MainMenuPages = Scrolls+,YourStats+,SpellStats+,Party-,Stats1-,", config);
        // Of the four saved menus, only id 5 is kept. Its name keeps %7C and %3B as written here,
        // and the second run shows them as | and ;. The unknown page Nope, the repeated Spells2
        // and the bare S are dropped, and every page it did not list is appended switched off.
        Assert.Contains(NL + "ExtraMenus = 5|A%7CB%3BC|Spells2+,YourStats-,SpellStats-,Scrolls-,Party-,Stats1-,Spells1-,Scrolls1-,Stats2-,Scrolls2-,Stats3-,Spells3-,Scrolls3-" + NL, config);
        Assert.Contains("   <icon_stat_power> Power 38" + NL, first);
        Assert.DoesNotContain("-- Party Stats --", first);

        // Turns the old section's Enabled back on. MigratedFromStatSoftCaps = true is now in the
        // file, so the second run must neither repeat the move message nor take the new value.
        File.WriteAllText(path, config.Replace("Enabled = false", "Enabled = true"));
        var second = Run(folder, ExampleFolder);
        Assert.DoesNotContain("moved the Stat Soft Caps settings over", second);
        Assert.Contains(NL + "SoftCaps = false" + NL, File.ReadAllText(path));
        Assert.Contains("Show Soft Caps: false", second);
        Assert.Contains("1. [x] Scrolls" + NL + "2. [x] Your Stats", second);
        Assert.Contains("== A|B;C ==" + NL + "Name: [A|B;C]", second);
    }

    [Fact]
    public void RunsWithoutTheMenuMod()
    {
        // Copies every file of the example's folder except BrigadeModMenu.dll and
        // example.deps.json, so the example starts with the menu mod absent.
        var folder = NewFolder();
        foreach (var file in Directory.GetFiles(ExampleFolder))
            if (Path.GetFileName(file) is not ("BrigadeModMenu.dll" or "example.deps.json"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));

        // A second new, empty folder serves as the config folder.
        var output = Run(NewFolder(), folder);
        Assert.Contains("] ready", output);
        Assert.Contains("   <icon_stat_damage> DPS 611" + NL, output);
        Assert.Contains("-- Spell Stats 2/2 --", output);
        Assert.Contains("   Split Shot 2x <icon_augment>" + NL, output);
        Assert.Contains("-- Scrolls --", output);
        Assert.Contains("-- Party Stats --", output);
        // Without the menu mod, all pages and the Tab overlay still work, and no text mentions a
        // settings page.
        Assert.Contains("== holding Tab ==" + NL + "(the overlay is closed)", output);
        Assert.DoesNotContain("settings page", output);
    }
}
