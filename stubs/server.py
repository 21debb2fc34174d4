#!/usr/bin/env python3
"""Stand-in for the web services the launcher calls, for runs and tests on this machine.

Every request for https://HOST/PATH reaches it as /HOST/PATH (the launcher's ABYSS_MIRROR
setting). It serves:
  - a small working replacement of the Modrinth API over a catalogue it generates: search with
    facets, sorting and paging, project versions, hash lookups, the files and icons;
  - Mojang's version manifest, version JSONs, libraries, asset index and assets;
  - Fabric's meta and Maven, with the stand-in loader jar;
  - a plain stand-in of the Microsoft / Xbox / Minecraft sign-in, each step accepting only the
    token the step before issued. A pending code is approved at POST /approve
    (code, name; action=decline or expire; xerr to make XSTS refuse), or on the small page
    served at the verification address.
The client and loader jars come from stubs/build (stubs/build.sh); all else is generated.
Usage: server.py [--port N]   (prints "listening on http://127.0.0.1:PORT")
"""
import hashlib, io, json, os, struct, sys, threading, time, urllib.parse, uuid, zipfile, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path

BUILD = Path(__file__).resolve().parent / "build"
FILES = {}  # "/host/path" -> bytes


def sha1(b):
    return hashlib.sha1(b).hexdigest()


def put(url, data):
    FILES["/" + url.split("://", 1)[1]] = data
    return url


def make_zip(entries):
    out = io.BytesIO()
    with zipfile.ZipFile(out, "w") as z:
        for name, text in entries.items():
            z.writestr(zipfile.ZipInfo(name, (2024, 1, 1, 0, 0, 0)), text)
    return out.getvalue()


def png(size, rgb):
    raw = b"".join(b"\0" + bytes(rgb) * size for _ in range(size))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))


BLANK = png(64, (58, 66, 84))

# ---------------------------------------------------------------- Modrinth --
MODS = [
    ("lumen-core", "Lumen Core", "Shared code for the Lumen mods.", ["library"]),
    ("lumen-lights", "Lumen Lights", "Dynamic lights for torches held in hand. Needs Lumen Core.", ["decoration", "utility"]),
    ("swift-chunks", "Swift Chunks", "Faster chunk loading and rendering for big view distances.", ["optimization"]),
    ("frame-pacer", "Frame Pacer", "Smoother frame times by pacing the render loop.", ["optimization"]),
    ("mini-map-plus", "Mini Map Plus", "A small map in the corner with waypoints.", ["utility", "adventure"]),
    ("inventory-sorter", "Inventory Sorter", "Sort chests and your inventory with one key.", ["utility", "storage"]),
    ("better-tooltips", "Better Tooltips", "Richer item tooltips with durability and food values.", ["utility"]),
    ("zoom-key", "Zoom Key", "Hold a key to zoom in like a spyglass.", ["utility"]),
    ("quiet-sounds", "Quiet Sounds", "Per-category volume sliders and quieter mobs.", ["utility"]),
    ("cozy-furniture", "Cozy Furniture", "Chairs, tables and lamps for your house.", ["decoration"]),
    ("deep-caves", "Deep Caves", "Larger cave systems with new underground biomes.", ["worldgen", "adventure"]),
    ("sky-islands", "Sky Islands", "Floating islands high above the overworld.", ["worldgen"]),
    ("wild-animals", "Wild Animals", "Deer, foxes and owls roam the forests.", ["mobs"]),
    ("tree-capitator", "Tree Feller", "Cut a whole tree by breaking its lowest log.", ["utility"]),
    ("crop-growth", "Crop Growth", "Crops show how far they have grown.", ["food", "utility"]),
    ("shulker-preview", "Shulker Preview", "See what a shulker box holds in its tooltip.", ["storage", "utility"]),
    ("chat-heads", "Chat Faces", "Player faces next to their chat messages.", ["social"]),
    ("fast-ladders", "Fast Ladders", "Climb ladders at walking speed.", ["game-mechanics"]),
    ("armor-hud", "Armor HUD", "Armor durability on screen.", ["utility"]),
    ("light-overlay", "Light Overlay", "Marks blocks where mobs can spawn. Works with Lumen Lights.", ["utility"]),
    ("clear-water", "Clear Water", "See further under water.", ["game-mechanics"]),
    ("smooth-fonts", "Smooth Fonts", "Sharper text rendering at any GUI scale.", ["optimization"]),
]
FORGE_MODS = [
    ("old-industry", "Old Industry", "Machines and pipes for automation.", ["technology"]),
    ("magic-wands", "Magic Wands", "Cast spells with crafted wands.", ["magic"]),
]
PACKS = [
    ("faithful-blocks", "Crisp Blocks", "Sharper block textures at 32x.", ["blocks"]),
    ("dark-ui", "Dark Interface", "A dark theme for every menu.", ["gui"]),
    ("soft-sky", "Soft Sky", "Gentle sky and cloud colours.", ["environment"]),
    ("classic-sounds", "Classic Sounds", "The old sound effects, back again.", ["audio"]),
]
SHADERS = [
    ("deep-ocean-shaders", "Deep Ocean Shaders", "Realistic water and light shafts.", ["realistic"]),
    ("pastel-shaders", "Pastel Shaders", "Soft colours and dreamy light.", ["cartoon"]),
    ("lite-shaders", "Lite Shaders", "Shadows that run on any computer.", ["potato"]),
]
PROJECTS = {}   # id -> project
BY_SLUG = {}
BY_HASH = {}    # sha1 -> version


