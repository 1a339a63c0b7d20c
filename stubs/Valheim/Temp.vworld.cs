// Temporary stand-ins for types owned by other helpers (urender, vchar), only until main has them; deleted before the final commit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Sprite : Object { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
}
namespace UnityEngine.Audio { public partial class AudioMixerGroup : UnityEngine.Object { } }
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
