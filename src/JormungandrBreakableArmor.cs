/*
 * Models one breakable armor piece of a boss. Initialize builds the piece's mesh, renderer and
 * convex collider. SetContact switches the collider on and off while the piece is intact. Hits
 * arrive through Damage, which first offers each hit to the coop runtime. Otherwise, and for hits
 * routed back through DamageFromCoop, ApplyDamage checks the hit, lowers health and, at zero,
 * hides the piece, throws a debris copy and fires the break callback. Restore and SetInitialHealth
 * set health from outside values, and LateUpdate animates the debris along a fixed arc.
 */
using System;
using UnityEngine;
namespace JormungandrWorldSerpent {
/// <summary>
/// Only the remote controller records contact, and only while the collider is on and the piece is
/// intact. The radius is the bounds extent length plus 2, clamped to 2..20, so an extent length of
/// 3 gives 5.
/// </summary>
internal sealed class JormungandrBreakableArmor : MonoBehaviour, IDestructible { private JormungandrWorldBoss boss; private Mesh shape; private MeshRenderer shell; private Action<JormungandrBreakableArmor> onBreak; private MeshCollider contact; private HitData lastHit; private Vector3 lastLiveContactCenter; private float lastLiveContactRadius; private float lastLiveContactAt = float.NegativeInfinity; private GameObject debris; private Vector3 debrisOrigin; private Vector3 debrisVelocity; private float debrisStart; private void RememberContact() {
if (!JormungandrNetworkSession.RemoteController || !contact.enabled || !Intact) return; Bounds b = contact.bounds; lastLiveContactAt = Time.unscaledTime; lastLiveContactCenter = b.center; lastLiveContactRadius = Mathf.Clamp(b.extents.magnitude + 2f, 2f, 20f); }
/// <summary>
/// A coop hit counts as a recent contact within 0.75 s of unscaled time and inside the stored
/// sphere. Because of the negative-infinity default, this is never true before RememberContact has
/// run.
/// </summary>
private bool RecentContact(HitData hit) { return Time.unscaledTime - lastLiveContactAt <= 0.75f && (hit.m_point - lastLiveContactCenter).sqrMagnitude <= lastLiveContactRadius * lastLiveContactRadius; }
internal string Key { get; private set; } internal float Health { get; private set; } internal float Maximum { get; private set; } internal float InitialHealth { get; private set; } internal bool Intact { get { return Health > 0f; } }
/// <summary>
/// Health starts at hp, or at 0 when the piece is not initially intact, and the renderer shows only
/// when intact. The collider stays disabled until SetContact turns it on.
/// </summary>
internal void Initialize(JormungandrWorldBoss owner, string key, Mesh spike, Vector3 size, Material material, float hp, bool initiallyIntact, Action<JormungandrBreakableArmor> onBreak) { boss = owner; Key = key; this.onBreak = onBreak; Maximum = hp; Health = InitialHealth = initiallyIntact ? hp : 0f; shape = spike != null ? CopySpike(spike) : BuildPlate(size); gameObject.AddComponent<MeshFilter>().sharedMesh = shape; shell = gameObject.AddComponent<MeshRenderer>(); shell.sharedMaterial = material; shell.enabled = Intact; contact = gameObject.AddComponent<MeshCollider>(); contact.convex=true; contact.sharedMesh = shape; contact.enabled = false; }
/// <summary>
/// Works on an instantiated copy so the source mesh is untouched. Each vertex is scaled by 1.26
/// about the bounds centre, so a vertex 1 unit from the centre moves to 1.26.
/// </summary>
private static Mesh CopySpike(Mesh spike) { Mesh m = Mesh.Instantiate(spike); Vector3[] vertices = m.vertices; Vector3 c = spike.bounds.center; for (int i = 0; i < vertices.Length; i++) vertices[i] = c + (vertices[i] - c) * 1.26f; m.vertices = vertices; m.RecalculateBounds(); return m; }
/// <summary>
/// Builds a six-vertex wedge: four base corners and a two-vertex ridge running along z. For size
/// (2,1,4) this gives hx 1.36, hz 2.72, bottom -0.4 and crest 0.82.
/// </summary>
private static Mesh BuildPlate(Vector3 size) { float hx = Mathf.Max(0.25f, size.x * .68f), hz = Mathf.Max(0.25f, size.z * .68f), bottom = -size.y * .4f, crest = size.y * .5f + .32f; Mesh m = new Mesh { name = "Flankenpanzer" }; m.vertices=new[]{new Vector3(-hx,bottom,-hz),new Vector3(-hx,bottom,hz),new Vector3(hx,bottom,hz),new Vector3(hx,bottom,-hz),new Vector3(0,crest,-hz),new Vector3(0,crest,hz)}; m.triangles=new[]{0,2,1,0,3,2,0,1,5,0,5,4,4,5,2,4,2,3,0,4,3,1,2,5}; m.RecalculateNormals(); m.RecalculateBounds(); return m; }
internal bool Owns(JormungandrWorldBoss owner, Collider candidate) { return boss==owner && candidate==contact; }
/// <summary>
/// If the collider is already in the wanted state, it only refreshes the contact memory. On
/// enabling, each collider on current players that is enabled at that moment is set to ignore this
/// one.
/// </summary>
internal void SetContact(bool active) { bool enabledNow = active && Intact; if (contact.enabled == enabledNow) { if (enabledNow) RememberContact(); return; } contact.enabled = enabledNow; if (!enabledNow) return; RememberContact(); foreach (Player player in Player.GetAllPlayers()) { if (player == null) continue; Collider[] colliders = player.GetComponentsInChildren<Collider>(); for (int i = 0; i < colliders.Length; i++) { if (colliders[i].enabled) Physics.IgnoreCollision(contact, colliders[i]); } } }
internal void SetInitialHealth(float hp) { InitialHealth = hp; Restore(hp); }
/// <summary>
/// NaN, infinite or negative values are ignored, and health is capped at Maximum. Contact memory is
/// cleared if the piece was broken before or is broken now, so coop grace never spans a break.
/// Clearing lastHit restarts the duplicate check.
/// </summary>
internal void Restore(float hp) { if (float.IsNaN(hp) || float.IsInfinity(hp) || hp < 0f) return; bool wasIntact=Intact; Health = Mathf.Min(hp, Maximum); if (!wasIntact || !Intact) lastLiveContactAt=float.NegativeInfinity; lastHit=null; shell.enabled=Intact; if (!Intact) contact.enabled=false; }
internal void HideForDeath() { contact.enabled=false; shell.enabled=false; }
public DestructibleType GetDestructibleType() { return DestructibleType.Character; }
/// <summary>
/// When ForwardHit returns true, no damage is applied locally.
/// </summary>
public void Damage(HitData hit) { if (JormungandrCoopRuntime.ForwardHit(boss, hit, "armor", 0, Key, JormRune.None)) return; ApplyDamage(hit, false); }
internal float DamageFromCoop(HitData hit) { return ApplyDamage(hit, true); }
private float Reject(string reason) { JormungandrDiagnostics.Event("ARMOR_HIT_REJECT", "id=" + Key + " reason=" + reason + " hp=" + Health); return 0f; }
/// <summary>
/// Checks run in a fixed order, and each rejection returns 0. A coop hit that lands with the
/// collider off is still accepted after a recent contact. The amount dealt is capped at the
/// remaining health: with health 30 and damage 50, it deals 30 and the piece breaks.
/// </summary>
private float ApplyDamage(HitData hit, bool fromCoop) { if (!Intact || boss.SharedHealth == null || boss.SharedHealth.Dead) return Reject("broken_or_dead"); if (hit==null || !(hit.GetAttacker() is Player)) return Reject("invalid_attacker"); if (!boss.ArenaAllowsDamage(hit)) return Reject("arena_boundary"); if (ReferenceEquals(hit,lastHit)) return Reject("duplicate_hit"); if (!contact.enabled && (!fromCoop || !RecentContact(hit))) return Reject("contact_disabled"); if (!contact.enabled) JormungandrDiagnostics.Event("NET_ARMOR_CONTACT_GRACE", "id=" + Key); float damage = hit.GetTotalDamage() * JormungandrCombatRunes.WeaponBonus(hit); if (!(damage > 0f) || float.IsInfinity(damage)) return Reject("invalid_damage"); lastHit=hit; float amount = Mathf.Min(Health, damage); Health -= amount; JormungandrAudio.Emit(Intact ? "armor_hit" : "armor_break", hit.m_point, 1f, 1f); DamageText.instance?.ShowText(DamageText.TextType.Normal, hit.m_point, amount, false); JormungandrDiagnostics.Event("ARMOR_HIT", "id=" + Key + " hp=" + Health); if (!Intact) { HideForDeath(); LaunchDebris(hit); onBreak?.Invoke(this); JormungandrDiagnostics.Event("ARMOR_BREAK", "id=" + Key); } Plugin.Instance?.SaveResourceProgress(boss); return amount; }
private void LaunchDebris(HitData hit) {
 if (debris!=null) Destroy(debris);
 // Any earlier debris is replaced. The new object copies this piece's world position, rotation and
 // lossy scale.
 debris=new GameObject("Abgesprengter Jörmungandr-Panzer"); debris.transform.SetPositionAndRotation(transform.position, transform.rotation); debris.transform.localScale=transform.lossyScale;
 debris.AddComponent<MeshFilter>().sharedMesh=shape; debris.AddComponent<MeshRenderer>().sharedMaterial=shell.sharedMaterial;
 // Launch velocity is 7 upward plus 8 along the hit direction.
 debrisOrigin=transform.position; debrisVelocity=transform.up*7f + hit.m_dir.normalized*8f; debrisStart=Time.time;
}
/// <summary>
/// Position follows origin + v·t − 4.9·t², which is half of 9.8 gravity. The debris spins as it
/// flies and is destroyed after 2.5 s.
/// </summary>
private void LateUpdate() { if (debris==null) return; float t=Time.time-debrisStart; if (t>=2.5f) { Destroy(debris); return; } debris.transform.position=debrisOrigin+debrisVelocity*t+Vector3.down*(4.9f*t*t); debris.transform.Rotate(90f*Time.deltaTime,180f*Time.deltaTime,0f); }
/// <summary>
/// Destroys the debris and the mesh this component created.
/// </summary>
private void OnDestroy() { if (debris!=null) Destroy(debris); if (shape!=null) Destroy(shape); }
}
}