def add_project(n, slug, title, desc, cats, ptype, loaders):
    pid = sha1(slug.encode())[:8]
    created = "2025-%02d-%02dT10:00:00Z" % (1 + n % 12, 1 + n % 27)
    p = {"id": pid, "project_id": pid, "slug": slug, "title": title, "description": desc,
         "author": ["nova", "kestrel", "mossy", "ferrous"][n % 4], "project_type": ptype,
         "display_categories": cats, "categories": cats + loaders, "loaders": loaders,
         "downloads": 5000 + (n * 7919) % 900000, "follows": 100 + (n * 4813) % 20000,
         "date_created": created, "date_modified": "2026-%02d-%02dT10:00:00Z" % (1 + (n * 5) % 11, 1 + (n * 3) % 27),
         "icon_url": "https://cdn.modrinth.com/data/%s/icon.png" % pid, "versions": [], "_versions": []}
    put(p["icon_url"], BLANK)
    ext = "jar" if ptype == "mod" else "zip"
    inner = "fabric.mod.json" if ptype == "mod" else ("pack.mcmeta" if ptype == "resourcepack" else "shaders/shaders.properties")
    # Newest first: a beta for the latest release, a release for both, an old release.
    for i, (num, games, vtype) in enumerate([("1.2.0-beta", ["1.21.11"], "beta"),
                                             ("1.1.0", ["1.21.11", "1.21.10"], "release"),
                                             ("1.0.0", ["1.12.2"], "release")]):
        vid = sha1((slug + num).encode())[:8]
        fname = "%s-%s.%s" % (slug, num, ext)
        data = make_zip({inner: json.dumps({"id": slug, "version": num, "name": title})})
        url = put("https://cdn.modrinth.com/data/%s/versions/%s/%s" % (pid, vid, fname), data)
        v = {"id": vid, "project_id": pid, "name": title + " " + num, "version_number": num,
             "version_type": vtype, "game_versions": games, "loaders": loaders,
             "date_published": "2026-0%d-01T10:00:00Z" % (3 - i), "dependencies": [],
             "files": [{"url": url, "filename": fname, "primary": True, "size": len(data),
                        "hashes": {"sha1": sha1(data)}}]}
        p["_versions"].append(v)
        BY_HASH[sha1(data)] = v
        p["versions"] += [g for g in games if g not in p["versions"]]
    PROJECTS[pid] = p
    BY_SLUG[slug] = p


n = 0
for group, ptype, loaders in [(MODS, "mod", ["fabric"]), (FORGE_MODS, "mod", ["neoforge"]),
                              (PACKS, "resourcepack", ["minecraft"]), (SHADERS, "shader", ["iris"])]:
    for slug, title, desc, cats in group:
        n += 1
        add_project(n, slug, title, desc, cats, ptype, loaders)
