/*
 * Adds decorative and progression features around a wanderer character. Two light behaviours
 * switch their lights on only while the local player is within 26 units, checking on a short timer
 * instead of every frame. The decor catalog clones existing donor pieces through Jotunn into
 * hammer furniture, gives each one custom art and an icon, and stores the resulting Piece back on
 * its recipe. A drop glint draws a small animated line above a networked object. The echo class
 * keeps a per-player unlock flag and a count of completed memories in Player.m_customData, and
 * gates reading and advancing memories on that count.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Turns all child lights on or off depending on whether the local player is within 26 units of
    /// this object.
    /// </summary>
    internal sealed class JormungandrRidgeEyeDistance : MonoBehaviour
    {
        /// <summary>
        /// Filled once on the first check, including inactive children, and never refreshed
        /// afterwards, so lights added to the hierarchy later are not toggled.
        /// </summary>
        private Light[] eyes;
        /// <summary>
        /// Time.time at which the next check may run.
        /// </summary>
        private float next;
        private void Update()
        {
            // Runs the check at most four times a second.
            if (Time.time < this.next) return;
            this.next = Time.time + 0.25f;
            if (this.eyes == null) this.eyes = this.GetComponentsInChildren<Light>(true);
            // Compares squared distances to avoid a square root. With no local player the result
            // is false, so the lights are switched off.
            bool show = Player.m_localPlayer && (Player.m_localPlayer.transform.position - this.transform.position).sqrMagnitude < 26f * 26f;
            foreach (Light eye in this.eyes) if (eye) eye.enabled = show;
        }
    }

    /// <summary>
    /// Enables its own Light only near the local player, and makes it flicker while enabled.
    /// </summary>
    internal sealed class JormungandrDecorLanternMotion : MonoBehaviour
    {
        private Light lamp;
        private float next;
        private void Update()
        {
            if (Time.time < this.next) return;
            this.next = Time.time + 0.12f;
            // Looks up the Light again on each check until one exists, so a Light added after this
            // component still gets picked up.
            if (!this.lamp) this.lamp = this.GetComponent<Light>();
            if (!this.lamp) return;
            // Uses the same 26 unit squared-distance test as the ridge eyes, rechecked every 0.12
            // seconds.
            bool near = Player.m_localPlayer && (Player.m_localPlayer.transform.position - this.transform.position).sqrMagnitude < 26f * 26f;
            this.lamp.enabled = near;
            if (near)
            {
                // Sums two sine waves around 2.15, so the intensity stays between 1.975 and 2.325.
                // Adding the world x position offsets the slow wave's phase, so lanterns placed
                // apart do not pulse in step.
                this.lamp.intensity = 2.15f + 0.13f * Mathf.Sin(Time.time * 1.7f + this.transform.position.x) + 0.045f * Mathf.Sin(Time.time * 4.2f);
            }
        }
    }

    /// <summary>
    /// Describes one buildable decor piece: its donor prefab, texts in two languages, a price in a
    /// currency item, and its building materials.
    /// </summary>
    internal sealed class WandererDecorRecipe
    {
        /// <summary>
        /// De and En, and each Description and Cost pair, are parallel German and English texts.
        /// Name and BuildCost pass both members of a pair to JormungandrWanderer.T.
        /// </summary>
        internal readonly string Id, Donor, De, En, DescriptionDe, DescriptionEn, Currency, CostDe, CostEn;
        internal readonly int Price;
        /// <summary>
        /// Paired by index with Amounts. RegisterOne reads Amounts[m] for every index of Materials,
        /// so Amounts must be at least as long as Materials.
        /// </summary>
        internal readonly string[] Materials;
        internal readonly int[] Amounts;
        /// <summary>
        /// Set only at the end of a successful registration. Until then Ready is false and Icon is
        /// null.
        /// </summary>
        internal Piece Piece;
        internal bool Ready => Piece != null;
        internal Sprite Icon => Piece ? Piece.m_icon : null;
        internal string Name => JormungandrWanderer.T(De, En);
        internal string BuildCost => JormungandrWanderer.T(CostDe, CostEn);

        internal WandererDecorRecipe(string id, string donor, string de, string en, string descriptionDe, string descriptionEn, string currency, int price, string[] materials, int[] amounts, string costDe, string costEn)
        { Id = id; Donor = donor; De = de; En = en; DescriptionDe = descriptionDe; DescriptionEn = descriptionEn; Currency = currency; Price = price; Materials = materials; Amounts = amounts; CostDe = costDe; CostEn = costEn; }
    }

    /// <summary>
    /// Holds the decor recipes and registers them as Jotunn pieces.
    /// </summary>
    internal static class JormungandrWandererDecorCatalog
    {
        /// <summary>
        /// The position of each recipe matters. RegisterOthers skips index 0, and the array index
        /// decides which art index the piece is built with.
        /// </summary>
        internal static readonly WandererDecorRecipe[] Recipes =
        {
            new WandererDecorRecipe("Jormungandr_WorldSerpentBanner", "piece_banner01", "Banner der Weltenschlange", "World Serpent banner", "Die Schlange umschließt die Grenze. Das Muster erinnert an einen vergessenen Bund.", "The serpent encircles the boundary. The pattern recalls a forgotten covenant.", "Jormungandr_Schuppe", 1, new []{"JuteRed","Wood"}, new []{4,3}, "4 rote Jute + 3 Holz", "4 red jute + 3 wood"),
            new WandererDecorRecipe("Jormungandr_WorldSerpentStandard", "piece_table", "Standarte der Weltenschlange", "World Serpent standard", "Ein Zeichen für jene, die an der Grenze wachen.", "A sign for those who watch at the boundary.", "Jormungandr_Schlangenmetall", 1, new []{"JuteRed","FineWood","Bronze"}, new []{4,5,2}, "4 rote Jute + 5 Edelholz + 2 Bronze", "4 red jute + 5 fine wood + 2 bronze"),
            new WandererDecorRecipe("Jormungandr_EternityRug", "rug_deer", "Teppich der Ewigkeit", "Rug of Eternity", "In jedem Faden liegt die Erinnerung an einen Kreis ohne Ende.", "Every thread holds the memory of an endless circle.", "Jormungandr_Schuppe", 1, new []{"JuteRed","LinenThread"}, new []{6,4}, "6 rote Jute + 4 Leinenzwirn", "6 red jute + 4 linen thread"),
            new WandererDecorRecipe("Jormungandr_DeepLantern", "piece_table", "Laterne der Tiefe", "Lantern of the Deep", "Die Glut der Tiefe ruht im Griff einer bronzenen Schlange.", "The embers of the deep rest in the grasp of a bronze serpent.", "Jormungandr_Schlangenmetall", 2, new []{"Bronze","Crystal","Resin"}, new []{4,2,2}, "4 Bronze + 2 Kristall + 2 Harz", "4 bronze + 2 crystal + 2 resin"),
            new WandererDecorRecipe("Jormungandr_ForgottenVeil", "piece_cloth_hanging_door", "Schleier der vergessenen Welt", "Veil of the Forgotten World", "Nicht jeder Schleier verbirgt, was dahinter liegt.", "Not every veil conceals what lies beyond.", "Jormungandr_Schuppe", 1, new []{"JuteRed","FineWood"}, new []{6,3}, "6 rote Jute + 3 Edelholz", "6 red jute + 3 fine wood"),
            new WandererDecorRecipe("Jormungandr_WorldSerpentThrone", "piece_throne01", "Thron der Weltenschlange", "World Serpent throne", "Wer auf diesem Thron ruht, trägt noch keine Krone.", "One who rests upon this throne does not yet wear a crown.", "Jormungandr_Schlangenmetall", 3, new []{"FineWood","Bronze","JuteRed"}, new []{15,8,6}, "15 Edelholz + 8 Bronze + 6 rote Jute", "15 fine wood + 8 bronze + 6 red jute"),
            new WandererDecorRecipe("Jormungandr_RidgeGuardian", "wood_dragon1", "Wächter des Dachfirsts", "Guardian of the Ridge", "Ein geschnitzter Wächter, dessen Blick über die Halle hinausreicht.", "A carved guardian whose gaze reaches beyond the hall.", "Jormungandr_Schlangenmetall", 1, new []{"RoundLog","Bronze"}, new []{6,2}, "6 Kernholz + 2 Bronze", "6 core wood + 2 bronze"),
            new WandererDecorRecipe("Jormungandr_WorldSerpentSeal", "piece_banner01", "Siegel der Weltenschlange", "World Serpent seal", "Ein Siegel aus Stein und Bronze. Die Grenze ist nicht vergessen.", "A seal of stone and bronze. The boundary is not forgotten.", "Jormungandr_Schuppe", 1, new []{"Stone","Bronze"}, new []{5,3}, "5 Stein + 3 Bronze", "5 stone + 3 bronze"),
            new WandererDecorRecipe("Jormungandr_SerpentTable", "piece_table", "Tisch der Weltenschlange", "World Serpent table", "Ein geschwungener Tisch aus dunklem Holz und Bronze.", "A curved table of dark wood and bronze.", "Jormungandr_Schlangenmetall", 2, new []{"FineWood","Bronze"}, new []{12,6}, "12 Edelholz + 6 Bronze", "12 fine wood + 6 bronze"),
            new WandererDecorRecipe("Jormungandr_EmberPillar", "piece_table", "Glutsäule", "Ember pillar", "Ein stilles Licht aus der Tiefe.", "A quiet light from the depths.", "Jormungandr_Schlangenmetall", 2, new []{"Stone","Bronze","Crystal"}, new []{12,4,2}, "12 Stein + 4 Bronze + 2 Kristall", "12 stone + 4 bronze + 2 crystal")
        };
        /// <summary>
        /// Registered like the other recipes, but not part of Recipes, so Find and any loop over
        /// Recipes never see it.
        /// </summary>
        private static readonly WandererDecorRecipe RetiredVitrine = new WandererDecorRecipe("Jormungandr_RelicPedestal", "itemstandh", "Reliktvitrine", "Relic vitrine", "Eine hohe Vitrine für die Erinnerungen des Wanderers.", "A tall vitrine for the Wanderer's memories.", "Jormungandr_Schlangenmetall", 1, new []{"Stone","Bronze","FineWood"}, new []{8,4,2}, "8 Stein + 4 Bronze + 2 Edelholz", "8 stone + 4 bronze + 2 fine wood");
        /// <summary>
        /// Matches RetiredVitrine's Id. Find returns null for it because that recipe is not in
        /// Recipes.
        /// </summary>
        internal const string RetiredVitrineId = "Jormungandr_RelicPedestal";
        /// <summary>
        /// Returns the first recipe with a matching Id, or null when there is none.
        /// </summary>
        internal static WandererDecorRecipe Find(string id) { return Array.Find(Recipes, r => r.Id == id); }
        /// <summary>
        /// Registers every recipe except Recipes[0], plus the retired vitrine, and each piece gets
        /// a distinct art index.
        /// </summary>
        internal static void RegisterOthers()
        {
            // Indices 1 to 7 keep their own art index. Indices 8 and 9 shift up by one, so
            // Recipes[8] (the serpent table) uses art 9 and Recipes[9] (the ember pillar) uses art
            // 10.
            for (int i = 1; i < Recipes.Length; i++) RegisterOne(Recipes[i], i >= 8 ? i + 1 : i);
            // Art index 8, which the loop leaves free, goes to the vitrine.
            RegisterOne(RetiredVitrine, 8);
        }
        /// <summary>
        /// Clones the donor into a hammer piece, builds its art and icon, registers it, and only
        /// then marks the recipe Ready. Any exception is logged and leaves Piece null, so a later
        /// call tries again.
        /// </summary>
        private static void RegisterOne(WandererDecorRecipe r, int i)
        {
            // Skips recipes that are already registered, so calling RegisterOthers more than once
            // does not add duplicates.
            if (r.Ready) return;
            try
            {
            // Stops before cloning if the donor prefab is not loaded yet.
            if (!PrefabManager.Instance.GetPrefab(r.Donor)) throw new System.InvalidOperationException("Missing donor: " + r.Donor);
            // The piece config gets the German name and description. Those same strings are passed
            // to RegisterNative below.
            PieceConfig cfg = new PieceConfig { Name = r.De, Description = r.DescriptionDe, PieceTable = PieceTables.Hammer, Category = "Furniture", CraftingStation = "piece_workbench" };
            // Adds each material with its matching amount. The true argument is passed as the
            // AddRequirement recover flag.
            for (int m = 0; m < r.Materials.Length; m++) cfg.AddRequirement(r.Materials[m], r.Amounts[m], true);
            CustomPiece cp = new CustomPiece(r.Id, r.Donor, cfg);
            Piece p = cp.Piece; if (!p) throw new System.InvalidOperationException("Missing cloned piece");
            // Builds this piece's custom art. The art index selects the art and also decides
            // whether the icon comes from an embedded image.
            GameObject art = JormungandrWandererDecorArt.Build(p, i);
            // Icon rendering needs graphics, so it is skipped in headless sessions. There, and
            // whenever rendering fails, the cloned piece keeps the icon it already carries.
            if (!JormungandrNetworkSession.Headless && art)
            {
                try
                {
                    // Art index 2 (the Rug of Eternity) loads a 256 by 256 embedded texture and
                    // wraps it in a centred sprite. Every other piece renders its art into a fresh
                    // 256 by 256 image, with the render cache turned off.
                    Sprite renderedIcon = i == 2
                        ? Sprite.Create(JormungandrWandererRelics.Load("Jormungandr.DecorRugIcon", "Eternity rug dedicated icon", 256, 256, false), new Rect(0f, 0f, 256f, 256f), new Vector2(.5f, .5f))
                        : RenderManager.Instance.Render(new RenderManager.RenderRequest(art) { Width = 256, Height = 256, UseCache = false });
                    if (i == 2 && renderedIcon) Debug.Log("[Jormungandr/Wanderer] WANDERER_DECOR_RUG_ICON: embedded=True 256x256");
                    // Only replaces the icon when one was produced, and otherwise logs a warning.
                    if (renderedIcon) p.m_icon = renderedIcon; else Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_DECOR_ICON fallback: " + r.Id);
                }
                catch (System.Exception e) { Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_DECOR_ICON fallback: " + r.Id + " " + e.Message); }
            }
            // Registers the German name and description that were put into the config above.
            JormungandrLocalization.RegisterNative(r.De);
            JormungandrLocalization.RegisterNative(r.DescriptionDe);
            // Runs before AddPiece, so the knowledge setup is in place on the piece before the
            // manager accepts it.
            JormungandrWandererBuildingKnowledge.Install(p, r.Id);
            // A rejected piece is turned into an exception, so it reaches the same failure log and
            // leaves Piece unset.
            bool added = PieceManager.Instance.AddPiece(cp);
            if (!added) throw new System.InvalidOperationException("Piece rejected");
            // Assigning Piece here is what makes Ready true for later checks.
            r.Piece = p; Debug.Log("[Jormungandr/Wanderer] WANDERER_DECOR_REGISTER: id=" + r.Id + " donor=" + r.Donor + " price=" + r.Price + " currency=" + r.Currency + " permanent=True colliderCount=" + p.GetComponentsInChildren<Collider>(true).Length + " headless=" + JormungandrNetworkSession.Headless);
            }
            catch (System.Exception ex) { Debug.LogError("[Jormungandr/Wanderer] WANDERER_DECOR_FAILED: " + r.Id + " " + ex); }
        }
    }

    // A small visual glint above a dropped relic. It is a child of the drop, so it
    // disappears with the drop on pick-up. This intentionally adds no pickup logic.
    internal sealed class JormungandrWandererDropGlint : MonoBehaviour
    {
        /// <summary>
        /// Cached on first use. Until the view exists and is valid, nothing is drawn or created.
        /// </summary>
        private ZNetView view;
        private LineRenderer glint;
        private Material material;
        /// <summary>
        /// Makes sure setup runs only once. If the shader is missing the first time, no glint is
        /// created later either.
        /// </summary>
        private bool attempted;
        private void LateUpdate()
        {
            if (JormungandrNetworkSession.Headless) return;
            if (!this.view) this.view = this.GetComponent<ZNetView>();
            if (!this.view || !this.view.IsValid()) return;
            // Setup waits for the first frame with a valid ZNetView rather than running on spawn.
            if (!this.attempted)
            {
                this.attempted = true;
                Shader shader = Shader.Find("Sprites/Default");
                // Gives up silently when the shader is missing or unsupported.
                if (!shader || !shader.isSupported) return;
                this.material = new Material(shader) { name = "Wanderer dropped material glint" };
                GameObject child = new GameObject("Wanderer_DropGlint");
                // Parenting the line's GameObject to this object means it is destroyed along with
                // it.
                child.transform.SetParent(this.transform, false);
                child.layer = this.gameObject.layer;
                this.glint = child.AddComponent<LineRenderer>();
                this.glint.sharedMaterial = this.material; this.glint.useWorldSpace = true; this.glint.alignment = LineAlignment.View; this.glint.positionCount = 2;
                this.glint.shadowCastingMode = ShadowCastingMode.Off; this.glint.receiveShadows = false;
                // The line is 0.075 wide at its base, narrows to 0.033 at 45% of its length, and
                // tapers to a point.
                this.glint.widthCurve = new AnimationCurve(new Keyframe(0f, .075f), new Keyframe(.45f, .033f), new Keyframe(1f, 0f));
                Gradient gradient = new Gradient();
                // Warm gold at the base fading to white at the tip. Opacity goes from 0.65 to 0.35
                // around the middle and reaches 0 at the tip.
                gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, .83f, .43f), 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(.65f, 0f), new GradientAlphaKey(.35f, .48f), new GradientAlphaKey(0f, 1f) });
                this.glint.colorGradient = gradient;
            }
            if (!this.glint) return;
            // Positions are in world space, so both ends are recomputed every frame from the
            // object's current position, starting 0.22 above it.
            Vector3 p = this.transform.position + Vector3.up * .22f;
            this.glint.SetPosition(0, p);
            // The line is about 0.45 long and bobs by up to 0.07 at 2.7 radians per second, so its
            // length stays between 0.38 and 0.52.
            this.glint.SetPosition(1, p + Vector3.up * (.45f + .07f * Mathf.Sin(Time.time * 2.7f)));
        }
        /// <summary>
        /// Only the material needs explicit cleanup, because the line's GameObject goes away with
        /// its parent.
        /// </summary>
        private void OnDestroy() { if (this.material) UnityEngine.Object.Destroy(this.material); }
    }

    /// <summary>
    /// Tracks a player's access to four memories of three pages each, and how far they have read,
    /// stored as strings in m_customData.
    /// </summary>
    internal static class JormungandrWandererEcho
    {
        /// <summary>
        /// The presence of this key means access is granted. Its value is not read back.
        /// </summary>
        private const string AccessKey = "jorm_wanderer_echo_access_v1";
        private const string ProgressKey = "jorm_wanderer_echo_progress_v1";
        /// <summary>
        /// Must match the first dimension of TextDe and TextEn, and the length of the title arrays.
        /// </summary>
        internal const int Count = 4;
        /// <summary>
        /// Must match the second dimension of the text arrays.
        /// </summary>
        internal const int Pages = 3;
        private static readonly string[] TitlesDe =
        {
            "Das Ufer ohne Namen",
            "Die letzte Laterne",
            "Der Preis des Schweigens",
            "Was die Schlange bewachte"
        };
        private static readonly string[] TitlesEn =
        {
            "The Shore Without a Name",
            "The Last Lantern",
            "The Price of Silence",
            "What the Serpent Guarded"
        };
        /// <summary>
        /// Indexed [memory, page]. TextEn has the same shape.
        /// </summary>
        private static readonly string[,] TextDe =
        {
            {
                "Es gab ein Ufer, an dem ich jeden Abend denselben Stein berührte. Nicht aus Andacht. Ich war jung genug, um zu glauben, dass Gewohnheiten etwas Ewiges seien. Das Meer kannte seine Gezeiten, und ich kannte den Weg nach Hause.",
                "Eines Morgens konnte ich den Namen des Meeres nicht mehr aussprechen. Die Wellen waren noch da. Auch der Stein lag an seinem Platz. Doch niemand im Dorf verstand, welches Wort ich suchte. Sie lächelten, als hätte ich nach einem Traum gefragt.",
                "Als ich wiederkehrte, gab es kein Dorf mehr. Auch keine Ruinen. Nur einen Stein, den ich unter tausend anderen erkannt hätte. Seit jenem Tag trage ich Erinnerungen nicht, weil sie mich trösten. Ich trage sie, weil sonst niemand bezeugen könnte, dass es dieses Ufer je gab."
            },
            {
                "In einer anderen Welt brannte am Ende jeder Straße eine Laterne. Die Menschen glaubten, ihr Licht weise den Verlorenen den Weg heim. Ich hielt das für einen Aberglauben und fragte einen alten Mann, weshalb er noch Öl in seine Lampe goss.",
                "Er antwortete: Nicht jeder, der heimkehrt, weiß, dass er gesucht wird. Als die Nächte länger wurden, entzündete er auch die Lampen der Nachbarn. Selbst als die Türen dahinter sich nicht mehr öffnen ließen, tat er es weiter.",
                "Eine jener Flammen habe ich bewahrt. Du kennst sie vielleicht als Flamme der Erinnerung. Sie kann keine verlorene Welt zurückbringen. Aber wenn du in der Dunkelheit ein Licht entzündest, erfüllst du für einen Augenblick dasselbe Versprechen. Mehr konnte ich von jenem Ort nicht retten."
            },
            {
                "Ich stand einst vor einem Rat, der über eine sterbende Welt sprach, als wäre sie eine Zahl auf einer Tafel. Man sagte mir, die Grenze werde halten. Man sagte mir, die Opfer seien notwendig. Ich hörte zu, denn ich wollte glauben, dass jemand mehr wusste als ich.",
                "Ein Mensch bat mich, seinen Namen aufzuschreiben. Nicht den Namen seiner Welt, nicht den seines Königs. Seinen eigenen. Ich sagte ihm, dafür werde später noch Zeit sein. Ich hatte nicht verstanden, dass es Dinge gibt, für die kein Später bestimmt ist.",
                "Wenn du mich fragst, weshalb ich die Götter nicht einfach der Lüge bezichtige, denke ich an jene Stunde. Nicht jede Schuld liegt bei dem, der spricht. Manche liegt bei dem, der schweigt. Ich werde dir keine Wahrheit versprechen, die mich selbst von ihr ausnimmt."
            },
            {
                "Ich sah die Schlange vor einer Grenze, die in keinem Lied beschrieben wird. Hinter ihr lagen Lichter, vor ihr eine Finsternis, die sich nicht wie Nacht verhielt. Sie wandte sich dem Dunkel zu. Noch heute weiß ich nicht, ob sie damals aus Pflicht oder aus Furcht handelte.",
                "Als die Grenze nachgab, hörte ich ihren Zorn. Ich glaubte, er richte sich gegen uns. Vielleicht habe ich nur den Teil verstanden, der mir am meisten Angst machte. Die Chronik nennt den Bund; sie erzählt nicht, was es kostet, ihn zu halten.",
                "Du hast gelernt, eine Schlange zu fürchten. Nun lerne, die Frage zu fürchten, die nach ihrem Fall bleibt: Was stand jenseits von ihr? Ich kann dir noch nicht sagen, was dort auf uns wartet. Doch wenn du eines Tages wieder vor mir stehst, bring mir nicht nur einen Sieg. Bring mir eine Frage, auf die ich selbst keine Antwort weiß."
            }
        };
        private static readonly string[,] TextEn =
        {
            {
                "There was a shore where I touched the same stone every evening. Not out of devotion. I was young enough to believe habits were eternal. The sea knew its tides, and I knew the way home.",
                "One morning I could no longer speak the name of the sea. The waves were still there, and the stone lay where it always had. Yet no one in the village understood the word I was searching for. They smiled as if I had asked them about a dream.",
                "When I returned, there was no village. Not even ruins. Only a stone I would have known among a thousand others. Since that day I have carried memories not because they comfort me, but because otherwise no one could bear witness that this shore ever existed."
            },
            {
                "In another world, a lantern burned at the end of every street. People believed its light guided the lost home. I thought it superstition and asked an old man why he still poured oil into his lamp.",
                "He replied: Not everyone who comes home knows that someone is looking for them. As the nights grew longer, he lit his neighbours' lamps as well. Even when the doors behind them would no longer open, he carried on.",
                "I preserved one of those flames. You may know it as the Flame of Remembrance. It cannot bring back a lost world. But when you kindle a light in the darkness, for a moment you honour the same promise. I could save nothing more from that place."
            },
            {
                "I once stood before a council that spoke of a dying world as though it were a number on a tablet. I was told the boundary would hold. I was told the sacrifices were necessary. I listened, because I wanted to believe someone knew more than I did.",
                "A man asked me to write down his name. Not the name of his world, nor that of his king. His own. I told him there would be time for that later. I had not understood that some things are granted no later.",
                "When you ask why I do not simply accuse the gods of lying, I remember that hour. Not all guilt belongs to those who speak. Some belongs to those who remain silent. I will not promise you a truth from which I exempt myself."
            },
            {
                "I saw the serpent before a boundary described in no song. Behind her lay lights; before her, a darkness that did not behave like night. She turned towards it. Even now I cannot say whether she acted out of duty or fear.",
                "When the boundary gave way, I heard her wrath. I thought it was directed at us. Perhaps I understood only the part that frightened me most. The chronicle names the covenant; it does not tell what it costs to keep it.",
                "You have learned to fear a serpent. Now learn to fear the question that remains after her fall: What stood beyond her? I cannot yet tell you what waits there. But should you stand before me again one day, bring me more than a victory. Bring me a question to which I myself know no answer."
            }
        };
        /// <summary>
        /// Requires the local player, alive, with custom data, and with Chronicle entry 4 known.
        /// Every other method here is gated on this check.
        /// </summary>
        private static bool Valid(Player p)
        {
            return p && p == Player.m_localPlayer && !p.IsDead() && p.m_customData != null && JormungandrWandererChronicle.Known(p, 4);
        }
        /// <summary>
        /// Reports false whenever Valid fails, even if the key is stored.
        /// </summary>
        internal static bool Known(Player p) { return Valid(p) && p.m_customData.ContainsKey(AccessKey); }
        /// <summary>
        /// Sets the access flag once and returns true if the player is valid, whether or not access
        /// was already granted.
        /// </summary>
        internal static bool Grant(Player p)
        {
            if (!Valid(p)) return false;
            if (!Known(p)) { p.m_customData[AccessKey] = "1"; Debug.Log("[Jormungandr/Wanderer] WANDERER_ECHO_UNLOCK"); }
            return true;
        }
        /// <summary>
        /// Returns how many memories are finished, from 0 to Count.
        /// </summary>
        internal static int Completed(Player p)
        {
            string raw; int value;
            // NumberStyles.None rejects signs, spaces and separators, so a stored "-1" or " 2"
            // reads as 0. Values above 4 are clamped to 4.
            return Known(p) && p.m_customData.TryGetValue(ProgressKey, out raw) && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? Mathf.Clamp(value, 0, Count) : 0;
        }
        /// <summary>
        /// Memory n opens only after n memories are done. With Completed at 1, memories 0 and 1 are
        /// available and 2 is not.
        /// </summary>
        internal static bool Available(Player p, int memory) { return Known(p) && memory >= 0 && memory < Count && memory <= Completed(p); }
        /// <summary>
        /// Advances progress only when the next unread memory is completed. Rereading an earlier
        /// memory still returns true.
        /// </summary>
        internal static bool Complete(Player p, int memory)
        {
            if (!Available(p, memory)) return false;
            // With Completed at 2, Complete(p, 2) stores "3", Complete(p, 1) changes nothing, and
            // Complete(p, 3) fails in Available.
            if (memory == Completed(p)) { p.m_customData[ProgressKey] = (memory + 1).ToString(CultureInfo.InvariantCulture); Debug.Log("[Jormungandr/Wanderer] WANDERER_ECHO_COMPLETE memory=" + (memory + 1) + " completed=" + (memory + 1)); }
            return true;
        }
        /// <summary>
        /// Indexes without a bounds check, so memory must be between 0 and Count - 1.
        /// </summary>
        internal static string Title(int memory) { return JormungandrWanderer.T(TitlesDe[memory], TitlesEn[memory]); }
        /// <summary>
        /// Page must be between 0 and Pages - 1. Out-of-range values throw an index exception.
        /// </summary>
        internal static string Text(int memory, int page) { return JormungandrWanderer.T(TextDe[memory, page], TextEn[memory, page]); }
        /// <summary>
        /// Activates the echo relic. It needs a valid player holding chronicle relic 14, grants
        /// access, and then tries to open the echo dialog.
        /// </summary>
        internal static bool Use(Player p)
        {
            // The hint is shown to any non-null player, including one that failed Valid for
            // another reason.
            if (!Valid(p) || !JormungandrChronicleRelics.Has(p, 14)) { if (p) p.Message(MessageHud.MessageType.Center, JormungandrWanderer.T("Entschlüssle zuerst Chronik V.", "Decipher Chronicle V first.")); return false; }
            if (!Grant(p)) return false;
            JormungandrAudio.RelicSound("rune_activate", p.transform.position, .75f, .8f);
            // If the dialog cannot open, a message points the player to the Wanderer instead. Use
            // still returns true, because access was already granted.
            if (!JormungandrWandererDialog.TryOpenEcho(p)) p.Message(MessageHud.MessageType.Center, JormungandrWanderer.T("Das Echo ruft nach dem Wanderer. Sprich mit ihm über die Erinnerungen.", "The echo calls to the Wanderer. Speak with him about the memories."));
            Debug.Log("[Jormungandr/Relics] RELIC_USE Jormungandr_Relic_Echo cooldown=0");
            return true;
        }
    }
}
