/*
 * Declares the mod's tunable settings as static BepInEx config entries and registers each one in
 * Bind, grouped into sections for the body, levitation, wall run, M1 strikes, Shinra Tensei,
 * gravity impacts, the catastrophic blast, Bansho Tenin, Path keys, the Paths, Chibaku Tensei and
 * the King of Hell revival. The fields stay null until Bind runs, so Bind must be called with the
 * plugin's ConfigFile before any code reads them. Each entry is identified by its section and key
 * strings, so renaming either starts a fresh entry at its default and leaves any value saved under
 * the old name unused.
 */
using BepInEx.Configuration;
namespace PainMod { public static class Tuning {
    /// <summary>
    /// Both Debug switches default to false. TestKeys' description says it is for testing only.
    /// </summary>
    public static ConfigEntry<bool> Verbose, TestKeys;
    /// <summary>
    /// The Body defaults are 120 health, 10 armor, 12 damage, 7 m/s move speed, a 1.45 sprint
    /// multiplier, 80 acceleration, 16 jump power and 0.25 air control.
    /// </summary>
    public static ConfigEntry<float> BaseHealth, BaseArmor, BaseDamage, MoveSpeed, SprintMultiplier, Acceleration, JumpPower, AirControl;
    /// <summary>
    /// JumpCount is the one body setting stored as an int. Per its description, the default of 1
    /// means no air jump.
    /// </summary>
    public static ConfigEntry<int> JumpCount;
    public static ConfigEntry<float> PrimaryVoiceChance, PrimaryVoiceCooldown;
    /// <summary>
    /// Per their descriptions, FlightSpeed and FlightAirControl are multipliers rather than
    /// absolute values. With the defaults, levitation speed is 7 × 1.15 = 8.05 m/s, or about 11.7
    /// m/s with the 1.45 sprint multiplier.
    /// </summary>
    public static ConfigEntry<float> FlightTapWindow, FlightSpeed, FlightClimb, FlightAirControl, FlightMaxAltitude, FlightPitchDeadzone, FlightLandSeconds, FlightDescend;
    /// <summary>
    /// These two wall-run entries are the only ones bound with an AcceptableValueRange, so BepInEx
    /// keeps WallSpeed within 2 to 25 and WallMinimumAngle within -30 to 0.
    /// </summary>
    public static ConfigEntry<float> WallSpeed, WallMinimumAngle;
    /// <summary>
    /// The five strike damages rise through the combo, from 1.9 to 3.4 with the defaults. M1Speed
    /// is a time scale, so values below 1 shorten the strikes.
    /// </summary>
    public static ConfigEntry<float> M1Hit1, M1Hit2, M1Hit3, M1Hit4, M1Hit5, M1Impale, M1Proc, M1Speed, M1MoveFraction, M1Reach, M1Launch;
    /// <summary>
    /// The Shinra Tensei level is set by hold time: per the descriptions, level 2 needs 1 s and
    /// level 3 needs 2 s by default. L2Angle and L3Angle are half angles, so the default level 3
    /// cone spans 110 degrees.
    /// </summary>
    public static ConfigEntry<float> ShinraL2Time, ShinraL3Time, ShinraL1Damage, ShinraL2Damage, ShinraL3Damage, ShinraL1Speed, ShinraL2Speed, ShinraL3Speed, ShinraL1Range, ShinraL2Range, ShinraL3Range; public static ConfigEntry<float> ShinraL2Angle, ShinraL3Angle, ShinraCooldown, ShinraChargeMove, ImpactDamage, ImpactSpeed, BowlDamage;
    /// <summary>
    /// Settings for the catastrophic blast. Its default cooldown of 110 s is by far the longest one
    /// bound here.
    /// </summary>
    public static ConfigEntry<float> CataExpand,CataHeight,CataAltitude,CataPitch,CataCooldown,CataRadius,CataDamage,CataSpeed,CataSuppress;
    /// <summary>
    /// BanshoTapTime splits a press into single-target or mass attraction, and each kind has its
    /// own cooldown: 4 s single, 9 s mass.
    /// </summary>
    public static ConfigEntry<float> BanshoCarry, BanshoTapTime, BanshoRange, BanshoSpeed, BanshoHold, BanshoCooldown, BanshoMassCooldown, BanshoPullRadius, BanshoDamage;
    /// <summary>
    /// BanshoPullMax is an int that limits a held pull to 20 targets by default.
    /// </summary>
    public static ConfigEntry<float> BanshoHoldDistance; public static ConfigEntry<int> BanshoPullMax;
    /// <summary>
    /// BanshoHighlight only controls an outline shown on the local screen, according to its
    /// description.
    /// </summary>
    public static ConfigEntry<float> BanshoLevelRadius; public static ConfigEntry<bool> BanshoHighlight;
    // number keys
    public static ConfigEntry<bool> PathKeysOn; public static ConfigEntry<KeyboardShortcut>[] PathKey;
    /// <summary>
    /// Cooldowns, damages and durations for the five Paths, followed by the Chibaku Tensei
    /// settings, which are bound in their own section.
    /// </summary>
    public static ConfigEntry<float> AsuraCooldown, AnimalCooldown, PretaCooldown, HumanCooldown, NarakaCooldown, AsuraMissileDamage, AsuraFinalDamage, AsuraSawDamage, AsuraDuration, DogBiteDamage, DogDuration, PretaDuration, PretaRadius, HumanDamage, HumanExecute, NarakaDamage, NarakaDuration; public static ConfigEntry<float> ChibakuHoldTime, ChibakuCooldown, ChibakuRadius, ChibakuMaxTime, ChibakuMinRecast, ChibakuTickDamage, ChibakuCrushDamage, ChibakuHeight, ChibakuRange;
    public static ConfigEntry<float> ReviveHealth, ReviveProtect; public static ConfigEntry<bool> ReviveCinematic;
    public static void Bind(ConfigFile c){
        Verbose = c.Bind("Debug","Verbose log",false,"Extra log lines.");
        // F5 to F8 are the test shortcuts named in the description.
        TestKeys = c.Bind("Debug","Test keys",false,"TEST ONLY (never on in a release): F5 force the revival, F6 reset the once-per-run revival charge, F7 teleport 75 m up and start levitating, F8 reset every Path cooldown.");
        BaseHealth=c.Bind("Body","Base health",120f,"Base max health (+30% per level like vanilla)."); BaseArmor=c.Bind("Body","Base armor",10f,"Base armor."); BaseDamage=c.Bind("Body","Base damage",12f,"Base damage (+2.4/level).");
        MoveSpeed=c.Bind("Body","Move speed",7f,"Base move speed (m/s)."); SprintMultiplier=c.Bind("Body","Sprint multiplier",1.45f,"Sprint speed multiplier."); Acceleration=c.Bind("Body","Acceleration",80f,"Ground acceleration.");
        JumpPower=c.Bind("Body","Jump power",16f,"Jump power."); JumpCount=c.Bind("Body","Jump count",1,"Jumps (1 = no air jump; Pain levitates instead: hold Space in the air)."); AirControl=c.Bind("Body","Air control",0.25f,"Air control while not levitating.");
        PrimaryVoiceChance=c.Bind("Voice","Primary voice chance per combo",0.3f,"Chance a combo string speaks once."); PrimaryVoiceCooldown=c.Bind("Voice","Primary voice cooldown",9f,"Minimum seconds between primary lines.");
        // FlightTapWindow and BanshoTapTime both default to 0.28 s but are separate entries, so
        // changing one does not change the other.
        FlightTapWindow=c.Bind("Levitation","Double tap window",0.28f,"While levitating, two Space presses closer together than this end levitation. (0.8.0: levitation starts by holding Space in the air.)"); FlightSpeed=c.Bind("Levitation","Speed multiplier",1.15f,"Levitation speed as a multiple of his move speed (sprint applies)."); FlightClimb=c.Bind("Levitation","Climb speed",13f,"Rise speed (m/s) while Jump is held."); FlightAirControl=c.Bind("Levitation","Responsiveness",0.9f,"Acceleration while levitating (fraction of ground acceleration).");
        // The ceiling is measured from the terrain under him, not from a fixed height.
        FlightMaxAltitude=c.Bind("Levitation","Ceiling above terrain",130f,"He stops rising this far above the ground beneath him.");
        FlightPitchDeadzone=c.Bind("Levitation","Pitch dead zone",14f,"Aim pitch (degrees) within which forward flight stays level."); FlightLandSeconds=c.Bind("Levitation","Land after grounded seconds",0.5f,"Levitation ends after he rests on the ground this long without holding Jump."); FlightDescend=c.Bind("Levitation","Descend speed",14f,"Descent speed (m/s) while Sprint is held during levitation (a Sprint tap still sprints). Reaching the ground while descending lands him.");
        // Passing a ConfigDescription instead of a plain string is how the value range is attached
        // to this entry.
        WallSpeed=c.Bind("Wall Run","Speed at base movement",9f,new BepInEx.Configuration.ConfigDescription("Wall-run speed (m/s) at base movement speed; scales with movement speed.",new BepInEx.Configuration.AcceptableValueRange<float>(2f,25f)));
        WallMinimumAngle=c.Bind("Wall Run","Minimum travel angle",-12f,new BepInEx.Configuration.ConfigDescription("Most downward diagonal (degrees) that keeps him on the wall (sideways and diagonal runs allowed; steeper downward input lets go).",new BepInEx.Configuration.AcceptableValueRange<float>(-30f,0f)));
        M1Hit1=c.Bind("M1","Strike 1 damage",1.9f,"Opening strike."); M1Hit2=c.Bind("M1","Strike 2 damage",2.0f,"Kick follow-up."); M1Hit3=c.Bind("M1","Strike 3 damage",2.2f,"Receiver stab."); M1Hit4=c.Bind("M1","Strike 4 damage",2.6f,"Receiver strike."); M1Hit5=c.Bind("M1","Strike 5 damage",3.4f,"Repulsive finish.");
        M1Impale=c.Bind("M1","Impale damage",5.5f,"Receiver impalement on a Bansho-suspended enemy."); M1Proc=c.Bind("M1","Proc coefficient",1f,""); M1Speed=c.Bind("M1","Strike time scale",1f,"1 = authored timing; lower = faster.");
        M1MoveFraction=c.Bind("M1","Move speed while striking",0.55f,"Fraction of move speed while a strike plants his feet."); M1Reach=c.Bind("M1","Reach",3.6f,"Melee reach (m)."); M1Launch=c.Bind("M1","Finisher launch speed",26f,"Repulsive finisher launch (m/s, before mass scaling).");
        ShinraL2Time=c.Bind("M2 Shinra Tensei","Level 2 charge",1f,"Seconds held for Greater Shinra Tensei."); ShinraL3Time=c.Bind("M2 Shinra Tensei","Level 3 charge",2f,"Seconds held for Massive Shinra Tensei.");
        ShinraL1Damage=c.Bind("M2 Shinra Tensei","Level 1 damage",4f,""); ShinraL2Damage=c.Bind("M2 Shinra Tensei","Level 2 damage",5f,""); ShinraL3Damage=c.Bind("M2 Shinra Tensei","Level 3 damage",8f,"");
        ShinraL1Speed=c.Bind("M2 Shinra Tensei","Level 1 launch",46f,"m/s before mass scaling."); ShinraL2Speed=c.Bind("M2 Shinra Tensei","Level 2 launch",42f,""); ShinraL3Speed=c.Bind("M2 Shinra Tensei","Level 3 launch",58f,"");
        ShinraL1Range=c.Bind("M2 Shinra Tensei","Level 1 range",26f,""); ShinraL2Range=c.Bind("M2 Shinra Tensei","Level 2 range",24f,""); ShinraL3Range=c.Bind("M2 Shinra Tensei","Level 3 range",42f,"");
        // Per its description, the cooldown is counted from the release.
        ShinraL2Angle=c.Bind("M2 Shinra Tensei","Level 2 half angle",34f,""); ShinraL3Angle=c.Bind("M2 Shinra Tensei","Level 3 half angle",55f,""); ShinraCooldown=c.Bind("M2 Shinra Tensei","Cooldown after release",6f,"Seconds, counted from the release (Pass 03: 3 -> 6, and it no longer runs while charging)."); ShinraChargeMove=c.Bind("M2 Shinra Tensei","Move speed while charging",0.6f,"");
        // ImpactDamage and BowlDamage are damage coefficients. ImpactSpeed is the minimum speed in
        // m/s for a wall impact.
        ImpactDamage=c.Bind("Gravity","Wall impact damage",2.5f,"Damage coefficient when a launched enemy slams into terrain at full speed."); ImpactSpeed=c.Bind("Gravity","Wall impact minimum speed",13f,"m/s"); BowlDamage=c.Bind("Gravity","Enemy collision damage",1.5f,"Damage coefficient when a launched enemy crashes into another.");
        CataAltitude=c.Bind("Catastrophic Shinra Tensei","Altitude",70f,"Metres above the terrain beneath him."); CataPitch=c.Bind("Catastrophic Shinra Tensei","Aim down",38f,"Minimum downward aim (degrees below horizontal).");
        // The vertical reach makes the hit region a cylinder with a 100 m radius that extends 60 m
        // above and below the impact point by default. CataSuppress keeps all five Paths
        // unavailable for 9 s after the blast.
        CataCooldown=c.Bind("Catastrophic Shinra Tensei","Cooldown seconds",110f,"Seconds (0.7.0: 90 -> 110; a new key so existing configs pick up the new value)."); CataRadius=c.Bind("Catastrophic Shinra Tensei","Blast radius",100f,"Blast radius at the ground (m) (Pass 03: 75 -> 100)."); CataExpand=c.Bind("Catastrophic Shinra Tensei","Expansion time",3.6f,"Seconds for the crushing front to reach the full radius (Pass 03: was ~2.2 s visual / instant damage)."); CataHeight=c.Bind("Catastrophic Shinra Tensei","Vertical reach",60f,"Metres above and below the impact point the front hits (Pass 03: cylinder; 0.2.0 was a 75 m sphere)."); CataDamage=c.Bind("Catastrophic Shinra Tensei","Damage",22f,""); CataSpeed=c.Bind("Catastrophic Shinra Tensei","Launch",55f,"m/s before mass scaling."); CataSuppress=c.Bind("Catastrophic Shinra Tensei","Path suppression",9f,"Seconds the five Paths are unavailable afterwards.");
        BanshoTapTime=c.Bind("X Bansho Tenin","Hold threshold",0.28f,"Shorter press = single target, longer = mass attraction."); BanshoRange=c.Bind("X Bansho Tenin","Range",55f,""); BanshoSpeed=c.Bind("X Bansho Tenin","Pull speed",42f,"m/s");
        // BanshoHold and BanshoCarry are separate timers: one for plain suspension and one for the
        // time after an impale.
        BanshoHold=c.Bind("X Bansho Tenin","Suspension seconds",1.5f,"Seconds suspended in front of him (Pass 03: .75 -> 1.5 so M1 can follow)."); BanshoCarry=c.Bind("X Bansho Tenin","Carry after impale",2.5f,"Seconds an impaled enemy stays suspended in front of him and moves with him.");
        BanshoCooldown=c.Bind("X Bansho Tenin","Cooldown",4f,""); BanshoMassCooldown=c.Bind("X Bansho Tenin","Mass cooldown",9f,"");
        // The hold pull reaches all the way around Pain, not just in front of him, and sets
        // targets down rather than suspending them.
        BanshoPullRadius=c.Bind("X Bansho Tenin","Hold pull radius",30f,"Pass 04: a held X pulls every enemy within this many metres of Pain, all around him (360 deg), in close and sets them down (no suspension)."); BanshoPullMax=c.Bind("X Bansho Tenin","Hold pull max targets",20,"");
        // Worked from the description with the defaults: the level 2 radius is 30 / 2 + 10 = 25 m,
        // and the full-charge radius is 30 + 10 = 40 m.
        BanshoLevelRadius=c.Bind("X Bansho Tenin","Extra radius per charge level",10f,"0.9.0: added to the hold pull radius at each charge level (level 2 = half the hold radius + this, full charge = the hold radius + this)."); BanshoHighlight=c.Bind("X Bansho Tenin","Highlight pull targets",true,"0.9.0: while charging, every enemy the release would pull gets a soft purple outline (your own screen only).");
        PathKeysOn=c.Bind("Path keys","Number keys deploy Paths",true,"0.9.0: keys 1-5 deploy a Path directly (same rules as C). X cycle and C deploy still work.");
        // The array must exist before the loop below stores into it.
        PathKey = new ConfigEntry<KeyboardShortcut>[5];
        // The default keys come from KeyCode.Alpha1 + p, which gives Alpha1 to Alpha5 because
        // those enum values are consecutive. The key and description text come from
        // PathIcons.Names[p], so that array needs at least five entries. Renaming a Path there
        // also changes its config key.
        for(int p=0;p<5;p++){ PathKey[p]=c.Bind("Path keys", PathIcons.Names[p]+" Path key", new BepInEx.Configuration.KeyboardShortcut(UnityEngine.KeyCode.Alpha1+p), "Deploys the "+PathIcons.Names[p]+" Path (keyboard)."); }
        // BanshoHoldDistance is measured from his body to the surface of the held target, not to
        // its center.
        BanshoDamage=c.Bind("X Bansho Tenin","Damage",1f,"On arrival."); BanshoHoldDistance=c.Bind("X Bansho Tenin","Hold distance",1.8f,"Gap in metres between his body and the held target's surface.");
        AsuraCooldown=c.Bind("Paths","Asura cooldown",18f,""); AnimalCooldown=c.Bind("Paths","Animal cooldown",28f,""); PretaCooldown=c.Bind("Paths","Preta cooldown",20f,""); HumanCooldown=c.Bind("Paths","Human cooldown",16f,""); NarakaCooldown=c.Bind("Paths","Naraka cooldown",24f,"");
        AsuraMissileDamage=c.Bind("Paths","Asura missile damage",1.2f,""); AsuraFinalDamage=c.Bind("Paths","Asura final shot damage",8f,""); AsuraSawDamage=c.Bind("Paths","Asura saw-tail damage per hit",1.4f,""); AsuraDuration=c.Bind("Paths","Asura duration",6f,"");
        DogBiteDamage=c.Bind("Paths","Dog bite damage",3f,""); DogDuration=c.Bind("Paths","Dog duration",14f,"");
        // PretaRadius serves both as the absorption radius and as the radius at which the bubble
        // is drawn, per its description.
        PretaDuration=c.Bind("Paths","Preta duration",8f,""); PretaRadius=c.Bind("Paths","Preta absorb radius",3.5f,"Absorption radius = the visible bubble (Pass 03: 11 -> 3.5; the bubble is drawn at this radius).");
        // HumanExecute is a fraction of max health and, per its description, applies to non-bosses
        // only. For example, an enemy with 1000 max health would be executed below 300 health.
        HumanDamage=c.Bind("Paths","Human extraction damage",9f,""); HumanExecute=c.Bind("Paths","Human execute below health",0.30f,"Fraction of max health (non-bosses).");
        NarakaDamage=c.Bind("Paths","King of Hell damage",3f,"Per tongue lash."); NarakaDuration=c.Bind("Paths","King of Hell duration",6f,"");
        ChibakuCooldown=c.Bind("C Chibaku Tensei","Cooldown",45f,""); ChibakuRadius=c.Bind("C Chibaku Tensei","Field radius",70f,"");
        ChibakuMaxTime=c.Bind("C Chibaku Tensei","Formation time",11f,"Seconds the satellite grows.");
        // From the descriptions, a satellite left alone grows for 11 s and then hangs for 10 s
        // before compressing itself. Pressing C compresses it earlier.
        ChibakuHoldTime=c.Bind("C Chibaku Tensei","Suspended time",10f,"Seconds the completed satellite hangs before it compresses by itself (Pass 03). C compresses it any time.");
        ChibakuMinRecast=c.Bind("C Chibaku Tensei","Recast after",1.2f,"Seconds after the core settles before C can compress it."); ChibakuTickDamage=c.Bind("C Chibaku Tensei","Field damage per second",0.6f,"");
        // At the earliest compression, the description's 40% floor gives 14 × 0.4 = 5.6 damage
        // against 14 at full size.
        ChibakuCrushDamage=c.Bind("C Chibaku Tensei","Compression damage",14f,"At full size; early compression scales down to 40%."); ChibakuHeight=c.Bind("C Chibaku Tensei","Core height",21f,"Metres above the targeted ground."); ChibakuRange=c.Bind("C Chibaku Tensei","Aim range",90f,"");
        // The revival settings are bound under a "King of Hell" section of their own, separate
        // from the Naraka damage and duration entries in "Paths".
        ReviveHealth=c.Bind("King of Hell","Restored health",0.6f,""); ReviveProtect=c.Bind("King of Hell","Protection seconds",3f,"Invulnerable after restoration."); ReviveCinematic=c.Bind("King of Hell","Nagato chamber cinematic",true,"Show the private Nagato chamber cut on the first death.");
    }
}}