for v in BY_SLUG["lumen-lights"]["_versions"]:
    v["dependencies"] = [{"project_id": BY_SLUG["lumen-core"]["id"], "dependency_type": "required"},
                         {"project_id": BY_SLUG["light-overlay"]["id"], "dependency_type": "optional"}]


def public(p):
    return {k: v for k, v in p.items() if not k.startswith("_")}


def search(q):
    words = q.get("query", [""])[0].lower().split()
    facets = json.loads(q.get("facets", ["[]"])[0])
    hits = []
    for p in PROJECTS.values():
        text = (p["title"] + " " + p["description"]).lower()
        if not all(w in text for w in words):
            continue
        fields = {"project_type": [p["project_type"]], "versions": p["versions"], "categories": p["categories"]}
        if all(any(f.split(":", 1)[1] in fields.get(f.split(":", 1)[0], []) for f in group) for group in facets):
            hits.append(p)
    index = q.get("index", ["relevance"])[0]
    key = {"downloads": lambda p: p["downloads"], "follows": lambda p: p["follows"],
           "newest": lambda p: p["date_created"], "updated": lambda p: p["date_modified"]}.get(
        index, lambda p: (sum(3 * p["title"].lower().count(w) + p["description"].lower().count(w) for w in words), p["downloads"]))
    hits.sort(key=key, reverse=True)
    offset, limit = int(q.get("offset", ["0"])[0]), int(q.get("limit", ["10"])[0])
    return {"hits": [public(p) for p in hits[offset:offset + limit]], "offset": offset, "limit": limit, "total_hits": len(hits)}


def project_versions(ref, q):
    p = PROJECTS.get(ref) or BY_SLUG.get(ref)
    if p is None:
        return None
    games = json.loads(q["game_versions"][0]) if "game_versions" in q else None
    loaders = json.loads(q["loaders"][0]) if "loaders" in q else None
    return [v for v in p["_versions"] if (games is None or set(games) & set(v["game_versions"]))
            and (loaders is None or set(loaders) & set(v["loaders"]))]


# ------------------------------------------------------------------ Mojang --
RELEASES = ["1.21.11", "1.21.10", "1.12.2"]
SNAPSHOT = "26w02a"


def library(name, rules=None):
    group, artifact, ver = name.split(":")[:3]
    classifier = name.split(":")[3] if name.count(":") == 3 else None
    path = "%s/%s/%s/%s-%s%s.jar" % (group.replace(".", "/"), artifact, ver, artifact, ver, "-" + classifier if classifier else "")
    data = make_zip({"META-INF/MANIFEST.MF": "Manifest-Version: 1.0\nStand-in-For: %s\n" % name})
    lib = {"name": name, "downloads": {"artifact": {"path": path, "sha1": sha1(data), "size": len(data),
                                                    "url": put("https://libraries.minecraft.net/" + path, data)}}}
    if rules:
        lib["rules"] = rules
    return lib


def os_rule(action, name):
    return {"action": action, "os": {"name": name}}


