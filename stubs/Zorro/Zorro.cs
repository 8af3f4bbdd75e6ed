// Stand-in for the game's Zorro framework: singletons, UI pages and binary serialisation (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Zorro.Core
{
    // A scene behaviour reachable through a static Instance (set in Awake, else the live one found).
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T instance;
        public static T Instance
        {
            get
            {
                if (instance == null) instance = UnityEngine.Object.FindAnyObjectByType<T>();
                return instance;
            }
            protected set => instance = value;
        }
        protected virtual void Awake() => instance = this as T;
        protected virtual void OnDestroy() { if (instance == this) instance = null; }
    }

    // A settings asset reachable through a static Instance; created on first use.
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        static T instance;
        public static T Instance
        {
            get
            {
                if (instance == null) instance = ScriptableObject.CreateInstance<T>();
                return instance;
            }
            set => instance = value;
        }
    }

    // A behaviour that lives across scenes and is created on first use.
    public class RetrievableSingleton<T> : MonoBehaviour where T : RetrievableSingleton<T>
    {
        static T instance;
        public static T Instance
        {
            get
            {
                if (instance == null) instance = UnityEngine.Object.FindAnyObjectByType<T>();
                if (instance == null)
                {
                    var go = new GameObject(typeof(T).Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    instance = go.AddComponent<T>();
                }
                return instance;
            }
        }
        public static bool InstanceExists => instance != null || UnityEngine.Object.FindAnyObjectByType<T>() != null;
    }

    public class RetrievableResourceSingleton<T> : RetrievableSingleton<T> where T : RetrievableSingleton<T> { }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);
        void Deserialize(BinaryDeserializer deserializer);

        static byte[] ToManagedArray<T>(T obj) where T : IBinarySerializable
        {
            var serializer = new BinarySerializer();
            obj.Serialize(serializer);
            return serializer.buffer.ToArray();
        }

        static T GetFromManagedArray<T>(byte[] data) where T : IBinarySerializable, new()
        {
            var obj = new T();
            obj.Deserialize(new BinaryDeserializer(data));
            return obj;
        }
    }

    public class BinarySerializer
    {
        internal readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter writer;
        public BinarySerializer() { writer = new BinaryWriter(buffer, Encoding.UTF8); }
        public void WriteByte(byte value) => writer.Write(value);
        public void WriteBool(bool value) => writer.Write(value);
        public void WriteShort(short value) => writer.Write(value);
        public void WriteUshort(ushort value) => writer.Write(value);
        public void WriteInt(int value) => writer.Write(value);
        public void WriteUInt(uint value) => writer.Write(value);
        public void WriteLong(long value) => writer.Write(value);
        public void WriteFloat(float value) => writer.Write(value);
        public void WriteDouble(double value) => writer.Write(value);
        public void WriteString(string value, Encoding encoding = null) => writer.Write(value ?? "");
        public void WriteVector3(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public void WriteQuaternion(Quaternion value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); writer.Write(value.w); }
        public void WriteBytes(byte[] value) { writer.Write(value.Length); writer.Write(value); }
        public byte[] ToArray() => buffer.ToArray();
    }

    public class BinaryDeserializer
    {
        readonly BinaryReader reader;
        public BinaryDeserializer(byte[] data) { reader = new BinaryReader(new MemoryStream(data ?? new byte[0]), Encoding.UTF8); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBool() => reader.ReadBoolean();
        public short ReadShort() => reader.ReadInt16();
        public ushort ReadUShort() => reader.ReadUInt16();
        public int ReadInt() => reader.ReadInt32();
        public uint ReadUInt() => reader.ReadUInt32();
        public long ReadLong() => reader.ReadInt64();
        public float ReadFloat() => reader.ReadSingle();
        public double ReadDouble() => reader.ReadDouble();
        public string ReadString(Encoding encoding = null) => reader.ReadString();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public byte[] ReadBytes() => reader.ReadBytes(reader.ReadInt32());
        public bool IsDone => reader.BaseStream.Position >= reader.BaseStream.Length;
    }
}

namespace Zorro.UI
{
    // A page of a UIPageHandler; only one page of a handler is shown at a time.
    public class UIPage : MonoBehaviour
    {
        protected UIPageHandler pageHandler;
        public T GetPageHandler<T>() where T : UIPageHandler
        {
            if (pageHandler == null) pageHandler = GetComponentInParent<UIPageHandler>(true);
            return pageHandler as T;
        }
        internal void SetPageHandler(UIPageHandler handler) => pageHandler = handler;
        public virtual void OnPageEnter() { }
        public virtual void OnPageExit() { }
    }

    public abstract class PageTransistion
    {
        public abstract void Transistion(UIPage from, UIPage to);
    }

    public class SetActivePageTransistion : PageTransistion
    {
        public override void Transistion(UIPage from, UIPage to)
        {
            if (from != null) from.gameObject.SetActive(false);
            if (to != null) to.gameObject.SetActive(true);
        }
    }

    // Holds its child pages by type in _pages and switches between them.
    public class UIPageHandler : MonoBehaviour
    {
        Dictionary<Type, UIPage> _pages = new Dictionary<Type, UIPage>();
        UIPage current;
        public UIPage currentPage
        {
            get { if (current == null) current = RegisterPages().Values.FirstOrDefault(p => p != null && p.gameObject.activeSelf); return current; }
            private set => current = value;
        }

        protected virtual void Awake() => RegisterPages();

        // Adds the child pages not held yet (in Awake, and again when a lookup misses).
        protected Dictionary<Type, UIPage> RegisterPages()
        {
            foreach (UIPage page in GetComponentsInChildren<UIPage>(true))
            {
                if (!_pages.ContainsKey(page.GetType())) _pages[page.GetType()] = page;
                page.SetPageHandler(this);
            }
            return _pages;
        }

        public UIPage GetPage<T>() where T : UIPage
        {
            if (_pages.TryGetValue(typeof(T), out UIPage page) && page != null) return page;
            return RegisterPages().TryGetValue(typeof(T), out page) ? page : null;
        }

        public UIPage TransistionToPage<T>() where T : UIPage => TransistionToPage<T>(new SetActivePageTransistion());
        public UIPage TransistionToPage<T>(PageTransistion transistion) where T : UIPage
        {
            UIPage page = GetPage<T>();
            if (page == null) throw new KeyNotFoundException("No page of type " + typeof(T).Name + " in " + name);
            return TransistionToPage(page, transistion);
        }

        public UIPage TransistionToPage(UIPage page, PageTransistion transistion)
        {
            UIPage from = currentPage;
            if (from != null && from != page) from.OnPageExit();
            (transistion ?? new SetActivePageTransistion()).Transistion(from == page ? null : from, page);
            currentPage = page;
            page.OnPageEnter();
            return page;
        }
    }
}
