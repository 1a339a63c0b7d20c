using System.Linq;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;

namespace Jormungandr.Tests
{
    [Collection("in-process world")]
    public class BossGeometryTests
    {
        static Vector3 Position(string name) => Object.FindObjectsOfType<Transform>().First(t => t.name == name).position;

        [Fact]
        public void TheSpawnedSerpentSwimsItsCourseWithItsShellAndHitTriggersOnTheBones()
        {
            Host.Run("goto -1100 0");
            // The first press starts the search for the world's sea course, the second spawns on it.
            Host.Run("key F8");
            Host.Wait(12f);
            Host.Run("key F8");
            Host.Wait(20f);
            JormungandrWorldBoss boss = Plugin.Instance.ActiveBoss;
            Assert.NotNull(boss);
            // Calm idle moves pause the patrol; the F6 menu's toggle turns them off.
            boss.GetComponent<JormungandrCombatController>().PeacefulAuto = false;
            Transform[] bones = boss.CoopBones;
            Vector3 head = bones[0].position, tail = bones[81].position;
            Host.Wait(15f);
            Assert.True((bones[0].position - head).magnitude > 5f, "the head swims on");
            Assert.True((bones[81].position - tail).magnitude > 5f, "the tail follows");
            for (int i = 1; i < 82; i++)
                Assert.InRange((bones[i].position - bones[i - 1].position).magnitude, 1f, 12f);
            // While the serpent swims, its shell may trail the bones by a few centimetres.
            Assert.True((Position("Jormungandr_HitTrigger_020") - (bones[20].position + bones[22].position) * .5f).magnitude < .1f);
            Assert.True((Position("Jormungandr_SolidSkin_040") - (bones[40].position + bones[41].position) * .5f).magnitude < .1f);
        }
    }
}
