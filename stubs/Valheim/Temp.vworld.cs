// Temporary stand-ins for types owned by other helpers (Unity, vchar), only until main has them; deleted before the final commit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        public string name;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null);
        public static void Destroy(Object o) { }
        public static T Instantiate<T>(T o) where T : Object => o;
        public static T Instantiate<T>(T o, Vector3 p, Quaternion r) where T : Object => o;
        public static T FindObjectOfType<T>() where T : Object => null;
    }
    public partial class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => default;
        public T GetComponentInParent<T>() => default;
        public T GetComponentInChildren<T>() => default;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Array.Empty<T>();
    }
    public partial class Behaviour : Component { public bool enabled = true; }
    public partial class MonoBehaviour : Behaviour { }
    public partial class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }
    public partial class GameObject : Object
    {
        public Transform transform;
        public GameObject() { }
        public GameObject(string n) { name = n; }
        public T GetComponent<T>() => default;
        public T AddComponent<T>() where T : Component, new() => new T();
        public T GetComponentInChildren<T>() => default;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Array.Empty<T>();
        public bool activeInHierarchy => true;
        public void SetActive(bool v) { }
    }
    public partial class Transform : Component { public Vector3 position; public Quaternion rotation; public Vector3 forward; public Transform parent; public Transform Find(string n) => null; }
    public partial class Rigidbody : Component { public Vector3 velocity; public Vector3 linearVelocity; }
    public partial class Collider : Component { }
    public partial class Sprite : Object { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public struct Vector2 { public float x, y; public Vector2(float a, float b) { x = a; y = b; } }
    public partial struct Vector3
    {
        public float x, y, z;
        public Vector3(float a, float b, float c) { x = a; y = b; z = c; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector3(x / m, y / m, z / m) : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 one => new Vector3(1, 1, 1);
    }
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float a, float b, float c, float d) { x = a; y = b; z = c; w = d; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Euler(float a, float b, float c) => identity;
        public static Vector3 operator *(Quaternion q, Vector3 v) => v;
        public static Quaternion operator *(Quaternion a, Quaternion b) => a;
    }
    public struct Color { public float r, g, b, a; public static Color black => new Color(); public static Color white => new Color(); }
    public static class Mathf
    {
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Atan2(float a, float b) => (float)Math.Atan2(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Abs(int a) => Math.Abs(a);
        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static int RoundToInt(float a) => (int)Math.Round(a);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float a) => Math.Abs(a);
        public static int FloorToInt(float a) => (int)Math.Floor(a);
        public static float PerlinNoise(float a, float b) => 0.5f;
        public const float Deg2Rad = (float)(Math.PI / 180), Rad2Deg = (float)(180 / Math.PI), PI = (float)Math.PI;
    }
    public static class Time { public static float time, deltaTime, fixedDeltaTime = 0.02f, unscaledTime; public static double timeAsDouble; public static int frameCount; public static float timeScale = 1; }
    public static class Debug { public static void Log(object o) => System.Console.WriteLine(o); public static void LogWarning(object o) => System.Console.WriteLine(o); public static void LogError(object o) => System.Console.WriteLine(o); }
    public static class PlayerPrefs { public static string GetString(string k, string d = "") => d; public static float GetFloat(string k, float d = 0) => d; }
}
namespace UnityEngine.Audio { public partial class AudioMixerGroup : UnityEngine.Object { } public partial class AudioMixer : UnityEngine.Object { } }
namespace UnityEngine.UI { public partial class Slider : UnityEngine.MonoBehaviour { } public partial class Button : UnityEngine.MonoBehaviour { } }

public partial class Character : UnityEngine.MonoBehaviour { public long GetZDOID() => 0; }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { public static Player m_localPlayer; public long GetPlayerID() => 0; public string GetPlayerName() => ""; }
public partial class HitData { public float GetTotalDamage() => 0; public partial class DamageTypes { } public partial class DamageModifiers { } }
public partial class StatusEffect : UnityEngine.ScriptableObject { }
public partial class Attack { }
public partial class Talker : UnityEngine.MonoBehaviour { public enum Type { Whisper, Normal, Shout, Ping } }
public partial class Skills { public enum SkillType { None, Swords } }
public partial class EffectList { }
public enum DestructibleType { None, Default, Tree, Character }
public interface IDestructible { DestructibleType GetDestructibleType(); void Damage(HitData hit); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public partial class Player
{
    public static List<Player> GetAllPlayers() => new List<Player>();
    public void SetCraftingStation(CraftingStation s) { }
    public void StartShipControl(ShipControlls c) { }
    public Ship GetControlledShip() => null;
    public void GetAvailableRecipes(ref List<Recipe> available) { }
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1) => true;
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1) { }
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, UnityEngine.Sprite icon = null) { }
}
public partial class Humanoid
{
    public Inventory GetInventory() => null;
    public bool IsAttached() => false;
    public void AttachStart(UnityEngine.Transform attachPoint, UnityEngine.GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, UnityEngine.Vector3 detachOffset, UnityEngine.Transform cameraPos = null) { }
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) => false;
}
public partial class HitData { public partial class DamageModPair { } }
namespace UnityEngine
{
    public struct Vector4 { public float x, y, z, w; public Vector4(float a, float b, float c, float d) { x = a; y = b; z = c; w = d; } }
    public struct Vector2Int { public int x, y; }
    public static partial class Physics { public static Func<float, float, float> GroundHeight; public static float? WaterLevel; }
    public partial class Rigidbody { public float mass = 1; }
    public partial class Transform { public Vector3 right; public Vector3 InverseTransformPoint(Vector3 p) => p; public void SetParent(Transform t, bool w) { } }
    public partial class RectTransform : Transform { }
    public static class Input { public static bool GetKeyDown(KeyCode k) => false; }
    public enum KeyCode { Escape }
    public partial class Object { public int GetInstanceID() => 0; }
    public static partial class Random { public static float Range(float a, float b) => a; }
    public partial struct Vector3 { }
}
