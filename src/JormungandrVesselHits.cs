/*
 * Carries boat hits on the boss, and boat projectile effects, between co-op participants. A hit
 * starts in Send on the driving local player: remote participants submit it, and otherwise it is
 * stamped with the driver's position and received at once. Stamp and StampShot check an input and
 * pass it through a duplicate guard; Receive and ReceiveShot parse the data and then apply damage
 * or play the projectile. Reset clears all guards and the shared effect player.
 */
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrVesselHits
{
    /// <summary>
    /// Each stage keeps its own guard instance, so stamping, applying and shot effects do not share
    /// accept records.
    /// </summary>
    private static readonly JormungandrSalvoGuard server = new JormungandrSalvoGuard();
    private static readonly JormungandrSalvoGuard owner = new JormungandrSalvoGuard();
    private static readonly JormungandrSalvoGuard visual = new JormungandrSalvoGuard();
    private static JormungandrDiveEffects remoteEffects;

    internal static void Send(Vector3 point, int bone, Player driver, bool hate, string token, int index)
    {
        if (driver != Player.m_localPlayer || driver.IsDead()) return;
        JormungandrCoopProtocol.Input input = JormungandrCoopRuntime.NewInput("vesselBoss");
        // The hit index travels in Rune, and the hatred flag travels in Support as 1 or 0.
        input.Bone = bone; input.Key = token; input.Rune = index; input.Support = hate ? 1 : 0;
        input.Data = JormungandrStormHorn.Point(point);
        if (JormungandrNetworkSession.RemoteParticipant) { JormungandrNetworkSession.SubmitInput(input); return; }
        // Receive expects the two-point data that only Stamp writes, so a local hit must be
        // stamped first.
        if (Stamp(input, driver.transform.position)) Receive(input);
    }
    internal static void Shot(Vector3 from, Vector3 to, bool hate, string token, int index)
    {
        if (!JormungandrNetworkSession.RemoteParticipant) return;
        JormungandrCoopProtocol.Input input = JormungandrCoopRuntime.NewInput("vesselFX");
        input.Key = token; input.Rune = index; input.Support = hate ? 1 : 0;
        input.Data = JormungandrStormHorn.Point(from) + ";" + JormungandrStormHorn.Point(to);
        JormungandrNetworkSession.SubmitInput(input);
    }
    internal static bool Stamp(JormungandrCoopProtocol.Input input, Vector3 origin)
    {
        // Bone must lie from 0 to 81, and the point must be at most 70 units from origin, since
        // 4900 is 70 squared.
        if ((input.Support != 0f && input.Support != 1f) || input.Bone < 0 || input.Bone > 81 ||
            !JormAudioBank.Point(input.Data, out float x, out float y, out float z, out _, out _)) return false;
        if ((origin - new Vector3(x, y, z)).sqrMagnitude > 4900f) return false;
        if (!server.Accept(input.Player, input.Key, input.Support == 1f, input.Rune, Time.unscaledTime)) return false;
        // Rewrites the data as the hit point, then the origin, separated by a semicolon, which is
        // the form Receive parses.
        input.Data = JormungandrStormHorn.Point(new Vector3(x, y, z)) + ";" + JormungandrStormHorn.Point(origin);
        return true;
    }
    internal static bool StampShot(JormungandrCoopProtocol.Input input, Vector3 origin)
    {
        if (input.Support != 0f && input.Support != 1f) return false;
        string[] parts = input.Data.Split(';');
        if (parts.Length != 2 || !JormAudioBank.Point(parts[0], out float ox, out float oy, out float oz, out _, out _) ||
            !JormAudioBank.Point(parts[1], out float tx, out float ty, out float tz, out _, out _)) return false;
        // The shot must start within 25 units of origin and be at most 75 units long.
        if ((origin - new Vector3(ox, oy, oz)).sqrMagnitude > 625f || (new Vector3(tx, ty, tz) - new Vector3(ox, oy, oz)).sqrMagnitude > 5625f) return false;
        return visual.Accept(input.Player, input.Key, input.Support == 1f, input.Rune, Time.unscaledTime);
    }
    internal static void Receive(JormungandrCoopProtocol.Input input)
    {
        string[] parts = input.Data.Split(';');
        if (parts.Length != 2 || (input.Support != 0f && input.Support != 1f) ||
            !JormAudioBank.Point(parts[0], out float x, out float y, out float z, out _, out _) ||
            !JormAudioBank.Point(parts[1], out float px, out float py, out float pz, out _, out _)) return;
        Vector3 point = new Vector3(x, y, z);
        // Rechecks the 70 unit limit on the stamped pair, then requires the origin to lie inside
        // the active boss's arena before damage is applied.
        if ((point - new Vector3(px, py, pz)).sqrMagnitude > 4900f) return;
        if (!owner.Accept(input.Player, input.Key, input.Support == 1f, input.Rune, Time.unscaledTime)) return;
        JormungandrWorldBoss boss = Plugin.Instance?.ActiveBoss;
        if (boss == null || !boss.ArenaContains(new Vector3(px, py, pz), 0f)) { JormungandrDiagnostics.Event("ARENA_HIT_REJECT", "kind=vessel player=" + input.Player); return; }
        boss.VesselTrueDamage(point, input.Bone, input.Support == 1f);
    }
    internal static void ReceiveShot(JormungandrCoopProtocol.Input input)
    {
        string[] parts = input.Data.Split(';');
        if (parts.Length != 2 || !JormAudioBank.Point(parts[0], out float from, out float fromPitch, out float fromUp, out _, out _) ||
            !JormAudioBank.Point(parts[1], out float to, out float toPitch, out float toUp, out _, out _)) return;
        // One effect player is created on first use and shared by all remote shots until Reset.
        if (remoteEffects == null) remoteEffects = new JormungandrDiveEffects("");
        remoteEffects.BoatProjectile(new Vector3(from, fromPitch, fromUp), new Vector3(to, toPitch, toUp), Time.timeAsDouble, input.Support == 1f, true);
    }
    internal static void TickVisuals() { remoteEffects?.Tick(Time.timeAsDouble); }
    internal static void Reset() { server.Clear(); owner.Clear(); visual.Clear(); remoteEffects?.Clear(); remoteEffects = null; }
}
