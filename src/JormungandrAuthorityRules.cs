/*
 * Stateless decision helpers for solo detection, encounter identifiers, checkpoint encounter
 * choice, reward progress, developer access, scene start times, recovery checkpoints and peer
 * choice; each maps its inputs directly to a bool or string.
 */
using System;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrAuthorityRules
    {
        internal static bool LocalSolo(bool server, bool dedicated, bool openServer,
            int players)
        {
            // True only for a non-dedicated host that is not open to others and has exactly one
            // player.
            return server && !dedicated && !openServer && players == 1;
        }

        internal static bool ValidEncounterId(string id)
        {
            Guid parsed;
            // Accepts the empty string or exactly 32 hex digits with no hyphens ("N" format); null
            // is rejected.
            return id != null && (id.Length == 0 ||
                Guid.TryParseExact(id, "N", out parsed));
        }

        internal static string EncounterForCheckpoint(string prior, bool wasDead,
            bool dead, bool hasLive, string fresh)
        {
            // A revival gets the fresh id if a live one exists, else empty. A first live or dead
            // state with no prior also gets the fresh id. Otherwise the prior id stays, with null
            // normalized to "".
            if (!dead && wasDead) return hasLive ? fresh : "";
            if (!dead && hasLive && string.IsNullOrEmpty(prior)) return fresh;
            if (dead && string.IsNullOrEmpty(prior)) return fresh;
            return prior ?? "";
        }

        internal static bool RewardProgressAllowed(string oldToken, int oldFlags,
            int oldScales, string newToken, int newFlags, int newScales)
        {
            // Token and scale count must match and no old flag bit may be lost: old 0101 with new
            // 0111 passes, new 0110 fails.
            return oldToken == newToken && oldScales == newScales &&
                (newFlags & oldFlags) == oldFlags;
        }

        internal static bool ClientDeveloperAllowed(bool configured,
            bool localSolo, bool serverGrant)
        {
            return configured && (localSolo || serverGrant);
        }

        internal static bool ServerDeveloperAllowed(bool configured, bool physicalTests,
            bool multiplayerOptIn, bool ready, bool nativeAdmin)
        {
            return configured && physicalTests && multiplayerOptIn && ready && nativeAdmin;
        }

        // A start time must be finite, positive and at most a minute ahead. Unless
        // restoring, it may not lie more than four hours and a minute before the
        // death deadline.
        internal static bool SceneStartAllowed(double start, double now, long deathDeadline,
            bool restoring)
        {
            if (double.IsNaN(start) || double.IsInfinity(start) || start <= 0d ||
                start > now + 60d) return false;
            // Example with deadline 20000: 20000 - 14400 - 60 = 5540 is the earliest start
            // allowed. A deadline of zero or less rejects every start that is not a restore.
            return restoring ||
                (deathDeadline > 0 && start >= deathDeadline - 4L * 3600L - 60L);
        }

        internal static bool RecoveryCheckpointDue(float now, float frameAt, float durableAt)
        {
            // Example with now 20 and frameAt 18: durableAt 4 gives 16 ≥ 15, so the checkpoint is
            // due, while durableAt 6 gives 14 and is not. A frame older than 3 seconds or a
            // negative frameAt is never due.
            return frameAt >= 0f && frameAt > durableAt && now >= frameAt &&
                now - frameAt <= 3f && now - durableAt >= 15f;
        }

        // A living peer wins over a dead one; otherwise the nearer one wins.
        internal static bool PreferSimulationPeer(bool alive, bool oldAlive,
            float distance, float best)
        {
            return alive == oldAlive ? distance < best : alive;
        }
    }
}
