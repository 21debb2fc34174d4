/*
 * Drives the instance page and the new-instance and confirm dialogs on the UI thread through
 * Support.OnUi, and checks that what the page shows and does matches the files in the instance's
 * game folder. Stocked builds a Fabric instance with one Modrinth install and some files placed by
 * hand. Open shows that instance and pumps the message loop until the Lumen Lights row appears,
 * because rows are named only after the page is shown. Rows and Row find content rows by file
 * name. Each dialog test registers its answer with Support.WhenOpen before the click that opens
 * the dialog, and checks the outcome right after that click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AbyssLauncher.Tests
{
    public class InstancePageTests
    {
        public InstancePageTests() { Support.Server(); }

        /// <summary>A Fabric 1.21.11 instance with Lumen Lights (and Lumen Core) from Modrinth,
        /// a jar copied in by hand, a disabled resource pack and the Abyss client.</summary>
        static Instance Stocked()
        {
            Instance inst = Support.NewInstance("1.21.11", "fabric");
            string lights = Support.Wait(() => Modrinth.Search("lumen lights", "mod", "1.21.11", true, "relevance", 0)).Key[0].Id;
            // Installing Lumen Lights also brings Lumen Core, giving two rows whose names come
            // from Modrinth.
            Support.Wait(() => Modrinth.Install(lights, inst, "mod", null, new HashSet<string>()));
            File.WriteAllText(Path.Combine(inst.ModsDir, "handmade.jar"), "by hand");
            // A file with this name appears as the built-in client row, which has no controls.
            File.WriteAllText(Path.Combine(inst.ModsDir, "abyss-launcher.jar"), "client");
            Directory.CreateDirectory(Path.Combine(inst.GameDir, "resourcepacks"));
            // The .disabled suffix marks a turned-off pack, and the page lists it under its full
            // file name.
            File.WriteAllText(Path.Combine(inst.GameDir, "resourcepacks", "pack.zip.disabled"), "pack");
            return inst;
        }

        static List<ContentRow> Rows(MainForm form) { return Support.All<ContentRow>(form.InstanceView); }

        static ContentRow Row(MainForm form, string file) { return Rows(form).First(r => r.FileName == file); }

        static MainForm Open(Instance inst)
        {
            MainForm form = new MainForm(AppSettings.Load());
            form.Show();
            form.ShowInstance(inst);
            // Waits for the first row that Modrinth names, because names arrive after the page is
            // shown.
            Support.Pump(() => Rows(form).Any(r => r.DisplayName == "Lumen Lights"));
            return form;
        }

        [Fact]
        public void ThePageListsTheContentAndNamesWhatModrinthKnows()
        {
            Support.OnUi(delegate
            {
                MainForm form = Open(Stocked());
                // The list covers both the mods and resourcepacks folders, enabled or disabled.
                Assert.Equal(new[] { "abyss-launcher.jar", "handmade.jar", "lumen-core-1.1.0.jar", "lumen-lights-1.1.0.jar", "pack.zip.disabled" },
                    Rows(form).Select(r => r.FileName).OrderBy(f => f));
                // Lumen Core's name may arrive later than Lumen Lights', so the test pumps again
                // for it.
                Support.Pump(() => Row(form, "lumen-core-1.1.0.jar").DisplayName == "Lumen Core");
                // A file Modrinth does not know is shown under its file name without the
                // extension.
                Assert.Equal("handmade", Row(form, "handmade.jar").DisplayName);
                Assert.Equal("resourcepack", Row(form, "pack.zip.disabled").Kind);
                ContentRow client = Row(form, "abyss-launcher.jar");
                Assert.True(client.BuiltIn);
                Assert.Empty(Support.All<Toggle>(client));
                Assert.Empty(Support.All<IconBtn>(client));
                form.Close();
            });
        }

        [Fact]
        public void TheSwitchDisablesAndEnablesTheFile()
        {
            Support.OnUi(delegate
            {
                Instance inst = Stocked();
                MainForm form = Open(inst);
                ContentRow row = Row(form, "handmade.jar");
                // Each click on the row's only switch renames the file, adding or removing the
                // .disabled suffix.
                Support.Click(Support.All<Toggle>(row).Single());
                Assert.True(File.Exists(Path.Combine(inst.ModsDir, "handmade.jar.disabled")));
                Assert.False(File.Exists(Path.Combine(inst.ModsDir, "handmade.jar")));
                Support.Click(Support.All<Toggle>(row).Single());
                Assert.True(File.Exists(Path.Combine(inst.ModsDir, "handmade.jar")));
                form.Close();
            });
        }

        [Fact]
        public void RemoveAsksThenDeletesTheFileAndItsEntry()
        {
            Support.OnUi(delegate
            {
                Instance inst = Stocked();
                MainForm form = Open(inst);
                Support.WhenOpen<ConfirmDialog>(d => Support.Click(Support.Button(d, "Remove")));
                // The row's only icon button is remove; confirming it deletes the file, drops its
                // index entry and removes the row.
                Support.Click(Support.All<IconBtn>(Row(form, "lumen-core-1.1.0.jar")).Single());
                Assert.False(File.Exists(Path.Combine(inst.ModsDir, "lumen-core-1.1.0.jar")));
                Assert.False(inst.ContentIndex().ContainsKey("mods/lumen-core-1.1.0.jar"));
                Assert.DoesNotContain(Rows(form), r => r.FileName == "lumen-core-1.1.0.jar");

                Support.WhenOpen<ConfirmDialog>(d => Support.Click(Support.Button(d, "Cancel")));
                // Choosing Cancel leaves the hand-made file untouched.
                Support.Click(Support.All<IconBtn>(Row(form, "handmade.jar")).Single());
                Assert.True(File.Exists(Path.Combine(inst.ModsDir, "handmade.jar")));
                form.Close();
            });
        }

        [Fact]
        public void NewInstanceRefusesABlankNameThenCreatesOne()
        {
            Support.OnUi(delegate
            {
                MainForm form = new MainForm(AppSettings.Load());
                form.Show();
                List<string> versions = null;
                string refusal = null;
                // A random suffix makes the name unique, since the instance is found in
                // Instances.All by name.
                string name = "Made " + Guid.NewGuid().ToString("N").Substring(0, 6);
                // While the dialog is open, the handler waits for the version list, presses Create
                // with the name empty to capture the refusal, then types a name and presses Create
                // again.
                Support.WhenOpen<NewInstanceDialog>(d =>
                {
                    Dropdown version = Support.Field<Dropdown>(d, "version");
                    Support.Pump(() => version.Items.Count > 0);
                    versions = version.Items.ToList();
                    Support.Click(Support.Button(d, "Create"));
                    refusal = Support.Field<Caption>(d, "note").Text;
                    Support.Field<TextInput>(d, "name").Text = name;
                    Support.Click(Support.Button(d, "Create"));
                });
                form.NewInstance();
                Assert.Equal("Give the instance a name.", refusal);
                // The dropdown lists the versions in this order, and the first one becomes the new
                // instance's version.
                Assert.Equal(new[] { "1.21.11", "1.21.10", "1.12.2" }, versions);
                Instance made = Instances.All.Single(i => i.Name == name);
                Assert.Equal("1.21.11", made.Version);
                Assert.True(made.IsFabric);
                // After creation the form switches to the instance view showing the new instance.
                Assert.Same(form.InstanceView, form.Current);
                Assert.Same(made, form.InstanceView.Instance);
                form.Close();
            });
        }

        [Fact]
        public void DeleteAsksThenRemovesTheInstanceAndGoesHome()
        {
            Support.OnUi(delegate
            {
                Instance inst = Support.NewInstance("1.21.10", "vanilla");
                MainForm form = new MainForm(AppSettings.Load());
                form.Show();
                form.ShowInstance(inst);
                Support.WhenOpen<ConfirmDialog>(d => Support.Click(Support.Button(d, "Delete")));
                Support.Click(Support.Button(form.InstanceView, "Delete"));
                Assert.False(Directory.Exists(inst.Dir));
                Assert.DoesNotContain(inst, Instances.All);
                // Deleting removes the folder, drops the instance from Instances.All and returns
                // to the Home page.
                Assert.Same(form.Home, form.Current);
                form.Close();
            });
        }

        [Fact]
        public void OpenFolderHandsTheFolderToTheDesktopShell()
        {
            // The path of the log comes from ABYSS_OPEN_LOG; the test waits until that log
            // mentions the folder and also requires OpenFolder to create it.
            string log = Environment.GetEnvironmentVariable("ABYSS_OPEN_LOG");
            string dir = Path.Combine(Paths.Root, "open-me");
            InstancePage.OpenFolder(dir);
            Support.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains(dir), 10);
            Assert.True(Directory.Exists(dir));
        }
    }
}
