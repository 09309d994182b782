// Stand-in for the FMOD sound engine and its engine integration (FMOD, FMOD.Studio, FMODUnity): no
// device; buses keep their volumes, and each sound that would be heard is printed with its event
// path and position. Events are loaded into the bank by RuntimeManager.PathToEventReference.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace FMOD
{
    public enum RESULT { OK, ERR_INVALID_HANDLE }

    [Serializable]
    public struct GUID : IEquatable<GUID>
    {
        public int Data1, Data2, Data3, Data4;
        public bool Equals(GUID o) => Data1 == o.Data1 && Data2 == o.Data2 && Data3 == o.Data3 && Data4 == o.Data4;
        public override bool Equals(object o) => o is GUID g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Data1, Data2, Data3, Data4);
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    public struct Bus
    {
        internal string path;
        public RESULT setVolume(float volume) { FMODUnity.RuntimeManager.volumes[path] = volume; return RESULT.OK; }
        public RESULT getVolume(out float volume)
        {
            volume = FMODUnity.RuntimeManager.volumes.TryGetValue(path, out float v) ? v : 1;
            return RESULT.OK;
        }
    }

    public struct EventInstance
    {
        internal string path;
        public bool isValid() => path != null;
        public void clearHandle() => path = null;
        public RESULT start() => Print("start");
        /// <summary>
        /// The stop mode is ignored here: both modes print the same line, whereas FMOD fades the
        /// event out under ALLOWFADEOUT.
        /// </summary>
        public RESULT stop(STOP_MODE mode) => Print("stop");
        public RESULT release() => Print("release");

        private RESULT Print(string what)
        {
            if (path == null) return RESULT.ERR_INVALID_HANDLE;
            Console.WriteLine($"[FMOD] {path} {what}");
            return RESULT.OK;
        }
    }
}

namespace FMODUnity
{
    using FMOD;
    using FMOD.Studio;

    [Serializable]
    public struct EventReference
    {
        public GUID Guid;
        public string Path;
    }

    public class StudioListener : MonoBehaviour { }

    public static class RuntimeManager
    {
        internal static readonly Dictionary<string, float> volumes = new Dictionary<string, float>();
        private static readonly Dictionary<GUID, string> bank = new Dictionary<GUID, string>();

        /// <summary>Loads an event into the bank; its GUID follows from its path.</summary>
        public static EventReference PathToEventReference(string path)
        {
            // Here the GUID is built from a hash of the path and kept in a local table. In FMOD an
            // event's GUID comes from its loaded banks.
            byte[] h = MD5.HashData(Encoding.UTF8.GetBytes(path));
            var guid = new GUID { Data1 = BitConverter.ToInt32(h, 0), Data2 = BitConverter.ToInt32(h, 4), Data3 = BitConverter.ToInt32(h, 8), Data4 = BitConverter.ToInt32(h, 12) };
            bank[guid] = path;
            return new EventReference { Guid = guid, Path = path };
        }

        public static Bus GetBus(string path) => new Bus { path = path };

        public static void PlayOneShot(EventReference eventReference, Vector3 position = default) =>
            PlayOneShot(eventReference.Guid, position);

        public static void PlayOneShot(GUID guid, Vector3 position = default) =>
            Console.WriteLine($"[FMOD] play {(bank.TryGetValue(guid, out string path) ? path : "(unknown event)")} at {position}");

        public static EventInstance CreateInstance(EventReference eventReference) =>
            new EventInstance { path = bank.TryGetValue(eventReference.Guid, out string path) ? path : null };
    }
}
