using System;
namespace AbyssLauncher {
// Source/ContentScan.cs

internal static class ContentScan {
  static readonly System.Collections.Generic.Dictionary<string, string> projectByHash = new System.Collections.Generic.Dictionary<string, string>(); static readonly System.Collections.Generic.Dictionary<string, string> hashByFile = new System.Collections.Generic.Dictionary<string, string>();
  // Project ids backing the files in this instance's mods/resourcepacks/shaderpacks. Cached: each file hashes once (keyed by path+size+mtime), then one batched Modrinth lookup.
  public static async System.Threading.Tasks.Task<System.Collections.Generic.HashSet<string>> Installed(Instance inst){
    var @set = inst.InstalledProjects();
    var files = new System.Collections.Generic.List<string>();
    foreach (var c in new[]{ "mods", "resourcepacks", "shaderpacks" }){ var d = System.IO.Path.Combine(inst.GameDir, c); if (System.IO.Directory.Exists(d)) files.AddRange(System.Linq.Enumerable.Where(System.IO.Directory.GetFiles(d), f => f.EndsWith(".jar") || f.EndsWith(".zip") || f.EndsWith(".disabled"))); }
    // The key includes size and write time, so a replaced or edited file at the same path is
    // hashed again. The lock covers only the dictionary access, not the hashing. A file that
    // cannot be read is skipped.
    var current = await System.Threading.Tasks.Task.Run(delegate(){ var m = new System.Collections.Generic.Dictionary<string,string>(); foreach (var f in files){ try{ var fi = new System.IO.FileInfo(f); var key = f+"|"+fi.Length+"|"+fi.LastWriteTimeUtc.Ticks; string h; bool filehashLock=false; try{ System.Threading.Monitor.Enter(hashByFile, ref filehashLock); if(!hashByFile.TryGetValue(key,out h)) h = null; }finally{ if(filehashLock) System.Threading.Monitor.Exit(hashByFile); } if(h==null){ h = Net.Sha1(f); bool filehashLock2=false; try{ System.Threading.Monitor.Enter(hashByFile, ref filehashLock2); hashByFile[key]=h; }finally{ if(filehashLock2) System.Threading.Monitor.Exit(hashByFile); } } m[f] = h; }catch{} } return m; });
    // Distinct means identical files are sent once.
    var missing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(current.Values, x => !projectByHash.ContainsKey(x))));
    // Hashes the catalog does not know are cached as an empty id so they are not asked again. If
    // the lookup throws, nothing is cached and those hashes are retried on the next call.
    if (missing.Count > 0){ try{ var infos = await Modrinth.Identify(missing); foreach (var h in missing) projectByHash[h] = infos.ContainsKey(h) ? infos[h].ProjectId : ""; }catch{} }
    // Empty ids mark hashes the catalog did not match, so they are skipped.
    foreach (var h in current.Values){ string p; if (projectByHash.TryGetValue(h, out p) && !string.IsNullOrEmpty(p)) set.Add(p); }
    return set;
  }
}
}
