/*
 * Checks game starts against the local server, along with the helpers that build the Java command
 * line. Start wraps Launcher.Start with an empty callback and waits for the Process.
 * Support.GameLog then reads what the started game wrote, so the launch tests make their
 * assertions on that text. The helper tests give Launcher.Allowed rule lists built by Rule, and
 * give CommandLine, Fill, OfflineUuid and Quote literal inputs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AbyssLauncher.Tests
{
    public class LaunchTests
    {
        public LaunchTests() { Support.Server(); }

        static Process Start(Instance inst, AppSettings settings)
        {
            return Support.Wait(() => Launcher.Start(inst, settings, delegate { }));
        }

        [Fact]
        public void AFabricInstanceStartsTheGameWithTheCommandLineFromTheJson()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.BundledClient));
            // The client jar is copied to the bundled location; the log's mods line shows that the
            // launch puts it into the instance's mods folder.
            File.Copy(Path.Combine(Support.Repo, "stubs", "build", "abyss-launcher.jar"), Paths.BundledClient, true);
            Instance inst = Support.NewInstance("1.21.11", "fabric");
            string log = Support.GameLog(inst, Start(inst, new AppSettings { Username = "Tester" }));
            Assert.Contains("main class: net.fabricmc.loader.impl.launch.knot.KnotClient", log);
            Assert.Contains("player: Tester", log);
            Assert.Contains("uuid: " + Launcher.OfflineUuid("Tester"), log);
            Assert.Contains("user type: legacy", log);
            Assert.Contains("version: 1.21.11", log);
            Assert.Contains("game folder: " + inst.GameDir, log);
            Assert.Contains("asset index: 29 (present)", log);
            Assert.Contains("mods: abyss-launcher.jar", log);
            // No demo flag may reach the game's command line.
            Assert.DoesNotContain("--demo", log);
        }

        [Fact]
        public void AFileWithTheRightSha1IsKeptAndAWrongOneFetchedAgain()
        {
            Instance inst = Support.NewInstance("1.12.2", "vanilla");
            // The first start downloads the client jar and libraries, so both exist before they
            // are tampered with.
            Support.GameLog(inst, Start(inst, new AppSettings()));
            string client = Path.Combine(Paths.Versions, "1.12.2", "1.12.2.jar");
            string library = Directory.GetFiles(Paths.Libraries, "logging-*.jar", SearchOption.AllDirectories).Single();
            string good = Net.Sha1(library);
            // Overwrites one library so its SHA-1 no longer matches, and saves the client jar's
            // write time to show later that it was not fetched again.
            File.WriteAllText(library, "broken");
            DateTime kept = File.GetLastWriteTimeUtc(client);
            // Deleting the log means the log read after the second start holds that run's output.
            File.Delete(Path.Combine(inst.GameDir, "logs", "latest.log"));

            string log = Support.GameLog(inst, Start(inst, new AppSettings()));
            Assert.Equal(good, Net.Sha1(library));
            Assert.Equal(kept, File.GetLastWriteTimeUtc(client));
            Assert.Contains("version: 1.12.2", log);
        }

        /// <summary>
        /// Builds a one-rule list with the given action and, only when os is not null, a condition
        /// on the OS name.
        /// </summary>
        static object[] Rule(string action, string os)
        {
            Dictionary<string, object> r = new Dictionary<string, object> { { "action", action } };
            if (os != null) r["os"] = new Dictionary<string, object> { { "name", os } };
            return new object[] { r };
        }

        [Fact]
        public void LibraryRulesLetTheLastMatchingRuleDecide()
        {
            string here = Environment.OSVersion.Platform == PlatformID.Win32NT ? "windows" : "linux";
            // No rules means allowed; a rule for another OS does not match, and with no matching
            // allow the library is left out.
            Assert.True(Launcher.Allowed(new object[0]));
            Assert.True(Launcher.Allowed(Rule("allow", here)));
            Assert.False(Launcher.Allowed(Rule("allow", "osx")));
            // Both rules match here, and the later disallow wins, giving false; with disallow for
            // osx the second rule does not match, so the allow stands.
            Assert.False(Launcher.Allowed(Rule("allow", null).Concat(Rule("disallow", here)).ToArray()));
            Assert.True(Launcher.Allowed(Rule("allow", null).Concat(Rule("disallow", "osx")).ToArray()));
            Dictionary<string, object> feature = new Dictionary<string, object> { { "action", "allow" }, { "features", new Dictionary<string, object> { { "is_demo_user", true } } } };
            // A rule that needs the is_demo_user feature does not match, so nothing allows the
            // library.
            Assert.False(Launcher.Allowed(new object[] { feature }));
        }

        [Fact]
        public void PlaceholdersQuotingTheOfflineUuidAndTheOlderArgumentString()
        {
            Dictionary<string, object> old = new Dictionary<string, object> {
                { "mainClass", "net.minecraft.client.main.Main" }, { "minecraftArguments", "--username ${auth_player_name}  --demoless" } };
            // Older JSON with only minecraftArguments gets default JVM arguments, with 1024
            // becoming -Xmx1024M, then the main class, then the argument string split on spaces,
            // with the empty piece from the double space dropped.
            Assert.Equal(new[] { "-Xmx1024M", "-Djava.library.path=${natives_directory}", "-cp", "${classpath}",
                "net.minecraft.client.main.Main", "--username", "${auth_player_name}", "--demoless" }, Launcher.CommandLine(old, null, 1024));

            Dictionary<string, string> vars = new Dictionary<string, string> { { "auth_player_name", "Alex" }, { "classpath", "a.jar:b.jar" } };
            // Known variables are replaced, and an unknown placeholder is left as written.
            Assert.Equal("-cp=a.jar:b.jar name=Alex ${unknown}", Launcher.Fill("-cp=${classpath} name=${auth_player_name} ${unknown}", vars));
            // The value Java's UUID.nameUUIDFromBytes gives for "OfflinePlayer:Player".
            Assert.Equal("a01e3843-e521-3998-958a-f459800e4d11", Launcher.OfflineUuid("Player"));
            // Values with spaces and empty values get quotes; in the last case a "b\" becomes "a
            // \"b\\\"": each quote gets a backslash, and a backslash in front of a quote is
            // doubled.
            Assert.Equal("\"-DFabricMcEmu= net.Main \"", Launcher.Quote("-DFabricMcEmu= net.Main "));
            Assert.Equal("\"\"", Launcher.Quote(""));
            Assert.Equal("\"a \\\"b\\\\\\\"\"", Launcher.Quote("a \"b\\\""));
        }

        [Fact]
        public void PlayWithAJavaThatIsNotThereIsARedToastAndNothingRuns()
        {
            Support.OnUi(delegate
            {
                AppSettings settings = AppSettings.Load();
                settings.Java = "/nowhere/bin/java";
                MainForm form = new MainForm(settings);
                form.Show();
                Instance inst = Support.NewInstance("1.21.10", "vanilla");
                form.Play(inst);
                // A missing Java shows a visible toast naming the path, and no process is added to
                // Running.
                Support.Pump(() => Support.All<ToastPopup>(form).Any(t => t.Visible));
                Assert.Contains("/nowhere/bin/java", Support.All<ToastPopup>(form).Single(t => t.Visible).Text);
                Assert.Empty(form.Running);
                Assert.False(form.IsRunning(inst));
                form.Close();
            });
        }
    }
}
