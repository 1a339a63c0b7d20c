/*
 * Draws the boss HUD: health bar, stagger gauge, phase name, opening hints, warnings and the
 * feeding prompt. It also animates the stagger collapse, starts peaceful skills, samples fight
 * pacing and runs the per-tick fight decision. OnGUI draws through a JormUiScale scope, and
 * DrawBossHealth builds its textures lazily through EnsureBossBarArt. CaptureStaggerHud writes the
 * stagger fields that DrawBossHealth reads back from the replica frame on co-op replicas.
 * ApplyStaggerPose and the HUD share staggerAt, so the gauge's 13.35 s hold matches the moment the
 * pose starts blending back to animation. UpdateFight is a priority chain that ends, at most every
 * 0.35 s, in choosing a new attack from the target's classification.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Blends each bone from its captured start (staggerStart/staggerRotation) toward a
        /// listing, half-sunk pose, then back to the live animated pose. It reads bones[80],
        /// bones[81] and bones[22], so it needs at least 82 bones and one captured start per bone.
        /// Head yaw, jaw and roll are zeroed first, and only the jaw is set again below.
        /// </summary>
        private void ApplyStaggerPose(Transform[] bones, double now)
        {
            // Return-to-animation weight: 0 until age 13.35, reaching 1 at 15.0. At age 14.175 the
            // input is 0.825/1.65 = 0.5, so body is 0.5.
            float age = (float)(now - staggerAt), body = Mathf.SmoothStep(0f, 1f,
                (age - 13.35f) / 1.65f); HeadYawDegrees = JawOpenDegrees = RollDegrees = 0f;
            for (int i = 0; i < bones.Length; i++)
            {
                // histFrac is a sine arch that is 0 at both ends and largest mid-spine. local
                // delays each bone by up to 0.27 s from head to tail, and each bone takes 1.08 s:
                // bone 81 starts at 0.27 s and is fully posed at 1.35 s.
                float histFrac = Mathf.Sin(Mathf.PI * i / 81f),
                    local = Mathf.SmoothStep(0f, 1f, (age - 0.27f * i / 81f) / 1.08f);
                Transform bone = bones[i];
                // Direction is taken to the next bone. For the last bone the index clamps to
                // itself and gives a zero vector, so the next line uses the previous segment
                // instead.
                Vector3 current = bone.position, direction = bones[Mathf.Min(i + 1, 81)].position - current;
                if (i == 81) direction = current - bones[80].position;
                // Horizontal vector perpendicular to the segment; every bone is pushed to the same
                // side relative to its own heading.
                Vector3 outward = Vector3.Cross(Vector3.up, direction.normalized);
                // Pushes mid-body bones up to 4 units sideways. Depth is capped at sea level minus
                // 4.5 at the head down to minus 0.35 at the tail, and Min means a bone already
                // lower is never raised.
                Vector3 hist = current + outward * histFrac * 4f; hist.y = Mathf.Min(current.y,
                    boss.SeaLevel - Mathf.Lerp(4.5f, 0.35f, i / 81f));
                // Rolls about the segment axis, 31° at the head to 8° at the tail. Near-zero
                // segments keep their rotation so a zero vector is never normalized.
                Quaternion yaw = direction.sqrMagnitude < 0.001f ? bone.rotation : Quaternion.AngleAxis(Mathf.Lerp(31f,
                    8f, i / 81f), direction.normalized) * bone.rotation;
                // Inner lerp moves the captured start toward the stagger pose. Outer lerp moves
                // toward the current animated position, so at body = 1 control passes back to the
                // animation unchanged. current was read before this write.
                bone.position = Vector3.Lerp(Vector3.Lerp(staggerStart[i], hist, local), current, body);
                bone.rotation = Quaternion.Slerp(Quaternion.Slerp(staggerRotation[i], yaw, local), bone.rotation, body);
            }
            // Opens and closes the jaw once over the first 1.5 s, peaking at 23° at 0.75 s. After
            // that Clamp01 gives 1 and sin(π) returns it to 0.
            JawOpenDegrees = Mathf.Sin(Mathf.PI * Mathf.Clamp01(age / 1.5f)) * 23f;
            // The staggerSplash flag limits the two splashes (head and bone 22) to one pair per
            // stagger. They fire from 1.1 s, only outside the fixed-step pass.
            if (!Time.inFixedTimeStep && !staggerSplash && age >= 1.1f)
            { staggerSplash = true; bodyEffects.SurfaceSplash(bones[0].position, boss.SeaLevel, 35f, now);
            bodyEffects.SurfaceSplash(bones[22].position, boss.SeaLevel, 26f, now); }
        }
        /// <summary>
        /// The using block disposes the scale scope even when drawing throws, so scaling never
        /// leaks into later GUI code.
        /// </summary>
        private void OnGUI()
        {
            using (JormUiScale.Scope uiScale = JormUiScale.Begin())
            {
                DrawScaledGui();
            }
        }

        private void DrawScaledGui()
        {
            // The whole overlay, boss bar included, is hidden while menus, inventory or console
            // are open or the HUD is hidden by the user.
            if (Menu.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible() || Hud.IsUserHidden()) return;
            DrawBossHealth();
            // Only one opening hint shows, in the order crest, neck, body counter, head melee. The
            // head hint also needs rider head support for the focused player.
            if (crestExposed) GUI.Box(new Rect(JormUiScale.Width * 0.5f - 125f, JormUiScale.Height * 0.73f,
                250f, 28f), JormungandrLocalization.L("Stirnschuppe · Im Nahkampf treffen"));
            else if (CrestNeckOpening(4, FocusPlayer)) GUI.Box(new Rect(JormUiScale.Width * 0.5f - 125f,
                JormUiScale.Height * 0.73f, 250f, 28f), JormungandrLocalization.L("Nacken frei · Nahkampf"));
            else if (BodyCounterOpening) GUI.Box(new Rect(JormUiScale.Width * 0.5f - 115f,
                JormUiScale.Height * 0.73f, 230f, 28f), JormungandrLocalization.L("Rücken verwundbar · Gegenangriff"));
            else if (HeadMeleeOpening && (boss.RiderDebug?.HasHeadSupport(FocusPlayer) ?? false)) GUI.Box(new Rect(JormUiScale.Width * 0.5f - 115f,
                JormUiScale.Height * 0.73f, 230f, 28f), JormungandrLocalization.L("Kopf verwundbar · Nahkampf"));
            double now = JormungandrCombatClock.Now;
            // Warnings are shown only to encounter players while engaged or during a scenario.
            if (IsEncounterPlayer(FocusPlayer) && (state == JormCombatState.Engaged || ScenarioActive))
            {
                // Each warning has its own expiry time; urgent beats incoming attack, which beats
                // the boarding hint.
                string warning = now < urgentWarningUntil ? urgentWarning : now < incomingAttackUntil ? incomingAttack : now < boardingHintUntil ? boardingHint : null;
                if (!string.IsNullOrEmpty(warning)) GUI.Box(new Rect(JormUiScale.Width * 0.5f - 200f, JormUiScale.Height * 0.78f, 400f, 28f), JormungandrLocalization.L(warning));
            }
            // The feeding prompt is drawn whatever the fight state; a null feeding object simply
            // yields no prompt.
            string prompt = feeding?.Prompt;
            if (!string.IsNullOrEmpty(prompt)) GUI.Box(new Rect(JormUiScale.Width * 0.5f - 160f, JormUiScale.Height * 0.56f, 320f, 30f), JormungandrLocalization.L(prompt));
        }
        /// <summary>
        /// Fills a co-op frame with stagger state for replicas. Phase comes from the frame's health
        /// ratio, or is forced to 5 under sea hatred. Progress is 0 when the phase's stagger is
        /// spent or the stored damage belongs to another phase. StaggerAge is -1 when no stagger is
        /// active, which DrawBossHealth reads as inactive.
        /// </summary>
        internal void CaptureStaggerHud(JormungandrCoopProtocol.Frame f)
        {
            int phase = boss.Emotes.SeaHatred ? 5 : PhaseAt(Mathf.Clamp01(f.Health / f.Maximum));
            f.StaggerSpent = IsStaggerSpent(phase); f.StaggerLocked = ForcedAchtzaehne || AchtzaehneActive;
            f.StaggerProgress = f.StaggerSpent || staggerPhase != phase ? 0f : Mathf.Clamp01(staggerDamage / StaggerThreshold(phase));
            f.StaggerAge = StaggerActive ? Mathf.Clamp((float)(JormungandrCombatClock.Now - staggerAt), 0f, PincerHeadRadius) : -1f;
        }
        /// <summary>
        /// Draws only in the Repaint event, and only while the local player is inside the combat
        /// arena and the shared pool is alive. All layout is in the 1024×144 art space, scaled onto
        /// the screen.
        /// </summary>
        private void DrawBossHealth()
        {
            Player player = Player.m_localPlayer;
            if (boss == null || player == null || !boss.Ready || boss.SharedHealth == null || boss.SharedHealth.Dead ||
                Menu.IsVisible() || JormungandrCombatDebugMenu.IsOpen || !boss.IsInsideCombatArena(
                    player.transform.position, true) || Event.current.type != EventType.Repaint) return;
            EnsureBossBarArt();
            // Width is capped at 760 or 58% of the scaled screen. At a scaled width of 1920, 58%
            // is 1113.6, so width = 760, scale ≈ 0.742 and left = 580.
            float width = Mathf.Min(760f, JormUiScale.Width * 0.58f),
                scale = width / 1024f, left = (JormUiScale.Width - width) * 0.5f, top = 18f;
            // Maps an art-space rectangle to screen space through the captured left, top and
            // scale.
            Rect R(float x, float y, float w, float h)
            { return new Rect(left + x * scale, top + y * scale, w * scale, h * scale); }
            SerpentHealthPool pool = boss.SharedHealth;
            float ratio = Mathf.Clamp01(pool.Current / pool.Maximum); bool locked = ForcedAchtzaehne || AchtzaehneActive;
            bool hatred = boss.Emotes.SeaHatred;
            // Priority: a hatred special name during forced or post-breach states, then
            // post-breach rage, forced and active Achtzaehne, rage, peaceful, and finally the mood
            // name. Mood must be 1-based here.
            string phaseName = hatred && (ForcedAchtzaehne || postBreachGate) ? HatredSpecialName :
                postBreachGate ? "RASEREI" :
                ForcedAchtzaehne ? "ACHTZÄHNE · GESCHÜTZT" : locked ? "ACHTZÄHNE" :
                Rage ? "RASEREI" : !boss.Aggro ? "Friedlich" :
                MoodNames[Mood - 1];
            if (hatred) phaseName = "HASS · " + phaseName;
            Color phaseColor = locked ? new Color(0.66f, 0.39f, 0.92f) :
                (Rage ? new Color(1f, 0.22f, 0.13f) : BossPhaseColors[Mood - 1]);
            // Under hatred, unlocked phases switch to deeper reds; the post-breach gate then
            // overrides any colour with gray.
            if (hatred && !locked) phaseColor = Rage ? new Color(0.95f, 0.11f, 0.075f) : new Color(0.73f, 0.055f, 0.12f);
            if (postBreachGate) phaseColor = new Color(0.62f, 0.62f, 0.62f);
            // GUI.color is global, so it is saved and restored in finally to avoid tinting other
            // GUI drawing.
            Color oldColor = GUI.color;
            try
            {
                GUI.color = Color.white;
                if (hatred) DrawHatredFrame(R(0, 0, 1024f, 144f));
                else GUI.DrawTexture(R(0, 0, 1024f, 144f),
                    postBreachGate ? bossGrayFrame : bossFrame);
                // Width and texture coordinates both scale by ratio, so the fill texture is
                // cropped rather than squashed. At ratio 0.5 the fill covers 404 art pixels and
                // shows the left half of the texture.
                if (ratio > 0f) { GUI.color = phaseColor; GUI.DrawTextureWithTexCoords(R(108f, 57f,
                    808f * ratio, 30f), bossFill, new Rect(0, 0, ratio, 1f)); }
                GUI.color = new Color(0.98f, 0.82f, 0.57f, 0.61f);
                if (postBreachGate) GUI.color = new Color(0.75f, 0.75f, 0.75f, 0.61f);
                // Thin phase-boundary ticks at fractions of the 808-wide fill area; hatred uses
                // its own set.
                foreach (float mark in hatred ? HatredPhaseMarks : PhaseMarks)
                    GUI.DrawTexture(R(108f + 808f * mark - 0.65f, 57f,
                        1.3f, 30f), Texture2D.whiteTexture);
                // Bright edge marker at the current health position, drawn only when the bar is
                // partly filled.
                if (ratio > 0f && ratio < 1f) { GUI.color = Color.Lerp(phaseColor, postBreachGate ?
                    Color.white : new Color(1f, 0.94f, 0.68f), 0.55f); GUI.DrawTexture(R(108f + 808f * ratio -
                    1.5f, 57f, 3f, 30f), Texture2D.whiteTexture); }
                GUI.color = Color.white;
                SetBossLabel(bossNumbers, R(108f, 57f, 808f, 30f), pool.Current.ToString("N0") +
                    " / " + pool.Maximum.ToString("N0") + " LP", Mathf.Max(11, Mathf.RoundToInt(17f * scale)), postBreachGate ?
                    Color.white : new Color(1f, 0.96f, 0.88f));
                // Local stagger values computed the same way as CaptureStaggerHud; a replica
                // replaces them below with the host's frame.
                int phase = hatred ? 5 : PhaseAt(ratio); bool spent = IsStaggerSpent(phase);
                double age = JormungandrCombatClock.Now - staggerAt; bool liveActive = StaggerActive;
                bool liveLock = locked;
                float liveProgress = spent || staggerPhase != phase ? 0f : Mathf.Clamp01(staggerDamage /
                    StaggerThreshold(phase));
                if (JormungandrNetworkSession.IsReplica)
                {
                    JormungandrCoopProtocol.Frame replica = JormungandrCoopRuntime.ReplicaFrame;
                    if (replica != null)
                    {
                        spent = replica.StaggerSpent;
                        // A negative StaggerAge means no active stagger, matching the -1 written
                        // by CaptureStaggerHud.
                        liveActive = replica.StaggerAge >= 0f;
                        liveLock = replica.StaggerLocked;
                        age = replica.StaggerAge; liveProgress = replica.StaggerProgress;
                    }
                }
                // Seconds left before the pose starts returning at 13.35 s. At age 5.35, hold = 8.
                double hold = Math.Max(0d, 13.35 - age);
                // While staggered the gauge drains with the remaining hold; otherwise it shows
                // buildup toward the next stagger.
                float staggerRatio = liveActive ? Mathf.Clamp01((float)(hold / StaggerHold)) : liveProgress;
                GUI.color = postBreachGate ? new Color(0.26f, 0.26f, 0.26f) : new Color(0.3f, 0.26f, 0.2f);
                GUI.DrawTexture(R(304f, 94f, 416f, PincerHeadRadius),
                    Texture2D.whiteTexture);
                GUI.color = postBreachGate ? new Color(0.09f, 0.09f, 0.09f) : new Color(0.075f, 0.09f, 0.1f);
                GUI.DrawTexture(R(306f, FinaleTargetRange, 412f, 13f),
                    Texture2D.whiteTexture);
                if (staggerRatio > 0f && !postBreachGate) { GUI.color = liveActive ? new Color(0.65f, 0.53f, 0.27f) :
                    new Color(0.29f, 0.61f, 0.63f); GUI.DrawTexture(R(306f, FinaleTargetRange, 412f *
                        staggerRatio, 13f), bossFill); }
                GUI.color = Color.white; string status;
                // Active stagger shows collapse, then a countdown, then recovery once hold reaches
                // 0; otherwise locked, spent or percentage, in that order.
                if (liveActive) status = age < StaggerFall ? "BRICHT ZUSAMMEN" :
                    hold <= 0 ? "RICHTET SICH AUF" : "BETÄUBT · ×2 SCHADEN · " + Mathf.CeilToInt((float)hold) + " s";
                else if (liveLock) status = "STAGGER · GESPERRT";
                else status = spent ? "STAGGER · VERBRAUCHT" : "STAGGER · " + Mathf.FloorToInt(staggerRatio * 100f) + " %";
                SetBossLabel(bossPhase, R(306f, 93f,
                    412f, PincerTailRadius), status,
                    Mathf.Max(9, Mathf.RoundToInt(12f * scale)), new Color(0.9f, 0.94f, 0.91f));
                SetBossLabel(bossPhase, R(354f, 109f, 316f, 20f),
                    phaseName, Mathf.Max(11, Mathf.RoundToInt(17f * scale)),
                    Color.Lerp(phaseColor, Color.white, 0.48f));
            }
            finally { GUI.color = oldColor; }
        }

        /// <summary>
        /// Draws a black copy 1 pixel lower as a shadow, then the coloured text. The shared style's
        /// font size and colour stay changed until the next call.
        /// </summary>
        private static void SetBossLabel(GUIStyle style, Rect rect, string value, int size, Color text)
        {
            style.fontSize = size; style.normal.textColor = Color.black;
            Rect shadow = rect; shadow.y += 1f; GUI.Label(shadow, JormungandrLocalization.L(value), style);
            style.normal.textColor = text; GUI.Label(rect, JormungandrLocalization.L(value), style);
        }

        /// <summary>
        /// The label styles are created once. The textures are rebuilt only when the frame or the
        /// fill is still missing.
        /// </summary>
        private void EnsureBossBarArt()
        {
            if (bossPhase == null)
            {
                bossPhase = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold }; bossNumbers = new GUIStyle(bossPhase);
            }
            if (bossFrame != null && bossFill != null) return;
            // The embedded resource is read as raw RGBA32 pixels for a 1024×144 texture, 4 bytes
            // each.
            using (Stream s = typeof(JormungandrCombatController).Assembly.GetManifestResourceStream("Jormungandr.Bossrahmen"))
            {
                byte[] data = new byte[1024 * 144 * 4];
                using (BinaryReader reader = new BinaryReader(s))
                {
                    int offset = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is
                    // full; a short resource throws EndOfStreamException.
                    while (offset < data.Length)
                    {
                        int read = reader.Read(data, offset, data.Length - offset);
                        if (read == 0) throw new EndOfStreamException("Bossrahmen");
                        offset += read;
                    }
                }
                bossFrame = new Texture2D(1024, 144,
                    TextureFormat.RGBA32, false) { name = "Jörmungandr · Bossrahmen" };
                // Apply with makeNoLongerReadable = true uploads the pixels and drops the CPU
                // copy; data stays usable for the gray variant.
                bossFrame.LoadRawTextureData(data); bossFrame.Apply(false, true);
                for (int i = 0; i < data.Length; i += 4)
                {
                    // Weighted RGB gray whose weights sum to 256, so >> 8 divides by 256; alpha
                    // bytes are left untouched.
                    byte gray = (byte)((data[i] * 54 + data[i + 1] * 183 + data[i + 2] * 19) >> 8);
                    data[i] = data[i + 1] = data[i + 2] = gray;
                }
                bossGrayFrame = new Texture2D(1024, 144,
                    TextureFormat.RGBA32, false) { name = "Jörmungandr · Grauer Bossrahmen" };
                bossGrayFrame.LoadRawTextureData(data); bossGrayFrame.Apply(false, true);
            }
            bossFill = new Texture2D(512, SlamWaterRight, TextureFormat.RGBA32, false)
            { name = "Jörmungandr · Lebensleiste" };
            Color32[] fill = new Color32[16384];
            for (int y = 0; y < SlamWaterRight; y++) for (int x = 0; x < 512; x++)
            {
                // Thin diagonal stripes with period 18 along x + 0.7y. Pixels within 0.85 of each
                // stripe centre are darkened to 82%.
                float banding = Mathf.Abs((x + y * 0.7f) % 18f - 9f);
                // Vertical shading: rows below 3 are dark, rows from BiteApproachMarker up are
                // full brightness, and the rest follow a gradient.
                float body = y >= BiteApproachMarker ? 1f : y < 3 ?
                    0.41f : 0.56f + 0.31f * y / 31f;
                byte value = (byte)(255f * (banding < 0.85f ?
                    body * 0.82f : body));
                fill[y * 512 + x] = new Color32(value, value, value, 255);
            }
            bossFill.SetPixels32(fill); bossFill.Apply(false, true);
        }

        /// <summary>
        /// Returns false with a reason at the first failed gate: pre-fight only, manual runs need
        /// the open debug menu, enabled test actions and a managed local boss, then no moving
        /// parts, then scheduler acceptance.
        /// </summary>
        internal bool StartPeace(int index, bool manual, out string reason)
        {
            if (state != JormCombatState.Roaming || boss.Aggro || ForcedAchtzaehne)
            {
                reason = "Nur vor Kampfbeginn verfuegbar";
                return false;
            }
            if (manual && (!JormungandrCombatDebugMenu.IsOpen || !Plugin.TestActionsEnabled ||
                Plugin.Instance?.IsManagedLocalBoss(boss) != true))
            {
                reason = "F6-Test nicht freigegeben";
                return false;
            }
            double now = JormungandrCombatClock.Now;
            if (Dive.Present || Threat.Active || scheduler.Running.Count != 0 ||
                testPose.HasResidual(now) || rearPose.IsSettling(now))
            {
                reason = "Vorherige Bewegung erst beenden lassen";
                return false;
            }
            var spec = JormungandrPeaceful.Definition(index);
            // Manual test runs clear the cooldown so they can be repeated.
            if (manual) scheduler.DebugClearCooldown(spec.Id);
            if (!scheduler.TryStart(spec, now, out reason, false)) return false;
            // Running was checked empty above, so Running[0] is the action just started.
            peaceful.Begin(index, scheduler.Running[0], FocusPlayer);
            // The next peace is scheduled after this skill's duration plus a random gap.
            previousPeace = index; nextPeace = now + spec.Duration + UnityEngine.Random.Range(PincerTailRadius, 34f);
            JormungandrDiagnostics.Event("PEACE_START", "skill=" + JormungandrPeaceful.Names[index] +
                " manual=" + manual + " damage=0");
            return true;
        }
        private void LogCombatPace(double now)
        {
            // Samples every StaggerHold seconds, only in an engaged automatic fight. The timer
            // advances before the target check, so a missing target still waits a full interval.
            if (now < nextPaceSample || !AutomaticFight || state != JormCombatState.Engaged) return;
            nextPaceSample = now + StaggerHold;
            Player target = FocusPlayer;
            if (!IsEncounterPlayer(target)) return;
            boss.Targeting.GetDebugDistances(target.transform.position, out float head,
                out float body, out float tail);
            // Labels the current activity, the running fight action first, then dive, Achtzaehne,
            // coil, transit, return, finale recovery, boarding, approach and patrol.
            string action = fightAction?.Definition.Id ?? (Dive.Present ? "Dive" :
                AchtzaehneActive ? "Achtzaehne" : fightCoil != null ? "Coil" :
                transitAttack != TransitAttack.None ? transitAttack.ToString() :
                awaitingReturn ? "Return" : lastBreachReturnUntil > now ? "FinaleRecovery" :
                BoardingWindowActive ? "Boarding" : boss.CombatRouteActive ? "SwimApproach" : "Patrol");
            JormungandrDiagnostics.Event("FIGHT_PACE_SAMPLE", "phase=P" + Mood + " rage=" + Rage +
                " action=" + action + " head=" + head.ToString("F1") + " body=" + body.ToString("F1") +
                " tail=" + tail.ToString("F1") + " offensiveWait=" + Math.Max(0d, nextOffense - now).ToString("F1") +
                " situation=" + JormTargetRules.CombatSituation(boss.Targeting.Classify(target)));
        }
        private void UpdateFight(double now)
        {
            // A running or settling scenario takes over the whole tick.
            if (UpdateFightScenario(now) || ScenarioSettling) return;
            ConfigureHatred();
            if (boss.Emotes.SeaHatred && UpdateHatredIntegration(now)) return;
            float ratio = boss.SharedHealth.Current / boss.SharedHealth.Maximum;
            int targetPhase = boss.Emotes.SeaHatred ? 5 : PhaseAt(ratio);
            // Mood only rises. A raise pulls the next stance earlier, never later.
            if (targetPhase > Mood)
            {
                Mood = targetPhase;
                nextStance = Math.Min(nextStance, now + StanceGap[AttackTier - 1]);
                JormungandrDiagnostics.Event("FIGHT_MOOD", "phase=P" + Mood);
            }
            LogCombatPace(now);
            if (boss.Emotes.SeaHatred && state == JormCombatState.Engaged && ratio <= 0.6f && !Rage)
                EnterRage(now);
            // Hatred turns forced Achtzaehne into a pending breach. nextRageBreach and nextOffense
            // are set to now so it can fire at once.
            if (boss.Emotes.SeaHatred && ForcedAchtzaehne && !RageSpecialPending &&
                !postBreachGate && !AchtzaehneActive)
            {
                StopTests("hatred_hp_threshold"); RageSpecialPending = true; nextRageBreach = nextOffense = now;
                JormungandrDiagnostics.Event("HATRED_BREACH_PENDING", "round=" + (boss.Emotes.HatredRounds + 1) +
                    " hp=" + ratio);
            }
            if (UpdateReturn(now) || UpdateTransitAttack(now)) return;
            if (state == JormCombatState.Engaged && (AutomaticFight || ForcedAchtzaehne) &&
                ratio <= (boss.Emotes.SeaHatred ? 0.6f : RageThreshold) && !Rage) EnterRage(now);
            // Outside hatred the rage special becomes pending when forced, or in rage at 3% health
            // or less, and only while the pool has not completed Achtzaehne.
            if (!boss.Emotes.SeaHatred && (ForcedAchtzaehne || Rage && ratio <= 0.03f) &&
                !RageSpecialPending && !postBreachGate && !AchtzaehneActive && !boss.SharedHealth.AchtzaehneCompleted)
            { RageSpecialPending = true; JormungandrDiagnostics.Event("FIGHT_RAGE_SPECIAL_PENDING", "hpFraction="+ratio); }
            if (ForcedAchtzaehne && Dive.Underwater && !fightDive) Dive.Cancel("achtzaehne_priority", 1.5);
            // A negative spitArrives means no spit in flight. On arrival the damage applies only
            // if still engaged, but the target is cleared either way.
            if (spitArrives >= 0d && now >= spitArrives)
            {
                spitArrives = -1d; bodyEffects.HideSkill(3);
                if (state == JormCombatState.Engaged) DamageAt(spitPoint, 6f,
                    spitDamage, spitSource, spitWarningAt, 7f, 0f, spitTarget);
                spitTarget = null;
            }
            if (rageBreaches.Active || UpdateFightStance(now) || UpdateRiseFollow(now)) return;
            if (UpdateShipRush(now) || UpdateBoardingWindow(now) || UpdateGuardedTailPass(now) || now < lastBreachReturnUntil ||
                now < woundRecoilAt + 7d) return;
            if (fightAction != null)
            {
                string id = fightAction.Definition.Id;
                // A look or feint is cancelled when its target is gone or no longer eligible for a
                // look.
                if ((id == FightLook || id == "Head_Scheinbiss") && (fightTarget == null || !CanUseFightLook(
                    boss.Targeting.Classify(fightTarget))))
                { scheduler.Cancel(id, now, "look_target_changed"); fightAction = null; }
                else if (now < fightAction.EndAt) { ObserveAttackDismount(now); return; }
                else
                {
                    // Leaving the boss early during an attack counts as a clean evade. If it
                    // registered under that source, the window extends to 25 s and the retreat
                    // shortens.
                    if (attackDismounted && IsEncounterPlayer(fightTarget))
                    {
                        RecordCleanEvade(fightTarget, "early_dismount", now);
                        if (cleanEvadePlayer == fightTarget && cleanEvadeSource == "early_dismount")
                        { cleanEvadeUntil = Math.Max(cleanEvadeUntil, now + 25); boss.ShortenRetreat(); }
                        JormungandrDiagnostics.Event("FIGHT_EARLY_DISMOUNT", "id=" + id);
                    }
                    // A dodged bite in phase 1 gives a 7 s breather and pushes the next offense at
                    // least that far.
                    attackStartedOnBoss = attackDismounted = false; if (Mood == 1 && id == FightBiteSpec.Id && biteDodged)
                    { firstPhaseTurnUntil = now + 7d; nextOffense = Math.Max(nextOffense, firstPhaseTurnUntil); }
                    bool boardingLost = zoneAttack >= 0 && zoneEscapeOffersBoarding;
                    bool tailFinisherLost = id == FightBiteSpec.Id && biteDodged ||
                        id == FightRollSpec.Id && rollWentClear;
                    ClearLegacyMarkers();
                    CloseBodyAttack(id, now);
                    ResolveZone("no_warned_impact");
                    zoneAttack = -1; fightAction = null;
                    // A lost boarding zone or a dodged bite or clear roll may reopen boarding.
                    // When the window opens, the rest of the tick is skipped.
                    if (boardingLost || tailFinisherLost)
                    {
                        if (boss.RiderDebug?.TryGetCombatBoardingMarker(fightTarget, out _, out _, 0f) ?? false)
                            OpenBoardingWindow(fightTarget, now, id + "_escaped", false,
                                tailFinisherLost ? 13 : boardingLost ? 10 : NativeBiteChoice,
                                tailFinisherLost, 0f, 0, false);
                        if (BoardingWindowActive) return;
                    }
                }
            }
            if (UpdateBoardingRetry(now)) return;
            if (JormungandrNetworkSession.DrainRegular && !ForcedAchtzaehne && !RageSpecialPending) return;
            // A clean-evade offer is only made while nothing is running, diving, threatening,
            // spitting or settling.
            if (scheduler.Running.Count == 0 && !Dive.Present && !Threat.Busy && spitArrives < 0d &&
                !testPose.HasResidual(now) && !rearPose.IsSettling(now) && OfferCleanEvade(now)) return;
            if (Rage) { UpdateRage(now); return; }
            if (state != JormCombatState.Engaged || !AutomaticFight || JormungandrCombatDebugMenu.IsOpen ||
                boss.WaterRescueClosing || Dive.Present || Threat.Busy || spitArrives >= 0d ||
                scheduler.Running.Count != 0 || testPose.HasResidual(now) || rearPose.IsSettling(now) ||
                now < nextDecision) return;
            // Decision cadence is 0.35 s. It is set before the target checks, so rejected ticks
            // also wait.
            nextDecision = now + 0.35;
            // A new target is chosen only when offense is ready; otherwise the focused player is
            // kept for passive looks.
            Player p = now >= nextOffense ? SelectDecisionTarget(now, false) : FocusPlayer;
            if (!EligibleDecisionTarget(p)) return;
            JormTarget t = boss.Targeting.Classify(p);
            if ((t & (JormTarget.PlayerNear | JormTarget.PlayerFar)) == 0) return;
            if (TryStartShipRush(p, t, now) ||
                TryStartTransitAttack(p, t, now, TransitAttack.None) || TryStartRiseFollow(p, t, now) || TryTelegraphRiderDive(p,
                t, now)) return;
            if ((t & JormTarget.Climbing) != 0) { ReactToClimber(now); return; }
            if (now >= nextOffense)
            {
                const JormTarget protectedZones = JormTarget.OnHead | JormTarget.OnBody | JormTarget.OnTail;
                // A player on the head gets poison at tier 2 or above, at most every 48 s;
                // otherwise only a situational move is tried.
                if ((t & JormTarget.OnHead) != 0)
                {
                    if (AttackTier >= 2 && now >= nextHeadHazard && StartFight(HeadPoisonSpec, p, 12f, now)) { nextHeadHazard = now + 48d; return; }
                    TrySituationalMove(p, t, now); return;
                }
                if ((t & JormTarget.OnBody) != 0 && now < nextBodyAttack) return;
                if ((t & protectedZones) != 0 && TrySituationalMove(p, t, now)) return;
                if ((t & JormTarget.OnBody) != 0)
                {
                    // Body order: roll at tier 3+, wave unless the last rider attack was the wave,
                    // slam, then wave as a last resort.
                    if ((AttackTier >= 3 && now >= nextRoll && StartFight(FightRollSpec, p, 24f, now)) || (lastRiderAttack != "Body_Rueckenwelle" && StartFight(FightWaveSpec, p, 14 + Mood * 2, now)) || StartFight(FightSlamSpec, p, 12 + Mood * 3, now) || StartFight(FightWaveSpec, p, 14 + Mood * 2, now)) return;
                }
                if ((t & JormTarget.OnTail) != 0 && StartFight(Tests[NapeMarker], p, AttackTier >= 3 ? TransitZone : 14 + 2 * Mood, now)) return;
                // Stances alternate by lastStanceWasDive, falling back to the other kind. If
                // neither starts, the next stance is delayed by StaggerHold.
                if (AttackTier >= 2 && now >= Math.Max(nextStance, interruptedStanceUntil) && (t & (protectedZones | JormTarget.Climbing)) == 0) { if (lastStanceWasDive ? StartCoil(now, false, 0) || StartFightDive() : StartFightDive() || StartCoil(now, false, 0)) return; nextStance = now + StaggerHold; }
                if ((t & protectedZones) == 0 && TrySituationalMove(p, t, now)) return;
                if ((t & JormTarget.NearHead) != 0)
                {
                    Vector3 head = Vector3.ProjectOnPlane(p.transform.position - boss.SavedHeadPosition, Vector3.up);
                    // A bite needs the player inside the bite approach, by horizontal distance
                    // from the head and height above sea level.
                    if (JormTargetRules.IsBiteApproach(head.magnitude, p.transform.position.y - boss.SeaLevel) &&
                        StartFight(FightBiteSpec, p,
                        BiteDamage[Mood - 1], now)) return;
                }
                if (AttackTier >= 3)
                {
                    if ((t & JormTarget.NearTailNear) != 0 && StartFight(Tests[23],
                        p, 34f, now)) return;
                    if ((t & JormTarget.NearTailFar) != 0 && StartFight(Tests[TransitZone],
                        p, 28f, now)) return;
                    if ((t & JormTarget.NearHead) != 0 && AttackTier >= 4 &&
                        StartFight(Tests[DiveWakeMarker], p, 32f, now)) return;
                }
                if (AttackTier >= 2)
                {
                    if ((t & JormTarget.NearBody) != 0 && StartFight(FightFlankSpec, p, 22f, now)) return;
                    float bossPlayerDistance = Vector3.Distance(p.transform.position, boss.SavedHeadPosition);
                    // Spit needs the player within 300 units of the head and not on, near or
                    // climbing the boss.
                    if ((t & (JormTarget.NearHead | JormTarget.OnHead | protectedZones | JormTarget.Climbing)) == 0 &&
                        bossPlayerDistance <= 300f && StartFight(FightSpitSpec, p,
                        TransitZone + 3 * Mood, now)) return;
                }
                if ((t & JormTarget.NearBody) != 0 && StartFight(FightFlankSpec, p, 14 + 2 * Mood, now)) return;
                if ((t & protectedZones) == 0 && Vector3.Distance(p.transform.position, boss.SavedHeadPosition) <= 300f && StartFight(FightSpitSpec, p, ShipRushMarker + 3 * Mood, now)) return;
            }
            // Passive looks run only when offense is ready. They are rolled every 48–72 s and
            // proceed about 40% of the time.
            if (now < nextOffense || now < nextPassive || !CanUseFightLook(t)) return;
            nextPassive = now + UnityEngine.Random.Range(48f, 72f);
            if (UnityEngine.Random.value > 0.4f) return;
            // At tier 2 or below, a feint alternates with the look. The flag flips only when the
            // action actually starts.
            JormActionDefinition spec = nextPassiveIsFeint &&
                AttackTier <= 2 ? Tests[22] : FightLookSpec;
            if (StartFight(spec, p, 0f, now)) nextPassiveIsFeint = !nextPassiveIsFeint;
        }
    }
}
