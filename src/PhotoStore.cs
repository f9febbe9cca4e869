/*
 * Keeps decoded photo textures and thumbnails in memory by a 16-hex-digit id, backed by JPG files
 * in a local cache folder and, on the server, in a folder per world. All network traffic uses one
 * Jotunn RPC whose first byte selects the message kind. Get looks in memory, then the cache, then
 * the server folder on a hosting server, and finally asks the server with throttled retries. The
 * server answers from its folder or, lacking the file, records the waiting player and asks every
 * peer; an upload is stored and forwarded to the waiters. Players cache and decode received data
 * and raise Loaded so visuals redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace VolvaMirror
{
    /// <summary>Fotografierna sparas som JPG i den egna cache-mappen; servern har en mapp
    /// per värld. Saknar en spelare ett foto frågar den servern, och har servern det inte
    /// heller frågar servern de andra spelarna.</summary>
    public static class PhotoStore
    {
        /// <summary>
        /// Raised with the id only when a picture arrives over the network and decodes; local cache
        /// loads and Publish do not raise it.
        /// </summary>
        public static event Action<string> Loaded;

        /// <summary>
        /// Entries are tested with Unity's truthiness, so a destroyed texture or sprite is rebuilt
        /// rather than returned.
        /// </summary>
        static readonly Dictionary<string,Texture2D> s_tex = new Dictionary<string,Texture2D>();
        static readonly Dictionary<string,Sprite> s_thumb = new Dictionary<string,Sprite>();

        static readonly Dictionary<string,float> s_lastRequest = new Dictionary<string,float>();
        /// <summary>
        /// The per-id request time and count are never reset in this class, so after MaxTries
        /// requests an id is not asked for again this session.
        /// </summary>
        static readonly Dictionary<string,int> s_tries = new Dictionary<string,int>();
        /// <summary>
        /// Ids already uploaded this session; EnsureOnServer checks it to avoid resending.
        /// </summary>
        static readonly HashSet<string> s_pushed = new HashSet<string>();
        /// <summary>
        /// GetServerPeerID is reached by reflection; if it is not found, ServerPeer returns 0 and
        /// Online is false.
        /// </summary>
        static readonly MethodInfo s_serverPeer = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        static CustomRPC s_rpc;
        const byte Upload = 1, Request = 2, Data = 3, Missing = 4, Need = 5;
        /// <summary>
        /// 2 &lt;&lt; 20 is 2,097,152 bytes (2 MiB), the largest upload the server accepts.
        /// </summary>
        const int MaxBytes = 2 << 20;
        const float RetryAfter = 20f;
        const int MaxTries = 4;

        static string CacheDir => Path.Combine(Paths.CachePath, "VolvaMirror");
        /// <summary>Den här världens mapp på servern, där uppladdade foton sparas.</summary>
        static string ServerDir
        {
            get
            {
                string w = "world";
                // Falls back to the name "world" when ZNet is absent or the world name cannot be
                // read.
                try { if (ZNet.instance) w = ZNet.instance.GetWorldName() + "_" + ZNet.instance.GetWorldUID(); } catch { }
                // Characters invalid in file names are replaced with underscores so the world
                // folder can be created.
                foreach (var c in Path.GetInvalidFileNameChars()) w = w.Replace(c, '_');
                return Path.Combine(Paths.BepInExRootPath, "volvamirror_photos", w);
            }
        }

        /// <summary>
        /// Must run before any Send, since every send goes through s_rpc.
        /// </summary>
        public static void Init()
        {
            s_rpc = NetworkManager.Instance.AddRPC(
                "VolvaMirror_Photos", ServerReceive, ClientReceive);
        }

        static long ServerPeer() => s_serverPeer != null && ZRoutedRpc.instance != null
            ? (long)s_serverPeer.Invoke(ZRoutedRpc.instance, null) : 0L;
        static bool Online => ZRoutedRpc.instance != null && ZNet.instance && ServerPeer() != 0;

        /// <summary>
        /// The "N" format gives 32 hex digits; keeping 16 matches exactly what ValidId accepts.
        /// </summary>
        public static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 16);
        /// <summary>
        /// Every id that builds a file path passes here first, so only 16 hex digits ever reach
        /// Path.Combine.
        /// </summary>
        static bool ValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length != 16) return false;
            foreach (var c in id) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
        static string CacheFile(string id) => Path.Combine(CacheDir, id + ".jpg");

        /// <summary>
        /// Layout is kind byte, id string, then an optional byte array; receivers read the array
        /// only for Upload and Data.
        /// </summary>
        static void Send(long target, byte kind, string id, byte[] bytes = null)
        {
            var pkg = new ZPackage();
            pkg.Write(kind); pkg.Write(id);
            if (bytes != null) pkg.Write(bytes);
            s_rpc.SendPackage(target, pkg);
        }

        /// <summary>Ett nytt foto: sparas i cachen och skickas till servern.</summary>
        public static void Publish(string id, byte[] jpg, Texture2D tex)
        {
            // A failed cache write is only logged; the texture is still kept in memory and
            // uploaded.
            try { Directory.CreateDirectory(CacheDir); File.WriteAllBytes(CacheFile(id), jpg); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not cache picture: " + e.Message); }
            s_tex[id] = tex;
            s_pushed.Add(id);
            if (Online) Send(ServerPeer(), Upload, id, jpg);
            Plugin.Log.LogInfo("Picture " + id + " taken and sent to the server (" + (jpg.Length / 1024) + " KB).");
        }

        /// <summary>Skickar fotot från den egna cachen till servern, en gång per session.</summary>
        public static void EnsureOnServer(string id)
        {
            // Uploads happen only from the local cache file and at most once per id per session.
            if (!ValidId(id) || !Online || s_pushed.Contains(id)) return;
            string f = CacheFile(id);
            if (!File.Exists(f)) return;
            s_pushed.Add(id);
            Send(ServerPeer(), Upload, id, File.ReadAllBytes(f));
            Plugin.Log.LogInfo("Picture " + id + " sent to the server of this world.");
        }

        public static Texture2D Get(string id)
        {
            if (!ValidId(id)) return null;
            // Lookup order is memory, local cache, the world folder when this process is the
            // server, then a network request.
            if (s_tex.TryGetValue(id, out var t) && t) return t;
            string f = CacheFile(id);
            if (File.Exists(f)) { t = Decode(File.ReadAllBytes(f), id); if (t) { s_tex[id] = t; return t; } }
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                f = Path.Combine(ServerDir, id + ".jpg");
                if (File.Exists(f)) { t = Decode(File.ReadAllBytes(f), id); if (t) { s_tex[id] = t; return t; } }
            }
            if (Online)
            {
                s_lastRequest.TryGetValue(id, out var last);
                s_tries.TryGetValue(id, out var tries);
                // For example, the first call sends at once; a call 10 s later is skipped; one
                // after 20 s sends try 2; after the fourth request nothing more is sent.
                if (tries < MaxTries && (tries == 0 || Time.time - last > RetryAfter))
                {
                    s_lastRequest[id] = Time.time;
                    s_tries[id] = tries + 1;
                    Send(ServerPeer(), Request, id);
                    Plugin.Log.LogInfo("Asked the server for picture " + id + (tries > 0 ? " (again, try " + (tries + 1) + ")" : "") + ".");
                }
            }
            // Null means not available yet; callers retry on their next update or on Loaded.
            return null;
        }

        /// <summary>Kvadratisk miniatyr, cachad.</summary>
        public static Sprite Thumb(string id)
        {
            // Using "" for a null id keeps the dictionary lookup from throwing; Get then rejects
            // it and returns null.
            if (s_thumb.TryGetValue(id ?? "", out var s) && s) return s;
            var t = Get(id);
            if (!t) return null;
            int side = Mathf.Min(t.width, t.height);
            // The largest centred square is cut out, so a 640×480 picture gives side 480 with the
            // rect starting at x 80, y 0.
            var r = new Rect((t.width - side) / 2f, (t.height - side) / 2f, side, side);
            s = Sprite.Create(t, r, new Vector2(.5f, .5f), 100f);
            s.name = "vm_thumb_" + id;
            s_thumb[id] = s;
            return s;
        }

        static Texture2D Decode(byte[] bytes, string id)
        {
            // The 2×2 size is replaced by LoadImage with the JPEG's real size; a failed decode
            // destroys the texture and returns null.
            var t = new Texture2D(2, 2, TextureFormat.RGB24, true) { name = "vm_photo_" + id };
            t.wrapMode = TextureWrapMode.Clamp;
            t.anisoLevel = 4;
            if (!ImageConversion.LoadImage(t, bytes)) { UnityEngine.Object.Destroy(t); return null; }
            return t;
        }

        // ---------- server ----------

        static System.Collections.IEnumerator ServerReceive(long sender, ZPackage pkg)
        {
            byte kind = pkg.ReadByte(); string id = pkg.ReadString();
            if (!ValidId(id)) yield break;

            // Player-bound kinds that arrive here, such as on a host that also plays, are handled
            // as on a player.
            if (kind == Data || kind == Need || kind == Missing) { PlayerSide(kind, id, pkg); yield break; }

            string file = Path.Combine(ServerDir, id + ".jpg");
            if (kind == Upload)
            {
                byte[] bytes = pkg.ReadByteArray();
                // An oversize upload is dropped without notifying anyone, so its waiters stay in
                // s_waiting.
                if (bytes.Length > MaxBytes)
                {
                    Plugin.Log.LogWarning("Picture " + id + " too big, ignored.");
                    yield break;
                }
                Store(file, bytes, id);
                if (s_waiting.TryGetValue(id, out var waiting))
                {
                    // Waiting players get the bytes as Data, then the entry is cleared so later
                    // uploads are not re-sent to them.
                    foreach (long peer in waiting) Send(peer, Data, id, bytes);
                    Plugin.Log.LogInfo("Server: picture " + id + " arrived, sent to " + waiting.Count + " waiting player(s).");
                    s_waiting.Remove(id);
                }
            }
            else if (kind == Request)
            {
                // A host that took the photo itself may have it only in its own cache; it is
                // copied into the world folder first.
                if (!File.Exists(file) && File.Exists(CacheFile(id)))
                    Store(file, File.ReadAllBytes(CacheFile(id)), id);
                if (File.Exists(file))
                {
                    Send(sender, Data, id, File.ReadAllBytes(file));
                    Plugin.Log.LogInfo("Server: sent picture " + id + " to a player.");
                }
                else
                {
                    // A HashSet keeps a player who asks repeatedly from being sent the picture
                    // twice.
                    if (!s_waiting.TryGetValue(id, out var set)) s_waiting[id] = set = new HashSet<long>();
                    set.Add(sender);
                    var peers = ZNet.instance ? ZNet.instance.GetPeers() : null;
                    if (peers != null && peers.Count > 0)
                    {
                        var pkg2 = new ZPackage();
                        pkg2.Write(Need); pkg2.Write(id);
                        // Every peer receives Need; any peer with the photo cached answers with
                        // Upload, which the Upload branch forwards to the waiters.
                        s_rpc.SendPackage(peers, pkg2);
                    }
                    Plugin.Log.LogInfo("Server: picture " + id + " is not here yet, asked the other players for it.");
                }
            }
            yield break;
        }

        static void Store(string file, byte[] bytes, string id)
        {
            // An existing file is never overwritten, so the first stored copy of an id is kept.
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)); if (!File.Exists(file)) File.WriteAllBytes(file, bytes); }
            catch (Exception e) { Plugin.Log.LogError("Could not store picture " + id + ": " + e.Message); }
        }

        // ---------- player ----------

        static System.Collections.IEnumerator ClientReceive(long sender, ZPackage pkg)
        {
            byte kind = pkg.ReadByte(); string id = pkg.ReadString();
            if (!ValidId(id)) yield break;
            PlayerSide(kind, id, pkg);
        }

        static void PlayerSide(byte kind, string id, ZPackage pkg)
        {
            if (kind == Data)
            {
                byte[] bytes = pkg.ReadByteArray();
                // The cache is written before decoding, so the bytes are kept on disk even if the
                // texture fails to decode.
                try { Directory.CreateDirectory(CacheDir); File.WriteAllBytes(CacheFile(id), bytes); }
                catch (Exception e) { Plugin.Log.LogWarning("Could not cache picture: " + e.Message); }
                var t = Decode(bytes, id);
                // Loaded is raised only after a successful decode, so listeners always find the
                // texture in s_tex.
                if (t) { s_tex[id] = t; Plugin.Log.LogInfo("Received picture " + id + "."); Loaded?.Invoke(id); }
            }
            else if (kind == Need)
            {
                // Servern saknar fotot och vi har det i cachen: skicka upp det.
                if (File.Exists(CacheFile(id)))
                {
                    Send(ServerPeer(), Upload, id, File.ReadAllBytes(CacheFile(id)));
                    // Marking the id as pushed keeps EnsureOnServer from uploading the same
                    // picture again.
                    s_pushed.Add(id);
                    Plugin.Log.LogInfo("The server asked for picture " + id + ", sent it.");
                }
            }
            else if (kind == Missing)
            {
                Plugin.Log.LogWarning("The server does not have picture " + id + ".");
            }
        }

        /// <summary>Spelare som väntar på ett foto som servern ännu inte har.</summary>
        static readonly Dictionary<string, HashSet<long>> s_waiting =
            new Dictionary<string, HashSet<long>>();
    }
}
