/*
 * Implements a two-phase gravity skill: the first cast raises a networked satellite over an aimed
 * ground point, and a recast while it lives triggers its compression. ChibakuCast decides on the
 * authority which phase applies, picks the start and end points, and serializes them so other
 * instances replay the same cast. The server spawns the satellite partway through the cast.
 * ChibakuEvent tracks live satellites per owner and builds the prefab and the compress signal
 * effect. ChibakuCompressSignal back-dates a satellite's compress start when the signal arrives,
 * and CataFront applies an expanding damage and knockback ring on the server.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Skills;
using EntityStates;
using R2API;

namespace PainMod {
    /// <summary>
    /// Server-only expanding shockwave; the spawner must set owner, at, R and t0, since each tick
    /// measures age from t0 and tapers damage against R.
    /// </summary>
    public sealed class CataFront : MonoBehaviour {
        public CharacterBody owner;
        public Vector3 at;
        public float R, t0;
        public bool crit;
        /// <summary>
        /// Each health component is hit at most once per front, even when it has several hurtboxes
        /// or stays inside the ring over later ticks.
        /// </summary>
        readonly HashSet<HealthComponent> seen=new HashSet<HealthComponent>();
        int hits;
        void FixedUpdate(){
            // The front runs only on the server and removes itself if its owner is gone.
            if(!NetworkServer.active || !owner){Destroy(gameObject);return;}
            float age=Time.fixedTime-t0,T=Tuning.CataExpand.Value,H=Tuning.CataHeight.Value;
            float reach=PressureFront.Front(age,T,R)+2f;
            // The query sphere must enclose the corners of a cylinder of radius reach and
            // half-height H, so its radius is the diagonal: with reach 30 and H 40 it is 50.
            foreach(HurtBox hb in Combat.Around(owner,at,Mathf.Sqrt(reach*reach+H*H),false)){
                if(!hb||!hb.healthComponent||seen.Contains(hb.healthComponent))continue;
                Vector3 pt=Combat.Point(hb,at),d=pt-at;float r=new Vector2(d.x,d.z).magnitude;
                // The hit area is a cylinder: horizontal distance is checked against reach, and
                // vertical offset against H.
                if(r>reach||Mathf.Abs(d.y)>H)continue;
                seen.Add(hb.healthComponent);
                CharacterBody cb=hb.healthComponent.body;
                // Damage and push taper from full at the centre to 0.45 at distance R, and Lerp
                // clamps past R. For example, r = R/2 gives 0.725.
                float fall=Mathf.Lerp(1f,0.45f,r/R);
                Combat.Source="M2.cata";
                if(Combat.Deal(owner,hb,pt,Tuning.CataDamage.Value*fall,1f,crit,Vector3.zero,DamageType.Generic,null,DamageColorIndex.Default,DamageSource.Secondary))hits++;
                if(cb && hb.healthComponent.alive){
                    Vector3 flat=new Vector3(d.x,0,d.z);flat=flat.sqrMagnitude>0.01f?flat.normalized:Vector3.forward;
                    // Targets more than 4 units above the centre and not grounded are driven down
                    // and outward; all others are pushed outward with a slight lift.
                    bool jugg=d.y>4f&&(!cb.characterMotor||!cb.characterMotor.isGrounded);
                    Vector3 dir=(jugg?(flat*0.5f+Vector3.down).normalized:(flat+Vector3.up*0.32f).normalized);
                    PainGravity.Repel(owner,cb,dir*Tuning.CataSpeed.Value*fall,1.6f,0.8f,DamageSource.Secondary,"M2.cata",true);
                    }}
            // The front lives 0.2 s past its expansion time so the last tick can still reach the
            // full radius.
            if(age>=T+0.2f){Plugin.Log.LogInfo("PAIN_CATA front done R="+R.ToString("0")+" T="+T.ToString("0.0")+" H="+H.ToString("0")+" hits="+hits);Destroy(gameObject);}
            }}
    /// <summary>
    /// Registry and prefab setup for satellites. Build must run before any cast spawns one.
    /// </summary>
    public static class ChibakuEvent {
        public static GameObject Prefab,CompressFx;
        public static readonly List<ChibakuSatellite> Live=new List<ChibakuSatellite>();
        public static void Build(){
            var go=new GameObject("PainChibaku");
            go.AddComponent<NetworkIdentity>();
            // Only position is synced, at 0.05 s intervals; rotation is not sent.
            var nt=go.AddComponent<NetworkTransform>();nt.transformSyncMode=NetworkTransform.TransformSyncMode.SyncTransform;
            nt.sendInterval=0.05f;nt.syncRotationAxis=NetworkTransform.AxisSyncMode.None;
            go.AddComponent<ChibakuSatellite>();
            Prefab=PrefabAPI.InstantiateClone(go,"PainChibaku",true);UnityEngine.Object.Destroy(go);
            Plugin.NetworkPrefabs.Add(Prefab);
            CompressFx=Fx.MakeSignal("PainChibakuCompress",x=>x.AddComponent<ChibakuCompressSignal>());
            }
        /// <summary>
        /// Returns the first live satellite owned by the body that is not Done, or null.
        /// </summary>
        public static ChibakuSatellite For(CharacterBody b){foreach(var s in Live)if(s&&s.owner==b&&!s.Done)return s;return null;}
        public static bool ActiveFor(CharacterBody b){return For(b)!=null;}
        /// <summary>
        /// A recast compresses only a satellite that has settled, has waited the extra minimum
        /// recast time, and has no compress start yet, since compressAt below zero means none.
        /// </summary>
        public static bool CanRecast(CharacterBody b){var s=For(b);return s!=null&&s.Age>=ChibakuSatellite.SettleTime+Tuning.ChibakuMinRecast.Value&&s.compressAt<0f;}
        }
    /// <summary>
    /// Skill state for both phases. A compress recast ends after 0.2 s, while a summon runs CastLen
    /// and spawns at SpawnT.
    /// </summary>
    public sealed class ChibakuCast : BaseSkillState {
        public bool compress;
        public Vector3 from,to;
        public static float AirOut=24f,AirUp=17f;
        bool spawned,signed;
        public static float RaiseT=0.6f,SpawnT=0.5f;
        /// <summary>
        /// Times are in seconds of fixedAge. The hand sign lands 0.12 s before the satellite
        /// finishes settling, and the cast ends 1.15 s after the sign.
        /// </summary>
        public static float SignAt=SpawnT+ChibakuSatellite.SettleTime-0.12f,SignIn=0.16f;
        public static float CastLen=SignAt+1.15f;
        Gesture gest;
        public static Vector3 PalmTarget(CharVisual v){
            Vector3 f=v.Fwd,rt=Vector3.Cross(Vector3.up,f);
            Transform up=v.Bone("r upperarm");
            if(!up)return v.Chest();
            return up.position+f*0.34f+rt*0.22f+Vector3.down*0.1f;
            }
        static void CastPose(CharVisual v,float w,float age){
            Vector3 f=v.Fwd,rt=Vector3.Cross(Vector3.up,f);
            Transform up=v.Bone("r upperarm");if(!up)return;
            // Smoothstep over RaiseT eases the right palm up from beside the hip to PalmTarget,
            // and it also scales the pose weight.
            float p=Mathf.Clamp01(age/RaiseT);p=p*p*(3f-2f*p);
            Vector3 bottom=up.position+f*0.12f+rt*0.1f+Vector3.down*0.5f;
            v.ArmTo("r",Vector3.Lerp(bottom,PalmTarget(v),p),up.position+rt*0.45f+Vector3.down*0.45f,w*p,Vector3.up,f);
            Transform lu=v.Bone("l upperarm");
            if(lu)v.ArmTo("l",lu.position+Vector3.down*0.56f-rt*0.07f+f*0.04f,lu.position-rt*0.3f+Vector3.back*0.25f,w*p);
            }
        public static Vector3 PalmPoint(CharVisual v, CharacterBody b){
            Transform hand=v?v.Bone("r hand"):null;
            if(!hand)return b.corePosition+Vector3.up*1.2f;
            return hand.position+Vector3.up*0.25f;
            }
        public override void OnEnter(){
            base.OnEnter();
            if(isAuthority){
                // Only the authority decides the phase; other instances receive compress, from and
                // to through OnDeserialize.
                compress=ChibakuEvent.CanRecast(characterBody);
                if(!compress){
                    // Stock is spent only on a summon, so the compress recast is free.
                    if(activatorSkillSlot)activatorSkillSlot.DeductStock(1);
                    Ray ray=GetAimRay();
                    CharVisual cv=CharVisual.Find(characterBody);
                    Transform upr=cv?cv.Bone("r upperarm"):null;
                    from=upr?upr.position+Vector3.up*0.8f+Aim.Flat(ray.direction)*0.22f:characterBody.corePosition+Vector3.up*1.4f;
                    // With no aim hit in range, the point falls back to the ground below a spot 35
                    // units ahead along the flat aim.
                    Vector3 aim=Combat.AimHit(ray,characterBody,Tuning.ChibakuRange.Value,out RaycastHit ah,false)?ah.point:Combat.Ground(ray.origin+Aim.Flat(ray.direction)*35f+Vector3.up*20f,120f);
                    Vector3 feet=characterBody.footPosition;
                    Vector3 flatOff=new Vector3(aim.x-feet.x,0,aim.z-feet.z);
                    float off=flatOff.magnitude;
                    // Horizontal distance from the feet is clamped to 24..44 and the point is
                    // re-grounded. For example, an aim 10 units away moves out to 24 along the
                    // same bearing.
                    if(off<24f||off>44f){Vector3 dir=off>0.1f?flatOff/off:Aim.Flat(ray.direction);
                        aim=Combat.Ground(feet+dir*Mathf.Clamp(off,24f,44f)+Vector3.up*25f,80f);
                        }
                    to=aim+Vector3.up*Tuning.ChibakuHeight.Value;
                    // A ceiling within ChibakuHeight lowers the target to 4 units below it.
                    if(Physics.Raycast(aim+Vector3.up,Vector3.up,out RaycastHit ceiling,Tuning.ChibakuHeight.Value,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                        to=ceiling.point-Vector3.up*4f;
                    bool airborne=(characterMotor&&!characterMotor.isGrounded)||PainFlight.Flying(characterBody);
                    // When airborne, or when the target would rise less than 6 units above the
                    // start, a fixed arc is used instead: 24 out along the flat aim and 17 up.
                    if(airborne||to.y<from.y+6f){
                        Vector3 dir=Aim.Flat(ray.direction);
                        if(dir.sqrMagnitude<0.01f)dir=Aim.Flat(characterDirection?characterDirection.forward:Vector3.forward);
                        to=from+dir*AirOut+Vector3.up*AirUp;
                        Vector3 d=to-from;
                        // A wall in the path shortens the arc to 3 units before the hit, but never
                        // below 3 units from the start.
                        if(Physics.SphereCast(from,1.5f,d.normalized,out RaycastHit hs,d.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                            to=from+d.normalized*Mathf.Max(3f,hs.distance-3f);
                        Plugin.Log.LogInfo("PAIN_CHIBAKU air cast from="+PainGravity.V(from)+" to="+PainGravity.V(to)+
                            " rise="+(to.y-from.y).ToString("0.0")+" grounded="+!airborne);
                        }
                    }
        }
            CharVisual v=CharVisual.Find(characterBody);
            if(v&&v.Anim&&v.Anim["skl1_s"]){
                if(compress)gest=new Gesture{clip="skl1_s",startF=10,endF=16,playSeconds=0.14f,duration=0.5f,fadeIn=0.05f,fadeOut=0.15f,fullBodyWhenStill=false};
                else gest=new Gesture{clip="nut0",startF=0,endF=0,playSeconds=CastLen,duration=CastLen,fadeIn=0.12f,fadeOut=0.3f,fullBodyWhenStill=false};
                // Only the summon gesture gets the arm-raise pose hook, driven by the gesture's
                // own age.
                if(!compress){Gesture g0=gest;gest.post=(cv,w)=>CastPose(cv,w,g0.Age);}
                v.PlayGesture(gest,0.10f);
                }
            if(!compress)Snd.Sfx("ChibakuCore",gameObject);
            else{
                var s=ChibakuEvent.For(characterBody);
                // Compression is applied only where the server runs; other instances only play the
                // gesture.
                if(NetworkServer.active&&s){
                    s.Compress();
                    }
                }
            }
        public override void FixedUpdate(){
            base.FixedUpdate();
            // Spawning happens once, at SpawnT, and only for a summon.
            if(!compress&&!spawned&&fixedAge>=SpawnT){
                spawned=true;
                if(NetworkServer.active){
                    CharVisual cv=CharVisual.Find(characterBody);
                    Transform hnd=cv?cv.Bone("r hand"):null;
                    // The start point is refreshed from the right hand if it is found; otherwise
                    // the serialized from is kept.
                    if(hnd)from=hnd.position+Vector3.up*0.28f;
                    GameObject b=UnityEngine.Object.Instantiate(ChibakuEvent.Prefab,from,Quaternion.identity);
                    var s=b.GetComponent<ChibakuSatellite>();
                    s.owner=characterBody;s.from=from;s.to=to;
                    NetworkServer.Spawn(b);
                    EffectManager.SpawnEffect(PathActors.TagFx,new EffectData{
                        origin=from,start=to,rootObject=b,
                        genericUInt=(uint)(characterBody.networkIdentity?characterBody.networkIdentity.netId.Value:0UL)},true);
                    }}
            // A second one-shot at SignAt plays the charge cue and a hand-sign gesture, falling
            // back to skl1_s when seal_ngt is missing.
            if(!compress&&!signed&&fixedAge>=SignAt){
                signed=true;
                Snd.Sfx("ChargeFull",gameObject);
                CharVisual cv=CharVisual.Find(characterBody);
                if(cv){
                    Fx.Local(PainFx.Burst,cv.Chest()+cv.Fwd*0.35f,0.45f,cv.Chest());
                    if(cv.Anim&&cv.Anim["seal_ngt"]){
                        gest=new Gesture{clip="seal_ngt",startF=2f,endF=12f,playSeconds=0.22f,
                            duration=CastLen-SignAt+0.05f,fadeIn=0.08f,fadeOut=0.3f,fullBodyWhenStill=false};
                        cv.PlayGesture(gest,0.10f);
                        }else if(cv.Anim&&cv.Anim["skl1_s"]){
                        gest=new Gesture{clip="skl1_s",startF=0,endF=0,playSeconds=CastLen-SignAt,
                            duration=CastLen-SignAt+0.05f,fadeIn=SignIn,fadeOut=0.3f,fullBodyWhenStill=false};
                        cv.PlayGesture(gest,SignIn);
                        }}}
            // Only the authority ends the state, which keeps the exit time the same for every
            // instance.
            if(isAuthority&&fixedAge>=(compress?0.2f:CastLen))outer.SetNextStateToMain();
            }
        public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.Any;}
        /// <summary>
        /// Field order here must match OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter w){base.OnSerialize(w);w.Write(compress);w.Write(from);w.Write(to);}
        public override void OnDeserialize(NetworkReader r){base.OnDeserialize(r);compress=r.ReadBoolean();from=r.ReadVector3();to=r.ReadVector3();}
        }
    /// <summary>
    /// Effect-side receiver that starts compression on a satellite named by the effect's
    /// rootObject, unless it is already compressing.
    /// </summary>
    public sealed class ChibakuCompressSignal : MonoBehaviour {
        void Start(){
            var ec=GetComponent<EffectComponent>();var data=ec?ec.effectData:null;
            var s=(data!=null&&data.rootObject)?data.rootObject.GetComponent<ChibakuSatellite>():null;
            // genericFloat back-dates the start so the satellite continues from that much time
            // already elapsed. Negative values are treated as zero.
            if(s&&s.compressAt<0f)s.compressAt=s.Age-Mathf.Max(0f,data.genericFloat);
            Destroy(gameObject,0.1f);
            }
        }
    }
