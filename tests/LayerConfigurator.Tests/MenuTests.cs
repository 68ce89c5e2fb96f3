/*
 * Runs the menu plug-in inside a stub host and checks the text the host prints. Run copies the
 * built plug-in into a fresh temporary plugins folder, lets each scenario add mods or data files,
 * writes the save file, and starts Stubs.dll through dotnet. The host's whole standard output
 * comes back as one string. Section, Lines and Joined then cut that string into "== title =="
 * blocks and bare button labels for the assertions. Three shared scenarios are static Lazy values,
 * so each host run happens at most once and its output is reused by every test that reads it; the
 * badge test starts its own run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Each run starts the host in stubs/ as the README does: the built plug-in, the mods of a plugins folder and a
// save file; the tests read what the player would see.
public class MenuTests
{
    /// <summary>
    /// Walks up from the test binary folder to the one holding MenuCleaner.slnx; every example/ and
    /// build/ path is resolved against it.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Folder names under example/plugins. Example copies all of them, and Locked copies only two
    /// so that the absent ones change the menu layout.
    /// </summary>
    static readonly string[] Companions = { "billy.billionnemesis", "plonk.straymode", "atom.ultrastats", "ultrakill.UltraSkins.bobthecorn", "com.github.end-4.titleScreenQuickAccess" };
    /// <summary>
    /// Level numbers used to build the badge test's save, which gets one line per level for each of
    /// difficulties 0 to 3.
    /// </summary>
    static readonly int[] Levels = { 1, 2, 6, 7, 10, 16, 26, 27, 100, 101, 666, 667 };

    // The README's example: every companion mod, the example mod, ranks on, difficulty 0 then 2
    static readonly Lazy<string> Example = new(() => Run(File.ReadAllText(Path.Combine(Root, "example/save.txt")), plugins =>
    {
        // The options are passed through unchanged: "--ignore-unreleased" shows as the ticked
        // toggle in the config menu, and the two "--difficulty" values give the sections "Chapter
        // select (difficulty 0)" and "(difficulty 2)".
        foreach (string mod in Companions.Append("example.mod"))
            CopyFolder(Path.Combine(Root, "example/plugins", mod), Path.Combine(plugins, mod));
    }, "--ignore-unreleased", "--difficulty", "0", "--difficulty", "2"));

    // The plug-in's own lists cut short, another mod's lists and a mod registering its data files by call
    static readonly Lazy<string> Unmatched = new(() => Run(File.ReadAllText(Path.Combine(Root, "example/save.txt")), plugins =>
    {
        // Run has already copied the built plug-in here before calling this lambda, so the writes
        // below replace its own lists.
        string own = Path.Combine(plugins, "LayerConfigurator");
        // There is no HARD category here, so ULTRAKILL MUST DIE has no match and is expected under
        // EXTRA, while BRUTAL comes only from the registered mymod file.
        File.WriteAllText(Path.Combine(own, "difficulties.json"), Categories(("EASY", "\"harmless\", \"lenient\""), ("NORMAL", "\"standard\", \"violent\"")));
        // Only slots 1 and 2 are listed. Slot 3 is left for EXTRA, slot 5 comes from backup.mod
        // and slot 4 from mymod.
        File.WriteAllText(Path.Combine(own, "saveslots.json"), Categories(("SLOTS", "\"slot 1\", \"slot 2\"")));
        Directory.CreateDirectory(Path.Combine(plugins, "backup.mod"));
        // A saveslots.json placed in another mod's folder, expected to show as its own "-- BACKUP
        // --" group.
        File.WriteAllText(Path.Combine(plugins, "backup.mod", "saveslots.json"), Categories(("BACKUP", "\"slot 5\"")));
        // Files prefixed "mymod." go in data/, paired with "--register mymod" among the options
        // below.
        Directory.CreateDirectory(Path.Combine(own, "data"));
        File.WriteAllText(Path.Combine(own, "data", "mymod.difficulties.json"), Categories(("HARD", "\"brutal\"")));
        File.WriteAllText(Path.Combine(own, "data", "mymod.chapters.json"), Categories(("MODES", "\"sandbox\"")));
        File.WriteAllText(Path.Combine(own, "data", "mymod.saveslots.json"), Categories(("MINE", "\"slot 4\"")));
        // required_levels 99 cannot be met by the example save, so the chapter is expected as
        // "[ACT II: SEALED] (locked)".
        File.WriteAllText(Path.Combine(own, "data", "mymod.layers.json"), """
            { "chapters": [ { "name": "ACT II", "name_when_disabled": "ACT II: SEALED", "required_levels": 99, "layers": [ { "name": "LAYER 5: WRATH",
                "missions": [ { "level_number": 20, "leaderboard_level": "5-1" } ], "secret_mission": { "level_number": -1 } } ] } ] }
            """);
    }, "--late-chapter", "CUSTOM MAPS", "--register", "mymod", "--back-to-menu"));

    // Two levels done: the secondary chapters stay hidden; BillionNemesis with one changed layer; no UltraStats;
    // a chapter button added after the menu was sorted
    static readonly Lazy<string> Locked = new(() => Run("2 1 P\n2 2 P\n", plugins =>
    {
        // UltraStats and Title Screen Quick Access are left out; the main menu test expects other
        // button offsets because of it.
        foreach (string mod in new[] { "plonk.straymode", "ultrakill.UltraSkins.bobthecorn" })
            CopyFolder(Path.Combine(Root, "example/plugins", mod), Path.Combine(plugins, mod));
        // This BillionNemesis folder holds only this file. Only PRELUDE is listed in it, so only
        // PRELUDE gets a NEMESIS copy here.
        Directory.CreateDirectory(Path.Combine(plugins, "billy.billionnemesis"));
        File.WriteAllText(Path.Combine(plugins, "billy.billionnemesis", "changed_layers.txt"), "LAYER 0: PRELUDE\n");
        Directory.CreateDirectory(Path.Combine(plugins, "modes.mod"));
        // The MODES title is expected to vanish, and THE CYBER GRIND is expected under SECONDARY.
        File.WriteAllText(Path.Combine(plugins, "modes.mod", "chapters.json"), Categories(("MODES", "\"the cyber grind\"")));
    }, "--late-chapter", "MY MAPS"));

    [Fact]
    public void PluginStartsNotesCompanionsAndRegistersItsOwnFilesFirst()
    {
        string output = Example.Value;
        Assert.Contains("The goop is in the bag.", output);
        Assert.Contains("BILLION NEMESIS is ACTIVE", output);
        Assert.Contains("TITLE SCREEN QUICK ACCESS is ACTIVE", output);
        Assert.Contains("Loaded [layers.json] (example.mod)", output);
        // The plug-in's own file is logged with nothing after the name, while example.mod's file
        // carries "(example.mod)".
        Assert.Contains("Loaded [chapters.json]" + Environment.NewLine, output);
        // the example mod is listed before the plug-in, yet the plug-in's categories come first
        string chapters = Section(output, "Chapter select (difficulty 2)");
        // example.mod is copied after the plug-in but its MODES must still follow PRIMARY.
        Assert.True(chapters.IndexOf("PRIMARY") < chapters.IndexOf("MODES"));
    }

    [Fact]
    public void ConfigMenuHasIconToggleAndOpensTheConfigFolder()
    {
        string config = Section(Example.Value, "Config menu");
        Assert.Contains("Modder's Menu Cleaner (icon 64x64)", config);
        Assert.Contains("[x] Ignore RANKS from Unreleased Levels", config);
        Assert.Contains("<Send FEEDBACK / REPORT BUG (discord)>", config);
        Assert.Contains("OpenURL: ", config);
        // The section's last text is the folder handed to OpenURL. Path.Combine makes the expected
        // separator match the platform.
        Assert.EndsWith(Path.Combine("plugins", "LayerConfigurator"), config);
    }

    [Fact]
    public void MainMenuManagerRedoesEachMenuOnce()
    {
        // Across the whole Example run, with its two difficulty passes, each "Loaded ... in" line
        // must appear exactly once.
        foreach (string menu in new[] { "Difficulties", "Chapters", "Layers", "Saves" })
            Assert.Single(Lines(Example.Value).Where(l => l.Contains($"Loaded {menu} in")));
    }

    [Fact]
    public void DifficultiesAreGroupedAndScrolledBackToTop()
    {
        // The second Difficulty select block. After trimming and dropping blank lines, index 2 is
        // the scroll line and the buttons start at index 3.
        string[] reopened = Lines(Section(Example.Value, "Difficulty select", 2));
        Assert.Equal("(scroll (0, 1))", reopened[2]);
        Assert.Equal("EASY\n[HARMLESS]\n[LENIENT]\nNORMAL\n[STANDARD]\n[VIOLENT]\nHARD\n[BRUTAL]\n[ULTRAKILL MUST DIE] (locked)", Joined(string.Join("\n", reopened.Skip(3))));

        string unmatched = Section(Unmatched.Value, "Difficulty select");
        Assert.Contains("EXTRA\n[ULTRAKILL MUST DIE] (locked)", Joined(unmatched));
    }

    [Fact]
    public void ChaptersAreGroupedUnmatchedUnderOtherAndResortedWhenOneIsAdded()
    {
        // Unmatched chapters such as SANDBOX fall under OTHER, after the named titles.
        Assert.Contains("PRIMARY\n[PRELUDE]\n[<color=#ff00af>[NEMESIS]</color> PRELUDE]\n[ACT I]\n[ACT II]\n[ACT III]\nSECONDARY\n[PRIME]\nMODES\n[THE CYBER GRIND]\nOTHER\n[SANDBOX]",
            Joined(Section(Example.Value, "Chapter select (difficulty 2)")));
        // a chapter button added after the menu was sorted
        Assert.Contains("OTHER\n[THE CYBER GRIND]\n[CUSTOM MAPS]", Joined(Section(Unmatched.Value, "Chapter select (difficulty 2)")));
    }

    [Fact]
    public void TitleWhoseChaptersAreAllHiddenDisappearsAndHandsOnSecondary()
    {
        string chapters = Joined(Section(Locked.Value, "Chapter select (difficulty 2)"));
        // the title that took SECONDARY's name keeps its chapters when the late button re-sorts the menu
        Assert.Contains("[ACT III: LOCKED] (locked)\nSECONDARY\n[THE CYBER GRIND]\nOTHER\n[SANDBOX]\n[MY MAPS]", chapters);
        Assert.DoesNotContain("MODES", chapters);
    }

    [Fact]
    public void SaveSlotsAreGroupedWithTitlesUnmatchedUnderExtra()
    {
        // With the built lists every slot fits SLOTS, so no EXTRA group appears.
        Assert.Contains("-- SLOTS --\nSLOT 1\nSLOT 2\nSLOT 3\nSLOT 4\nSLOT 5", Joined(Section(Example.Value, "Save slots")));
        string unmatched = Joined(Section(Unmatched.Value, "Save slots"));
        Assert.Contains("-- SLOTS --\nSLOT 1\nSLOT 2", unmatched);
        Assert.Contains("-- BACKUP --\nSLOT 5", unmatched);
        Assert.Contains("-- EXTRA --\nSLOT 3", unmatched);
        // back from a level, the new menu's slots are sorted as the first menu's were
        string again = Joined(Section(Unmatched.Value, "Save slots", 2));
        // Only the text from the first "-- " group marker onward is compared, so lines before the
        // groups may differ between the two menus.
        Assert.Equal(unmatched[unmatched.IndexOf("-- ")..], again[again.IndexOf("-- ")..]);
    }

    [Fact]
    public void CustomChapterFromLayersJsonOpensItsGeneratedMenu()
    {
        string chapter = Section(Example.Value, "Chapter ACT III");
        // Lines starting with "(" or "layer" are dropped, leaving titles and buttons, and finally
        // the scene load that follows.
        Assert.Equal(new[]
        {
            "LAYER 7: VIOLENCE", "[7-1: GARDEN OF FORKING PATHS] level 26 icon 64x36 rank \"P\" leaderboard 7-1",
            "[7-2: LIGHT UP THE NIGHT] level 27 icon 64x36 rank \"P\" leaderboard 7-2", "[SECRET MISSION 7]",
            "PRIME SANCTUMS", "[P-1: SOUL SURVIVOR (REMIX)] level 100 icon P-1 thumbnail rank \"S\" leaderboard P-1",
            "[P-2: WAIT OF THE WORLD] level 100 icon P-2 thumbnail rank \"A\" leaderboard P-2", "[Game] Loading scene: Level 7-1",
        }, Lines(chapter).Where(l => !l.StartsWith("(") && !l.StartsWith("layer")));
        // a level with no thumbnail that is none of the game's own panels
        Assert.Contains("Loaded Layers in", Unmatched.Value);
    }

    [Fact]
    public void RegisteredDataFilesOfAnotherModLoad()
    {
        string output = Unmatched.Value;
        Assert.Contains("HARD\n[BRUTAL]", Joined(Section(output, "Difficulty select")));
        Assert.Contains("MODES\n[SANDBOX]", Joined(Section(output, "Chapter select (difficulty 2)")));
        Assert.Contains("[ACT II: SEALED] (locked)", output);
        Assert.Contains("-- MINE --\nSLOT 4", Joined(Section(output, "Save slots")));
    }

    [Fact]
    public void GameAsksForMissionNamesAndGetsThoseOfLayersJson()
    {
        string prime = Section(Example.Value, "Chapter PRIME");
        Assert.Contains("[P-1: SOUL SURVIVOR (REMIX)] level 100", prime);
        Assert.Contains("[P-2: WAIT OF THE WORLD] level 100", prime);
    }

    [Fact]
    public void CustomLayersTakeTheirOwnColoursByRank()
    {
        // The same layer 100 is expected in two colours, depending on which chapter's menu is
        // open.
        Assert.Contains("layer 7 colour RGBA(1, 0.3, 0, 1)", Section(Example.Value, "Chapter ACT III"));
        Assert.Contains("layer 100 colour RGBA(0.2, 0.2, 0.6, 0.35)", Section(Example.Value, "Chapter ACT III"));
        Assert.Contains("layer 100 colour RGBA(0, 0, 0, 0.35)", Section(Example.Value, "Chapter PRIME"));
    }

    [Fact]
    public void DifficultyBadgesShowTheRankOverAllChapters()
    {
        // HARMLESS gold P, LENIENT P, STANDARD A, VIOLENT D, BRUTAL incomplete
        string save = string.Concat(Levels.Select(l => $"0 {l} P c\n1 {l} P\n2 {l} A\n3 {l} D\n")) + "4 1 S\n";
        // A separate run with only example.mod, so the save above stays free of the companions'
        // effects.
        string badges = Section(Run(save, plugins => CopyFolder(Path.Combine(Root, "example/plugins/example.mod"), Path.Combine(plugins, "example.mod")),
            "--ignore-unreleased"), "Difficulty select");
        Assert.Contains("[HARMLESS] rank \"<color=#FFFFFF>P</color>\" panel Rank Box P RGBA(1, 0.686, 0, 1) button Button P RGBA(1, 0.686, 0, 1)", badges);
        Assert.Contains("[LENIENT] rank \"<color=#FFFFFF>P</color>\" panel Rank Box P RGBA(1, 0.686, 0, 1) button Button RGBA(1, 1, 1, 1)", badges);
        Assert.Contains("[STANDARD] rank \"<color=#FF6A00>A</color>\" panel Rank Box RGBA", badges);
        Assert.Contains("[VIOLENT] rank \"<color=#0094FF>D</color>\"", badges);
        Assert.Contains("[BRUTAL] rank \"\"", badges);
        Assert.Contains("[ULTRAKILL MUST DIE] (locked) rank \"\"", badges);
        // Checked against Example, whose run also has the toggle on.
        Assert.Matches(@"Loaded ULTRAKILL MUST DIE \[difficulty: 5\] in \d+ms \(Unreleased\)", Example.Value);
        // the toggle off: no badges
        Assert.DoesNotContain("<color=", Section(Locked.Value, "Difficulty select"));
    }

    [Fact]
    public void ChapterKeepsItsSpritesUnlessEveryLayerIsPerfect()
    {
        // At difficulty 0 both sprites are P. At difficulty 2 only the rank box is, because the
        // button keeps its sprite unless every layer is perfect.
        Assert.Contains("[PRELUDE] rank \"P\" RGBA(1, 1, 1, 1) sprites Button P / Rank Box P", Section(Example.Value, "Chapter select (difficulty 0)"));
        string standard = Section(Example.Value, "Chapter select (difficulty 2)");
        Assert.Contains("[PRELUDE] rank \"P\" RGBA(1, 1, 1, 1) sprites Button / Rank Box P", standard);
        Assert.Contains("[ACT I] rank \"B\" RGBA(1, 1, 1, 1) sprites Button / Rank Box", standard);
    }

    [Fact]
    public void BillionNemesisCopiesChaptersAndSwitchesNemesisMode()
    {
        string chapters = Section(Example.Value, "Chapter select (difficulty 2)");
        Assert.Contains("[NEMESIS]</color> ACT I]", chapters);
        Assert.DoesNotContain("[NEMESIS]</color> ACT II]", chapters);
        Assert.DoesNotContain("(NEMESIS)", chapters);
        Assert.DoesNotContain("RGBA(1, 0, 0.686, 1)", chapters);

        string locked = Locked.Value;
        Assert.DoesNotContain("[NEMESIS]</color> ACT I]", locked);
        // The opening line of each chapter section gives the mode the button switched to.
        Assert.StartsWith("(nemesis mode off)", Section(locked, "Chapter PRELUDE"));
        Assert.StartsWith("(nemesis mode on)", Section(locked, "Chapter <color=#ff00af>[NEMESIS]</color> PRELUDE"));
    }

    [Fact]
    public void StraymodeAndUltraskinsButtonsAreMoved()
    {
        string example = Section(Example.Value, "Main menu"), locked = Section(Locked.Value, "Main menu");
        // These offsets hold only with every companion present, which Example guarantees.
        Assert.Contains("STRAYMODE Collapsed: offsetMin (-200, 132.92) offsetMax (0, 172.92)", example);
        Assert.Contains("ultraskinsmenubutton(Clone): offsetMin (452, -315) offsetMax (522, -245) pivot (0, 1) scale (1, 1, 1) image scale (1.5, 1.5, 1)", example);
        // without UltraStats the STRAYMODE button stays; without Title Screen Quick Access ULTRASKINS sits further left
        Assert.Contains("STRAYMODE Collapsed: offsetMin (-200, -40)", locked);
        Assert.Contains("ultraskinsmenubutton(Clone): offsetMin (376, -315) offsetMax (446, -245)", locked);
    }

    static string Run(string save, Action<string> addMods, params string[] options)
    {
        // The temporary folder has a "menu-cleaner" prefix and is left in place after the run.
        string dir = Directory.CreateTempSubdirectory("menu-cleaner").FullName, plugins = Path.Combine(dir, "plugins");
        // The built plug-in is copied before addMods, so scenarios can overwrite or add to its
        // files.
        CopyFolder(Path.Combine(Root, "build/plugins/LayerConfigurator"), Path.Combine(plugins, "LayerConfigurator"));
        addMods(plugins);
        File.WriteAllText(Path.Combine(dir, "save.txt"), save);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // Stubs.dll is loaded from the test output folder, followed by the save path, the plugins
        // folder and then the options in order.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Stubs.dll"), Path.Combine(dir, "save.txt"), plugins }.Concat(options))
            start.ArgumentList.Add(arg);
        using Process host = Process.Start(start);
        // The output is read to the end before WaitForExit, so a full pipe cannot leave the host
        // blocked while the test waits.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // On a non-zero exit the captured output becomes the failure message.
        Assert.True(host.ExitCode == 0, output);
        Assert.DoesNotContain("[Exception]", output);
        return output;
    }

    static string Categories(params (string name, string entries)[] categories)
        => "{ \"categories\": [" + string.Join(",", categories.Select(c => $"{{ \"name\": \"{c.name}\", \"entries\": [{c.entries}] }}")) + "] }";

    // the lines after the nth "== title ==", up to the next section
    static string Section(string output, string title, int nth = 1)
    {
        // parts[nth] is the text after the nth header. It is then cut at the next line that starts
        // with "== ".
        string[] parts = output.Split($"== {title} ==");
        Assert.True(parts.Length > nth, $"no section {title}");
        return parts[nth].Split("\n== ")[0].Trim();
    }

    /// <summary>
    /// Splits only on '\n', but Trim also removes '\r', so CRLF output reads the same.
    /// </summary>
    static string[] Lines(string text) => text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

    // the lines without indentation, buttons by their labels only
    static string Joined(string section) => string.Join("\n", Lines(section).Select(l => l.Split(" rank \"")[0]));

    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Subfolders are recreated through each file's relative path, and existing files are
        // overwritten. Folders with no files are not copied.
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Each call moves one directory up until the marker file is found.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "MenuCleaner.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir));
}
