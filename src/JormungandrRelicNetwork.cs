/*
 * Relays relic effects between peers through the data of each player's network object. The local
 * owner writes either a peace expiry or a timestamped cast record. Tick, run by the session
 * authority at most five times a second, reads every living player's record, checks that it is
 * recent, and applies it. Slow casts stamp an expiry on nearby enemies whose data this peer owns,
 * and seed casts go to GrowPlants. Last-seen stamps for each player stop one cast from being
 * applied twice, and they reset when the network instance changes or Clear runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Globalization;

namespace JormungandrWorldSerpent {
    internal static class JormungandrRelicNetwork {
        private const string Prefix="jrm_relic_net_v1_";
        private const string SlowKey=Prefix+"slow_until";
        private static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
        private static readonly Dictionary<Player,long>seedSeen=new Dictionary<Player,long>();
        private static readonly Dictionary<Player,long>slowSeen=new Dictionary<Player,long>();
        private static readonly List<Player>stale=new List<Player>();
        private static ZNet session; private static float nextScan;
        /// <summary>
        /// Times are in 100 ns ticks, so Seconds(4) is 40,000,000; Now is 0 when there is no
        /// network instance.
        /// </summary>
        private static long Now=>ZNet.instance==null?0L:ZNet.instance.GetTime().Ticks;
        private static long Seconds(int value)=>10000000L*value;
        internal static bool LocalOwner(Player p){if(!JormungandrNetworkSession.CanParticipate||!p||p!=Player.m_localPlayer||p.IsDead())return false;var v=p.GetComponent<ZNetView>();return v&&v.IsValid()&&v.IsOwner();}
        private static ZDO Data(Component c,bool owned=false){if(!c)return null;var v=c.GetComponent<ZNetView>();return v&&v.IsValid()&&(!owned||v.IsOwner())?v.GetZDO():null;}
        /// <summary>
        /// Index 7 uses the heart key and any other index uses crown; the expiry is written 4 s
        /// ahead, and 0 clears it.
        /// </summary>
        internal static void Peace(Player p,int index,bool active){if(!p||p!=Player.m_localPlayer)return;var z=Data(p,true);if(z==null)return;z.Set(Prefix+(index==7?"heart":"crown"),active?Now+Seconds(4):0L);}
        /// <summary>
        /// A remote expiry counts only if it lies within 5 s ahead of now, so a far-future value
        /// reads as inactive.
        /// </summary>
        internal static bool PeaceActive(Player p,int index){if(!p||p.IsDead()||ZNet.instance==null)return false;if(p==Player.m_localPlayer)return JormungandrRelicPeace.LocalActive(p,index);var z=Data(p,false);if(z==null)return false;long now=Now;long until=z.GetLong(Prefix+(index==7?"heart":"crown"),0L);return until>now&&(until-now)<=Seconds(5);}
        internal static bool Publish(Player p,int index){
            if(!LocalOwner(p))return false;var z=Data(p,true);if(z==null)return false;
            long stamp=Now;Vector3 o=p.transform.position;
            // Record format is ticks|x|y|z; invariant culture and round-trip floats let Read parse
            // it on any locale.
            string value=string.Join("|",stamp.ToString(Inv),o.x.ToString("R",Inv),o.y.ToString("R",Inv),o.z.ToString("R",Inv));
            // Index 9 writes slow_cast and every other index writes seed_cast, which Tick reads
            // for index 10.
            z.Set(Prefix+(index==9?"slow_cast":"seed_cast"),value);
            Debug.Log("[Jormungandr/Relics] RELIC_NET_CAST index="+index+" tick="+stamp);
            return true;
        }
        private static bool Finite(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v);
        private static bool Read(Player p,ZDO z,int index,long now,out long stamp,out Vector3 origin){
            stamp=0L;origin=Vector3.zero;string s=z.GetString(Prefix+(index==9?"slow_cast":"seed_cast"),"");
            if(string.IsNullOrEmpty(s)||s.Length>160)return false;string[] v=s.Split('|');if(v.Length!=4)return false;
            // The stamp must fall in (now−4 s, now]; with now at 100,000,000 a stamp of 50,000,000
            // is 5 s old and rejected.
            if(!long.TryParse(v[0],NumberStyles.Integer,Inv,out stamp)||stamp<=0L||stamp>now||(now-stamp)>Seconds(4))return false;
            if(!float.TryParse(v[1],NumberStyles.Float,Inv,out float x)||!float.TryParse(v[2],NumberStyles.Float,Inv,out float y)||!float.TryParse(v[3],NumberStyles.Float,Inv,out float zv)||!Finite(x)||!Finite(y)||!Finite(zv))return false;
            // The cast origin must lie within 35 m of the caster's current position.
            origin=new Vector3(x,y,zv);return(origin-p.transform.position).sqrMagnitude<=35f*35f;
        }
        internal static bool SlowTarget(Player p,Character c,Vector3 origin){
            if(!p||!c||c is Player||c.IsDead()||c.IsBoss()||c.IsTamed()||!BaseAI.IsEnemy(p,c))return false;
            return(c.transform.position-origin).sqrMagnitude<=25f*25f;
        }
        internal static int ApplySlow(Player p,Vector3 origin,long stamp){
            // The expiry comes from the cast stamp, not the processing time, and an existing later
            // expiry is never shortened.
            int changed=0;long until=stamp+Seconds(20);
            foreach(var c in Character.GetAllCharacters()){if(!SlowTarget(p,c,origin))continue;var z=Data(c,true);if(z==null)continue;
                if(z.GetLong(SlowKey,0L)<until){z.Set(SlowKey,until);changed++;}
            }return changed;
        }
        internal static float SlowRemaining(Character c,bool ownerOnly){
            if(!c||c is Player||c.IsDead()||c.IsBoss()||c.IsTamed()||ZNet.instance==null)return 0f;var z=Data(c,ownerOnly);if(z==null)return 0f;
            // Expiries more than 21 s ahead are treated as invalid, since ApplySlow writes at most
            // 20 s past a stamp ≤ now; a gap of 150,000,000 ticks gives 15 s.
            long now=Now,until=z.GetLong(SlowKey,0L);return until<=now||(until-now)>Seconds(21)?0f:(float)((until-now)/10000000.0);
        }
        internal static void Tick(Dictionary<Character,float> visuals){
            // A new network instance discards the stamps seen in the previous session.
            if(session!=ZNet.instance){session=ZNet.instance;seedSeen.Clear();slowSeen.Clear();nextScan=0f;}
            if(!JormungandrNetworkSession.HasSessionAuthority||session==null||Time.unscaledTime<nextScan)return;
            nextScan=Time.unscaledTime+.2f;long now=Now;
            foreach(var p in Player.GetAllPlayers()){
                if(!p||p.IsDead())continue;var z=Data(p);if(z==null)continue;
                // A cast stays readable for 4 s while scans run every 0.2 s, so only a stamp newer
                // than the last one applied for that player takes effect.
                if(JormungandrChronicleRelics.All[9].Enabled&&Read(p,z,9,now,out long slowStamp,out Vector3 slowOrigin))
                    if(!slowSeen.TryGetValue(p,out long old)||slowStamp>old){slowSeen[p]=slowStamp;int n=ApplySlow(p,slowOrigin,slowStamp);Debug.Log("[Jormungandr/Relics] RELIC_NET_SLOW ownerTargets="+n+" caster="+p.GetPlayerID());}
                if(JormungandrChronicleRelics.All[10].Enabled&&Read(p,z,10,now,out long seedStamp,out Vector3 seedOrigin))
                    if(!seedSeen.TryGetValue(p,out long old)||seedStamp>old){seedSeen[p]=seedStamp;int n=JormungandrChronicleRelics.GrowPlants(seedOrigin,seedStamp);Debug.Log("[Jormungandr/Relics] RELIC_NET_SEED ownerGrown="+n+" caster="+p.GetPlayerID());}
            }
            Prune(seedSeen);Prune(slowSeen);
            // Reads characters whether or not this peer owns them and stores when each slow ends
            // in unscaled time.
            if(Player.m_localPlayer)foreach(var c in Character.GetAllCharacters()){float remaining=SlowRemaining(c,false);if(remaining>0f)visuals[c]=Time.unscaledTime+remaining;}
        }
        private static void Prune(Dictionary<Player,long> seen){
            stale.Clear();foreach(var item in seen)if(!item.Key||item.Key.IsDead())stale.Add(item.Key);
            foreach(var p in stale)seen.Remove(p);stale.Clear();
        }
        internal static void Clear(){session=null;seedSeen.Clear();slowSeen.Clear();nextScan=0f;}
    }
}
