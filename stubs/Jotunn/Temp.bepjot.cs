using System.Collections.Generic;
namespace UnityEngine
{
    public class Object
    {
        public string name;
        public static implicit operator bool(Object o) => o != null;
        public static T Instantiate<T>(T o, Transform parent) where T : Object => o;
    }
    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform;
        public T GetComponent<T>() => default;
    }
    public class Transform : Component { }
    public class GameObject : Object
    {
        public GameObject(string n) { }
        public Transform transform;
        public void SetActive(bool b) { }
        public T GetComponent<T>() => default;
    }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }
    public class Texture2D : Object { public Texture2D(int w, int h, TextureFormat f, bool m) { } }
    public enum TextureFormat { RGBA32 }
    public struct Rect { public Rect(float x, float y, float w, float h) { } }
    public struct Vector2 { public Vector2(float x, float y) { } }
    public struct Quaternion { public static Quaternion identity; }
    public class Sprite : Object { public static Sprite Create(Texture2D t, Rect r, Vector2 p) => null; }
}
public class ItemDrop : UnityEngine.Component
{
    public ItemData m_itemData;
    public class ItemData { public UnityEngine.GameObject m_dropPrefab; public SharedData m_shared; public class SharedData { public string m_name, m_description; public int m_maxStackSize; public PieceTable m_buildPieces; } }
}
public class Piece : UnityEngine.Component
{
    public string m_name, m_description; public PieceCategory m_category; public CraftingStation m_craftingStation; public Requirement[] m_resources;
    public enum PieceCategory { Misc }
    public class Requirement { public ItemDrop m_resItem; public int m_amount, m_amountPerLevel; public bool m_recover; }
}
public class Recipe : UnityEngine.ScriptableObject { public ItemDrop m_item; public int m_amount, m_minStationLevel; public bool m_enabled; public CraftingStation m_craftingStation, m_repairStation; public Piece.Requirement[] m_resources; }
public class CraftingStation : UnityEngine.Component { }
public class StatusEffect : UnityEngine.ScriptableObject { }
public class PieceTable : UnityEngine.Component { public List<UnityEngine.GameObject> m_pieces; }
public class ObjectDB : UnityEngine.Component { public static ObjectDB instance; public List<UnityEngine.GameObject> m_items; public List<Recipe> m_recipes; public List<StatusEffect> m_StatusEffects; public UnityEngine.GameObject GetItemPrefab(string n) => null; }
public class ZNetScene : UnityEngine.Component { public static ZNetScene instance; public List<UnityEngine.GameObject> m_prefabs; public UnityEngine.GameObject GetPrefab(string n) => null; }
public static class StringExtensionMethods { public static int GetStableHashCode(this string s) => 0; }