def build_mojang():
    client = (BUILD / "client.jar").read_bytes()
    client_url = put("https://piston-data.mojang.com/v1/objects/%s/client.jar" % sha1(client), client)
    libs = [library("com.mojang:logging:1.5.10"), library("org.ow2.asm:asm:9.6"),
            library("org.lwjgl:lwjgl:3.3.3"),
            library("org.lwjgl:lwjgl:3.3.3:natives-linux", [os_rule("allow", "linux")]),
            library("org.lwjgl:lwjgl:3.3.3:natives-windows", [os_rule("allow", "windows")]),
            library("org.lwjgl:lwjgl:3.3.3:natives-macos", [os_rule("allow", "osx")]),
            library("com.mojang:text2speech:1.17.9", [{"action": "allow"}, os_rule("disallow", "osx")])]
    manifest = {"latest": {"release": RELEASES[0], "snapshot": SNAPSHOT}, "versions": []}
    for vid in [SNAPSHOT] + RELEASES:
        objects = {}
        index_id = vid if vid == "1.12.2" else "29"
        for name in ["icons/icon_16x16.png", "minecraft/lang/en_us.json", "minecraft/sounds/ambient/cave/cave1.ogg"]:
            data = ("stand-in asset %s of index %s" % (name, index_id)).encode()
            h = sha1(data)
            objects[name] = {"hash": h, "size": len(data)}
            put("https://resources.download.minecraft.net/%s/%s" % (h[:2], h), data)
        index = json.dumps({"objects": objects}).encode()
        ver = {"id": vid, "type": "snapshot" if vid == SNAPSHOT else "release",
               "mainClass": "net.minecraft.client.main.Main", "libraries": libs,
               "assetIndex": {"id": index_id, "sha1": sha1(index), "size": len(index),
                              "url": put("https://piston-meta.mojang.com/v1/packages/%s/%s.json" % (sha1(index), index_id), index)},
               "downloads": {"client": {"url": client_url, "sha1": sha1(client), "size": len(client)}}}
        base = ["--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
                "--accessToken", "${auth_access_token}", "--userType", "${user_type}", "--versionType", "${version_type}"]
        if vid == "1.12.2":
            ver["minecraftArguments"] = " ".join(base)
        else:
            ver["arguments"] = {
                "game": base + ["--clientId", "${clientid}", "--xuid", "${auth_xuid}",
                                {"rules": [{"action": "allow", "features": {"is_demo_user": True}}], "value": "--demo"},
                                {"rules": [{"action": "allow", "features": {"has_custom_resolution": True}}],
                                 "value": ["--width", "${resolution_width}", "--height", "${resolution_height}"]}],
                "jvm": [{"rules": [os_rule("allow", "osx")], "value": ["-XstartOnFirstThread"]},
                        {"rules": [os_rule("allow", "windows")], "value": "-Dos.name=Windows 10"},
                        "-Djava.library.path=${natives_directory}", "-Dminecraft.launcher.brand=${launcher_name}",
                        "-Dminecraft.launcher.version=${launcher_version}", "-cp", "${classpath}"]}
        data = json.dumps(ver).encode()
        url = put("https://piston-meta.mojang.com/v1/packages/%s/%s.json" % (sha1(data), vid), data)
        manifest["versions"].append({"id": vid, "type": ver["type"], "url": url, "sha1": sha1(data),
                                     "time": "2026-01-01T00:00:00+00:00", "releaseTime": "2026-01-01T00:00:00+00:00"})
    put("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", json.dumps(manifest).encode())


# ------------------------------------------------------------------ Fabric --
LOADERS = [("0.18.0-beta.1", False), ("0.17.3", True), ("0.17.2", True)]


def maven(name, data, with_sha1=True):
    group, artifact, ver = name.split(":")
    path = "%s/%s/%s/%s-%s.jar" % (group.replace(".", "/"), artifact, ver, artifact, ver)
    put("https://maven.fabricmc.net/" + path, data)
    lib = {"name": name, "url": "https://maven.fabricmc.net/"}
    if with_sha1:
        lib["sha1"] = sha1(data)
    return lib


def build_fabric():
    loader_jar = (BUILD / "loader.jar").read_bytes()
    asm = make_zip({"META-INF/MANIFEST.MF": "Manifest-Version: 1.0\nStand-in-For: org.ow2.asm:asm:9.9\n"})
    for mc in RELEASES[:2]:
        put("https://meta.fabricmc.net/v2/versions/loader/" + mc, json.dumps(
            [{"loader": {"separator": ".", "maven": "net.fabricmc:fabric-loader:" + v, "version": v, "stable": s},
              "intermediary": {"maven": "net.fabricmc:intermediary:" + mc, "version": mc, "stable": True}}
             for v, s in LOADERS]).encode())
        for v, _ in LOADERS:
            inter = make_zip({"mappings/mappings.tiny": "stand-in intermediary mappings for %s\n" % mc})
            profile = {"id": "fabric-loader-%s-%s" % (v, mc), "inheritsFrom": mc, "type": "release",
                       "mainClass": "net.fabricmc.loader.impl.launch.knot.KnotClient",
                       "arguments": {"game": [], "jvm": ["-DFabricMcEmu= net.minecraft.client.main.Main "]},
                       "libraries": [maven("org.ow2.asm:asm:9.9", asm), maven("net.fabricmc:intermediary:" + mc, inter, False),
                                     maven("net.fabricmc:fabric-loader:" + v, loader_jar)]}
            put("https://meta.fabricmc.net/v2/versions/loader/%s/%s/profile/json" % (mc, v), json.dumps(profile).encode())
    put("https://meta.fabricmc.net/v2/versions/loader/" + RELEASES[2], b"[]")


