/*
 * Exercises Modrinth search, install, icon loading, downloads and the Discover page against the
 * local server that Support.Server sets up. Installs are checked both by the files in the
 * instance's mods folder and by its content index, which maps each relative path to a project id.
 * OneVersion points ABYSS_MIRROR at its own HttpListener, which lists a single version of one
 * project. It runs the given action and calls Support.Server again in finally, as the UI test does
 * after it points the mirror at an address that cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace AbyssLauncher.Tests
{
    public class DiscoverTests
    {
        /// <summary>
        /// Runs before every test, because xUnit creates a new instance of the class for each test.
        /// </summary>
        public DiscoverTests() { Support.Server(); }

        [Fact]
        public void SearchAndInstallAModWithTheModItRequires()
        {
            Instance inst = Support.NewInstance("1.21.11", "fabric");
            // The result pairs one page of hits with the total hit count, as the paging test below
            // shows.
            KeyValuePair<List<ModHit>, int> found = Support.Wait(() => Modrinth.Search("lumen", "mod", "1.21.11", true, "relevance", 0));
            ModHit lights = found.Key.First(h => h.Title == "Lumen Lights");
            // The total must be at least two, and every returned hit must contain the query in its
            // title or description, ignoring case.
            Assert.True(found.Value >= 2 && found.Key.All(h => (h.Title + h.Description).ToLower().Contains("lumen")));

            // Install returns the index key of the file it placed; the required Lumen Core comes
            // with it and the optional overlay does not.
            Assert.Equal("mods/lumen-lights-1.1.0.jar", Support.Wait(() => Modrinth.Install(lights.Id, inst, "mod", null, new HashSet<string>())));
            Assert.True(File.Exists(Path.Combine(inst.ModsDir, "lumen-lights-1.1.0.jar")));
            Assert.True(File.Exists(Path.Combine(inst.ModsDir, "lumen-core-1.1.0.jar")));
            Assert.False(File.Exists(Path.Combine(inst.ModsDir, "light-overlay-1.1.0.jar")));   // optional only
            // One index entry per placed file, so two means only the requested mod and its
            // required dependency were recorded.
            Assert.Equal(2, inst.ContentIndex().Count);

            // The index value is a project id, which is what ContentScan.Installed reports for
            // both the direct install and the dependency.
            string core = inst.ContentIndex()["mods/lumen-core-1.1.0.jar"];
            HashSet<string> marked = Support.Wait(() => ContentScan.Installed(inst));
            Assert.Contains(lights.Id, marked);
            Assert.Contains(core, marked);
        }

        [Fact]
        public void PagesAndSortingFollowTheSearch()
        {
            KeyValuePair<List<ModHit>, int> first = Support.Wait(() => Modrinth.Search("", "mod", "1.21.11", true, "downloads", 0));
            // Offset 20 asks for the second page, so it must hold exactly the hits the first page
            // of 20 left over.
            KeyValuePair<List<ModHit>, int> second = Support.Wait(() => Modrinth.Search("", "mod", "1.21.11", true, "downloads", 20));
            Assert.True(first.Value > 20);
            Assert.Equal(20, first.Key.Count);
            Assert.Equal(first.Value - 20, second.Key.Count);
            List<long> downloads = first.Key.Concat(second.Key).Select(h => h.Downloads).ToList();
            // Both pages together must stay in descending download order, so the sort carries
            // across the page boundary.
            Assert.Equal(downloads.OrderByDescending(d => d), downloads);
            // A shader search may return only shader projects.
            Assert.All(Support.Wait(() => Modrinth.Search("", "shader", "1.21.11", true, "relevance", 0)).Key,
                h => Assert.Equal("shader", h.ProjectType));
        }

        [Fact]
        public void InstallRetiresTheOlderFileAndSkipsVisitedProjects()
        {
            Instance inst = Support.NewInstance("1.21.11", "fabric");
            string core = Support.Wait(() => Modrinth.Search("lumen core", "mod", "1.21.11", true, "relevance", 0)).Key[0].Id;
            Directory.CreateDirectory(inst.ModsDir);
            // The older copy sits on disk with a .disabled suffix while its index entry uses the
            // name without it, so Install has to link the two.
            File.WriteAllText(Path.Combine(inst.ModsDir, "lumen-core-0.9.jar.disabled"), "old");
            inst.SaveContentIndex(new Dictionary<string, string> { { "mods/lumen-core-0.9.jar", core } });

            // An update whose download fails keeps the older file and its index entry.
            OneVersion(core, "lumen-core-1.1.0.jar", delegate
            {
                // OneVersion lists a file whose URL serves nothing, so the download fails and
                // Install throws.
                Assert.ThrowsAny<Exception>(() => Support.Wait(() => Modrinth.Install(core, inst, "mod", null, new HashSet<string>())));
            });
            Assert.Equal(new[] { "lumen-core-0.9.jar.disabled" }, Directory.GetFiles(inst.ModsDir).Select(Path.GetFileName));
            Assert.Equal(new[] { "mods/lumen-core-0.9.jar" }, inst.ContentIndex().Keys);

            // On the regular server the update succeeds: the disabled old file and its entry are
            // replaced by the new file, enabled.
            Support.Wait(() => Modrinth.Install(core, inst, "mod", null, new HashSet<string>()));
            Assert.Equal(new[] { "lumen-core-1.1.0.jar" }, Directory.GetFiles(inst.ModsDir).Select(Path.GetFileName));
            Assert.Equal(new[] { "mods/lumen-core-1.1.0.jar" }, inst.ContentIndex().Keys);

            File.Delete(Path.Combine(inst.ModsDir, "lumen-core-1.1.0.jar"));
            // A project already in the visited set is skipped: Install returns null and downloads
            // nothing, even though its file was just deleted.
            Assert.Null(Support.Wait(() => Modrinth.Install(core, inst, "mod", null, new HashSet<string> { core })));
            Assert.Empty(Directory.GetFiles(inst.ModsDir));
        }

        [Fact]
        public void InstallRefusesVanillaModsAndFileNamesWithAFolder()
        {
            // A vanilla instance is refused with a message naming Fabric, whatever the project id.
            Exception vanilla = Assert.ThrowsAny<Exception>(() =>
                Support.Wait(() => Modrinth.Install("x", Support.NewInstance("1.21.11", "vanilla"), "mod", null, new HashSet<string>())));
            Assert.Contains("Fabric instance", vanilla.Message);

            Instance inst = Support.NewInstance("1.21.11", "fabric");
            // A listed file name that leads out of the mods folder must be refused before anything
            // is written, so no escape.jar appears one level up in the game folder.
            OneVersion("x", "../escape.jar", delegate
            {
                Exception bad = Assert.ThrowsAny<Exception>(() =>
                    Support.Wait(() => Modrinth.Install("x", inst, "mod", null, new HashSet<string>())));
                Assert.Contains("unusable file name", bad.Message);
            });
            Assert.False(File.Exists(Path.Combine(inst.GameDir, "escape.jar")));
        }

        /// <summary>
        /// Runs act against a Modrinth that lists one version of the project, with one file of the
        /// given name, and serves no file at all.
        /// </summary>
        static void OneVersion(string projectId, string fileName, Action act)
        {
            // Random.Next(20000) gives 0 to 19999, so the port lies between 20000 and 39999; Start
            // throws if that port is already taken.
            int port = 20000 + new Random().Next(20000);
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Thread answer = new Thread(delegate()
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = listener.GetContext();
                            // Every request gets the same JSON: one release version of projectId
                            // with no dependencies, whose primary file has the given name and a
                            // CDN URL.
                            byte[] body = Encoding.UTF8.GetBytes("[{\"project_id\":\"" + projectId + "\",\"version_type\":\"release\",\"dependencies\":[]," +
                                "\"files\":[{\"primary\":true,\"filename\":\"" + fileName + "\",\"url\":\"https://cdn.modrinth.com/x\"}]}]");
                            // Only paths ending in /version get the body; everything else is a
                            // 404.
                            if (c.Request.Url.AbsolutePath.EndsWith("/version")) c.Response.OutputStream.Write(body, 0, body.Length);
                            else c.Response.StatusCode = 404;
                            // Closing the response sends it, and the loop blocks again on
                            // GetContext.
                            c.Response.Close();
                        }
                    }
                    catch (Exception) { }   // the listener was stopped
                });
                // A background thread does not keep the process alive; once using disposes the
                // listener, GetContext throws and the empty catch ends the loop.
                answer.IsBackground = true;
                answer.Start();
                // The launcher talks to this listener until act finishes.
                Environment.SetEnvironmentVariable("ABYSS_MIRROR", "http://127.0.0.1:" + port);
                try { act(); }
                finally { Support.Server(); }
            }
        }

        [Fact]
        public void IconsDecodeAndFailedDownloadsLeaveNoFile()
        {
            ModHit hit = Support.Wait(() => Modrinth.Search("zoom", "mod", "1.21.11", true, "relevance", 0)).Key[0];
            // The first zoom hit's icon URL must decode to an image 128 pixels wide.
            Image icon = Support.Wait(() => Images.Get(hit.IconUrl));
            Assert.NotNull(icon);
            Assert.Equal(128, icon.Width);

            string dest = Path.Combine(Paths.Cache, "missing.jar");
            // A download of a missing file must throw and must leave neither the target nor its
            // .part file behind.
            Assert.ThrowsAny<Exception>(() => Support.Wait(async () => { await Net.Download("https://cdn.modrinth.com/data/none/x.jar", dest); return 0; }));
            Assert.False(File.Exists(dest) || File.Exists(dest + ".part"));
        }

        [Fact]
        public void DiscoverPageListsCardsAndSaysWhenModrinthCannotBeReached()
        {
            Support.OnUi(delegate
            {
                MainForm form = new MainForm(AppSettings.Load());
                form.Show();
                form.ShowDiscover(Support.NewInstance("1.21.11", "fabric"));
                // Pump keeps the UI loop running until the condition holds; 20 cards is one full
                // page, and the caption says there are two pages.
                Support.Pump(() => Support.All<ModCard>(form.Discover).Count == 20);
                Assert.Equal("Page 1 of 2", Support.Field<Caption>(form.Discover, "pageInfo").Text);

                // On a vanilla instance the cards are still listed, but the note says mods need
                // Fabric and every Install button is disabled.
                form.ShowDiscover(Support.NewInstance("1.21.11", "vanilla"));
                Support.Pump(() => Support.All<ModCard>(form.Discover).Count > 0);
                Assert.StartsWith("Mods need a Fabric instance", Support.Field<Caption>(form.Discover, "note").Text);
                Assert.All(Support.All<ModCard>(form.Discover), c => Assert.False(Support.Button(c, "Install").Enabled));

                // Sends the mirror to an address the test expects to fail, then reloads the page
                // so that it shows its error caption.
                Environment.SetEnvironmentVariable("ABYSS_MIRROR", "http://127.0.0.1:9");
                try
                {
                    form.Discover.OnShown();
                    Support.Pump(() => Support.All<Caption>(form.Discover).Any(c => c.Text.StartsWith("Could not reach Modrinth: ")));
                }
                finally { Support.Server(); }
                form.Close();
            });
        }
    }
}
