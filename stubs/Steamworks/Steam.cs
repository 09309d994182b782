// Stand-in for the Steam platform client (Steamworks): a plain lobby service for the game processes
// of this machine. Lobbies are files in a folder they share (setting STEAM_STANDIN_DIR, else a
// folder in the temp directory); callbacks are queued and run each frame by SteamManager. The
// overlay's invite is SteamOverlay.AcceptInvite, and SteamRelay stands in for Steam's relayed
// connections: a host publishes its port under its Steam ID, a client resolves the ID to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }
    public enum ELobbyType { k_ELobbyTypePrivate, k_ELobbyTypeFriendsOnly, k_ELobbyTypePublic }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public static readonly CSteamID Nil = new CSteamID();
        public CSteamID(ulong id) { m_SteamID = id; }
        /// <summary>
        /// Any non-zero ID counts as valid here, whereas Steamworks.NET's IsValid also checks the
        /// ID's account type and universe.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
        public static explicit operator CSteamID(ulong id) => new CSteamID(id);
        public static explicit operator ulong(CSteamID id) => id.m_SteamID;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; public CSteamID m_steamIDFriend; }

    internal interface ICallback { void Dispatch(object result); }

    public class Callback<T> : ICallback
    {
        public delegate void DispatchDelegate(T param);
        private readonly DispatchDelegate _func;
        private Callback(DispatchDelegate func) { _func = func; }

        /// <summary>The registration lasts while the returned object is kept and its owner lives.</summary>
        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            SteamAPI.registered.Add(new WeakReference<ICallback>(callback));
            return callback;
        }

        void ICallback.Dispatch(object result)
        {
            if (result is T value && !(_func.Target is UnityEngine.Object owner && !owner)) _func(value);
        }
    }

    public static class SteamAPI
    {
        internal static readonly List<WeakReference<ICallback>> registered = new List<WeakReference<ICallback>>();
        private static readonly Queue<object> queued = new Queue<object>();

        internal static void Post(object result) => queued.Enqueue(result);

        public static void RunCallbacks()
        {
            while (queued.Count > 0)
            {
                object result = queued.Dequeue();
                registered.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (var r in registered.ToList())
                    if (r.TryGetTarget(out var callback)) callback.Dispatch(result);
            }
        }
    }

    public static class SteamUser
    {
        private static readonly CSteamID user = new CSteamID(ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_USER_ID"), out ulong id)
            ? id : 76561198000000000UL + (ulong)new Random().Next(1, int.MaxValue));
        public static CSteamID GetSteamID() => user;
    }

    public static class SteamMatchmaking
    {
        internal static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "steam-standin");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string FileOf(CSteamID lobby) => Path.Combine(Folder, $"lobby-{lobby}.txt");

        private static Dictionary<string, string> Read(CSteamID lobby) => File.Exists(FileOf(lobby))
            ? File.ReadAllLines(FileOf(lobby)).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1])
            : null;

        private static void Write(CSteamID lobby, Dictionary<string, string> data)
        {
            string tmp = FileOf(lobby) + "." + SteamUser.GetSteamID();
            File.WriteAllLines(tmp, data.Select(p => p.Key + "=" + p.Value));
            File.Move(tmp, FileOf(lobby), true);
        }

        private static List<string> Members(Dictionary<string, string> data) =>
            data["members"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

        /// <summary>
        /// The lobby type is ignored and no SteamAPICall_t is returned, unlike in Steamworks; both
        /// results arrive only as queued callbacks on the next RunCallbacks.
        /// </summary>
        public static void CreateLobby(ELobbyType type, int maxMembers)
        {
            var lobby = new CSteamID(109775240000000000UL + (ulong)new Random().Next(1, int.MaxValue));
            Write(lobby, new Dictionary<string, string>
            {
                ["members"] = SteamUser.GetSteamID().ToString(), ["max"] = maxMembers.ToString(), ["created"] = DateTime.UtcNow.Ticks.ToString()
            });
            SteamAPI.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.m_SteamID });
            SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = 1 });
        }

        public static void JoinLobby(CSteamID lobby)
        {
            var data = Read(lobby);
            bool ok = data != null && Members(data).Count < int.Parse(data["max"]);
            if (ok)
            {
                data["members"] += "," + SteamUser.GetSteamID();
                Write(lobby, data);
            }
            // A full lobby and a missing one both answer 2, whereas Steam reports a full lobby
            // with its own response, 4.
            SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID, m_EChatRoomEnterResponse = ok ? 1u : 2u });
        }

        public static void LeaveLobby(CSteamID lobby)
        {
            var data = Read(lobby);
            if (data == null) return;
            var members = Members(data);
            members.Remove(SteamUser.GetSteamID().ToString());
            data["members"] = string.Join(",", members);
            if (members.Count == 0) File.Delete(FileOf(lobby));
            else Write(lobby, data);
        }

        /// <summary>
        /// Any caller may set data on an existing lobby, and no LobbyDataUpdate_t is posted,
        /// whereas Steam lets only the lobby's owner set data and notifies the members.
        /// </summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            var data = Read(lobby);
            if (data == null) return false;
            data["data." + key] = value;
            Write(lobby, data);
            return true;
        }

        public static string GetLobbyData(CSteamID lobby, string key) =>
            Read(lobby)?.GetValueOrDefault("data." + key) ?? "";

        /// <summary>The open lobby created last, or Nil.</summary>
        internal static CSteamID NewestLobby() => Directory.GetFiles(Folder, "lobby-*.txt")
            .Select(f => new CSteamID(ulong.Parse(Path.GetFileNameWithoutExtension(f).Substring(6))))
            .Select(id => (id, data: Read(id))).Where(l => l.data != null && Members(l.data).Count < int.Parse(l.data["max"]))
            .OrderBy(l => long.Parse(l.data["created"])).Select(l => l.id).LastOrDefault();

        internal static CSteamID Owner(CSteamID lobby) =>
            Read(lobby) is { } data ? new CSteamID(ulong.Parse(Members(data)[0])) : CSteamID.Nil;
    }

    /// <summary>The Steam overlay: a friend's invite accepted by this user.</summary>
    public static class SteamOverlay
    {
        public static bool AcceptInvite(string lobbyId = null)
        {
            var lobby = lobbyId == null ? SteamMatchmaking.NewestLobby() : new CSteamID(ulong.Parse(lobbyId));
            var owner = SteamMatchmaking.Owner(lobby);
            if (!owner.IsValid()) return false;
            SteamAPI.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = lobby, m_steamIDFriend = owner });
            return true;
        }
    }

    /// <summary>Steam's relayed connections: a host's port found by its Steam ID.</summary>
    public static class SteamRelay
    {
        private static string FileOf(string steamId) => Path.Combine(SteamMatchmaking.Folder, $"user-{steamId}.port");
        public static void Publish(int port) => File.WriteAllText(FileOf(SteamUser.GetSteamID().ToString()), port.ToString());
        public static int Resolve(string steamId) =>
            ulong.TryParse(steamId, out _) && File.Exists(FileOf(steamId)) ? int.Parse(File.ReadAllText(FileOf(steamId))) : -1;
    }
}