# ----------------------------------------------------------------- sign-in --
LOCK = threading.Lock()
DEVICES, MS, REFRESH, XBL, XSTS, MC = {}, {}, {}, {}, {}, {}
LINK = "https://www.microsoft.com/link"
APPROVE_PAGE = b"""<html><body><h1>Stand-in sign-in</h1><form method="post" action="/approve">
Code <input name="code"> Player <input name="name" value="Steve">
<button name="action" value="approve">Approve</button><button name="action" value="decline">Decline</button>
</form></body></html>"""


def token(kind):
    return "%s-%s" % (kind, uuid.uuid4().hex)


def player_id(name):
    return hashlib.md5(("MicrosoftPlayer:" + name).encode()).hexdigest()


def sign_in(path, form, body, headers):
    """(status, reply) for the sign-in hosts, or None when the path is not one of theirs."""
    if path == "/login.microsoftonline.com/consumers/oauth2/v2.0/devicecode":
        try:
            uuid.UUID(form.get("client_id", ""))
        except ValueError:
            return 400, {"error": "invalid_client", "error_description": "AADSTS700016: Application not found in the directory."}
        code = uuid.uuid4().hex[:8].upper()
        device = token("device")
        DEVICES[device] = {"code": code, "state": "pending", "until": time.time() + 900}
        return 200, {"device_code": device, "user_code": code, "verification_uri": LINK, "expires_in": 900, "interval": 1,
                     "message": "Go to %s and enter %s" % (LINK, code)}
    if path == "/login.microsoftonline.com/consumers/oauth2/v2.0/token":
        grant = form.get("grant_type")
        if grant == "refresh_token":
            user = REFRESH.pop(form.get("refresh_token"), None)
            if user is None:
                return 400, {"error": "invalid_grant", "error_description": "The refresh token is not valid."}
        else:
            d = DEVICES.get(form.get("device_code"))
            if d is None:
                return 400, {"error": "bad_verification_code"}
            if d["state"] == "pending" and time.time() > d["until"]:
                d["state"] = "expired"
            if d["state"] != "approved":
                return 400, {"error": {"pending": "authorization_pending", "declined": "authorization_declined",
                                       "expired": "expired_token"}[d["state"]]}
            del DEVICES[form["device_code"]]
            user = d["user"]
        access, refresh = token("ms"), token("refresh")
        MS[access], REFRESH[refresh] = user, user
        return 200, {"token_type": "Bearer", "expires_in": 3600, "access_token": access, "refresh_token": refresh}
    if path == "/user.auth.xboxlive.com/user/authenticate":
        user = MS.get(body.get("Properties", {}).get("RpsTicket", "")[2:])
        if user is None:
            return 401, {}
        xbl = token("xbl")
        XBL[xbl] = user
        return 200, {"Token": xbl, "DisplayClaims": {"xui": [{"uhs": user["uhs"]}]}}
    if path == "/xsts.auth.xboxlive.com/xsts/authorize":
        user = XBL.get((body.get("Properties", {}).get("UserTokens") or [""])[0])
        if user is None:
            return 401, {}
        if user.get("xerr"):
            return 401, {"Identity": "0", "XErr": user["xerr"], "Message": "", "Redirect": "https://start.ui.xboxlive.com/"}
        xsts = token("xsts")
        XSTS[xsts] = user
        return 200, {"Token": xsts, "DisplayClaims": {"xui": [{"uhs": user["uhs"]}]}}
    if path == "/api.minecraftservices.com/authentication/login_with_xbox":
        ident = body.get("identityToken", "")
        uhs, _, xsts = ident[len("XBL3.0 x="):].partition(";")
        user = XSTS.get(xsts)
        if not ident.startswith("XBL3.0 x=") or user is None or user["uhs"] != uhs:
            return 401, {"errorMessage": "Invalid identity token"}
        mc = token("mc")
        MC[mc] = user
        return 200, {"username": player_id(user["name"]), "access_token": mc, "token_type": "Bearer", "expires_in": 86400}
    if path == "/api.minecraftservices.com/minecraft/profile":
        user = MC.get(headers.get("Authorization", "")[len("Bearer "):])
        if user is None:
            return 401, {"error": "UNAUTHORIZED"}
        return 200, {"id": player_id(user["name"]), "name": user["name"], "skins": [], "capes": []}
    if path == "/approve":
        d = next((d for d in DEVICES.values() if d["code"] == form.get("code", "").strip().upper()), None)
        if d is None or d["state"] != "pending":
            return 404, {"error": "no pending sign-in with that code"}
        action = form.get("action", "approve")
        d["state"] = {"approve": "approved", "decline": "declined", "expire": "expired"}[action]
        d["user"] = {"name": form.get("name", "Steve"), "uhs": uuid.uuid4().hex[:12], "xerr": int(form.get("xerr", 0) or 0)}
        return 200, {"code": d["code"], "state": d["state"]}
    return None


