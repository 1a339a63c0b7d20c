/*
 * Shows other players' relic effects on this client. Tick writes the local player's flame and
 * barrier flags into its own ZDO as an expiring value, while the heart and crown flags come from
 * JormungandrRelicNetwork. Every 0.1 seconds the remote players are scanned, and a light, a
 * barrier object and peace rings are created, updated or destroyed to match. All state resets when
 * the ZNet instance changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace JormungandrWorldSerpent{
internal static class JormungandrRelicRemoteArt{
const string Key="jrm_relic_net_v1_visual";
/// <summary>
/// Objects shown for one remote player; each stays null while its flag is off.
/// </summary>
sealed class Art{internal Light Flame;internal GameObject Barrier;internal LineRenderer Heart,Crown;}
static readonly Dictionary<Player,Art> remote=new Dictionary<Player,Art>();
static readonly List<Player> stale=new List<Player>();
static Player last;static ZNet session;static int bits=-1;static float refresh,next;
static void Destroy(UnityEngine.Object o){if(o)UnityEngine.Object.Destroy(o);}
static void Drop(Art a){if(a.Flame)Destroy(a.Flame.gameObject);Destroy(a.Barrier);if(a.Heart)Destroy(a.Heart.gameObject);if(a.Crown)Destroy(a.Crown.gameObject);}
internal static void Clear(){foreach(var a in remote.Values)Drop(a);remote.Clear();stale.Clear();last=null;session=null;bits=-1;refresh=next=0;}
static ZDO Data(Player p,bool owner=false){if(!p)return null;var v=p.GetComponent<ZNetView>();return !v||!v.IsValid()||(owner&&!v.IsOwner())?null:v.GetZDO();}
internal static void Tick(Player local,bool flame,bool barrier)
{
if(JormungandrNetworkSession.Headless)return;
if(session!=ZNet.instance){Clear();session=ZNet.instance;}
if(session==null)return;
long now=session.GetTime().Ticks;int nowBits=(flame?1:0)|(barrier?2:0);
// When the local player object changes, the old player's key is zeroed if this client still owns
// it.
if(last!=local){var old=Data(last,true);if(old!=null)old.Set(Key,0L);last=local;bits=-1;}
// Encoding: (now + 4 s in 100 ns ticks) × 4 + bits. Flame is bit 1 and barrier bit 2, for example
// bits 3 at time T give (T+40,000,000)×4+3. The value is rewritten on change or every second.
if(local&&(bits!=nowBits||Time.unscaledTime>=refresh)){var z=Data(local,true);if(z!=null){z.Set(Key,nowBits==0?0L:(now+40000000L)*4+nowBits);bits=nowBits;}refresh=Time.unscaledTime+1f;}
if(Time.unscaledTime<next)return;next=Time.unscaledTime+.1f;
stale.Clear();
foreach(var v in remote)if(!v.Key||v.Key.IsDead()||v.Key==local||Data(v.Key)==null)stale.Add(v.Key);
foreach(var p in stale){Drop(remote[p]);remote.Remove(p);}stale.Clear();
foreach(var p in Player.GetAllPlayers())
{
    if(!p||p==local||p.IsDead())continue;
    var z=Data(p);if(z==null)continue;
    long raw=z.GetLong(Key,0L);long ticks=raw/4;
    // A value counts only while its expiry is in the future and at most 5 s ahead, so flags fade
    // within about 4 s if the writer stops refreshing.
    int state=ticks>now&&ticks-now<=50000000L?(int)(raw%4):0;
    bool hasHeart=JormungandrRelicNetwork.PeaceActive(p,7),hasCrown=JormungandrRelicNetwork.PeaceActive(p,13);
    if(!remote.TryGetValue(p,out Art a)){if(state==0&&!hasHeart&&!hasCrown)continue;a=new Art();remote.Add(p,a);}
    try
    {
    if((state&1)!=0){if(!a.Flame){var g=new GameObject("Remote relic flame");g.transform.SetParent(p.transform,false);g.transform.localPosition=new Vector3(0,1.8f,0);a.Flame=g.AddComponent<Light>();a.Flame.type=LightType.Point;a.Flame.color=new Color(1f,.68f,.31f);a.Flame.range=14f;a.Flame.intensity=1.5f;a.Flame.shadows=LightShadows.None;}}
    else if(a.Flame){Destroy(a.Flame.gameObject);a.Flame=null;}
    if((state&2)!=0){if(!a.Barrier)a.Barrier=JormungandrChronicleRelics.CreateBarrierVisual(p);if(a.Barrier)a.Barrier.transform.localRotation=Quaternion.Euler(0,Time.unscaledTime*35,0);}
    else if(a.Barrier){Destroy(a.Barrier);a.Barrier=null;}
    if(hasHeart)JormungandrRelicPeace.Visual(p,7,ref a.Heart);
    else if(a.Heart){Destroy(a.Heart.gameObject);a.Heart=null;}
    if(hasCrown)JormungandrRelicPeace.Visual(p,13,ref a.Crown);
    else if(a.Crown){Destroy(a.Crown.gameObject);a.Crown=null;}
    }
    catch(Exception e){Drop(a);stale.Add(p);Debug.LogWarning("[Jormungandr/Relics] RELIC_REMOTE_ART "+e.Message);continue;}
    if(state==0&&!hasHeart&&!hasCrown)stale.Add(p);
}
// These entries are removed without Drop because their objects were already destroyed by the else
// branches or in the catch.
foreach(var p in stale)remote.Remove(p);stale.Clear();
}
}}
