using System.Linq;
using JormungandrWorldSerpent;
using UnityEngine;
using ValheimHost;
using Xunit;
using Xunit.Abstractions;

namespace Jormungandr.Tests
{
    [Collection("in-process world")]
    public class ZzExplore
    {
        readonly ITestOutputHelper log;
        public ZzExplore(ITestOutputHelper o) { log = o; }

        [Fact]
        public void Explore()
        {
            Host.Wait(1f); Host.Run("goto -1100 0"); Host.Wait(2f); Host.Run("key F8"); Host.Wait(30f); Host.Run("key F8"); Host.Wait(20f);
            var boss = Plugin.Instance.ActiveBoss;
            foreach (int n in new[] { 40, 50, 55, 60, 65, 70, 75 })
            {
                var t = GameObject.Find("Jormungandr_SealedJoint_0" + n);
                var c = t?.GetComponent<Collider>();
                log.WriteLine(n + " " + (t != null) + " d=" + (t ? Vector3.Distance(t.transform.position, boss.SavedHeadPosition) : -1) + " top=" + (c ? c.bounds.max.y : -1));
            }
        }
    }
}
