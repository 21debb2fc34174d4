/*
 * Collects the project ids behind an instance's installed content by merging its recorded projects
 * with ids found by hashing the jar, zip and disabled files in its content folders. Hashing runs
 * off the calling thread, and hashes Modrinth has no project for are remembered too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AbyssLauncher {

internal static class ContentScan {
  /// <summary>
  /// An empty string in projectByHash marks a hash Modrinth returned no project for, so it is not
  /// looked up again.
  /// </summary>
  static readonly Dictionary<string, string> projectByHash = new Dictionary<string, string>(); static readonly Dictionary<string, string> hashByFile = new Dictionary<string, string>();
  // Project ids backing the files in this instance's mods/resourcepacks/shaderpacks. Cached: each file hashes once (keyed by path+size+mtime), then one batched Modrinth lookup.
  public static async Task<HashSet<string>> Installed(Instance inst){
    var set = inst.InstalledProjects();
    var files = new List<string>();
    foreach (var c in new[]{ "mods", "resourcepacks", "shaderpacks" }){ var d = Path.Combine(inst.GameDir, c); if (Directory.Exists(d)) files.AddRange(Directory.GetFiles(d).Where(f => f.EndsWith(".jar") || f.EndsWith(".zip") || f.EndsWith(".disabled"))); }
    // Files that fail to stat or hash are skipped silently. A changed size or write time gives a
    // new key and a fresh hash.
    var current = await Task.Run(delegate(){ var m = new Dictionary<string,string>(); foreach (var f in files){ try{ var fi = new FileInfo(f); var key = f+"|"+fi.Length+"|"+fi.LastWriteTimeUtc.Ticks; string h; lock (hashByFile){ if(!hashByFile.TryGetValue(key,out h)) h = null; } if(h==null){ h = Net.Sha1(f); lock (hashByFile) hashByFile[key]=h; } m[f] = h; }catch{} } return m; });
    var missing = current.Values.Where(x => !projectByHash.ContainsKey(x)).Distinct().ToList();
    // If Identify throws, nothing is recorded, so those hashes are retried on the next call.
    if (missing.Count > 0){ try{ var infos = await Modrinth.Identify(missing); foreach (var h in missing) projectByHash[h] = infos.ContainsKey(h) ? infos[h].ProjectId : ""; }catch{} }
    foreach (var h in current.Values){ string p; if (projectByHash.TryGetValue(h, out p) && !string.IsNullOrEmpty(p)) set.Add(p); }
    return set;
  }
}
}
