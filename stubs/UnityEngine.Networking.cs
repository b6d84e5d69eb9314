// Stand-in for Unity's old networking high-level API (UnityEngine.Networking, UNet): this process
// is always the host. Objects get network ids, NetworkServer spawns and destroys them, and
// NetworkWriter/NetworkReader are a real byte buffer. A plain stand-in written for this project;
// nothing goes over a network.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        [SerializeField] uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value { get { return m_Value; } }
        public bool IsEmpty() { return m_Value == 0; }
        public static readonly NetworkInstanceId Zero = new NetworkInstanceId(0);
        public bool Equals(NetworkInstanceId other) { return m_Value == other.m_Value; }
        public override bool Equals(object obj) { return obj is NetworkInstanceId o && Equals(o); }
        public override int GetHashCode() { return (int)m_Value; }
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) { return a.m_Value == b.m_Value; }
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) { return a.m_Value != b.m_Value; }
        public override string ToString() { return m_Value.ToString(); }
    }

    // Each live identity gets a fresh id when it wakes (or when spawned before waking).
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint nextId = 1;
        static readonly Dictionary<uint, NetworkIdentity> live = new Dictionary<uint, NetworkIdentity>();
        NetworkInstanceId m_NetId;

        public NetworkInstanceId netId { get { return m_NetId; } }
        // On the host every object is under this process's authority.
        public bool hasAuthority { get; internal set; } = true;

        /// <summary>
        /// Every identity takes an id as soon as it wakes in this stub, whereas UNet leaves netId
        /// empty until the server spawns the object.
        /// </summary>
        void Awake() { EnsureId(); }
        void OnDestroy()
        {
            if (live.TryGetValue(m_NetId.Value, out NetworkIdentity me) && ReferenceEquals(me, this)) live.Remove(m_NetId.Value);
        }

        // A clone arrives with its original's id copied in; it gets its own.
        internal void EnsureId()
        {
            if (!m_NetId.IsEmpty() && live.TryGetValue(m_NetId.Value, out NetworkIdentity me) && ReferenceEquals(me, this)) return;
            m_NetId = new NetworkInstanceId(nextId++);
            live[m_NetId.Value] = this;
        }

        internal static GameObject Find(NetworkInstanceId id)
        {
            return live.TryGetValue(id.Value, out NetworkIdentity ni) && ni ? ni.gameObject : null;
        }
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity m_Identity;

        NetworkIdentity identity
        {
            get
            {
                if (!m_Identity) m_Identity = GetComponent<NetworkIdentity>();
                return m_Identity;
            }
        }
        public bool hasAuthority { get { return !identity || identity.hasAuthority; } }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
    }

    /// <summary>
    /// This class only stores its settings in this stub: nothing is sent or interpolated, unlike
    /// UNet's NetworkTransform, which sends the transform to clients at the send interval.
    /// </summary>
    public class NetworkTransform : NetworkBehaviour
    {
        public enum TransformSyncMode { SyncNone = 0, SyncTransform = 1, SyncRigidbody2D = 2, SyncRigidbody3D = 3, SyncCharacterController = 4 }
        public enum AxisSyncMode { None, AxisX, AxisY, AxisZ, AxisXY, AxisXZ, AxisYZ, AxisXYZ }

        [SerializeField] TransformSyncMode m_TransformSyncMode = TransformSyncMode.SyncNone;
        [SerializeField] float m_SendInterval = 0.1f;
        [SerializeField] AxisSyncMode m_SyncRotationAxis = AxisSyncMode.AxisXYZ;
        [SerializeField] float m_InterpolateMovement = 1f;
        [SerializeField] float m_InterpolateRotation = 1f;

        public TransformSyncMode transformSyncMode { get { return m_TransformSyncMode; } set { m_TransformSyncMode = value; } }
        public float sendInterval { get { return m_SendInterval; } set { m_SendInterval = value; } }
        public AxisSyncMode syncRotationAxis { get { return m_SyncRotationAxis; } set { m_SyncRotationAxis = value; } }
        public float interpolateMovement { get { return m_InterpolateMovement; } set { m_InterpolateMovement = value; } }
        public float interpolateRotation { get { return m_InterpolateRotation; } set { m_InterpolateRotation = value; } }
    }

    public static class NetworkServer
    {
        // This process is the host.
        public static bool active { get; internal set; } = true;

        /// <summary>
        /// No spawn message reaches any client here. The object only gets an id if needed, then
        /// each NetworkBehaviour gets OnStartServer, then each gets OnStartClient.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            if (!obj) return;
            NetworkIdentity ni = obj.GetComponent<NetworkIdentity>();
            if (!ni) return;
            ni.EnsureId();
            foreach (NetworkBehaviour b in obj.GetComponents<NetworkBehaviour>()) b.OnStartServer();
            foreach (NetworkBehaviour b in obj.GetComponents<NetworkBehaviour>()) b.OnStartClient();
        }

        /// <summary>
        /// This is a plain local Object.Destroy in this stub; UNet also tells clients to remove the
        /// object.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            if (obj) Object.Destroy(obj);
        }
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) { return NetworkIdentity.Find(netId); }
    }

    // Little-endian byte buffer; a GameObject travels as its NetworkIdentity's netId.
    public class NetworkWriter
    {
        /// <summary>
        /// The bytes are never handed out in this stub, unlike UNet's writer, whose ToArray returns
        /// what was written.
        /// </summary>
        byte[] buffer;
        int position;

        public NetworkWriter() { buffer = new byte[64]; }

        void Put(byte b)
        {
            if (position >= buffer.Length) Array.Resize(ref buffer, Math.Max(64, buffer.Length * 2));
            buffer[position++] = b;
        }
        void PutBits(ulong v, int bytes)
        {
            for (int i = 0; i < bytes; i++) Put((byte)(v >> (8 * i)));
        }

        public void Write(byte value) { Put(value); }
        public void Write(bool value) { Put(value ? (byte)1 : (byte)0); }
        public void Write(uint value) { PutBits(value, 4); }
        public void Write(float value) { Write(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0)); }
        /// <summary>
        /// This puts seven bits in each byte, low bits first, and sets the high bit while more
        /// bytes follow; for example, 300 gives 0xAC then 0x02. UNet packs a uint in a different
        /// scheme, so these bytes do not match its own.
        /// </summary>
        public void WritePackedUInt32(uint value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                Put(value != 0 ? (byte)(b | 0x80) : b);
            } while (value != 0);
        }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(NetworkInstanceId value) { WritePackedUInt32(value.Value); }
        public void Write(NetworkIdentity value) { Write(value ? value.netId : NetworkInstanceId.Zero); }
        public void Write(GameObject value)
        {
            NetworkIdentity ni = value ? value.GetComponent<NetworkIdentity>() : null;
            Write(ni);
        }
    }

    public class NetworkReader
    {
        readonly byte[] buffer;
        readonly int length;
        int position;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { this.buffer = buffer; length = buffer.Length; }

        byte Take()
        {
            if (position >= length) throw new IndexOutOfRangeException("NetworkReader: read past the end (" + length + " bytes)");
            return buffer[position++];
        }
        ulong TakeBits(int bytes)
        {
            ulong v = 0;
            for (int i = 0; i < bytes; i++) v |= (ulong)Take() << (8 * i);
            return v;
        }

        public byte ReadByte() { return Take(); }
        public bool ReadBoolean() { return Take() != 0; }
        public uint ReadUInt32() { return (uint)TakeBits(4); }
        public float ReadSingle() { return BitConverter.ToSingle(BitConverter.GetBytes(ReadUInt32()), 0); }
        public uint ReadPackedUInt32()
        {
            uint v = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = Take();
                v |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return v;
            }
        }
        public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
        public NetworkInstanceId ReadNetworkId() { return new NetworkInstanceId(ReadPackedUInt32()); }
        public GameObject ReadGameObject()
        {
            NetworkInstanceId id = ReadNetworkId();
            return id.IsEmpty() ? null : NetworkIdentity.Find(id);
        }
    }
}