# ------------------------------------------------------------------ server --
class Handler(BaseHTTPRequestHandler):
    # Keep-alive, as the real services do: Mono's HttpClient reuses its connections.
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))

    def reply(self, status, data, ctype="application/json"):
        if not isinstance(data, bytes):
            data = json.dumps(data).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        q = urllib.parse.parse_qs(url.query)
        path = url.path
        if path in FILES:
            return self.reply(200, FILES[path], "application/octet-stream")
        if path == "/api.modrinth.com/v2/search":
            return self.reply(200, search(q))
        if path == "/api.modrinth.com/v2/projects":
            ids = json.loads(q.get("ids", ["[]"])[0])
            return self.reply(200, [public(PROJECTS[i]) for i in ids if i in PROJECTS])
        parts = path.split("/")
        if path.startswith("/api.modrinth.com/v2/project/") and len(parts) == 6 and parts[5] == "version":
            versions = project_versions(parts[4], q)
            return self.reply(404, {"error": "not_found"}) if versions is None else self.reply(200, versions)
        if path.startswith("/mc-heads.net/avatar/"):
            return self.reply(200, BLANK, "image/png")
        if path == "/www.microsoft.com/link":
            return self.reply(200, APPROVE_PAGE, "text/html")
        if path.startswith("/api.minecraftservices.com/"):
            with LOCK:
                answer = sign_in(path, {}, {}, self.headers)
            if answer:
                return self.reply(*answer)
        self.reply(404, {"error": "not_found", "path": path})

    def do_POST(self):
        path = urllib.parse.urlsplit(self.path).path
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0) or 0))
        form, body = {}, {}
        if "json" in self.headers.get("Content-Type", ""):
            body = json.loads(raw or b"{}")
        else:
            form = {k: v[0] for k, v in urllib.parse.parse_qs(raw.decode()).items()}
        if path == "/api.modrinth.com/v2/version_files":
            return self.reply(200, {h: BY_HASH[h] for h in body.get("hashes", []) if h in BY_HASH})
        with LOCK:
            answer = sign_in(path, form or body, body, self.headers)
        if answer:
            return self.reply(*answer)
        self.reply(404, {"error": "not_found", "path": path})


def watch_parent(parent):
    while os.getppid() == parent:
        time.sleep(1)
    os._exit(0)


def main():
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 0
    build_mojang()
    build_fabric()
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    # It ends with whatever started it (the start script or the test run), even one that is killed.
    threading.Thread(target=watch_parent, args=(os.getppid(),), daemon=True).start()
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
