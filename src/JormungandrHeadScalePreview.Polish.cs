/*
 * Client-side decoration for equipment and a relic display stand. Each component checks
 * JormungandrNetworkSession.Headless before it builds or animates anything. Emission pulsing, the
 * turntable and the glow nodes run on per-frame timers and write per-renderer or per-transform
 * state only. JormRelicStandArt.Configure prepares a stand: it sets native ItemStand fields
 * through reflection and attaches JormRelicStandVisualFix. Once per process, it also patches every
 * matching ItemStand.CanAttach overload. JormRelicStandVisualFix then re-parents whatever visual
 * the stand shows onto the anchor passed to Configure. JormPolishOrbit builds small glowing
 * spheres with point lights on a weapon's longest axis or on given armour bones, and animates them
 * while the local player is near.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

/// Client-side pulse of a model's authored emission colours.
public sealed class JormPolishEmission : MonoBehaviour
{
    /// <summary>
    /// One entry per renderer and material index whose authored emission is visible, filled once in
    /// Start.
    /// </summary>
    private readonly List<Slot> slots = new();
    /// <summary>
    /// Stays null on headless hosts, and Update uses that to skip all work.
    /// </summary>
    private MaterialPropertyBlock block;
    private float next;
    /// <summary>
    /// Colours with a brightest component at or below .01 are skipped, so materials with emission
    /// off are never pulsed. Each slot stores the material index so the property block can target a
    /// single submesh.
    /// </summary>
    private void Start() { if (JormungandrNetworkSession.Headless) return; block = new MaterialPropertyBlock(); foreach (var renderer in GetComponentsInChildren<Renderer>(true)) { Material[] materials = renderer.sharedMaterials; for (int i = 0; i < materials.Length; i++) { Material m = materials[i]; if (m && m.HasProperty("_EmissionColor")) { Color colour = m.GetColor("_EmissionColor"); if (colour.maxColorComponent > .01f) slots.Add(new Slot { R = renderer, I = i, C = colour }); } } } }
    /// <summary>
    /// Runs about every .15 s. The factor swings between .6 and 1.0, so an authored colour of (1,
    /// .5, 0) dims to at least (.6, .3, 0). A per-index MaterialPropertyBlock leaves the shared
    /// material itself unchanged. Renderers destroyed since Start are skipped.
    /// </summary>
    private void Update() { if (block == null || Time.time < next) return; next = Time.time + .15f; float pulse = .8f + .2f * Mathf.Sin(Time.time * 1.7f); foreach (Slot slot in slots) { if (!slot.R) continue; slot.R.GetPropertyBlock(block, slot.I); block.SetColor("_EmissionColor", slot.C * pulse); slot.R.SetPropertyBlock(block, slot.I); } }
    private sealed class Slot { internal Renderer R; internal int I; internal Color C; }
}

public sealed class JormRelicStandArt : MonoBehaviour
{
    /// <summary>
    /// Static, so the CanAttach patch is applied once per process, however many stands are
    /// configured.
    /// </summary>
    private static bool hooked;
    private void Awake() { Refresh(); }
    private void OnEnable() { Refresh(); }
    /// <summary>
    /// Hides the stand's art while it sits under an ItemDrop without an ItemStand parent. This
    /// happens when the object exists as an item rather than as a placed stand.
    /// </summary>
    private void Refresh() { bool carried = GetComponentInParent<ItemDrop>() != null && GetComponentInParent<ItemStand>() == null; foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = !carried; }
    /// <summary>
    /// Only stands whose GameObject name starts with this prefix are affected by Filter. Other item
    /// stands keep native behaviour.
    /// </summary>
    private static bool Own(ItemStand stand) => stand && stand.gameObject.name.StartsWith("Jormungandr_RelicPedestal", StringComparison.Ordinal);

    /// <summary>
    /// Called per stand piece. Returns at once when the piece has no ItemStand. The patch step runs
    /// after the first stand has been set up.
    /// </summary>
    internal static void Configure(Piece piece, Transform anchor)
    {
        ItemStand stand = piece.GetComponent<ItemStand>(); if (!stand) return;
        // The attach-point field is set according to its declared type, either Transform or
        // GameObject. Any other type is left untouched.
        FieldInfo attach = AccessTools.Field(typeof(ItemStand), "m_attachPoint");
        if (attach != null && attach.FieldType == typeof(Transform)) attach.SetValue(stand, anchor);
        else if (attach != null && attach.FieldType == typeof(GameObject)) attach.SetValue(stand, anchor.gameObject);
        FieldInfo types = AccessTools.Field(typeof(ItemStand), "m_supportedTypes");
        // The supported types are replaced by a list holding only Material, and only when the
        // field currently holds a list of item types.
        if (types?.GetValue(stand) is List<ItemDrop.ItemData.ItemType>) types.SetValue(stand, new List<ItemDrop.ItemData.ItemType>{ ItemDrop.ItemData.ItemType.Material });
        FieldInfo label = AccessTools.Field(typeof(ItemStand), "m_name"); if (label != null && label.FieldType == typeof(string)) label.SetValue(stand, "Reliktvitrine");
        // Reuses an existing visual fix on the piece, so calling Configure again only updates its
        // stand and anchor.
        var fix = piece.GetComponent<JormRelicStandVisualFix>(); if (fix == null) fix = piece.gameObject.AddComponent<JormRelicStandVisualFix>(); fix.Configure(stand, anchor);
        if (hooked) return; hooked = true;
        bool installed = false;
        try {
            foreach (MethodInfo m in typeof(ItemStand).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Every instance overload named CanAttach that returns bool and takes an ItemData
                // parameter is patched, so installed can become true more than once.
                if (m.Name != "CanAttach" || m.ReturnType != typeof(bool) || !Array.Exists(m.GetParameters(), p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                new Harmony("custom.jormungandr.worldserpent.vitrine").Patch(m, postfix: new HarmonyMethod(typeof(JormRelicStandArt), nameof(Filter)));
                installed = true; Debug.Log("[Jormungandr] VITRINE_ATTACH_FILTER installed " + m);
            }
        } catch (Exception e) { Debug.LogWarning("[Jormungandr] Vitrine attach filter: " + e); }
        // Logged when no overload matched or patching threw, so the filter is absent for the whole
        // session.
        if (!installed) Debug.LogWarning("[Jormungandr] VITRINE_ATTACH_FILTER missing native method");
    }
    /// <summary>
    /// Postfix runs after the native check. For this mod's pedestals it overrides any native result
    /// with false. All other stands are left alone.
    /// </summary>
    private static void Filter(ItemStand __instance, object[] __args, ref bool __result) { if (!Own(__instance)) return; __result = false; }
}

/// <summary>
/// Rotates only around local Y at 12 degrees per second, wrapped to 0–360. Headless hosts leave the
/// rotation unchanged.
/// </summary>
public sealed class JormRelicTurntable : MonoBehaviour { private void LateUpdate() { if (!JormungandrNetworkSession.Headless) transform.localRotation = Quaternion.Euler(0, Time.time*12f % 360f, 0); } }

// Client-only presentation repair. After native placement, the stand's
// resolved visual child is moved onto the attach anchor and its renderers are
// kept visible. No server/save/world/layout state is written.
public sealed class JormRelicStandVisualFix : MonoBehaviour
{
    /// <summary>
    /// next throttles LateUpdate to roughly every .12 s.
    /// </summary>
    private ItemStand stand; private Transform anchor; private float next;
    internal void Configure(ItemStand itemStand, Transform attachAnchor) { stand = itemStand; anchor = attachAnchor; }
    /// <summary>
    /// Falls back to the ItemStand on the same object when Configure has not run before Awake.
    /// </summary>
    private void Awake() { if (!stand) stand = GetComponent<ItemStand>(); }
    private void LateUpdate()
    {
        // Nothing happens until both stand and anchor are set, so a fix added without Configure
        // stays idle.
        if (JormungandrNetworkSession.Headless || !stand || !anchor || Time.time < next) return;
        next = Time.time + .12f;
        Transform visual = ResolveVisual(); if (!visual) return;
        // SetParent with false keeps local values, and the next line then resets them. The shown
        // item lands at the anchor's origin with no rotation and at 88% scale.
        if (visual.parent != anchor) visual.SetParent(anchor, false);
        visual.localPosition = Vector3.zero; visual.localRotation = Quaternion.identity; visual.localScale = Vector3.one * .88f;
        // Renderers are forced back on every pass. This undoes anything that hid them after
        // placement.
        foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true)) { r.enabled = true; r.forceRenderingOff = false; }
    }
    /// <summary>
    /// First tries known ItemStand fields in a fixed order and accepts the first live GameObject,
    /// Transform or Component. Otherwise it searches the hierarchy. It returns null when nothing
    /// qualifies.
    /// </summary>
    private Transform ResolveVisual()
    {
        foreach (string name in new[] { "m_visualItem", "m_visual", "m_visualObject", "m_currentVisual" })
        {
            FieldInfo f = AccessTools.Field(typeof(ItemStand), name); if (f == null) continue;
            object o = f.GetValue(stand);
            if (o is GameObject go && go) return go.transform;
            if (o is Transform tr && tr) return tr;
            if (o is Component c && c) return c.transform;
        }
        Transform best = null; int bestDepth = -1;
        foreach (Transform tr in GetComponentsInChildren<Transform>(true))
        {
            // Skips this object, the anchor and everything already under it. IsChildOf is also
            // true for the anchor itself.
            if (!tr || tr == transform || tr == anchor || tr.IsChildOf(anchor)) continue;
            if (tr.GetComponent<ItemStand>() == stand) continue;
            string n = tr.name ?? string.Empty;
            bool decorative = false;
            // Any name starting with a DecorPrefixes entry counts as part of the cabinet art and
            // is never moved. This includes "Relic vitrine", even though that name contains
            // "Relic".
            foreach (string prefix in DecorPrefixes) if (n.StartsWith(prefix, StringComparison.Ordinal)) { decorative = true; break; }
            if (decorative || !tr.GetComponentInChildren<Renderer>(true)) continue;
            // Depth counts parents up to this object, so a direct child has depth 0 and a
            // grandchild depth 1.
            int depth = 0; for (Transform p = tr.parent; p && p != transform; p = p.parent) depth++;
            // Prefer the deepest attach point, spawned clone or relic node.
            if (n == "attach" || n.EndsWith("(Clone)", StringComparison.Ordinal) || n.IndexOf("Relic", StringComparison.OrdinalIgnoreCase) >= 0) { if (depth > bestDepth) { best = tr; bestDepth = depth; } }
        }
        // A strict greater-than keeps the first candidate found at equal depth. Null when no child
        // matched the name rules.
        return best;
    }
    private static readonly string[] DecorPrefixes = { "Relic vitrine", "Dark display cabinet", "Cabinet ", "Glass case", "Top bronze rail", "Clear display glass", "Glass roof", "Turning bronze dais", "Dais gold", "Relic attachment anchor", "Vitrine ", "Cabinet gold rune", "Cabinet bronze crown" };
}

// Cosmetic glow nodes with point lights for equipped items. Client-only; the
// nodes carry no colliders and are hidden while the local player is farther
// than 26 m away.
public sealed class JormPolishOrbit : MonoBehaviour
{
    /// <summary>
    /// Selects the red BaseTint over the cyan one. It is serialized and can also be set through
    /// Configure.
    /// </summary>
    [SerializeField] private bool hatred;
    private bool armor;
    private Transform[] anchors;
    private Color[] anchorColors;
    private Renderer[] sources;
    /// <summary>
    /// motes, nodeLights and baseLocal are parallel lists that CreateNode appends to together, so
    /// index i refers to one node in each.
    /// </summary>
    private readonly List<Transform> motes = new();
    private readonly List<Light> nodeLights = new();
    private readonly List<Vector3> baseLocal = new();
    private float next;
    /// <summary>
    /// Shared by every orbit in the process and created on first use. If the shader is missing,
    /// Start returns before building any nodes.
    /// </summary>
    private static Material glowMaterial;
    private MaterialPropertyBlock tintBlock;
    internal void Configure(bool hate) { hatred = hate; }
    /// <summary>
    /// Must run before Start, because Start reads armor to choose which builder to use.
    /// </summary>
    internal void ConfigureArmor(Transform[] bones, Color[] tints) { armor = true; anchors = bones; anchorColors = tints; }
    private void Start() {
        if (JormungandrNetworkSession.Headless) return;
        if (!glowMaterial) { Shader shader = Shader.Find("Sprites/Default"); if (!shader) return; glowMaterial = new Material(shader) { name = "Jormungandr bound glow", color = Color.white, renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 10 }; }
        // Captured before any nodes exist, so the glow spheres never count toward the weapon
        // bounds.
        sources = GetComponentsInChildren<Renderer>(true);
        if (armor) BuildArmorNodes(); else BuildWeaponNodes();
        Debug.Log("[Jormungandr] EQUIPMENT_BOUND_GLOW_READY armor=" + armor + " hate=" + hatred + " nodes=" + motes.Count);
    }
    private static Color BaseTint(bool hate) => hate ? new Color(1f, .1f, .2f) : new Color(.1f, .95f, .88f);
    /// <summary>
    /// Uses the armour tint for that index only when one exists and is not near black. Otherwise it
    /// falls back to the base tint.
    /// </summary>
    private Color TintAt(int index) => armor && anchorColors != null && index < anchorColors.Length && anchorColors[index].maxColorComponent > .01f ? anchorColors[index] : BaseTint(hatred);
    private void BuildWeaponNodes() {
        if (sources == null || sources.Length == 0) return;
        bool found = false; Bounds b = new(transform.position, Vector3.one * .2f);
        // Only enabled, rendering mesh or skinned renderers on active objects are merged into one
        // world-space bounds.
        foreach (Renderer r in sources) { if (r && r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy && (r is MeshRenderer || r is SkinnedMeshRenderer)) { if (!found) { b = r.bounds; found = true; } else b.Encapsulate(r.bounds);} }
        if (!found) return;
        // The world bounds are converted to local space. Rotation can make components negative,
        // hence the Abs on the next line.
        Vector3 c = transform.InverseTransformPoint(b.center); Vector3 size = transform.InverseTransformVector(b.size);
        size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
        // The longest local extent becomes the axis, with wing perpendicular to it. Example: size
        // (.1, 1.2, .05) gives axis up, wing forward and length 1.2.
        Vector3 axis = Vector3.right, wing = Vector3.up; float length = size.x; if (size.y > length) { axis = Vector3.up; wing = Vector3.forward; length = size.y; } if (size.z > length) { axis = Vector3.forward; wing = Vector3.up; length = size.z; }
        // For length 1.2, 1.2 × .06 = .072 is clamped to .045. Short items clamp to at least .015.
        float width = Mathf.Clamp(length * .06f, .015f, .045f);
        CreateNode(transform, c - axis * length * .34f + wing * width * .4f, new Vector3(.03f,.03f,.03f), TintAt(0), .55f, 1.55f);
        CreateNode(transform, c - axis * length * .08f - wing * width * .2f, new Vector3(.026f,.026f,.026f), Color.Lerp(TintAt(0), Color.white, .15f), .42f, 1.35f);
        CreateNode(transform, c + axis * length * .18f + wing * width * .15f, new Vector3(.024f,.024f,.024f), TintAt(0), .34f, 1.15f);
        // A fourth node appears only on items longer than .55 local units, so in the example above
        // there are four nodes.
        if (length > .55f) CreateNode(transform, c + axis * length * .38f - wing * width * .1f, new Vector3(.02f,.02f,.02f), Color.Lerp(TintAt(0), Color.white, .08f), .24f, .95f);
    }
    private void BuildArmorNodes() {
        if (anchors == null || anchors.Length == 0) return;
        for (int i = 0; i < anchors.Length; i++) { Transform bone = anchors[i]; if (!bone) continue;
            Vector3 offset = OffsetForBone(bone.name);
            CreateNode(bone, offset, new Vector3(.035f,.035f,.035f), TintAt(i), .48f, 1.4f);
            // Shoulder bones get a second, smaller and paler node slightly below and forward of
            // the first.
            if (bone.name.IndexOf("Shoulder", StringComparison.OrdinalIgnoreCase) >= 0) CreateNode(bone, offset + new Vector3(0,-.05f,.015f), new Vector3(.024f,.024f,.024f), Color.Lerp(TintAt(i), Color.white, .18f), .22f, .75f);
        }
    }
    /// <summary>
    /// Checks run in order, so a bone name containing both "Head" and "Leg" gets the Head offset.
    /// Unmatched names use the final default.
    /// </summary>
    private static Vector3 OffsetForBone(string name) {
        if (name.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0) return new Vector3(0, .06f, .035f);
        if (name.IndexOf("Shoulder", StringComparison.OrdinalIgnoreCase) >= 0) return new Vector3(0, .02f, .07f);
        if (name.IndexOf("Spine", StringComparison.OrdinalIgnoreCase) >= 0) return new Vector3(0, .02f, .085f);
        if (name.IndexOf("Hips", StringComparison.OrdinalIgnoreCase) >= 0) return new Vector3(0, .02f, .07f);
        if (name.IndexOf("Leg", StringComparison.OrdinalIgnoreCase) >= 0) return new Vector3(0, .04f, .045f);
        return new Vector3(0, .03f, .055f);
    }
    private void CreateNode(Transform parent, Vector3 localPos, Vector3 scale, Color tint, float intensity, float range)
    {
        GameObject node = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        node.name = "Jormungandr bound glow node"; node.transform.SetParent(parent, false); node.transform.localPosition = localPos; node.transform.localScale = scale; node.layer = gameObject.layer;
        // Removes the sphere's collider so the nodes never take part in physics.
        if (node.TryGetComponent(out Collider col)) Destroy(col);
        var r = node.GetComponent<Renderer>();
        // The starting scale and colour are overwritten in LateUpdate by the pulsed scale and a
        // per-renderer property block.
        if (r) { r.sharedMaterial = glowMaterial; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; r.sharedMaterial.color = new Color(tint.r,tint.g,tint.b,.72f); }
        GameObject lgo = new("node light"); lgo.transform.SetParent(node.transform,false); lgo.transform.localPosition=Vector3.zero; lgo.layer=gameObject.layer;
        // Point light with no shadows, forced to per-pixel rendering.
        var l = lgo.AddComponent<Light>(); l.type=LightType.Point; l.color=Color.Lerp(tint,Color.white,.12f); l.range=range; l.intensity=intensity; l.shadows=LightShadows.None; l.renderMode=LightRenderMode.ForcePixel;
        motes.Add(node.transform); nodeLights.Add(l); baseLocal.Add(localPos);
    }
    // Armour nodes sit on the player's bones, so they go with the fitting that carries the orbit.
    private void OnDestroy() { foreach (Transform mote in motes) if (mote) Destroy(mote.gameObject); }
    /// <summary>
    /// Runs at most about every .033 s, roughly 30 times per second.
    /// </summary>
    private void LateUpdate() {
        if (motes.Count == 0 || Time.time < next) return;
        next = Time.time + .033f;
        Player player = Player.m_localPlayer;
        // 676 is 26 squared, so nodes are hidden when no local player exists or the player is 26 m
        // or more from this object.
        if (!player || (player.transform.position - transform.position).sqrMagnitude >= 676f) { for (int i = 0; i < motes.Count; i++) if (motes[i]) motes[i].gameObject.SetActive(false); return; }
        for (int i = 0; i < motes.Count; i++) if (motes[i] && !motes[i].gameObject.activeSelf) motes[i].gameObject.SetActive(true);
        float t = Time.time;
        for (int i = 0; i < motes.Count; i++) {
            Transform m = motes[i]; if (!m) continue;
            Light l = i < nodeLights.Count ? nodeLights[i] : null;
            // Uses node index i when it is within the armour colour array, and otherwise tint 0.
            Color tint = TintAt(i < (anchorColors?.Length ?? 0) ? i : 0);
            // The phase is offset by .9 rad per node so neighbouring nodes pulse out of step.
            // pulse ranges over .64–1.0.
            float pulse = .82f + .18f * Mathf.Sin(t * 2.2f + i * .9f);
            Vector3 drift = armor ? new Vector3(Mathf.Sin(t*1.2f+i)*.004f,Mathf.Cos(t*1.5f+i)*.005f,Mathf.Sin(t*1.1f+i*.7f)*.004f) : new Vector3(Mathf.Sin(t*1.6f+i)*.003f,Mathf.Cos(t*1.3f+i)*.003f,Mathf.Sin(t*1.4f+i*.5f)*.003f);
            // Drift is a few millimetres around the position stored at creation. Scale follows
            // pulse between .018 and .038, so at pulse 1 each node is .038 across.
            m.localPosition = baseLocal[i] + drift; m.localScale = Vector3.one * Mathf.Lerp(.018f,.038f,pulse);
            var r = m.GetComponent<Renderer>(); if (r && r.sharedMaterial) { tintBlock ??= new MaterialPropertyBlock(); r.GetPropertyBlock(tintBlock); tintBlock.SetColor("_Color", new Color(tint.r,tint.g,tint.b,.6f+.18f*pulse)); r.SetPropertyBlock(tintBlock); }
            // Armour lights are dimmer and shorter. At pulse 1, armour gives intensity .72 and
            // range 1.1, while weapons give .9 and 1.43.
            if (l) { l.color = Color.Lerp(tint, Color.white, .15f); l.intensity = (armor ? .4f : .5f) + pulse * (armor ? .32f : .4f); l.range = (armor ? .9f : 1.15f) + pulse * (armor ? .2f : .28f); }
        }
    }
}
