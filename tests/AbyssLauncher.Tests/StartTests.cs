/*
 * Exercises the launcher's start-up paths end to end: building the main form and switching its
 * pages, creating the default instance on first run, deriving instance ids from names, and
 * round-tripping settings through their JSON file. The form test runs inside Support.OnUi, so the
 * form lives on the shared STA thread. The other tests work directly on the real instance and
 * settings folders, which is safe only because Support's assembly attribute turns off parallel
 * test runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace AbyssLauncher.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainFormBuildsItsPagesAndSwitchesBetweenThem()
        {
            Support.OnUi(delegate
            {
                // Instances are loaded before the form is built because the NotEmpty checks on
                // InstanceRow and InstanceTile below need at least one instance.
                Instances.Load();
                MainForm form = new MainForm(AppSettings.Load());
                form.Show();
                // Pumps messages until the form reports Home as its current page, giving up after
                // Support.Pump's default of 30 seconds.
                Support.Pump(() => form.Current == form.Home);
                Assert.Equal("Home", form.Title.PageTitle);
                Assert.NotEmpty(Support.All<Hero>(form.Home));
                Assert.NotEmpty(Support.All<InstanceRow>(form.Home));
                Assert.NotEmpty(Support.All<InstanceTile>(form.Home));

                form.ShowPage(form.Discover);
                Assert.Equal("Discover content", form.Title.PageTitle);
                Assert.True(form.Discover.Visible && !form.Home.Visible);
                // The rail marker's screen rectangle is captured here so that a later check can
                // confirm that switching pages moves it.
                Rectangle marker = form.ActiveRailScreenRect;
                form.ShowPage(form.SettingsView);
                Assert.Equal("Settings", form.Title.PageTitle);
                Assert.NotEqual(marker, form.ActiveRailScreenRect);
                form.ShowPage(form.Home);
                Assert.True(form.Home.Visible && !form.SettingsView.Visible);
                form.Close();
            });
        }

        [Fact]
        public void FirstRunCreatesTheDefaultInstance()
        {
            Directory.CreateDirectory(Paths.Instances);
            // Removes every instance folder so that the following Load behaves as a first run.
            foreach (string dir in Directory.GetDirectories(Paths.Instances)) Directory.Delete(dir, true);
            Instances.Load();
            Instance only = Assert.Single(Instances.All);
            Assert.Equal("abyss-1-21-11", only.Id);
            Assert.Equal("Abyss 1.21.11", only.Name);
            Assert.True(only.HasAbyss);
            Assert.True(File.Exists(Path.Combine(Paths.Instances, "abyss-1-21-11", "instance.json")));
            // Loading a second time must not add another default instance.
            Instances.Load();
            Assert.Single(Instances.All);
        }

        [Fact]
        public void InstanceIdsAreSlugsMadeUnique()
        {
            // The random hex part keeps the name unique across runs, and the trailing "!" checks
            // that punctuation is dropped: "Id Test 1a2b!" is expected to become "id-test-1a2b".
            string a = "Id Test " + Guid.NewGuid().ToString("N").Substring(0, 4) + "!";
            Instance first = Instances.Create(a, "1.21.11", "vanilla");
            Instance second = Instances.Create(a, "1.21.11", "vanilla");
            Assert.Equal(a.ToLowerInvariant().Replace(" ", "-").TrimEnd('!'), first.Id);
            Assert.Equal(first.Id + "-2", second.Id);
            // A name with no usable characters is expected to fall back to an id that starts with
            // "instance".
            Assert.StartsWith("instance", Instances.Create("!!!", "1.21.11", "vanilla").Id);
            // Reading from disk checks that the loader was saved and not just kept in memory.
            Assert.Equal("vanilla", Instance.Load(second.Dir).Loader);
        }

        [Fact]
        public void SettingsSurviveASaveAndKeepKeysTheyDoNotKnow()
        {
            string file = Path.Combine(Paths.Root, "launcher-settings.json");
            Directory.CreateDirectory(Paths.Root);
            // Writes two out-of-range values and one key that the settings class does not define.
            File.WriteAllText(file, "{\"ramMb\": -5, \"effectsFps\": 10, \"futureKey\": \"kept\"}");
            AppSettings s = AppSettings.Load();
            // The test expects -5 to load as 4096 and 10 to load as 120.
            Assert.Equal(4096, s.RamMb);
            Assert.Equal(120, s.EffectsFps);

            s.Username = "Alex"; s.Java = "/opt/jdk/bin/java"; s.RamMb = 8192; s.Effects = false; s.EffectsFps = 60;
            s.Accounts.Add(new Account { Id = "abc", Name = "Steve" });
            s.ActiveAccount = "abc";
            s.Save();
            AppSettings back = AppSettings.Load();
            Assert.Equal("Alex", back.Username);
            Assert.Equal("/opt/jdk/bin/java", back.Java);
            Assert.Equal(8192, back.RamMb);
            Assert.False(back.Effects);
            Assert.Equal(60, back.EffectsFps);
            // PlayerName is expected to come from the active account's Name, not from Username.
            Assert.Equal("Steve", back.PlayerName);
            // The unknown key must survive a Save that rewrites the file.
            Assert.Contains("futureKey", File.ReadAllText(file));
            File.Delete(file);
        }
    }
}
