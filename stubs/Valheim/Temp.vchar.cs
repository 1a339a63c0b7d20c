// Temporary stand-ins for types owned by other helpers; deleted before the final commit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        public static implicit operator bool(Object o) => o != null;
        public static void Destroy(Object o) { }
        public static T Instantiate<T>(T o) where T : Object => o;
        public static T Instantiate<T>(T o, Vector3 p, Quaternion r) where T : Object => o;
    }
    public class Component : Object
    {
        public Transform transform;
        public GameObject gameObject;
        public T GetComponent<T>() => default;
        public T GetComponentInChildren<T>() => default;
        public T GetComponentInParent<T>() => default;
    }
    public class Behaviour : Component { public bool enabled; }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }
    public class MonoBehaviour : Behaviour { }
    public class GameObject : Object
    {
        public Transform transform;
        public T GetComponent<T>() => default;
        public T AddComponent<T>() => default;
        public void SetActive(bool v) { }
    }
    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 forward;
        public Transform parent;
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized => this;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => 0;
    }
    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }
    public struct Color { public float r, g, b, a; public static Color white => default; }
    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float a, float b) => Math.Clamp(v, a, b);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }
    public static class Time { public static float time; public static float deltaTime; public static float fixedDeltaTime; }
    public class Rigidbody : Component { public Vector3 linearVelocity; public Vector3 velocity; public Vector3 position; public bool isKinematic; public bool useGravity; }
    public class Collider : Component { }
    public class Sprite : Object { }
    public class Animator : Behaviour { public void SetBool(int h, bool v) { } public bool GetBool(int h) => false; public void SetTrigger(string s) { } public float speed; }
    public class Renderer : Component { }
    public class Camera : Behaviour { }
    public static class Debug { public static void Log(object o) { } }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s)
    {
        int a = 5381, b = a;
        for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
        {
            a = ((a << 5) + a) ^ s[i];
            if (i == s.Length - 1 || s[i + 1] == '\0') break;
            b = ((b << 5) + b) ^ s[i + 1];
        }
        return a + b * 1566083941;
    }
}
public class ItemDrop : UnityEngine.MonoBehaviour
{
    public ItemData m_itemData;
    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack;
        public bool m_equipped;
        public float m_durability;
        public UnityEngine.GameObject m_dropPrefab;
        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public float m_armor;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public bool m_useDurability;
            public Skills.SkillType m_skillType;
        }
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }
        public bool IsWeapon() => false;
        public bool IsEquipable() => false;
        public float GetArmor() => m_shared.m_armor;
    }
}
public class Inventory
{
    public List<ItemDrop.ItemData> GetAllItems() => null;
    public bool RemoveItem(ItemDrop.ItemData item) => false;
    public bool RemoveItem(ItemDrop.ItemData item, int amount) => false;
    public bool ContainsItem(ItemDrop.ItemData item) => false;
}
public class ZDOID { public static ZDOID None => null; }
public class ZNetView : UnityEngine.MonoBehaviour { public bool IsOwner() => true; public bool IsValid() => true; }
public class ZPackage
{
    public void Write(float v) { }
    public void Write(int v) { }
    public void Write(bool v) { }
    public void Write(string v) { }
    public void Write(UnityEngine.Vector3 v) { }
    public void Write(ZDOID v) { }
    public float ReadSingle() => 0;
    public int ReadInt() => 0;
    public bool ReadBool() => false;
    public string ReadString() => null;
    public UnityEngine.Vector3 ReadVector3() => default;
    public ZDOID ReadZDOID() => null;
}
public class MessageHud : UnityEngine.MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    public void ShowMessage(MessageType type, string text, int amount = 0, UnityEngine.Sprite icon = null) { }
}
public class Piece : UnityEngine.MonoBehaviour { }
public class CraftingStation : UnityEngine.MonoBehaviour { public string m_name; }
public class Recipe : UnityEngine.Object { }
public class PieceTable : UnityEngine.MonoBehaviour { }
public class Ship : UnityEngine.MonoBehaviour { }
public class Chat : UnityEngine.MonoBehaviour { }
public class WaterVolume : UnityEngine.MonoBehaviour { }
public static class ZInput { public static float GetMouseScrollWheel() => 0; }

namespace BepInEx { public class VcharTempNs_BepInEx { } }
namespace BepInEx.Configuration { public class VcharTempNs_BepInEx_Configuration { } }
namespace BepInEx.Logging { public class VcharTempNs_BepInEx_Logging { } }
namespace BepInEx.Bootstrap { public class VcharTempNs_BepInEx_Bootstrap { } }
namespace Jotunn.Managers { public class VcharTempNs_Jotunn_Managers { } }
namespace Jotunn.Entities { public class VcharTempNs_Jotunn_Entities { } }
namespace Jotunn.Configs { public class VcharTempNs_Jotunn_Configs { } }
namespace Jotunn.Utils { public class VcharTempNs_Jotunn_Utils { } }
namespace Jotunn.Extensions { public class VcharTempNs_Jotunn_Extensions { } }
namespace Jotunn.GUI { public class VcharTempNs_Jotunn_GUI { } }
namespace UnityEngine.Rendering { public class VcharTempNs_UnityEngine_Rendering { } }
namespace UnityEngine.UI { public class VcharTempNs_UnityEngine_UI { } }
namespace UnityEngine.SceneManagement { public class VcharTempNs_UnityEngine_SceneManagement { } }
namespace UnityEngine.Events { public class VcharTempNs_UnityEngine_Events { } }
namespace UnityEngine.EventSystems { public class VcharTempNs_UnityEngine_EventSystems { } }
namespace UnityEngine.Serialization { public class VcharTempNs_UnityEngine_Serialization { } }
namespace UnityEngine.Playables { public class VcharTempNs_UnityEngine_Playables { } }
namespace UnityEngine.Audio { public class VcharTempNs_UnityEngine_Audio { } }
namespace UnityEngine.Animations { public class VcharTempNs_UnityEngine_Animations { } }
