// Stand-in for UnityEngine.Networking (UNet): the host is both server and client; objects are
// found by their NetworkIdentity's id; writers and readers carry values through a byte stream.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) => Value = value;
        public static NetworkInstanceId Invalid => new(uint.MaxValue);
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public class NetworkIdentity : Component
    {
        static uint next = 1;
        uint id;
        /// <summary>Every identity gets its id the first time it is asked in the world.</summary>
        public NetworkInstanceId netId => new(gameObject.inWorld ? (id == 0 ? id = next++ : id) : 0);
        /// <summary>
        /// Always true here, for any object and either side. In UNet it is true only where this
        /// peer holds authority over the object.
        /// </summary>
        public bool hasAuthority => true;

        internal static GameObject Find(NetworkInstanceId netId) => netId.Value == 0 ? null :
            World.Objects.Select(g => g.GetComponent<NetworkIdentity>()).FirstOrDefault(n => n && n.id == netId.Value)?.gameObject;
    }

    public static class NetworkServer
    {
        /// <summary>
        /// Always true here. In UNet it is true only while a server is running.
        /// </summary>
        public static bool active => true;
        /// <summary>
        /// This only brings an object that is not yet in the world into it. Unlike UNet, no spawn
        /// message reaches any client.
        /// </summary>
        public static void Spawn(GameObject obj) { if (obj && !obj.inWorld) World.Adopt(obj); }
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }


    public class NetworkWriter
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter w;
        public NetworkWriter() => w = new BinaryWriter(stream);
        public byte[] ToArray() => stream.ToArray();
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(string v) => w.Write(v ?? "");
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(Quaternion v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        public void Write(NetworkInstanceId v) => w.Write(v.Value);
        public void Write(GameObject v) => w.Write(v && v.GetComponent<NetworkIdentity>() is NetworkIdentity n && n ? n.netId.Value : 0u);
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) => r = new BinaryReader(new MemoryStream(buffer));
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public bool ReadBoolean() => r.ReadBoolean();
        public string ReadString() => r.ReadString();
        public NetworkInstanceId ReadNetworkId() => new(r.ReadUInt32());
        public GameObject ReadGameObject() => NetworkIdentity.Find(new NetworkInstanceId(r.ReadUInt32()));
    }
}
