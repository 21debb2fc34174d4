/*
 * Prepares and starts the game for one instance. Start picks the account or an offline identity,
 * fetches the version JSON listed in Mojang's manifest and, for Fabric instances, Fabric's
 * profile. It gathers libraries, the client jar and every asset into one list, and Get downloads
 * whatever is missing or has the wrong SHA-1. It then fills the ${...} placeholders in the
 * argument list from CommandLine and starts Java with each argument quoted by Quote. Allowed
 * decides which libraries and arguments apply to this system.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AbyssLauncher
{
    /// <summary>
    /// Starting the game: the version files, libraries and assets from Mojang, Fabric's loader
    /// on top for Fabric instances, then the Java command line built from the version JSON.
    /// </summary>
    internal static class Launcher
    {
        /// <summary>
        /// Mojang's version manifest; Releases and Start both read its versions list.
        /// </summary>
        const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
        /// <summary>
        /// For the loader list, the instance version is appended; for the profile, a loader version
        /// and /profile/json are appended as well.
        /// </summary>
        const string FabricMeta = "https://meta.fabricmc.net/v2/versions/loader/";
        /// <summary>
        /// Assets are fetched by hash: this host, then the first two hex digits, a slash and the
        /// full hash.
        /// </summary>
        const string AssetHost = "https://resources.download.minecraft.net/";

        /// <summary>
        /// One download: source URL, destination path and expected SHA-1; a null SHA-1 means any
        /// existing file will do.
        /// </summary>
        class Fetch
        {
            public string Url, File, Sha1;
            public Fetch(string url, string file, string sha1) { Url = url; File = file; Sha1 = sha1; }
        }

        /// <summary>Release ids from Mojang's version list, newest first.</summary>
        public static async Task<List<string>> Releases()
        {
            // Keeps only entries whose type is "release", in the manifest's order.
            return Json.List(Json.Obj(await Net.GetJson(ManifestUrl)), "versions").Select(Json.Obj)
                .Where(v => Json.Str(v, "type") == "release").Select(v => Json.Str(v, "id")).ToList();
        }

        public static async Task<Process> Start(Instance inst, AppSettings settings, Action<string, float> progress)
        {
            string player, uuid, token, userType;
            Account account = settings.Active;
            if (account != null)
            {
                // A signed-in account supplies its token through Auth.EnsureToken before any
                // downloading starts.
                token = await Auth.EnsureToken(account, settings);
                player = account.Name; uuid = account.Id; userType = "msa";
            }
            else
            {
                // Without an account, Start uses the settings name, its offline uuid, a token of
                // "0" and the legacy user type.
                player = settings.Username; uuid = OfflineUuid(player); token = "0"; userType = "legacy";
            }

            progress("Preparing Minecraft " + inst.Version, 0);
            // The manifest entry matching the instance's version supplies the version JSON's URL
            // and SHA-1.
            Dictionary<string, object> entry = Json.List(Json.Obj(await Net.GetJson(ManifestUrl)), "versions")
                .Select(Json.Obj).FirstOrDefault(v => Json.Str(v, "id") == inst.Version);
            if (entry == null) throw new Exception("Minecraft " + inst.Version + " is not in Mojang's version list.");
            string dir = Path.Combine(Paths.Versions, inst.Version);
            string versionJson = Path.Combine(dir, inst.Version + ".json");
            // The version JSON is fetched alone and first, because every later step reads it; an
            // existing copy with the right SHA-1 is reused.
            await Get(new List<Fetch> { new Fetch(Json.Str(entry, "url"), versionJson, Json.Str(entry, "sha1")) }, null);
            Dictionary<string, object> ver = Json.Obj(Json.Parse(File.ReadAllText(versionJson)));

            List<Fetch> jobs = new List<Fetch>();
            List<string> classpath = new List<string>();
            HashSet<string> fabricLibs = new HashSet<string>();
            Dictionary<string, object> fabric = null;
            if (inst.IsFabric)
            {
                // Takes the first loader marked stable, in the order Fabric's list gives.
                Dictionary<string, object> loader = Json.Arr(await Net.GetJson(FabricMeta + inst.Version))
                    .Select(l => Json.Child(Json.Obj(l), "loader")).FirstOrDefault(l => Json.Bool(l, "stable"));
                if (loader == null) throw new Exception("Fabric has no stable loader for Minecraft " + inst.Version + ".");
                fabric = Json.Obj(await Net.GetJson(FabricMeta + inst.Version + "/" + Json.Str(loader, "version") + "/profile/json"));
                // Fabric's libraries go first on the class path and win over Mojang's copies.
                foreach (Dictionary<string, object> lib in Json.List(fabric, "libraries").Select(Json.Obj))
                {
                    string name = Json.Str(lib, "name");
                    string path = MavenPath(name);
                    string file = Path.Combine(Paths.Libraries, path);
                    // Fabric gives each library a repository base URL; trimming any trailing slash
                    // keeps a single slash before the Maven path.
                    jobs.Add(new Fetch(Json.Str(lib, "url").TrimEnd('/') + "/" + path, file, Json.Str(lib, "sha1")));
                    // Recorded by LibraryKey so Mojang's copy of the same library is left out
                    // below.
                    fabricLibs.Add(LibraryKey(name));
                    classpath.Add(file);
                }
            }
            foreach (Dictionary<string, object> lib in Json.List(ver, "libraries").Select(Json.Obj))
            {
                Dictionary<string, object> artifact = Json.Child(Json.Child(lib, "downloads"), "artifact");
                // Skipped: libraries without a downloads artifact, libraries whose rules exclude
                // this system, and libraries Fabric already supplies.
                if (artifact == null || !Allowed(Json.List(lib, "rules")) || fabricLibs.Contains(LibraryKey(Json.Str(lib, "name")))) continue;
                string file = Path.Combine(Paths.Libraries, Json.Str(artifact, "path"));
                jobs.Add(new Fetch(Json.Str(artifact, "url"), file, Json.Str(artifact, "sha1")));
                classpath.Add(file);
            }
            Dictionary<string, object> client = Json.Child(Json.Child(ver, "downloads"), "client");
            string clientJar = Path.Combine(dir, inst.Version + ".jar");
            jobs.Add(new Fetch(Json.Str(client, "url"), clientJar, Json.Str(client, "sha1")));
            // The client jar goes last on the class path, after all libraries.
            classpath.Add(clientJar);

            Dictionary<string, object> assetIndex = Json.Child(ver, "assetIndex");
            string indexId = Json.Str(assetIndex, "id");
            string indexFile = Path.Combine(Paths.Assets, "indexes", indexId + ".json");
            // The asset index is fetched before the main batch because the asset list is read from
            // it.
            await Get(new List<Fetch> { new Fetch(Json.Str(assetIndex, "url"), indexFile, Json.Str(assetIndex, "sha1")) }, null);
            Dictionary<string, object> objects = Json.Child(Json.Obj(Json.Parse(File.ReadAllText(indexFile))), "objects");
            if (objects != null)
                foreach (object o in objects.Values)
                {
                    string hash = Json.Str(Json.Obj(o), "hash");
                    // A hash starting "ab" is stored at objects/ab/<hash>, and the same hash
                    // serves as the expected SHA-1.
                    string sub = hash.Substring(0, 2) + "/" + hash;
                    jobs.Add(new Fetch(AssetHost + sub, Path.Combine(Paths.Assets, "objects", sub), hash));
                }
            // Libraries, the client jar and all assets download as one batch, with progress
            // reported per file.
            await Get(jobs, progress);

            Directory.CreateDirectory(inst.ModsDir);
            // For instances with HasAbyss, the bundled jar is copied into mods on every start,
            // overwriting any earlier copy.
            if (inst.HasAbyss && File.Exists(Paths.BundledClient))
                File.Copy(Paths.BundledClient, Path.Combine(inst.ModsDir, "abyss-launcher.jar"), true);
            string natives = Path.Combine(dir, "natives");
            // Created for the natives_directory placeholder; nothing is extracted into it here.
            Directory.CreateDirectory(natives);

            // Placeholder values by name; Fill leaves any placeholder not listed here as written.
            Dictionary<string, string> vars = new Dictionary<string, string>();
            vars["auth_player_name"] = player;
            vars["version_name"] = inst.Version;
            vars["game_directory"] = inst.GameDir;
            vars["assets_root"] = Paths.Assets;
            vars["assets_index_name"] = indexId;
            vars["auth_uuid"] = uuid;
            vars["auth_access_token"] = token;
            vars["clientid"] = settings.MsClientId;
            vars["auth_xuid"] = "0";
            vars["user_type"] = userType;
            vars["version_type"] = Json.Str(ver, "type");
            vars["natives_directory"] = natives;
            vars["launcher_name"] = "abyss-launcher";
            vars["launcher_version"] = "1.0";
            // Joined with the platform's path separator, ';' on Windows and ':' elsewhere.
            vars["classpath"] = string.Join(Path.PathSeparator.ToString(), classpath);
            vars["classpath_separator"] = Path.PathSeparator.ToString();
            vars["library_directory"] = Paths.Libraries;

            // The instance's own memory setting wins when it is positive; otherwise the global
            // setting applies.
            List<string> args = CommandLine(ver, fabric, inst.RamMb > 0 ? inst.RamMb : settings.RamMb)
                .Select(a => Fill(a, vars)).ToList();
            // Each argument is quoted on its own, then all are joined with spaces into one command
            // line.
            ProcessStartInfo psi = new ProcessStartInfo(settings.Java, string.Join(" ", args.Select(Quote)));
            // No shell is involved: settings.Java is started directly, with the game directory as
            // the working directory.
            psi.UseShellExecute = false;
            psi.WorkingDirectory = inst.GameDir;
            // If the process cannot be created, the error is rethrown with the Java path in the
            // message.
            try { return Process.Start(psi); }
            catch (Win32Exception ex) { throw new Exception("Could not start Java (" + settings.Java + "): " + ex.Message); }
        }

        /// <summary>The arguments after the Java path, placeholders still in them.</summary>
        internal static List<string> CommandLine(Dictionary<string, object> ver, Dictionary<string, object> fabric, int ramMb)
        {
            // The heap limit comes first; a ramMb of 4096 gives "-Xmx4096M".
            List<string> args = new List<string> { "-Xmx" + ramMb + "M" };
            Dictionary<string, object> arguments = Json.Child(ver, "arguments");
            // Versions without an arguments object get fixed JVM flags, and their game arguments
            // come from the space-separated minecraftArguments string.
            if (arguments != null) args.AddRange(Arguments(Json.List(arguments, "jvm")));
            else args.AddRange(new[] { "-Djava.library.path=${natives_directory}", "-cp", "${classpath}" });
            if (fabric != null) args.AddRange(Arguments(Json.List(Json.Child(fabric, "arguments"), "jvm")));
            // When Fabric is used, its main class replaces Mojang's.
            args.Add(Json.Str(fabric ?? ver, "mainClass"));
            // The final order is heap limit, Mojang JVM, Fabric JVM, main class, Mojang game,
            // Fabric game.
            if (arguments != null) args.AddRange(Arguments(Json.List(arguments, "game")));
            else args.AddRange((Json.Str(ver, "minecraftArguments") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (fabric != null) args.AddRange(Arguments(Json.List(Json.Child(fabric, "arguments"), "game")));
            return args;
        }

        static IEnumerable<string> Arguments(object[] list)
        {
            foreach (object a in list)
            {
                // Plain strings always apply. Objects apply only when their rules allow, and their
                // value is either one string or a list of them.
                if (a is string) { yield return (string)a; continue; }
                Dictionary<string, object> d = Json.Obj(a);
                if (!Allowed(Json.List(d, "rules"))) continue;
                object value = Json.Get(d, "value");
                if (value is string) yield return (string)value;
                else foreach (object v in Json.Arr(value)) yield return Convert.ToString(v);
            }
        }

        static string OsName
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) return "windows";
                // A non-Windows system that has this CoreServices folder counts as osx; any other
                // counts as linux.
                return Directory.Exists("/System/Library/CoreServices") ? "osx" : "linux";
            }
        }

        /// <summary>
        /// No rules means allowed; otherwise the last rule that matches this system decides. A
        /// rule that asks for features never matches, since the launcher turns none on.
        /// </summary>
        internal static bool Allowed(object[] rules)
        {
            // An empty rule list allows; a non-empty list starts from disallowed.
            if (rules.Length == 0) return true;
            bool allowed = false;
            foreach (Dictionary<string, object> r in rules.Select(Json.Obj))
            {
                // Rules that name features are skipped, so an entry gated only by features is
                // never allowed.
                if (Json.Child(r, "features") != null) continue;
                string os = Json.Str(Json.Child(r, "os"), "name");
                if (os != null && os != OsName) continue;
                // Later matching rules overwrite earlier ones. For example, allow followed by
                // disallow-for-osx gives true on Windows and Linux and false on osx.
                allowed = Json.Str(r, "action") == "allow";
            }
            return allowed;
        }

        internal static string Fill(string arg, Dictionary<string, string> vars)
        {
            // "--dir ${game_directory}" becomes "--dir " followed by the game directory, while
            // "${unknown}" stays as written.
            return Regex.Replace(arg, @"\$\{(\w+)\}", m => vars.ContainsKey(m.Groups[1].Value) ? vars[m.Groups[1].Value] : m.Value);
        }

        /// <summary>The uuid the game itself gives an offline name: version 3, from MD5("OfflinePlayer:" + name).</summary>
        internal static string OfflineUuid(string name)
        {
            byte[] b;
            // The MD5 input is "OfflinePlayer:" plus the name in UTF-8, so the same name always
            // gives the same uuid.
            using (MD5 md5 = MD5.Create()) b = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
            // Sets the high nibble of byte 6 to 3, the version field.
            b[6] = (byte)(b[6] & 0x0f | 0x30);
            // Sets the top two bits of byte 8 to binary 10, the RFC 4122 variant.
            b[8] = (byte)(b[8] & 0x3f | 0x80);
            string hex = string.Concat(b.Select(x => x.ToString("x2")));
            // Hyphens split the 32 hex digits into groups of 8-4-4-4-12.
            return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20);
        }

        // "group:artifact:version" -> group/with/slashes/artifact/version/artifact-version.jar
        static string MavenPath(string name)
        {
            string[] p = name.Split(':');
            // "org.example:lib:2" gives org/example/lib/2/lib-2.jar; a fourth part, if any, is not
            // used.
            return p[0].Replace('.', '/') + "/" + p[1] + "/" + p[2] + "/" + p[1] + "-" + p[2] + ".jar";
        }

        // group:artifact, plus the classifier, so natives never stand in for the main jar.
        static string LibraryKey(string name)
        {
            string[] p = (name ?? "").Split(':');
            // "g:a:1" gives "g:a", and "g:a:1:natives-linux" gives "g:a:natives-linux"; names with
            // fewer than three parts come back unchanged.
            return p.Length < 3 ? name : p[0] + ":" + p[1] + (p.Length > 3 ? ":" + p[3] : "");
        }

        internal static bool Current(string file, string sha1)
        {
            // With a null SHA-1, any existing file counts as current.
            return File.Exists(file) && (sha1 == null || Net.Sha1(file) == sha1);
        }

        /// <summary>Fetches the files not already there with the right sha1, a few at a time.</summary>
        static async Task Get(List<Fetch> jobs, Action<string, float> progress)
        {
            // Checking hashes reads every file, so it runs on the thread pool before any download
            // starts.
            List<Fetch> todo = await Task.Run(() => jobs.Where(j => !Current(j.File, j.Sha1)).ToList());
            int done = 0;
            // At most six downloads run at once.
            using (SemaphoreSlim gate = new SemaphoreSlim(6))
                await Task.WhenAll(todo.Select(async j =>
                {
                    await gate.WaitAsync();
                    try { await Net.Download(j.Url, j.File); }
                    finally { gate.Release(); }
                    // Interlocked keeps the count right when several downloads finish together;
                    // when nothing needs fetching, progress is never called.
                    int n = Interlocked.Increment(ref done);
                    if (progress != null) progress("Downloading " + n + " of " + todo.Count, n / (float)todo.Count);
                }));
        }

        /// <summary>Windows command-line quoting, which Mono's Process reads the same way.</summary>
        internal static string Quote(string a)
        {
            // Arguments without a space, tab or quote pass unchanged; an empty argument becomes
            // "".
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes are held back and counted. Before a quote they are doubled and one
                // more is added to escape the quote; elsewhere they are written as they were.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote stays unescaped; C:\x y\
            // becomes "C:\x y\\".
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }
    }
}
