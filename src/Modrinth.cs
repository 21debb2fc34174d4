/*
 * Uses the Modrinth v2 web API to search projects, install a matching project version into an
 * instance's game folder, and identify local files by their SHA-1 hash. Search turns its filters
 * into a facets parameter and maps each result into a ModHit. Install gets a version from
 * BestVersion and downloads its primary file. It then records the file in the instance's content
 * index, which maps relative path to project id, and recurses into required dependencies. One
 * visited set is shared across that recursion. Identify posts hashes first, then fetches project
 * details in batches to add titles and icons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace AbyssLauncher
{
    // ================== MODRINTH ==================
    internal static class Modrinth
    {
        private const string Api = "https://api.modrinth.com/v2";
        static string Esc(string s) { return Uri.EscapeDataString(s); }
        /// <summary>
        /// Builds a JSON string array for a query parameter, e.g. JsonList("a","b") gives
        /// ["a","b"]; each item is wrapped in quotes unchanged.
        /// </summary>
        static string JsonList(params string[] items)
        {
            return "[" + string.Join(",", items.Select(i => "\"" + i + "\"")) + "]";
        }
        /// <summary>
        /// Any type not listed here, including "mod" and null, maps to "mods".
        /// </summary>
        public static string FolderFor(string type)
        {
            if (type == "resourcepack") return "resourcepacks";
            if (type == "shader") return "shaderpacks";
            return "mods";
        }
        public static async Task<KeyValuePair<List<ModHit>, int>> Search(string query, string type, string gameVersion, bool fabric, string sort, int offset)
        {
            // Each condition is its own inner array. For a Fabric mod search on 1.20.1 the
            // parameter becomes [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]]
            // before escaping.
            var facets = new List<string> { "[\"project_type:" + type + "\"]" };
            if (!string.IsNullOrEmpty(gameVersion)) facets.Add("[\"versions:" + gameVersion + "\"]");
            if (type == "mod" && fabric) facets.Add("[\"categories:fabric\"]");
            // The page size is fixed at 20, so callers step offset by 20 per page; sort is
            // inserted without escaping.
            string url = Api + "/search?limit=20&offset=" + offset + "&index=" + sort
                + "&query=" + Esc(query ?? "") + "&facets=" + Esc("[" + string.Join(",", facets) + "]");
            var obj = Json.Obj(await Net.GetJson(url));
            var hits = new List<ModHit>();
            foreach (var h in Json.List(obj, "hits"))
            {
                var d = Json.Obj(h);
                var m = new ModHit();
                m.Id = Json.Str(d, "project_id");
                m.Slug = Json.Str(d, "slug");
                m.Title = Json.Str(d, "title");
                m.Author = Json.Str(d, "author");
                m.Description = Json.Str(d, "description");
                m.IconUrl = Json.Str(d, "icon_url");
                m.ProjectType = Json.Str(d, "project_type");
                m.Downloads = Json.Num(d, "downloads");
                m.Follows = Json.Num(d, "follows");
                foreach (var c in Json.List(d, "display_categories")) m.Categories.Add(Convert.ToString(c));
                hits.Add(m);
            }
            // The total hit count is returned beside the page so the caller can tell how many
            // pages exist.
            return new KeyValuePair<List<ModHit>, int>(hits, (int)Json.Num(obj, "total_hits"));
        }
        static string[] LoadersFor(string type, Instance inst)
        {
            // A null result means the request gets no loader filter; Install rejects mods on
            // non-Fabric instances before this is reached.
            if (type == "mod") return inst.IsFabric ? new[] { "fabric" } : null;
            if (type == "shader") return new[] { "iris", "optifine", "canvas" };
            return null;
        }
        /// picks the best download by an instance's MC version (+ fabric for mods)
        static async Task<Dictionary<string, object>> BestVersion(string projectId, string type, Instance inst)
        {
            string url = Api + "/project/" + Esc(projectId) + "/version?game_versions=" + Esc(JsonList(inst.Version));
            var loaders = LoadersFor(type, inst);
            if (loaders != null) url += "&loaders=" + Esc(JsonList(loaders));
            object[] versions = Json.Arr(await Net.GetJson(url));
            // An empty list makes Install throw its "No version made for Minecraft" error.
            if (versions.Length == 0) return null;
            var dicts = versions.Select(Json.Obj);
            // The first release in the API's order wins; with none, the first entry of any type,
            // such as a beta, is used.
            var release = dicts.FirstOrDefault(x => Json.Str(x, "version_type") == "release");
            return release ?? Json.Obj(versions[0]);
        }
        /// Installs a project, plus its required dependencies.
        /// Returns the relative path added. Throws a friendly error if nothing fits.
        public static async Task<string> Install(string projectId, Instance inst, string type, Action<string> log, HashSet<string> visited)
        {
            // The visited set stops dependency cycles and repeat installs within one session; a
            // repeat returns null instead of a path.
            if (!visited.Add(projectId)) return null; // already handled this session
            if (type == "mod" && !inst.IsFabric)
                throw new Exception("Mods need a Fabric instance. This one is Vanilla.");
            var ver = await BestVersion(projectId, type, inst);
            if (ver == null) throw new Exception("No version made for Minecraft " + inst.Version + (type == "mod" ? " (Fabric)" : "") + ".");
            // The id from the version can differ from the caller's id, for example when a slug was
            // passed. Both are recorded so a later reference in either form is skipped.
            projectId = Json.Str(ver, "project_id") ?? projectId; visited.Add(projectId);
            var files = Json.List(ver, "files");
            // The file marked primary is used, otherwise the first listed file.
            var primary = files.Select(Json.Obj).FirstOrDefault(f => Json.Bool(f, "primary")) ?? Json.Obj(files[0]);
            string fname = Json.Str(primary, "filename");
            // Names with directory parts are refused so the download stays inside the target
            // folder, e.g. "../x.jar" gives "x.jar" from GetFileName and is rejected.
            if (string.IsNullOrEmpty(fname) || fname == "." || fname == ".." || fname != Path.GetFileName(fname))
                throw new Exception("The download has an unusable file name: " + fname);
            string rel = FolderFor(type) + "/" + fname;
            string dest = Path.Combine(inst.GameDir, FolderFor(type), fname);
            // The new file is fetched before an older one is retired, so a failed download leaves
            // the installed mod and the index as they were.
            if (log != null) log("Downloading " + fname + "...");
            await Net.Download(Json.Str(primary, "url"), dest);
            // retire an older file of this same mod under a different name
            var index = inst.ContentIndex();
            // The index is iterated through a copy so entries can be removed inside the loop. The
            // path compare ignores case, so a file at the same path is never deleted as an "older"
            // one.
            foreach (var it in index.ToList())
                if (it.Value == projectId && !string.Equals(it.Key, rel, StringComparison.OrdinalIgnoreCase))
                {
                    // Removes both the active file and its ".disabled" twin.
                    foreach (var p in new[] { Path.Combine(inst.GameDir, it.Key), Path.Combine(inst.GameDir, it.Key + ".disabled") })
                        if (File.Exists(p)) File.Delete(p);
                    index.Remove(it.Key);
                }
            // The index is saved before dependencies are handled, so a failing dependency leaves
            // this project recorded.
            index[rel] = projectId;
            inst.SaveContentIndex(index);
            // required dependencies, installed as mods
            var installed = inst.InstalledProjects();
            foreach (var dep in Json.List(ver, "dependencies"))
            {
                var d = Json.Obj(dep);
                string depType = Json.Str(d, "dependency_type");
                string depId = Json.Str(d, "project_id");
                if (depType != "required" || depId == null || installed.Contains(depId)) continue;
                try { await Install(depId, inst, "mod", log, visited); }
                catch (Exception ex) { if (log != null) log("Could not add a required dependency: " + ex.Message); }
            }
            return rel;
        }
        /// sha1 hashes -> {projectId, versionNumber} plus name/icon when Modrinth knows them
        public static async Task<Dictionary<string, ContentInfo>> Identify(List<string> sha1s)
        {
            var map = new Dictionary<string, ContentInfo>();
            // No request is made for an empty list.
            if (sha1s.Count == 0) return map;
            var body = new Dictionary<string, object>();
            body["hashes"] = sha1s.ToArray();
            body["algorithm"] = "sha1";
            var obj = Json.Obj(await Net.PostJson(Api + "/version_files", body)) ?? new Dictionary<string, object>();
            var bySha = new Dictionary<string, string>();
            foreach (var kv in obj)
            {
                var v = Json.Obj(kv.Value);
                string projId = Json.Str(v, "project_id");
                // Hashes without a project id are left out of the result.
                if (projId == null) continue;
                bySha[kv.Key] = projId;
                map[kv.Key] = new ContentInfo { ProjectId = projId, VersionNumber = Json.Str(v, "version_number") };
            }
            var ids = bySha.Values.Distinct().ToList();
            // Ids are requested 80 at a time, e.g. 170 ids make requests of 80, 80 and 10.
            for (int i = 0; i < ids.Count; i += 80)
            {
                string list = JsonList(ids.Skip(i).Take(80).ToArray());
                var arr = Json.Arr(await Net.GetJson(Api + "/projects?ids=" + Esc(list)));
                foreach (var p in arr)
                {
                    var d = Json.Obj(p);
                    string id = Json.Str(d, "id");
                    // Several files can belong to one project, so every matching hash receives its
                    // details.
                    foreach (var kv in bySha)
                        if (kv.Value == id)
                        {
                            map[kv.Key].Title = Json.Str(d, "title");
                            map[kv.Key].IconUrl = Json.Str(d, "icon_url");
                            map[kv.Key].ProjectType = Json.Str(d, "project_type");
                        }
                }
            }
            return map;
        }
        public static string Count(long n)
        {
            // E.g. 1234567 gives "1.23M", 15300 gives "15.3K" and 999 stays "999"; the decimal
            // mark follows the current culture.
            if (n >= 1000000) return (n / 1e6).ToString("0.##") + "M";
            if (n >= 1000) return (n / 1e3).ToString("0.#") + "K";
            return n.ToString();
        }
    }
}
