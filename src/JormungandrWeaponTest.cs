/*
 * Builds the Jörmungandr weapons, shields, staves and ammunition as clones of Valheim items, and
 * swaps in models from an embedded asset bundle. Install binds one pose setting per visual piece
 * and defers Register until the vanilla prefabs exist. Register loads the bundle on non-headless
 * instances, then calls RegisterItem twice per entry, once plain and once as the "_Hass" variant.
 * RegisterItem clones the first available template and fits the new model onto the native attach
 * point through ReplaceVisual, which scales, rotates and places it using the bounds helpers, the
 * grip tables and the configured pose. The poison-mist helpers rebuild a native poison effect as a
 * script-free particle cloud.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrWeaponTest
    {
        /// <summary>
        /// Each entry pairs an item name with vanilla prefab names in order of preference, and
        /// RegisterItem clones the first one that exists. Every entry becomes two items, a plain
        /// one and a "_Hass" one, and the Pfeil and Bolzen entries are treated as ammunition.
        /// </summary>
        private static readonly (string Name, string[] Templates)[] ClonedEquipmentEntries = new[]
        {
            ("Einhandschwert", new[] { "SwordIron", "SwordBronze" }), ("Zweihandschwert", new[] { "THSwordKrom", "THSwordSlayer" }),
            ("Dolchpaar", new[] { "KnifeSkollAndHati" }), ("Einhandaxt", new[] { "AxeIron", "AxeBronze" }),
            ("Streitaxt", new[] { "BattleaxeIron", "Battleaxe", "BattleaxeCrystal" }), ("Streitkolben", new[] { "MaceIron", "MaceBronze" }),
            ("Kriegshammer", new[] { "SledgeIron", "SledgeDemolisher", "SledgeStagbreaker" }), ("Speer", new[] { "SpearWolfFang", "SpearBronze" }),
            ("Atgeir", new[] { "AtgeirIron", "AtgeirBronze" }), ("Bogen", new[] { "BowFineWood", "Bow" }), ("Armbrust", new[] { "CrossbowArbalest", "CrossbowRipper" }),
            ("Faustklingen", new[] { "FistFenrirClaw" }), ("Giftstab", new[] { "StaffPoison", "StaffFireball" }), ("Sturmstab", new[] { "StaffLightning", "StaffIceShards" }),
            ("Rundschild", new[] { "ShieldBanded", "ShieldBronzeBuckler" }), ("Turmschild", new[] { "ShieldIronTower", "ShieldWoodTower" }),
            ("Pfeil", new[] { "ArrowWood", "ArrowFlint" }), ("Bolzen", new[] { "BoltBone", "BoltIron" })
        };

        /// <summary>
        /// Holds the weapon model bundle loaded in Register; it stays null on headless instances
        /// and when loading fails.
        /// </summary>
        private static AssetBundle models;
        /// <summary>
        /// Must run before the vanilla prefabs become available, because Register only receives the
        /// event if it is subscribed here.
        /// </summary>
        internal static void Install(ConfigFile config)
        {
            JormungandrEquipmentStats.Install();
            JormungandrInnateAmmo.Install();
            // Ammunition gets no pose setting, so Pose returns the defaults for Pfeil and Bolzen.
            foreach (var c in ClonedEquipmentEntries.Where(x => x.Name != "Pfeil" && x.Name != "Bolzen"))
            {
                // Paired weapons get one setting per hand; for example, Dolchpaar binds
                // DolchpaarLinks and DolchpaarRechts.
                foreach (var key in c.Name == "Dolchpaar" || c.Name == "Faustklingen" ? new[] { c.Name + "Links", c.Name + "Rechts" } : new[] { c.Name })
                {
                    // Default poses use the eight-number format that Pose parses: Einhandaxt
                    // starts with a roll of 90 degrees and Turmschild with a scale of 0.76, and
                    // every other piece starts unchanged.
                    var defaultPose = key == "Einhandaxt" ? "1, 0, 0, 0, 0, 0, 0, 90" : key == "Turmschild" ? "0.76, 0, 0, 0, 0, 0, 0, 0" : "1, 0, 0, 0, 0, 0, 0, 0";
                    PoseSettings[key] = config.Bind("Waffenpose", key, defaultPose, "Groessenfaktor, Offset XYZ (Meter), Drehung XYZ (Grad), Rollwinkel um die Laengsachse. Dezimalpunkt verwenden. Neustart erforderlich.");
                }
            }

            // Registration waits for this event because RegisterItem needs the vanilla templates
            // and projectiles to exist.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }


        /// <summary>
        /// Reads a pose setting as eight comma-separated invariant-culture numbers: scale, offset
        /// XYZ, rotation XYZ and roll. Unknown or null keys return the identity pose without a
        /// warning.
        /// </summary>
        internal static (float Scale, Vector3 Position, Vector3 Rotation, float Roll) Pose(string name)
        {
            if (name != null && PoseSettings.TryGetValue(name, out var setting))
            {
                var parts = setting.Value.Split(',');
                var numbers = new float[8];
                // A setting is accepted only with exactly eight finite numbers and a scale between
                // 0.25 and 2. For example, "1.5, 0, 0.1, 0, 0, 0, 0, 0" passes, while a scale of 3
                // or a decimal comma, which adds extra parts, falls back to the defaults.
                if (parts.Length == numbers.Length
                    && parts.Select((part, index) => float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[index]) && !float.IsNaN(numbers[index]) && !float.IsInfinity(numbers[index])).All(x => x)
                    && numbers[0] >= 0.25f && numbers[0] <= 2f)
                    return (numbers[0], new Vector3(numbers[1], numbers[2], numbers[3]), new Vector3(numbers[4], numbers[5], numbers[6]), numbers[7]);
                Debug.LogWarning("[JRM Weapons] Ungueltige Waffenpose fuer " + name + "; Standardwerte aktiv.");
            }
            return (1f, Vector3.zero, Vector3.zero, 0f);
        }
        /// <summary>
        /// Unsubscribes first so the registration runs only once, even if the event fires again.
        /// </summary>
        private static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Headless instances skip the bundle, and RegisterItem and ReplaceVisual then skip
            // every visual step.
            if (!JormungandrNetworkSession.Headless)
            {
                try
                {
                    using (var s = typeof(JormungandrWeaponTest).Assembly.GetManifestResourceStream("Jormungandr.WeaponModels"))
                    {
                        if (s == null) throw new InvalidOperationException("Waffenbundle fehlt in der DLL.");
                        // The resource is copied into a byte array because
                        // AssetBundle.LoadFromMemory takes bytes rather than a stream. Any failure
                        // here returns before a single item is registered.
                        using (var copy = new MemoryStream()) { s.CopyTo(copy); models = AssetBundle.LoadFromMemory(copy.ToArray()); if (!models) throw new InvalidOperationException("Waffenbundle konnte nicht geladen werden."); }
                    }
                }
                catch (Exception error) { Debug.LogError("[JRM Weapons] " + error); return; }
            }

            var registered = 0;
            foreach (var entry in ClonedEquipmentEntries)
            {
                // The plain and "_Hass" variants are attempted separately, so one failing does not
                // stop the other or the remaining entries.
                var normal = JormungandrEquipmentRegistration.Attempt(() => RegisterItem(entry.Name, entry.Templates), error => Debug.LogError("[JRM Weapons] " + entry.Name + ": " + error));
                var hatred = JormungandrEquipmentRegistration.Attempt(() => RegisterItem(entry.Name, entry.Templates, true), error => Debug.LogError("[JRM Weapons] " + entry.Name + "_Hass: " + error));
                // The logged count includes only entries whose two variants both report success.
                if (normal && hatred) registered++;
            }
            // Runs after all entries have been attempted, so it sees every weapon that registered.
            JormungandrInnateAmmo.EnableRegisteredWeapons();
            Debug.Log("[JRM Weapons] " + registered + "/" + ClonedEquipmentEntries.Length + " Waffen, Schilde und Munition zur Registrierung übergeben.");
        }

        /// <summary>
        /// Throws on any missing template, model, hand rig, projectile or rejected registration.
        /// The caller's Attempt wrapper turns these exceptions into log errors.
        /// </summary>
        private static void RegisterItem(string name, string[] templates, bool hatred = false)
        {
            // Uses the first template name that resolves to a prefab, so the order within each
            // entry sets the priority.
            var template = templates.FirstOrDefault(key => PrefabManager.Instance.GetPrefab(key));
            if (template == null) throw new InvalidOperationException("Keine Valheim-Vorlage gefunden: " + string.Join(", ", templates));
            var paired = name == "Dolchpaar" || name == "Faustklingen";
            // Paired weapons use the right-hand model as the main model; the left-hand model is
            // loaded further down.
            var model = JormungandrNetworkSession.Headless ? null : models.LoadAsset<GameObject>(paired ? name + "Rechts" : name);
            if (!model && !JormungandrNetworkSession.Headless) throw new InvalidOperationException("Modell fehlt im Bundle: " + name);
            var ammunition = name == "Pfeil" || name == "Bolzen";
            var twoHanded = name == "Zweihandschwert" || name == "Streitaxt" || name == "Kriegshammer" || name == "Atgeir" || name == "Turmschild" || name == "Armbrust";
            var staff = name == "Giftstab" || name == "Sturmstab";
            // The numeric arguments depend on the item class: ammunition gets 1, 0, 4 and 20,
            // two-handed items and staves get 10 and 4, and one-handed items get 7 and 3. Staves
            // use Eitr instead of FineWood.
            var config = JormungandrWorldForge.Craftable("Jörmungandr – " + name, "Aus Schlangenmetall in der Weltenschmiede gefertigt.", ammunition ? 1 : twoHanded || staff ? 10 : 7, ammunition ? 0 : twoHanded || staff ? 4 : 3, staff ? "Eitr" : "FineWood", staff ? 6 : ammunition ? 4 : 6, ammunition ? 20 : 1);
            // The "_Hass" variant replaces the recipe config built above with the one from
            // JormungandrHateContent.
            if (hatred) config = JormungandrHateContent.Recipe("JRM_" + name, name, ammunition ? 20 : 1, twoHanded || staff ? 10 : 7);
            if (ammunition)
            {
                // Ammunition gets a fresh config holding only a name and description, so neither
                // recipe from above carries over to Pfeil or Bolzen.
                config = new ItemConfig
                {
                    Name = "Jörmungandr – " + name + (hatred ? " · Hass des Meeres" : ""),
                    Description = "Schlangenmunition. Wird von den passenden Schlangenwaffen automatisch verschossen."
                };
            }
            // The prefab name is "JRM_" plus the item name, with "_Hass" added for the variant.
            var item = new CustomItem("JRM_" + name + (hatred ? "_Hass" : ""), template, config);
            JormungandrEquipmentStats.ConfigureWeapon(item.ItemDrop, name, hatred);
            var root = item.ItemDrop.gameObject;
            var mount = root.transform.Find("attach");
            // Templates without an "attach" child take the model on their root transform.
            if (!mount) mount = root.transform;
            if (paired && !JormungandrNetworkSession.Headless)
            {
                var left = models.LoadAsset<GameObject>(name + "Links");
                var hand = root.transform.Find("attach_skin");
                if (!left || !hand) throw new InvalidOperationException("Paarmodell oder Vanilla-Handrig fehlt.");
                // Only a skinned renderer bound to both the LeftHand and RightHand bones can drive
                // the two-handed visual, so the first such renderer under attach_skin is used.
                var renderer = hand.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .FirstOrDefault(r => r.bones.Any(b => b && b.name == "LeftHand") && r.bones.Any(b => b && b.name == "RightHand"));
                if (!renderer) throw new InvalidOperationException("Zwei Handknochen wurden im Vanilla-Rig nicht gefunden.");
                hand.gameObject.AddComponent<JormungandrPairedVisual>().Initialize(renderer, left, model, name == "Faustklingen", hatred);
                var items = mount.GetComponentsInChildren<MeshRenderer>(true).Take(2).ToArray();
                // The first two mesh renderers under a real attach child receive the right and
                // left models. These calls pass no name, so they use the bounds-based fit with the
                // default pose.
                if (mount != root.transform && items.Length == 2) { ReplaceVisual(items[0].transform, model); ReplaceVisual(items[1].transform, left); }
            }
            else
            {
                // Only Einhandschwert has its cloned item type forced to a one-handed weapon.
                if (name == "Einhandschwert") item.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                ReplaceVisual(mount, model, GripFraction(name), name, template);
            }
            if (name == "Giftstab" && !JormungandrNetworkSession.Headless)
                JormungandrEquipmentRegistration.Attempt(() =>
                {
                    // ReplaceVisual names the instantiated model JRM_Testmodell, and this lookup
                    // depends on that name. A failure here only logs a warning, so the staff still
                    // registers.
                    var visual = mount.Find("JRM_Testmodell");
                    if (!visual) throw new InvalidOperationException("Fitted poison staff visual missing");
                    ConfigurePoisonHold(mount, visual);
                }, error => Debug.LogWarning("[JRM Weapons] Giftstab-Halteeffekt: " + error));
            if (name == "Pfeil" || name == "Bolzen")
            {
                // Ammunition keeps the template's attack data but points it at a cloned
                // projectile, so the vanilla projectile prefab is never changed.
                var data = item.ItemDrop.m_itemData.m_shared;
                var vanillaProjectile = data.m_attack.m_attackProjectile;
                if (!vanillaProjectile) throw new InvalidOperationException("Munitionsvorlage besitzt kein Projektil.");
                var projectile = PrefabManager.Instance.CreateClonedPrefab("JRM_Projektil_" + name + (hatred ? "_Hass" : ""), vanillaProjectile.name);
                if (!projectile) throw new InvalidOperationException("Projektil konnte nicht geklont werden.");
                // The projectile clone gets the same model with no name, so it is fitted by bounds
                // alone.
                ReplaceVisual(projectile.transform, model);
                if (hatred) JormungandrHateContent.ColorVisual(projectile);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(projectile, false));
                data.m_attack.m_attackProjectile = projectile;
            }
            if (hatred && !JormungandrNetworkSession.Headless) JormungandrHateContent.ColorVisual(root);
            // The glow nodes go on the model the game attaches to the hand.
            mount.gameObject.AddComponent<JormPolishOrbit>().Configure(hatred);
            // Everything before this line changes only the clone; if the item manager refuses the
            // item, the exception reaches the caller's error log.
            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Item registration rejected: " + root.name);
            // Runs after AddItem succeeds. If the poison projectile setup fails, it logs a warning
            // and the item keeps its native projectile.
            if (name == "Giftstab") JormungandrEquipmentRegistration.Attempt(
                () => JormungandrEquipmentArt.PoisonProjectile(item.ItemDrop, hatred),
                error => Debug.LogWarning("[JRM Weapons] " + root.name + " registered; native projectile retained: " + error));
            JormungandrWorldForge.ApplyModelIcon(item.ItemDrop, null);
            JormungandrDiagnostics.Event("EQUIPMENT_ITEM_REGISTERED", "prefab=" + root.name + " hatred=" + hatred);
        }

        /// <summary>
        /// Gives another item the Armbrust model on its attach point. It does nothing when
        /// headless, before the bundle has loaded, or when the model is missing, and it throws only
        /// when the item has no attach child.
        /// </summary>
        internal static void ApplyUtilityAppearance(ItemDrop item)
        {
            if (JormungandrNetworkSession.Headless || !models || !item) return;
            var crossbow = models.LoadAsset<GameObject>("Armbrust");
            if (!crossbow) return;
            var mount = item.transform.Find("attach");
            if (!mount) throw new InvalidOperationException("Enterhaken ohne native attach-Aufhängung.");
            ReplaceVisual(mount, crossbow, GripFraction("Armbrust"), "Armbrust", "GrapplingHook");
        }

        /// <summary>
        /// Collects the native renderers before instantiating, so the new model's renderers are
        /// never counted as native. The new model is fitted to the bounds of those native
        /// renderers, which are then removed.
        /// </summary>
        private static void ReplaceVisual(Transform mount, GameObject model, float gripFraction = -1f, string name = null, string vanillaTemplate = null)
        {
            if (JormungandrNetworkSession.Headless) return;
            var existing = mount.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            var visual = UnityEngine.Object.Instantiate(model, mount, false);
            visual.name = "JRM_Testmodell";
            ApplyWeaponMaterials(visual);
            var renderers = visual.GetComponentsInChildren<MeshRenderer>(true);
            // A model without mesh renderers is destroyed before throwing, so no empty copy is
            // left under the mount.
            if (renderers.Length == 0)
            {
                UnityEngine.Object.Destroy(visual);
                throw new InvalidOperationException("Testmodell ohne MeshRenderer.");
            }

            if (existing.Length > 0)
            {
                var original = LocalBounds(existing, mount);
                var modelBounds = LocalBounds(renderers, mount);
                // Fitting is skipped when either bounds is smaller than 1 mm along every axis,
                // which avoids dividing by a near-zero size.
                if (MaxAxis(original.size) > .001f && MaxAxis(modelBounds.size) > .001f)
                {
                    // A known grip means the model is authored along its local up axis with the
                    // grip at that point. Otherwise its longest bounds axis is used and the grip
                    // is estimated further down.
                    var sourceGrip = JormungandrWeaponTest.TryModelGrip(name, out var measuredGrip);
                    var sourceAxis = sourceGrip ? Vector3.up : MainAxis(modelBounds.size);
                    var nativeAxis = MainAxis(original.size);
                    var pose = Pose(name);
                    // Matches the longest extents; for example, a native length of 1.2 and a model
                    // length of 2.4 with pose scale 1 give a scale of 0.5.
                    var scale = MaxAxis(original.size) / MaxAxis(modelBounds.size) * pose.Scale;
                    var orientation = name == "Bogen" ? Quaternion.Euler(0, 180, 0) : name == "Speer" ? Quaternion.Euler(180, 0, 0) : name == "Einhandaxt" ? Quaternion.AngleAxis(180, Vector3.up) : Quaternion.identity;
                    var roll = name == "Einhandaxt" ? -90f : 0;
                    if (name == "Rundschild") scale *= .84f;
                    // Applied right to left: the fixed per-item orientation, then alignment of the
                    // model axis with the native axis, then roll about the native axis, then the
                    // configured Euler rotation.
                    var rotation = Quaternion.Euler(pose.Rotation) * Quaternion.AngleAxis(pose.Roll + roll, nativeAxis) * Quaternion.FromToRotation(sourceAxis, nativeAxis) * orientation;
                    // With a known grip, the model's grip lands on the mount origin; otherwise it
                    // starts at the native bounds centre.
                    var sourceGripPoint = sourceGrip ? Vector3.zero : original.center;
                    if (!sourceGrip)
                    {
                        measuredGrip = modelBounds.center;
                        if (gripFraction >= 0)
                        {
                            // Moves the estimated grip from the model centre along its axis by
                            // (fraction − 0.5) × length; for example, a fraction of 0.14 on a
                            // length of 2 moves it 0.72 toward the negative end.
                            measuredGrip += sourceAxis * ((gripFraction - .5f) * MaxAxis(modelBounds.size));
                            // Replaces the target's position along the native axis with the mount
                            // origin's, clamped into the native bounds, and keeps the target's
                            // sideways position.
                            sourceGripPoint -= nativeAxis * Vector3.Dot(sourceGripPoint, nativeAxis);
                            sourceGripPoint += nativeAxis * Mathf.Clamp(0, Vector3.Dot(original.min, nativeAxis), Vector3.Dot(original.max, nativeAxis));
                        }
                    }
                    visual.transform.localRotation = rotation;
                    visual.transform.localScale *= scale;
                    // Places the rotated, scaled grip on the target point. For example,
                    // Einhandschwert at scale 0.5 with no rotation or offset ends up at −(0,
                    // 0.0925, 0.08).
                    visual.transform.localPosition = sourceGripPoint + pose.Position - rotation * (measuredGrip * scale);
                    if (name == "Rundschild") visual.transform.localPosition += rotation * Vector3.forward * .035f;
                    if (name != null) JormungandrDiagnostics.Event("EQUIPMENT_FIT", "item=" + name + " template=" + vanillaTemplate + " sourceGrip=" + measuredGrip + " nativeGrip=" + sourceGripPoint + " axis=" + nativeAxis + " scale=" + scale);
                }
            }
            // Disabling hides the native renderers at once, because Destroy only takes effect at
            // the end of the frame. This also runs when no fit was made.
            foreach (var r in existing) { r.enabled = false; UnityEngine.Object.Destroy(r); }
        }

        /// <summary>
        /// Sets a particle module property by name through reflection. Enum values are parsed from
        /// their names, and other mismatched values are passed to a constructor of the property
        /// type, such as a float becoming a MinMaxCurve. Unity's module structs forward property
        /// writes to their particle system, so writing to the boxed copy still takes effect.
        /// </summary>
        internal static void SetParticleValue(object module, string key, object value)
        {
            var property = module.GetType().GetProperty(key);
            if (property == null) throw new MissingMemberException(module.GetType().Name, key);
            if (property.PropertyType.IsEnum) value = Enum.Parse(property.PropertyType, (string)value);
            else if (!property.PropertyType.IsInstanceOfType(value)) value = Activator.CreateInstance(property.PropertyType, value);
            property.SetValue(module, value, null);
        }

        /// <summary>
        /// The particle system type is resolved by name because the calls go through reflection;
        /// the true argument makes a missing type throw. The shot variant is larger, faster and
        /// denser than the hold variant.
        /// </summary>
        internal static GameObject BuildPoisonMist(Transform parent, Vector3 position, bool shot)
        {
            var particleType = Type.GetType("UnityEngine.ParticleSystem, UnityEngine.ParticleSystemModule", true);
            var source = PrefabManager.Instance.GetPrefab("vfx_blob_attack") ?? PrefabManager.Instance.GetPrefab("vfx_poison");
            if (!source) throw new InvalidOperationException("Native poison VFX missing; original hold visual retained");
            var mist = UnityEngine.Object.Instantiate(source, parent, false);
            mist.name = shot ? "JRM_Giftflug_Nebel" : "JRM_Giftstab_Halteschleier";
            mist.transform.localPosition = position;
            mist.transform.localRotation = Quaternion.identity;
            mist.transform.localScale = Vector3.one * (shot ? .22f : .12f);
            try
            {
                var systems = mist.GetComponentsInChildren(particleType, true);
                if (JormungandrDiagnostics.Enabled) Debug.Log("[JRM Weapons] Giftvorlage=" + source.name + " ps=" + systems.Length + " scripts=" + string.Join(",", mist.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c).Select(c => c.GetType().Name)));
                if (systems.Length == 0) throw new InvalidOperationException("Native poison VFX has no particle systems");
                var scripts = mist.GetComponentsInChildren<MonoBehaviour>(true);
                // ZSync components are destroyed before the other scripts, and later passes skip
                // any component that is already destroyed.
                foreach (var zsync in scripts)
                    if (zsync && zsync.GetType().Name.StartsWith("ZSync", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(zsync);
                foreach (var script in scripts) if (script) UnityEngine.Object.DestroyImmediate(script);
                foreach (var joint in mist.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
                foreach (var collider in mist.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                foreach (var body in mist.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
                foreach (var animator in mist.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
                foreach (var animation in mist.GetComponentsInChildren<Animation>(true)) animation.enabled = false;
                // Any script still present makes the build fail, because inherited behaviour could
                // move or sync the mist.
                if (mist.GetComponentsInChildren<MonoBehaviour>(true).Length != 0) throw new InvalidOperationException("Inherited poison FX scripts remain");
                foreach (var audio in mist.GetComponentsInChildren<AudioSource>(true)) audio.enabled = false;
                foreach (var renderer in mist.GetComponentsInChildren<Renderer>(true))
                    if (renderer.GetType().Name != "ParticleSystemRenderer") renderer.enabled = false;
                foreach (var particle in systems)
                {
                    // Compensates start speed and radius for each system's own scale under
                    // hierarchy scaling. For example, with a mist scale of 0.12 a system whose
                    // lossy scale is 0.24 gets a factor of 0.5; the 0.0001 floor avoids dividing
                    // by zero.
                    var composition = Mathf.Max(.0001f, Mathf.Max(Mathf.Abs(particle.transform.lossyScale.x), Mathf.Max(Mathf.Abs(particle.transform.lossyScale.y), Mathf.Abs(particle.transform.lossyScale.z)))); var speed = Mathf.Max(.0001f, Mathf.Abs(mist.transform.lossyScale.x)) / composition;
                    // Each system is stopped and cleared before its settings change, so it
                    // restarts empty with the new values.
                    particleType.GetMethod("Stop", Type.EmptyTypes).Invoke(particle, null);
                    particleType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(particle, null);
                    var main = particleType.GetProperty("main").GetValue(particle, null);
                    JormungandrWeaponTest.SetParticleValue(main, "loop", true);
                    JormungandrWeaponTest.SetParticleValue(main, "playOnAwake", true);
                    JormungandrWeaponTest.SetParticleValue(main, "prewarm", true);
                    JormungandrWeaponTest.SetParticleValue(main, "startDelay", 0f);
                    JormungandrWeaponTest.SetParticleValue(main, "startLifetime", shot ? .65f : 1.4f);
                    JormungandrWeaponTest.SetParticleValue(main, "maxParticles", shot ? 8 : 14);
                    JormungandrWeaponTest.SetParticleValue(main, "startSpeed", (shot ? .3f : .12f) * speed);
                    JormungandrWeaponTest.SetParticleValue(main, "stopAction", "None");
                    JormungandrWeaponTest.SetParticleValue(main, "simulationSpace", "Local");
                    JormungandrWeaponTest.SetParticleValue(main, "scalingMode", "Hierarchy");
                    JormungandrWeaponTest.SetParticleValue(main, "cullingMode", "AlwaysSimulate");
                    var shape = particleType.GetProperty("shape").GetValue(particle, null);
                    JormungandrWeaponTest.SetParticleValue(shape, "enabled", true);
                    JormungandrWeaponTest.SetParticleValue(shape, "shapeType", "Sphere");
                    JormungandrWeaponTest.SetParticleValue(shape, "radius", (shot ? .8f : 2.1f) * speed);
                    JormungandrWeaponTest.SetParticleValue(shape, "radiusThickness", .15f);
                    JormungandrWeaponTest.SetParticleValue(shape, "position", Vector3.zero);
                    JormungandrWeaponTest.SetParticleValue(shape, "rotation", Vector3.zero);
                    JormungandrWeaponTest.SetParticleValue(shape, "scale", Vector3.one);
                    var emission = particleType.GetProperty("emission").GetValue(particle, null);
                    JormungandrWeaponTest.SetParticleValue(emission, "enabled", true);
                    JormungandrWeaponTest.SetParticleValue(emission, "rateOverTime", shot ? 10f : 6f);
                    var renderer = particle.GetComponent<Renderer>(); if (renderer) renderer.enabled = true;
                    particle.gameObject.SetActive(true);
                }
                foreach (var light in mist.GetComponentsInChildren<Light>(true)) light.enabled = false;
                mist.SetActive(true);
                // Playback starts only after the root is active and every system is set up.
                foreach (var particle in systems) particleType.GetMethod("Play", Type.EmptyTypes).Invoke(particle, null);
                mist.AddComponent<JormungandrPoisonMistEmitter>();
                if (JormungandrDiagnostics.Enabled) Debug.Log("[JRM Weapons] Giftbasis: " + source.name + " nativeMaterial=true radius=" + (shot ? .176f : .252f));
                return mist;
            }
            catch { UnityEngine.Object.DestroyImmediate(mist); throw; }
        }

        /// <summary>
        /// The mist's local position is in the model's own space under the fitted transform, so it
        /// follows the model's scale and rotation.
        /// </summary>
        private static void ConfigurePoisonHold(Transform mount, Transform visual)
        {
            var mist = BuildPoisonMist(visual, new Vector3(.008f, 1.888f, .09f), false);
            var particleType = Type.GetType("UnityEngine.ParticleSystem, UnityEngine.ParticleSystemModule", true);
            // Native particle systems and lights outside the new model are stopped or hidden, so
            // only the rebuilt mist shows.
            foreach (var particle in mount.GetComponentsInChildren(particleType, true))
                if (!particle.transform.IsChildOf(visual))
                {
                    particleType.GetMethod("Stop", Type.EmptyTypes).Invoke(particle, null);
                    var renderer = particle.GetComponent<Renderer>();
                    if (renderer) renderer.enabled = false;
                }
            foreach (var light in mount.GetComponentsInChildren<Light>(true)) if (!light.transform.IsChildOf(visual)) light.enabled = false;
            if (JormungandrDiagnostics.Enabled) Debug.Log("[JRM Weapons] Gift-Halteeffekt: native_impact head=" + mist.transform.localPosition);
        }

        /// <summary>
        /// Grip points are given in the model's own space, with the model's length along local up.
        /// Paired pieces are keyed with the Links/Rechts suffix, and any other name, including
        /// null, returns false.
        /// </summary>
        internal static bool TryModelGrip(string name, out Vector3 grip)
        {
            switch (name)
            {
                case "Einhandschwert": grip = new Vector3(0, .185f, .16f); return true;
                case "Zweihandschwert": grip = new Vector3(0, .4f, .17f); return true;
                case "Einhandaxt": case "Streitkolben": grip = new Vector3(0, .37f, 0); return true;
                case "Kriegshammer": case "Streitaxt": grip = new Vector3(0, .5f, 0); return true;
                case "Speer": grip = new Vector3(0, 1.025f, 0); return true;
                case "Atgeir": grip = new Vector3(0, 1.09f, 0); return true;
                case "Sturmstab": case "Giftstab": grip = new Vector3(0, .375f, 0); return true;
                case "Bogen": grip = new Vector3(-.42f, .94f, 0); return true;
                case "Armbrust": grip = new Vector3(0, .685f, .115f); return true;
                case "Rundschild": grip = new Vector3(0, .86f, -.03f); return true;
                case "Turmschild": grip = new Vector3(0, .68f, -.11f); return true;
                case "DolchpaarLinks":
                case "DolchpaarRechts": grip = new Vector3(0, .1325f, 0); return true;
                case "FaustklingenLinks":
                case "FaustklingenRechts": grip = new Vector3(0, .245f, -.065f); return true;
                default: grip = Vector3.zero; return false;
            }
        }

        /// <summary>
        /// The finish's first value drives metallic and the specular blend, and its second drives
        /// every gloss or smoothness property present. For example, a first value of 0.5 gives a
        /// specular colour of (0.1475, 0.1375, 0.1225).
        /// </summary>
        internal static void ApplySurfaceFinish(Material material, string sourceName)
        {
            var finish = JormungandrPolishRules.EquipmentFinish(sourceName);
            foreach (var name in new[] { "_Glossiness", "_Gloss", "_Smoothness" })
                if (material.HasProperty(name)) material.SetFloat(name, finish.Item2);
            // Metallic weapons need masked stored specular, not opaque viewer reflections.
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", finish.Item1);
            var specular = Color.Lerp(new Color(.045f, .045f, .045f), new Color(.25f, .23f, .2f), finish.Item1);
            foreach (var name in new[] { "_SpecColor", "_SpecularColor" })
                if (material.HasProperty(name)) material.SetColor(name, specular);
            // Clearing the map and its keyword makes the scalar values above take effect instead
            // of a texture.
            if (material.HasProperty("_MetallicGlossMap"))
                material.SetTexture("_MetallicGlossMap", null);
            material.DisableKeyword("_METALLICGLOSSMAP");
        }

        /// <summary>
        /// Returns where along the model's length the grip sits, used only when TryModelGrip has no
        /// entry; −1 turns the adjustment off.
        /// </summary>
        private static float GripFraction(string name)
        {
            switch (name)
            {
                case "Giftstab": return .19f; case "Einhandschwert": case "Zweihandschwert": case "Einhandaxt": case "Streitaxt": case "Streitkolben": case "Kriegshammer": return .14f;
                case "Sturmstab": return .19f;
                case "Speer": case "Atgeir": return .45f;
                default: return -1f;
            }
        }

        /// <summary>
        /// Ties go to the later axis: equal X and Y give up, and a cube gives forward.
        /// </summary>
        private static Vector3 MainAxis(Vector3 size)
        {
            if (size.x > size.y && size.x > size.z) return Vector3.right;
            return size.y > size.z ? Vector3.up : Vector3.forward;
        }
        /// <summary>
        /// Cached after the first successful lookup; a failed lookup leaves it null, so the next
        /// call searches again.
        /// </summary>
        private static Shader weaponShader;
        /// <summary>
        /// Maps each bundle material to its converted copy, so every source material is converted
        /// once and then shared by all models.
        /// </summary>
        private static readonly Dictionary<Material, Material> WeaponMaterials = new Dictionary<Material, Material>();
        private static readonly Dictionary<string, ConfigEntry<string>> PoseSettings = new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// Ensures the missing-shader warning is logged only once.
        /// </summary>
        private static bool shaderWarning;
        internal static Shader FindWeaponShader()
        {
            if (weaponShader) return weaponShader;
            /* Prefer shaders of Valheim's own metal/wood assets, not imported weapon mesh data. */
            foreach (var key in new[] { "SwordIron", "SwordBronze", "AxeIron", "piece_workbench" })
            {
                var prefab = PrefabManager.Instance.GetPrefab(key);
                if (!prefab) continue;
                // Takes the first supported opaque shader (render queue at most 2500) that has
                // both _MainTex and _Color from the listed prefabs, in order.
                weaponShader = prefab.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .Where(material => material && material.shader && material.shader.isSupported
                        && material.HasProperty("_MainTex") && material.HasProperty("_Color")
                        && material.renderQueue <= 2500)
                    .Select(material => material.shader).FirstOrDefault();
                if (weaponShader) break;
            }
            if (!weaponShader)
            {
                // Used only when none of the listed prefabs gives a usable shader; if this also
                // fails, null is returned.
                var fallback = Shader.Find("Custom/Piece");
                if (fallback && fallback.isSupported) weaponShader = fallback;
            }
            if (weaponShader) Debug.Log("[JRM Weapons] Waffenshader: " + weaponShader.name);
            return weaponShader;
        }

        /* AssetBundle materials are often excluded from Valheim's item pipeline. */
        internal static void ApplyWeaponMaterials(GameObject visual)
        {
            // Errors are only logged, so a failure part-way leaves earlier renderers converted and
            // later ones on their bundle materials.
            try
            {
                var shader = FindWeaponShader();
                if (!shader)
                {
                    if (!shaderWarning)
                    {
                        shaderWarning = true;
                        Debug.LogWarning("[JRM Weapons] Kein passender Spielshader. Bundle-Materialien bleiben aktiv.");
                    }
                    return;
                }

                foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    var materials = renderer.sharedMaterials;
                    for (var i = 0; i < materials.Length; i++)
                    {
                        var source = materials[i];
                        if (!source) continue;
                        if (!WeaponMaterials.TryGetValue(source, out var material))
                        {
                            material = new Material(shader) { name = source.name, renderQueue = 2000 };
                            // Colour comes from _BaseColor, then _Color, then white; the texture
                            // comes from _BaseMap if present, else _MainTex, and a missing texture
                            // becomes white.
                            var color = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white;
                            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
                            var textureName = source.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                            var texture = source.HasProperty(textureName) ? source.GetTexture(textureName) : null;
                            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture ? texture : Texture2D.whiteTexture);
                            ApplySurfaceFinish(material, source.name);
                            JormungandrEquipmentArt.Surface(material, source.name, false);
                            WeaponMaterials[source] = material;
                        }
                        materials[i] = material;
                    }
                    // The array is written back because sharedMaterials returns a copy.
                    renderer.sharedMaterials = materials;
                }
            }
            catch (Exception error) { Debug.LogWarning("[JRM Weapons] Material für " + visual.name + ": " + error.Message); }
        }

        /// <summary>
        /// Moves the eight corners of each renderer's local bounds into mount space and encloses
        /// them. Corner index bits choose the sign per axis; for example, corner 5 (binary 101) is
        /// (+x, −y, +z). An empty array returns a zero-size bounds at the origin.
        /// </summary>
        internal static Bounds LocalBounds(Renderer[] renderers, Transform mount)
        {
            var found = false; var bounds = new Bounds();
            foreach (var renderer in renderers)
            {
                var local = renderer.localBounds;
                var sourceToMount = mount.worldToLocalMatrix * renderer.localToWorldMatrix;
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = sourceToMount.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                    else bounds.Encapsulate(point);
                }
            }
            return bounds;
        }
        /// <summary>
        /// Returns the largest component, used as the length of a bounds size.
        /// </summary>
        private static float MaxAxis(Vector3 v) { return Mathf.Max(v.x, Mathf.Max(v.y, v.z)); }
    }
}
