// Stand-in for the game and BepInEx (neither can be had here): makes a singleplayer world with the local player and the
// vanilla prefabs the mod clones or names, loads the plug-in as BepInEx does, raises the start events and runs frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimHost
{
    public static class Host
    {
        public const float FrameSeconds = 0.02f;
        public static Player LocalPlayer { get; private set; }
        public static BaseUnityPlugin Plugin { get; private set; }
        static readonly CultureInfo I = CultureInfo.InvariantCulture;

        // Vanilla items as name:type[:skill[:damage kind=amount]]; the mod clones them or names them in its recipes.
        static readonly string[] Items =
        {
            "Wood:Material", "FineWood:Material", "Stone:Material", "Resin:Material", "Coal:Material", "Bronze:Material",
            "Iron:Material", "Copper:Material", "CopperOre:Material", "BoneFragments:Material", "LeatherScraps:Material",
            "LinenThread:Material", "Eitr:Material", "Softtissue:Material", "AmberPearl:Material", "Amber:Material",
            "Crystal:Material", "BlackCore:Material", "Coins:Material", "SerpentScale:Material", "Flint:Material",
            "SurtlingCore:Material", "Feathers:Material", "Chain:Material", "GreydwarfEye:Material", "DragonTear:Material",
            "Ruby:Material", "JuteRed:Material", "CarrotSeeds:Material", "RoundLog:Material",
            "TrophySerpent:Trophy", "FishRaw:Consumable", "Fish1:Fish", "Fish2:Fish", "SerpentMeat:Consumable",
            "MeadHealthMedium:Consumable", "MeadStaminaMedium:Consumable", "TankardAnniversary:OneHandedWeapon",
            "GrapplingHook:TwoHandedWeapon", "Hammer:Tool", "Hoe:Tool", "Cultivator:Tool", "PickaxeIron:TwoHandedWeapon:Pickaxes:pierce=36",
            "SwordIron:OneHandedWeapon:Swords:slash=55", "SwordBronze:OneHandedWeapon:Swords:slash=35", "THSwordKrom:TwoHandedWeapon:Swords:slash=120",
            "KnifeSkollAndHati:OneHandedWeapon:Knives:slash=50", "AxeIron:OneHandedWeapon:Axes:slash=50", "AxeBronze:OneHandedWeapon:Axes:slash=35",
            "BattleaxeIron:TwoHandedWeapon:Axes:slash=80", "Battleaxe:TwoHandedWeapon:Axes:slash=60", "MaceIron:OneHandedWeapon:Clubs:blunt=55",
            "SledgeIron:TwoHandedWeapon:Clubs:blunt=70", "SpearBronze:OneHandedWeapon:Spears:pierce=35", "AtgeirIron:TwoHandedWeapon:Polearms:pierce=55",
            "Bow:Bow:Bows:pierce=22", "BowFineWood:Bow:Bows:pierce=32", "CrossbowArbalest:TwoHandedWeapon:Crossbows:pierce=110",
            "FistFenrirClaw:TwoHandedWeapon:Unarmed:blunt=80", "StaffPoison:TwoHandedWeapon:ElementalMagic:poison=60",
            "StaffFireball:TwoHandedWeapon:ElementalMagic:fire=60", "StaffLightning:TwoHandedWeapon:ElementalMagic:lightning=60",
            "ShieldBanded:Shield:Blocking", "ShieldIronTower:Shield:Blocking", "ArrowWood:Ammo:Bows:pierce=22", "ArrowFlint:Ammo:Bows:pierce=26",
            "BoltBone:Ammo:Crossbows:pierce=32", "BoltIron:Ammo:Crossbows:pierce=42",
            "HelmetIron:Helmet", "ArmorIronChest:Chest", "ArmorIronLegs:Legs", "CapeWolf:Shoulder"
        };
        // Vanilla pieces and other prefabs the mod clones or names.
        static readonly string[] Pieces = { "piece_workbench", "forge", "stone_floor", "piece_banner01", "piece_table", "piece_chest_wood",
            "rug_deer", "piece_cloth_hanging_door", "piece_throne01", "wood_dragon1", "itemstandh" };

        public static string Root { get; private set; }
        static Mesh box;
        static Mesh Box
        {
            get
            {
                if (box != null) return box;
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                box = cube.GetComponent<MeshFilter>().sharedMesh;
                Object.DestroyImmediate(cube);
                return box;
            }
        }

        /// <summary>Makes the world, loads the plug-in and raises the start events in the game's order.</summary>
        public static void Start(string root, bool openServer = false)
        {
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Root);
            StandIn.DataPath = Root;
            Paths.SetRoot(Root);
            // The start scene: the game's databases with the vanilla prefabs.
            GameObject game = new GameObject("_GameMain");
            ObjectDB db = game.AddComponent<ObjectDB>();
            ZNetScene scene = game.AddComponent<ZNetScene>();
            PieceTable hammerTable = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
            foreach (string row in Items)
            {
                string[] cell = row.Split(':');
                GameObject item = Prefab(cell[0]);
                item.AddComponent<Rigidbody>(); item.AddComponent<BoxCollider>(); item.AddComponent<ZNetView>();
                ItemDrop drop = item.AddComponent<ItemDrop>();
                drop.m_itemData.m_dropPrefab = item;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                shared.m_name = "$item_" + cell[0].ToLowerInvariant();
                shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), cell[1]);
                // Every material, ammunition and consumable stacks to 50 and everything else to 1,
                // whereas the game sets the stack size per item (arrows and coins, for instance,
                // stack higher).
                shared.m_maxStackSize = cell[1] == "Material" || cell[1] == "Ammo" || cell[1] == "Consumable" ? 50 : 1;
                if (cell.Length > 2) shared.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), cell[2]);
                if (cell.Length > 3)
                {
                    object damages = shared.m_damages;
                    typeof(HitData.DamageTypes).GetField("m_" + cell[3].Split('=')[0]).SetValue(damages, F(cell[3].Split('=')[1]));
                    shared.m_damages = (HitData.DamageTypes)damages;
                }
                if (cell[0] == "Hammer") shared.m_buildPieces = hammerTable;
                // The model sits on the "attach" child; weapons, shields and ammunition carry a plain box there.
                if (cell.Length > 2 || cell[1] == "Shield" || cell[1] == "Ammo" || cell[0] == "TrophySerpent" || cell[0] == "GrapplingHook")
                {
                    GameObject attach = new GameObject("attach");
                    attach.transform.SetParent(item.transform, false);
                    if (cell[0] != "TrophySerpent") { attach.AddComponent<MeshFilter>().sharedMesh = Box; attach.AddComponent<MeshRenderer>(); }
                }
                db.m_items.Add(item); scene.m_prefabs.Add(item);
            }
            // What some vanilla weapons carry: the ammunition's (and the hook's own) projectiles, the paired weapons' hand rig, the poison mist.
            foreach (string[] ammo in new[] { new[] { "bow_projectile", "ArrowWood", "ArrowFlint" }, new[] { "arbalest_projectile_bone", "BoltBone", "BoltIron" },
                new[] { "GrapplingHook_projectile", "GrapplingHook" } })
            {
                GameObject shot = Prefab(ammo[0]);
                shot.AddComponent<ZNetView>(); shot.AddComponent<Projectile>();
                scene.m_prefabs.Add(shot);
                foreach (string arrow in ammo.Skip(1))
                    db.m_items.First(g => g.name == arrow).GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = shot;
            }
            // The ranged weapons as name:ammunition[:draw seconds:reload seconds:shot speed]: bows are drawn, the crossbow and the
            // hook reloaded, and a weapon shoots only the ammunition of its type.
            foreach (string row in new[] { "Bow:$ammo_arrows:2.5:0:50", "BowFineWood:$ammo_arrows:2.5:0:50", "CrossbowArbalest:$ammo_bolts:0:3.4:200",
                "GrapplingHook::0:2:70", "ArrowWood:$ammo_arrows", "ArrowFlint:$ammo_arrows", "BoltBone:$ammo_bolts", "BoltIron:$ammo_bolts" })
            {
                string[] cell = row.Split(':');
                ItemDrop.ItemData.SharedData shared = db.m_items.First(g => g.name == cell[0]).GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_ammoType = cell[1];
                if (cell.Length < 3) continue;
                shared.m_attack.m_drawDurationMin = F(cell[2]);
                shared.m_attack.m_requiresReload = F(cell[3]) > 0f;
                if (shared.m_attack.m_requiresReload) shared.m_attack.m_reloadTime = F(cell[3]);
                shared.m_attack.m_projectileVel = F(cell[4]);
            }
            foreach (string name in new[] { "KnifeSkollAndHati", "FistFenrirClaw" })
            {
                GameObject handRig = new GameObject("attach_skin");
                handRig.transform.SetParent(db.m_items.First(g => g.name == name).transform, false);
                SkinnedMeshRenderer hands = handRig.AddComponent<SkinnedMeshRenderer>();
                hands.bones = new[] { "LeftHand", "RightHand" }.Select(bone =>
                {
                    Transform t = new GameObject(bone).transform; t.SetParent(handRig.transform, false); return t;
                }).ToArray();
            }
            GameObject mist = Prefab("vfx_poison");
            mist.AddComponent<ParticleSystem>();
            scene.m_prefabs.Add(mist);
            foreach (string name in Pieces)
            {
                GameObject go = Prefab(name);
                go.AddComponent<BoxCollider>(); go.AddComponent<ZNetView>(); go.AddComponent<WearNTear>();
                Piece piece = go.AddComponent<Piece>(); piece.m_name = "$" + (name.StartsWith("piece_") ? name : "piece_" + name);
                if (name == "piece_workbench" || name == "forge") go.AddComponent<CraftingStation>().m_name = piece.m_name;
                if (name == "piece_throne01")
                {
                    Chair chair = go.AddComponent<Chair>(); chair.m_name = "$piece_throne01";
                    chair.m_attachPoint = new GameObject("attachpoint").transform; chair.m_attachPoint.SetParent(go.transform, false);
                }
                scene.m_prefabs.Add(go); hammerTable.m_pieces.Add(go);
            }
            foreach (string name in new[] { "VikingShip", "Raft" })
            {
                GameObject go = Prefab(name);
                Rigidbody hull = go.AddComponent<Rigidbody>(); hull.mass = 1000f;
                go.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 12f); go.AddComponent<ZNetView>(); go.AddComponent<WearNTear>();
                Ship ship = go.AddComponent<Ship>(); ship.m_body = hull;
                GameObject helm = new GameObject("rudder"); helm.transform.SetParent(go.transform, false);
                ShipControlls controls = helm.AddComponent<ShipControlls>(); controls.m_ship = ship;
                // The helmsman's place on the deck at the stern.
                controls.m_attachPoint = new GameObject("attachpoint").transform; controls.m_attachPoint.SetParent(helm.transform, false);
                controls.m_attachPoint.localPosition = new Vector3(0f, 1f, -4.5f);
                scene.m_prefabs.Add(go);
            }
            GameObject raven = Prefab("Raven");
            raven.AddComponent<Raven>(); scene.m_prefabs.Add(raven);
            // A forest monster (its capsule stands on its feet, as the player's) and a carrot sprout: what the relics act on (enemies, plants).
            GameObject grey = Prefab("Greydwarf");
            grey.AddComponent<Rigidbody>(); grey.AddComponent<CapsuleCollider>().center = Vector3.up; grey.AddComponent<ZNetView>();
            Humanoid greydwarf = grey.AddComponent<Humanoid>(); greydwarf.m_name = "$enemy_greydwarf"; greydwarf.m_faction = Character.Faction.ForestMonsters;
            // It hears within 20 m and sees within 30 m, so one spawned far off leaves the player be; its blow is the game's creature
            // attack, an item it strikes with unarmed.
            MonsterAI monster = grey.AddComponent<MonsterAI>(); monster.m_viewRange = 30f; monster.m_hearRange = 20f;
            ItemDrop blow = Prefab("Greydwarf_attack").AddComponent<ItemDrop>();
            blow.m_itemData.m_shared.m_damages.m_slash = 10f;
            greydwarf.m_unarmedWeapon = blow;
            GameObject carrot = Prefab("Pickable_Carrot"), sprout = Prefab("sapling_carrot");
            carrot.AddComponent<ZNetView>(); sprout.AddComponent<ZNetView>();
            sprout.AddComponent<Plant>().m_grownPrefabs = new[] { carrot };
            scene.m_prefabs.AddRange(new[] { grey, carrot, sprout });
            db.UpdateRegisters();
            // The common status effects (poison and fire from a hit, water on a swimmer) and Eikthyr's guardian power.
            db.m_StatusEffects.AddRange(new[] { Effect<SE_Poison>("Poison", 0f), Effect<SE_Burning>("Burning", 5f), Effect<SE_Stats>("Wet", 120f),
                Effect<SE_Stats>("GP_Eikthyr", 300f, 1200f) });
            // The game's cheat `spawn NAME [AMOUNT]`: the prefab appears 2 m ahead of the player, a metre up.
            new Terminal.ConsoleCommand("spawn", "[amount] - spawn something", args =>
            {
                // Only the name and the amount are read; the level that the game's spawn command
                // also accepts is ignored, and the spawned object always starts at its prefab's
                // defaults.
                GameObject thing = ZNetScene.instance.GetPrefab(args.Args[1]);
                if (thing == null) { args.Context.AddString("Missing object " + args.Args[1]); return; }
                Transform p = Player.m_localPlayer.transform;
                for (int i = args.Args.Length > 2 ? int.Parse(args.Args[2], I) : 1; i > 0; i--)
                    Object.Instantiate(thing, p.position + p.forward * 2f + Vector3.up, Quaternion.identity);
                args.Context.AddString("Spawning object " + args.Args[1]);
            }, isCheat: true);
            // The game's emotes, typed as /bow in chat; sitting, resting and dancing last until stopped.
            foreach (string emote in new[] { "bow", "challenge", "wave", "toast", "blowkiss", "despair", "loveyou", "sit", "rest", "relax", "dance", "headbang" })
                new Terminal.ConsoleCommand(emote, "emote", args => Player.m_localPlayer?.StartEmote(emote, !new[] { "sit", "rest", "relax", "dance", "headbang" }.Contains(emote)));
            new Terminal.ConsoleCommand("god", "- invincible", args =>
            {
                Player.m_localPlayer.SetGodMode(!Player.m_localPlayer.InGodMode());
                args.Context.AddString("God mode:" + Player.m_localPlayer.InGodMode());
            }, isCheat: true);
            // BepInEx loads the plug-in before any world exists.
            GameObject manager = new GameObject("BepInEx_Manager");
            // Only the first type in the mod's assembly that derives from BaseUnityPlugin and
            // carries BepInPlugin is added, with no dependency or process checks, whereas BepInEx
            // loads every such type after checking its declared dependencies.
            Type pluginType = typeof(JormungandrWorldSerpent.Plugin).Assembly.GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
            Jotunn.StandIn.RaiseGameStart();
            // The world: a local server (closed unless asked open), its systems, the HUD and the local player.
            ZNet.SetServer(true, openServer, false, "StandInWorld", "", null);
            GameObject world = new GameObject("_World");
            foreach (Type system in new[] { typeof(ZNet), typeof(ZoneSystem), typeof(EnvMan), typeof(MessageHud),
                typeof(Chat), typeof(DamageText), typeof(Minimap), typeof(Hud), typeof(Menu), typeof(InventoryGui), typeof(GameCamera), typeof(Console),
                typeof(AudioMan), typeof(MusicMan), typeof(WaterVolume) })
                world.AddComponent(system);
            // The game's natural spawns: now and then a Greydwarf near the player on land.
            SpawnSystemList spawnList = world.AddComponent<SpawnSystemList>();
            spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Greydwarf", m_prefab = grey, m_biome = Heightmap.Biome.Meadows, m_spawnInterval = 300f });
            world.AddComponent<SpawnSystem>().m_spawnLists.Add(spawnList);
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            SpawnPlayer();
            LocalPlayer.GetInventory().AddItem(db.GetItemPrefab("Hammer"), 1);
            Frames(1);
        }

        // The local player at the start point, as the game spawns it, again after a death.
        static void SpawnPlayer()
        {
            GameObject body = new GameObject("Player");
            body.layer = LayerMask.NameToLayer("character");
            body.AddComponent<Rigidbody>(); body.AddComponent<ZNetView>();
            CapsuleCollider capsule = body.AddComponent<CapsuleCollider>(); capsule.height = 1.8f; capsule.radius = .4f; capsule.center = Vector3.up * .9f;
            // The player's model: a skinned body on the game's rig, Visual/Armature/Hips/Spine/Spine1/Spine2/Neck/Head, with the
            // LeftShoulder on Spine2.
            Transform bone = new GameObject("Visual").transform, visual = bone;
            bone.SetParent(body.transform, false);
            var rig = new List<Transform>();
            foreach (string name in new[] { "Armature", "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head" })
            {
                Transform next = new GameObject(name).transform; next.SetParent(bone, false);
                next.localPosition = name == "Hips" ? Vector3.up : name == "Armature" ? Vector3.zero : Vector3.up * .15f;
                if (name != "Armature") rig.Add(next);
                bone = next;
            }
            Transform shoulder = new GameObject("LeftShoulder").transform;
            shoulder.SetParent(rig[3], false); shoulder.localPosition = new Vector3(-.1f, .1f, 0f);
            rig.Add(shoulder);
            SkinnedMeshRenderer skin = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(visual, false);
            skin.rootBone = rig[0]; skin.bones = rig.ToArray();
            skin.sharedMesh = new Mesh { name = "body", bindposes = rig.Select(b => b.worldToLocalMatrix * skin.transform.localToWorldMatrix).ToArray() };
            LocalPlayer = body.AddComponent<Player>();
            body.AddComponent<PlayerController>(); body.AddComponent<Skills>(); body.AddComponent<ZSyncAnimation>(); body.AddComponent<VisEquipment>();
            LocalPlayer.SetLocalPlayer();
            LocalPlayer.SetGuardianPower("GP_Eikthyr"); // as after the offering at Eikthyr's stone; the F key starts it
            LocalPlayer.transform.position = new Vector3(0f, ZoneSystem.TerrainHeight(0f, 0f), 0f);
        }

        // As the game does 10 s after a death, the dead player is removed and spawned anew at the start point with its profile's
        // ID, name and custom data; what it carried stays behind.
        static float deadSince = -1f;
        /// <summary>
        /// The new body always appears at the start point from SpawnPlayer, whereas the game puts
        /// the player back at the bed last slept in when there is one.
        /// </summary>
        static void Respawn()
        {
            Player dead = LocalPlayer;
            if (dead == null || !dead.IsDead()) { deadSince = -1f; return; }
            if (deadSince < 0f) deadSince = Time.time;
            if (Time.time - deadSince < 10f) return;
            deadSince = -1f;
            Object.Destroy(dead.gameObject);
            SpawnPlayer();
            LocalPlayer.SetPlayerID(dead.GetPlayerID(), dead.GetPlayerName());
            foreach (KeyValuePair<string, string> data in dead.m_customData) LocalPlayer.m_customData[data.Key] = data.Value;
            Debug.Log("Host: the player respawned at the start point");
        }

        /// <summary>Leaves the world as the game does on exit: ZNet shuts down, then every object is destroyed.</summary>
        public static void Stop()
        {
            if (ZNet.instance != null) ZNet.instance.Shutdown();
            StandIn.Reset();
        }

        static StatusEffect Effect<T>(string name, float ttl, float cooldown = 0f) where T : StatusEffect
        {
            T effect = ScriptableObject.CreateInstance<T>();
            effect.name = name; effect.m_ttl = ttl; effect.m_cooldown = cooldown;
            return effect;
        }

        static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            StandIn.MakeAsset(go);
            return go;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) { StandIn.Frame(FrameSeconds); Respawn(); }
        }

        public static void Wait(float seconds) { Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds))); }

        /// <summary>Runs one script line; false on `quit`.</summary>
        public static bool Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') return true;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Player p = LocalPlayer;
            switch (verb)
            {
                case "quit": return false;
                case "wait": Wait(F(args[0])); break;
                case "key": foreach (string k in args[0].Split('+')) StandIn.KeyDown(Key(k)); Frames(1); break;
                case "hold": StandIn.SetKey(Key(args[0]), true); Wait(F(args[1])); StandIn.SetKey(Key(args[0]), false); Frames(1); break;
                case "console": Console.instance.TryRunCommand(rest); Frames(1); break;
                case "onto":
                    // Onto the top of the nearest object of that name, e.g. a part of the serpent's body.
                    GameObject onto = Nearest(rest, p.transform.position);
                    Bounds top = onto?.GetComponent<Collider>()?.bounds ?? new Bounds(onto ? onto.transform.position : p.transform.position, Vector3.zero);
                    p.TeleportTo(new Vector3(top.center.x, top.max.y + .5f, top.center.z), p.transform.rotation, true);
                    Frames(1); break;
                case "goto":
                    // `goto NAME [SHORT]` goes to the nearest object of that name (it may hold spaces), stopping SHORT metres before it, or
                    // stays if the player is already nearer.
                    Vector3 to = new Vector3(0f, 0f, 0f);
                    if (float.TryParse(args[0], NumberStyles.Float, I, out to.x)) to.z = F(args[1]);
                    else
                    {
                        int last = rest.LastIndexOf(' ');
                        float shortOf = 0f;
                        string name = last > 0 && float.TryParse(rest.Substring(last + 1), NumberStyles.Float, I, out shortOf) ? rest.Substring(0, last).Trim() : rest;
                        GameObject mark = Nearest(name, p.transform.position);
                        if (mark == null) { Debug.LogWarning("Host: nothing named " + name); break; }
                        Vector3 back = p.transform.position - mark.transform.position;
                        back.y = 0f;
                        to = mark.transform.position + back.normalized * Mathf.Min(back.magnitude, shortOf);
                    }
                    float x = to.x, z = to.z;
                    p.TeleportTo(new Vector3(x, Mathf.Max(ZoneSystem.TerrainHeight(x, z), ZoneSystem.WaterLevel), z), p.transform.rotation, true);
                    Frames(1); break;
                case "face":
                    // Turns the player toward a point (looking level) or the nearest object of that name (looking up or down at
                    // its middle), as the mouse look does; the camera follows.
                    Vector3 at = p.GetEyePoint();
                    if (args.Length != 2 || !float.TryParse(args[0], NumberStyles.Float, I, out at.x) || !float.TryParse(args[1], NumberStyles.Float, I, out at.z))
                    {
                        GameObject faced = Nearest(rest, p.transform.position);
                        if (faced == null) { Debug.LogWarning("Host: nothing named " + rest); break; }
                        at = faced.GetComponent<Collider>()?.bounds.center ?? faced.transform.position;
                    }
                    Vector3 look = at - p.GetEyePoint(), level = new Vector3(look.x, 0f, look.z);
                    if (level.sqrMagnitude > .0001f) p.transform.rotation = Quaternion.LookRotation(level);
                    p.SetMouseLook(new Vector2(0f, -Vector3.SignedAngle(p.GetLookDir(), look, p.transform.right)));
                    Frames(1); break;
                case "give":
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(args[0]);
                    if (prefab == null) Debug.LogWarning("Host: no item " + args[0]);
                    else p.GetInventory().AddItem(prefab, args.Length > 1 ? int.Parse(args[1], I) : 1);
                    Frames(1); break;
                case "use":
                    ItemDrop.ItemData item = Find(p.GetInventory(), args[0]);
                    if (item == null) Debug.LogWarning("Host: no " + args[0] + " in the inventory");
                    else if (args.Length < 2 || Usable(string.Join(" ", args.Skip(1)), p)?.UseItem(p, item) != true) p.UseItem(p.GetInventory(), item, false);
                    Frames(1); break;
                case "drop":
                    ItemDrop.ItemData held = Find(p.GetInventory(), args[0]);
                    if (held == null) Debug.LogWarning("Host: no " + args[0] + " in the inventory");
                    else p.DropItem(p.GetInventory(), held, args.Length > 1 ? int.Parse(args[1], I) : held.m_stack);
                    Frames(1); break;
                case "craft": Craft(p, args[0]); Frames(1); break;
                case "build": Build(p, args[0]); Frames(1); break;
                case "interact":
                    Interactable target = Usable(rest, p);
                    if (target == null) Debug.LogWarning("Host: nothing to interact with named " + rest);
                    else target.Interact(p, false, false);
                    Frames(1); break;
                case "hit": Hit(p, rest.Substring(0, rest.LastIndexOf(' ')).Trim(), F(args[args.Length - 1])); Frames(1); break;
                case "click":
                    if (ClickButton(rest)) { Frames(1); break; }
                    GUI.StandInClick(rest);
                    Frames(1);
                    if (!GUI.StandInShown.TryGetValue(rest, out int shownAt) || shownAt != Time.frameCount) Debug.LogWarning("Host: nothing on screen captioned " + rest);
                    break;
                case "screen": Screen(p); break;
                case "slide": Slide(int.Parse(args[0], I), F(args[1])); Frames(1); break;
                case "settings": OpenSettings(); Frames(1); break;
                case "language": Localization.instance.SetLanguage(rest); Frames(1); break;
                default: Debug.LogWarning("Host: unknown line " + line); break;
            }
            return true;
        }

        static float F(string s) => float.Parse(s, I);
        static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        static ItemDrop.ItemData Find(Inventory inventory, string name) =>
            inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name || i.m_shared.m_name == name);

        static Interactable Usable(string name, Player p)
        {
            GameObject named = Nearest(name, p.transform.position);
            return named?.GetComponentInParent<Interactable>() ?? named?.GetComponentInChildren<Interactable>();
        }

        static GameObject Nearest(string name, Vector3 from)
        {
            GameObject best = null;
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
            {
                string n = t.name.Replace("(Clone)", "");
                if (n != name || (best != null && (t.position - from).sqrMagnitude >= (best.transform.position - from).sqrMagnitude)) continue;
                best = t.gameObject;
            }
            return best;
        }

        // Crafts at the station the recipe needs, through the crafting panel.
        static void Craft(Player p, string name)
        {
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == name);
            if (recipe == null) { Debug.LogWarning("Host: no recipe for " + name); return; }
            CraftingStation station = null;
            if (recipe.m_craftingStation != null)
            {
                // The nearest station with the recipe's station name is used at any distance from
                // the player, whereas in the game crafting needs the player within that station's
                // range.
                station = Object.FindObjectsOfType<CraftingStation>().Where(s => s.m_name == recipe.m_craftingStation.m_name)
                    .OrderBy(s => (s.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
                if (station == null) { Debug.LogWarning("Host: no " + recipe.m_craftingStation.m_name + " near the player"); return; }
            }
            p.SetCraftingStation(station);
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            int index = gui.m_availableRecipes.IndexOf(recipe);
            if (index < 0) Debug.LogWarning("Host: " + name + " is not craftable here");
            gui.SetRecipe(index, false);
            gui.OnCraftPressed();
            gui.Hide();
        }

        static void Build(Player p, string name)
        {
            PieceTable table = p.GetInventory().GetAllItems().Select(i => i.m_shared.m_buildPieces).FirstOrDefault(t => t != null);
            GameObject prefab = table?.m_pieces.FirstOrDefault(g => g != null && g.name == name);
            if (prefab == null) { Debug.LogWarning("Host: no piece " + name + " on the hammer"); return; }
            // The hammer's menu as the game keeps it: what the player holds is known, the table lists the known pieces.
            foreach (ItemDrop.ItemData held in p.GetInventory().GetAllItems()) p.AddKnownItem(held);
            p.m_buildPieces = table;
            p.UpdateKnownRecipesList();
            Piece piece = prefab.GetComponent<Piece>();
            var menu = (List<Piece>)typeof(PieceTable).GetField("m_availablePieces", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(table);
            if (!menu.Contains(piece)) Debug.LogWarning("Host: " + name + " is not in the build menu");
            else if (!p.TryPlacePiece(piece)) Debug.LogWarning("Host: " + name + " was not placed");
            else Debug.Log("Host: placed " + name);
        }

        // A visible uGUI button whose caption is the label is clicked as the pointer does; else the label goes to IMGUI.
        static bool ClickButton(string label)
        {
            UnityEngine.UI.Button button = Object.FindObjectsOfType<UnityEngine.UI.Button>().FirstOrDefault(b =>
                b.gameObject.activeInHierarchy && b.interactable && b.GetComponentInChildren<UnityEngine.UI.Text>()?.text == label);
            button?.onClick.Invoke();
            return button != null;
        }

        // Prints once what the last frame put on screen: the IMGUI texts, the visible uGUI texts, the messages still shown, the inventory.
        static void Screen(Player p)
        {
            List<string> shown = GUI.StandInScreen();
            shown.AddRange(Object.FindObjectsOfType<UnityEngine.UI.Text>().Where(t => t.enabled && !string.IsNullOrEmpty(t.text)).Select(t => t.text));
            if (MessageHud.instance != null) shown.AddRange(MessageHud.instance.StandInShown());
            shown.Add("[Inventory] " + string.Join(", ", p.GetInventory().GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + " " + i.m_stack)));
            Debug.Log("Host: on screen\n  " + string.Join("\n  ", shown.Select(t => t.Replace("\n", "\n    "))));
        }

        // Drags the n-th visible uGUI slider (from 1, in the order they were made) to a value.
        static void Slide(int n, float value)
        {
            UnityEngine.UI.Slider slider = Object.FindObjectsOfType<UnityEngine.UI.Slider>().Where(s => s.gameObject.activeInHierarchy).ElementAtOrDefault(n - 1);
            if (slider == null) Debug.LogWarning("Host: no slider " + n);
            else slider.value = value;
        }

        // The game's settings page as Menu → Settings opens it: a panel with the audio tab's music and SFX sliders and OK.
        static void OpenSettings()
        {
            GameObject page = new GameObject("Settings", typeof(RectTransform));
            Settings settings = page.AddComponent<Settings>();
            settings.m_settingsPanel = UiChild(page, "Panel");
            GameObject tab = UiChild(settings.m_settingsPanel, "Audio");
            Valheim.SettingsGui.AudioSettings audio = tab.AddComponent<Valheim.SettingsGui.AudioSettings>();
            audio.m_musicVolumeSlider = UiChild(tab, "Music").AddComponent<UnityEngine.UI.Slider>();
            audio.m_sfxVolumeSlider = UiChild(tab, "SFX").AddComponent<UnityEngine.UI.Slider>();
            ((RectTransform)audio.m_sfxVolumeSlider.transform).anchoredPosition = new Vector2(0f, -40f);
            settings.m_okButton = UiChild(settings.m_settingsPanel, "OK").AddComponent<UnityEngine.UI.Button>();
            UiChild(settings.m_okButton.gameObject, "Label").AddComponent<UnityEngine.UI.Text>().text = "OK";
        }

        static GameObject UiChild(GameObject parent, string name)
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            ((RectTransform)child.transform).sizeDelta = new Vector2(300f, 30f);
            return child;
        }

        static void Hit(Player p, string name, float damage)
        {
            GameObject target = Nearest(name, p.transform.position);
            IDestructible destructible = target?.GetComponentInParent<IDestructible>();
            if (destructible == null) { Debug.LogWarning("Host: nothing to hit named " + name); return; }
            Collider collider = target.GetComponent<Collider>();
            Vector3 point = collider != null ? collider.ClosestPoint(p.transform.position) : target.transform.position;
            HitData hit = new HitData { m_point = point, m_dir = (point - p.transform.position).normalized, m_hitCollider = collider };
            // The hit carries only slash damage of the given amount, with the held weapon's skill
            // type or Swords when nothing is held, and not the held weapon's own damage types as a
            // hit in the game would.
            hit.m_damage.m_slash = damage;
            hit.m_skill = p.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.Swords;
            hit.SetAttacker(p);
            destructible.Damage(hit);
        }
    }
}
