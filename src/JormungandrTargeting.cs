/*
 * Sorts players into `JormTarget` flags relative to the serpent boss and picks targets from those
 * flags. The flags cover being on a boat, in water, climbing, standing on the head, body or tail,
 * and near or far from the body. Classification reads locally known climbers, co-op remote tags
 * and rider data, and downward raycasts. Player methods found by reflection are tried first, with
 * raycasts as a fallback. Distances are measured from spine segments between `boss.Point` indices,
 * minus the boss's skin radius. Three methods reuse one raycast hit buffer, so they must not run
 * re-entrantly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace JormungandrWorldSerpent
{
/// <summary>
/// Result of `SelectTargets`: the chosen players, plus the boss itself when self-targeting was
/// allowed and the boss is alive.
/// </summary>
internal sealed class JormTargetSelection
{
    internal readonly IReadOnlyList<Player> Players;
    internal readonly JormungandrWorldBoss SelfBoss;
    internal bool HasTargets => Players.Count > 0 || SelfBoss != null;
    internal JormTargetSelection(List<Player> players, JormungandrWorldBoss self)
    {
        Players = players.AsReadOnly();
        SelfBoss = self;
    }
}

/// <summary>
/// Tunable distance thresholds. `Classify` returns `None` for every player unless each range is
/// positive and each far value exceeds its near value.
/// </summary>
internal sealed class JormTargetRanges
{
    internal const float SpitRange = 300f;
    internal bool Valid => Head > 0f && Body > 0f && TailNear > 0f && TailFar > TailNear && PlayerNear > 0f && PlayerFar > PlayerNear;
    internal float Head = 65f;
    internal float Body = 55f;
    internal float TailNear = 35f;
    internal float TailFar = 175f;
    internal float PlayerNear = 120f;
    internal float PlayerFar = 650f;
}

internal sealed class JormungandrTargeting
{
    private readonly JormungandrWorldBoss boss;
    internal JormTargetRanges Ranges => ranges;
    /// <summary>
    /// Holds local players marked by `SetClimbing`; remote climbers come from co-op rider data
    /// instead.
    /// </summary>
    private readonly HashSet<Player> climbing = new HashSet<Player>();
    /// <summary>
    /// Shared by `FindStandingSurface`, `SupportingShip` and `IsOnBoat`. `RaycastNonAlloc` stores
    /// at most 32 hits.
    /// </summary>
    private readonly RaycastHit[] footHits = new RaycastHit[32];
    private readonly JormTargetRanges ranges = new JormTargetRanges();
    internal JormungandrTargeting(JormungandrWorldBoss activeBoss) { boss = activeBoss; }

    internal void SetClimbing(Player player, bool active)
    {
        if (player == null) { return; }
        // `Add` and `Remove` return true only when the set changes, so the event is logged on
        // transitions and repeated calls stay silent.
        if ((active ? climbing.Add(player) : climbing.Remove(player)))
        {
            JormungandrDiagnostics.Event("CLIMB_STATUS", "active=" + active + " playerPosition=" + player.transform.position);
        }
    }
    internal bool IsClimbing(Player player) => climbing.Contains(player) || (JormungandrCoopRuntime.RemoteRider(player, out _, out _, out var remoteClimbing) && remoteClimbing);
    internal void Clear() => climbing.Clear();

    internal static bool CanSelect(JormTarget allowedPlus, JormTarget actual) => JormTargetRules.MatchesPlayer(allowedPlus, actual);

    internal bool CanSelect(Player candidate, JormTarget allowedPlus)
    {
        // A candidate is rejected if it is inactive or dead, or if the boss is missing, not ready,
        // without shared health, dead, or still emerging.
        if (candidate == null || !candidate.gameObject.activeInHierarchy || candidate.GetHealth() <= 0f || boss == null ||
            !boss.Ready || boss.SharedHealth == null || boss.SharedHealth.Dead || boss.SpawnEmergenceActive)
        {
            return false;
        }
        // While aggroed, only players inside the combat influence area can be chosen.
        if (boss.Aggro && !boss.IsInsideCombatInfluence(candidate.transform.position, true)) { return false; }
        return CanSelect(allowedPlus, Classify(candidate));
    }

    internal List<Player> EligibleCandidates(IEnumerable<Player> players, JormTarget allowedPlus)
    {
        var result = new List<Player>();
        // `None` allows nothing, so it returns an empty list. Duplicate players in the input are
        // added once.
        if (players == null || allowedPlus == JormTarget.None) { return result; }
        foreach (var candidate in players)
        {
            if (CanSelect(candidate, allowedPlus) && !result.Contains(candidate)) { result.Add(candidate); }
        }
        return result;
    }

    internal JormTargetSelection SelectTargets(IEnumerable<Player> candidates, JormTarget allowedPlus)
    {
        var eligible = EligibleCandidates(candidates, allowedPlus);
        // When `Random` is set, self-targeting is dropped and only one eligible player is kept.
        // With 3 eligible players, `Random.Range(0, 3)` yields 0 to 2, and `RandomIndex` maps that
        // to the kept index.
        var self = JormTargetRules.IncludesSelf(allowedPlus) && boss != null && boss.Ready && boss.SharedHealth != null && !boss.SharedHealth.Dead
            ? boss : null;
        if ((allowedPlus & JormTarget.Random) != 0) { self = null; }
        if ((allowedPlus & JormTarget.Random) != 0 && eligible.Count > 0)
        {
            var selected = eligible[JormTargetRules.RandomIndex(eligible.Count, UnityEngine.Random.Range(0, eligible.Count))];
            eligible = new List<Player> { selected };
        }
        return new JormTargetSelection(eligible, self);
    }

    internal JormTarget Classify(Player player)
    {
        // Returns `None` for an inactive or dead player, a boss that is not ready or is emerging,
        // or invalid ranges.
        if (player == null || !player.gameObject.activeInHierarchy || player.GetHealth() <= 0f || boss == null || !boss.Ready || boss.SpawnEmergenceActive || !ranges.Valid)
        {
            return JormTarget.None;
        }

        var location = player.transform.position;
        var result = JormTarget.None;
        var onBoat = IsOnBoat(player);
        var inWater = !onBoat && IsInWater(player);
        // For remote players, synced tags replace the local boat and water checks. Boat takes
        // precedence, so a player tagged with both counts as on a boat only.
        if (JormungandrCoopRuntime.RemoteTags(player, out var remoteTags))
        {
            onBoat = remoteTags.Contains("boat");
            inWater = !onBoat && remoteTags.Contains("water");
        }
        if (onBoat) { result |= JormTarget.OnBoat; }
        if (inWater) { result |= JormTarget.InWater; }

        var climbing = IsClimbing(player);
        if (climbing) { result |= JormTarget.Climbing; }
        // The surface raycast runs only for players not on a boat, in water or climbing. A remote
        // rider's non-negative section overrides it: 5 gives `OnHead`, 40 gives `OnBody`, 75 gives
        // `OnTail`.
        var standingOn = onBoat || climbing || inWater ? JormTarget.None : FindStandingSurface(player);
        if (!onBoat && !inWater && !climbing && JormungandrCoopRuntime.RemoteRider(player, out var remoteSection, out _, out _) && remoteSection >= 0f)
        {
            standingOn = remoteSection < 12f ? JormTarget.OnHead : remoteSection >= 70f ? JormTarget.OnTail : JormTarget.OnBody;
        }
        result |= standingOn;

        // The head covers segments -6 to 0, the body 0 to 70 and the tail 70 to 81. With default
        // ranges, a nearest distance of 100 gives `PlayerNear`, 200 gives `PlayerFar`, and 700
        // gives neither.
        var head = DistanceToHead(location);
        var body = DistanceToSpineSection(location, 0, 70);
        var tail = DistanceToSpineSection(location, 70, 81);
        var nearest = Mathf.Min(head, Mathf.Min(body, tail));
        if (nearest <= ranges.PlayerNear) { result |= JormTarget.PlayerNear; }
        else if (nearest <= ranges.PlayerFar) { result |= JormTarget.PlayerFar; }

        // Riders and climbers return without any `Near*` flag. Otherwise `NearHead` and `NearBody`
        // can both be set, while the tail bands exclude each other: a tail distance of 100 gives
        // `NearTailFar`.
        if (standingOn != JormTarget.None || climbing)
        {
            return result;
        }
        if (head <= ranges.Head)
        {
            result |= JormTarget.NearHead;
        }
        if (body <= ranges.Body)
        {
            result |= JormTarget.NearBody;
        }
        if (tail <= ranges.TailNear)
        {
            result |= JormTarget.NearTailNear;
        }
        else if (tail <= ranges.TailFar)
        {
            result |= JormTarget.NearTailFar;
        }
        return result;
    }

    private JormTarget FindStandingSurface(Player player)
    {
        var location = player.transform.position;
        // The ray starts 1.8 above the feet and travels 4, so it covers 2.2 below them, ignoring
        // triggers. Hits on players or hits failing the foot-contact rule are skipped, and the
        // smallest vertical gap wins.
        var hitCount = Physics.RaycastNonAlloc(location + Vector3.up * 1.8f, Vector3.down, footHits, 4f, ~0, QueryTriggerInteraction.Ignore);
        var best = float.MaxValue;
        Collider bestCollider = null;
        for (var i = 0; i < hitCount; i++)
        {
            var hit = footHits[i];
            var footFootDelta = location.y - hit.point.y;
            if (hit.collider == null || hit.collider.GetComponentInParent<Player>() != null ||
                                       !JormTargetRules.HasRiderFootContact(footFootDelta, hit.normal.y))
            {
                continue;
            }
            var gap = Mathf.Abs(footFootDelta);
            if (gap >= best) { continue; }
            best = gap;
            bestCollider = hit.collider;
        }
        if (!boss.CanCarryRider(bestCollider) || !boss.TryGetPhysicalSection(bestCollider, out var segment, out var head))
        {
            return JormTarget.None;
        }
        // Segment 0 counts as head, matching the 0 to 70 body and 70 onward tail spans used for
        // distances.
        return head || segment == 0 ? JormTarget.OnHead : segment < 70 ? JormTarget.OnBody : JormTarget.OnTail;
    }

    private static bool TryGetIndex(string name, string prefix, out int index)
    {
        index = 0;
        // Only a name of prefix plus an integer parses: with prefix "Seg", "Seg12" gives 12 and
        // "Seg" alone gives false.
        return name.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(name.Substring(prefix.Length), out index);
    }
    /// <summary>
    /// Uses the same spans as `Classify`, so the values shown match what classification compares
    /// against the ranges.
    /// </summary>
    internal void GetDebugDistances(Vector3 position, out float head, out float body, out float tail)
    {
        head = DistanceToHead(position);
        body = DistanceToSpineSection(position, 0, 70);
        tail = DistanceToSpineSection(position, 70, 81);
    }
    private float DistanceToHead(Vector3 location)
    {
        var best = float.MaxValue;
        // Loops over segments -6 to -1, each joined to the next point, so the last one ends at
        // `Point(0)`. Each distance is to the segment minus the skin radius at its midpoint,
        // clamped so that a point inside the skin reads 0.
        for (var i = -6; i < 0; i++)
        {
            var radius = boss.TargetSkinRadius(i + .5f);
            best = Mathf.Min(best, Mathf.Max(0f, DistanceFromSegment(location, boss.Point(i), boss.Point(i + 1)) - radius));
        }
        return best;
    }
    private float DistanceToSpineSection(Vector3 location, int from, int to)
    {
        var best = float.MaxValue;
        for (var i = from; i < to; i++)
        {
            var radius = boss.TargetSkinRadius(i + .5f);
            best = Mathf.Min(best, Mathf.Max(0f, DistanceFromSegment(location, boss.Point(i), boss.Point(i + 1)) - radius));
        }
        return best;
    }
    private static float DistanceFromSegment(Vector3 position, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        // `t` is the projection onto the segment, clamped to its ends; a near-zero segment uses
        // `a`. With a=(0,0,0), b=(10,0,0) and p=(15,3,0), t is 1 and the distance is √34 ≈ 5.83.
        var t = ab.sqrMagnitude > .0001f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector3.Distance(position, a + t * ab);
    }

    internal bool TryShipHeading(Player player, out Vector3 heading)
    {
        var ship = SupportingShip(player);
        // The ship's forward is flattened onto the horizontal plane. The method returns false when
        // there is no ship or when the forward is vertical, because normalizing the zero vector
        // yields zero.
        heading = ship == null ? Vector3.zero : Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
        return heading.sqrMagnitude > .01f;
    }

    internal void PushShip(Player player, Vector3 impulse)
    {
        var ship = SupportingShip(player);
        if (ship == null) { return; }
        var view = ship.GetComponent<ZNetView>();
        var body = ship.GetComponent<Rigidbody>();
        // The push is applied only to a non-kinematic body that this client owns or that has no
        // network view. `VelocityChange` ignores mass.
        if (body != null && !body.isKinematic && (view == null || view.IsOwner()))
        {
            body.AddForce(impulse, ForceMode.VelocityChange);
        }
    }

    internal Ship SupportingShip(Player player)
    {
        if (player == null) { return null; }

        Ship ship = null;
        if (StandingOnShipMethod != null)
        {
            // Exceptions from the reflected call are swallowed and fall through to the raycast.
            // That raycast keeps the closest hit with a `Ship` among its parents.
            try { ship = StandingOnShipMethod.Invoke(player, null) as Ship; } catch (Exception) { }
        }
        if (ship == null)
        {
            var hitCount = Physics.RaycastNonAlloc(player.transform.position + Vector3.up * 1.3f, Vector3.down, footHits, 3.3f, ~0, QueryTriggerInteraction.Ignore);
            var bestDistance = float.PositiveInfinity;
            for (var i = 0; i < hitCount; i++)
            {
                if (footHits[i].collider == null || footHits[i].distance >= bestDistance) { continue; }
                var candidate = footHits[i].collider.GetComponentInParent<Ship>();
                if (candidate == null) { continue; }
                ship = candidate; bestDistance = footHits[i].distance;
            }
        }
        return ship;
    }

    internal bool IsOnBoat(Player player)
    {
        if (StandingOnShipMethod != null)
        {
            // Any non-null result from the reflected call counts as being on a boat.
            try { if (StandingOnShipMethod.Invoke(player, null) != null) { return true; } }
            catch (Exception) { }
        }

        var location = player.transform.position;
        var hitCount = Physics.RaycastNonAlloc(location + Vector3.up * 1.8f, Vector3.down, footHits, 4f, ~0, QueryTriggerInteraction.Ignore);
        var best = default(RaycastHit);
        var bestGap = float.MaxValue;
        for (var i = 0; i < hitCount; i++)
        {
            var hit = footHits[i];
            // Surfaces steeper than a normal y of .18, or more than 1.85 away vertically, are not
            // treated as standing surfaces.
            if (hit.collider == null || hit.collider.GetComponentInParent<Player>() != null || hit.normal.y < .18f || Mathf.Abs(location.y - hit.point.y) > 1.85f)
            {
                continue;
            }
            var gap = Mathf.Abs(location.y - hit.point.y);
            if (gap >= bestGap) { continue; }
            bestGap = gap; best = hit;
        }
        if (best.collider == null) { return false; }
        foreach (var behaviour in best.collider.GetComponentsInParent<MonoBehaviour>())
        {
            // Matches by the exact type name "Ship" on the closest surface's parents, rather than
            // by a type check.
            if (behaviour != null && behaviour.GetType().Name == "Ship") { return true; }
        }
        return false;
    }
    internal static bool IsInWater(Player player)
    {
        try
        {
            // Either flag being true counts as in water. A missing method or an exception leaves
            // the result false.
            if (InWaterMethod != null && InWaterMethod.Invoke(player, null) is bool inWater && inWater) { return true; }
            if (IsSwimmingMethod != null && IsSwimmingMethod.Invoke(player, null) is bool swimming && swimming) { return true; }
        }
        catch (Exception) { }
        return false;
    }

    private static readonly BindingFlags PlayerMethods = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// Looked up once when the type loads, as parameterless public or non-public instance methods.
    /// A field is null when `Player` has no such method, and callers then skip the reflected call.
    /// </summary>
    private static readonly MethodInfo StandingOnShipMethod = typeof(Player).GetMethod("GetStandingOnShip", PlayerMethods, null, Type.EmptyTypes, null);
    private static readonly MethodInfo IsSwimmingMethod = typeof(Player).GetMethod("IsSwimming", PlayerMethods, null, Type.EmptyTypes, null);
    private static readonly MethodInfo InWaterMethod = typeof(Player).GetMethod("InWater", PlayerMethods, null, Type.EmptyTypes, null);
}
}
