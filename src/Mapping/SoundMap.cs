/*
 * Resolves each game-side sound request to a List of BankFile entries taken from one AudioBank.
 * Requests come in three forms: a fixed property, a switch on a normalized weapon or vehicle name,
 * or a table lookup such as squad voice roles, mission playlists and briefing numbers. Every
 * lookup goes through the bank's Get, Group or Groups calls. One wraps a single Get, and the table
 * lookups fall back to AudioBank.Empty, a default cue or a wider group when a key is absent. Norm
 * lower-cases names and strips a few separator characters before any name is matched against a
 * switch label or substring.
 */
using System;
using System.Collections.Generic;
using OGSoundRemaster.Audio;

namespace OGSoundRemaster.Mapping
{
    /// <summary>
    /// Maps every game-side sound lookup to a mapped bank group by its bank key.
    /// </summary>
    public sealed class SoundMap
    {
        /// <summary>
        /// Bank that every lookup reads. It is set once in the constructor, so each call resolves
        /// against whatever that bank holds at the moment it runs.
        /// </summary>
        private readonly AudioBank _bank;

        /// <summary>
        /// The bank is stored as given, with no check. A null bank surfaces only when the first
        /// lookup calls into it.
        /// </summary>
        public SoundMap(AudioBank bank) { _bank = bank; }

        // ------------------------------------------------------------ helpers
        private List<BankFile> Groups(params string[] keys) { return _bank.Groups(keys); }

        // Single-file lookup for the many sounds that are a single cue. Empty list if absent.
        private List<BankFile> One(string key)
        {
            // Get signals a missing key with null, and the callers of this helper rely on that, as
            // the null test below shows.
            BankFile bf = _bank.Get(key);
            // A new one-element list is built on each call, so the caller receives a fresh list
            // whenever the key exists.
            if (bf != null) return new List<BankFile> { bf };
            return AudioBank.Empty;
        }

        // -------------------------------------------------------- weapons ---
        public List<BankFile> WeaponFire(string typeName, bool looping)
        {
            // Matching uses the normalized name, so "Weapon_Colt-45" and "weapon colt45" both
            // reach the "weaponcolt45" case.
            switch (Norm(typeName))
            {
                case "weaponcolt45":        return One("colt45-fire");
                case "weapongarand":        return One("m1_garand-fire");
                // Both spellings share the Kar98 fire cue.
                case "weaplink98":
                case "weaponk98":           return One("kar98-fire");
                case "weaponspringfield":   return One("m1903a4-fire");
                case "weaponwaltherp38":    return One("waltherp38-fire");
                case "weaponbazooka":       return One("m1a1-fire");
                case "weaponpanzerschreck": return One("panzerschreck-fire");
                // Only the three automatic weapons honour looping. True picks the loop cue and
                // false picks a single shot stored under "derived/". Every other weapon ignores
                // the flag.
                case "weaponthompson":      return One(looping ? "tmp-loop" : "derived/tmp-single");
                case "weaponmp40":          return One(looping ? "mp40-loop" : "derived/mp40-single");
                case "weaponmg42":          return One(looping ? "mg42-loop" : "derived/mg42-single");
                // Unknown names, and null or empty names that Norm turns into "", fall back to the
                // Kar98 shot rather than silence.
                default:                    return One("kar98-fire");
            }
        }

        public List<BankFile> WeaponReload(string typeName)
        {
            // "weaplink98" has no case here, but it still ends at kar98-rld through the default,
            // just as "weaponk98" does.
            switch (Norm(typeName))
            {
                case "weaponcolt45":        return One("colt45-rld");
                case "weapongarand":        return One("m1_garand-rld");
                case "weaponk98":           return One("kar98-rld");
                case "weaponspringfield":   return One("m1903a4-rld");
                case "weaponwaltherp38":    return One("waltherp38-rld");
                case "weaponthompson":      return One("tmp-rld");
                case "weaponmp40":          return One("mp40-rld");
                case "weaponmg42":          return One("mg42-rld");
                case "weaponbazooka":
                // Both launchers reuse the generic rifle draw cue for their reload.
                case "weaponpanzerschreck": return One("rifle_draw01");
                default:                    return One("kar98-rld");
            }
        }

        public List<BankFile> WeaponFireEnd(string typeName)
        {
            // Only the looping automatic weapons have a tail cue to play when firing stops.
            switch (Norm(typeName))
            {
                case "weaponthompson": return One("tmp-end");
                case "weaponmp40":     return One("mp40-end");
                case "weaponmg42":     return One("mg42-end");
                // Every other weapon returns AudioBank.Empty, so a caller can play this result
                // unconditionally without a separate name check.
                default:               return AudioBank.Empty;
            }
        }

        // The Garand "ping" on clip empty.
        public List<BankFile> GarandPing { get { return One("m1_garand-rld"); } }

        // Weapon draw / knife.
        public List<BankFile> WeaponDraw { get { return One("rifle_draw01"); } }
        public List<BankFile> KnifeDraw  { get { return One("knife_draw01"); } }
        /// <summary>
        /// Groups is used here rather than One, so the result can hold several variants collected
        /// from the bank group.
        /// </summary>
        public List<BankFile> KnifeAttack { get { return Groups("knife_attack"); } }

        // ------------------------------------------------------ soldier voice
        // Squad role field -> role key, looked up as "<voice pack folder>/<role key>".
        public static readonly string[] VoicePackFolders =
        {
            "avoice1", "avoice2", "avoice3", "avoice5"
        };

        /// <summary>
        /// The dictionary maps the game's role field names to bank role keys. Several fields share
        /// one key, for example both kill and objectives-complete map to "command". The ordinal
        /// comparer makes the match case-sensitive and exact.
        /// </summary>
        private static readonly Dictionary<string, string> SquadRoles =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "attackMyTargetSound", "attack"      },
                { "fireAtWillSound",     "fireatwill"  },
                { "followSound",         "follow"      },
                { "holdFireSound",       "holdfire"    },
                { "holdPositionSound",   "holdpos"     },
                { "switchToSound",       "switch"      },
                { "killSound",           "command"     },
                { "objectivesCompleteSound", "command" },
                { "damagedSound",        "damage"      },
                { "friendlyFireSound",   "damage"      },
                { "deathSound",          "death"       },
                { "noTargetSound",       "lowammo"     }
            };

        /// <summary>
        /// The pack index picks a voice folder, and the role field picks the group inside that
        /// folder.
        /// </summary>
        public List<BankFile> SquadVoice(int packIndex, string roleField)
        {
            // Roles outside the table map to nothing.
            string roleKey;
            // Dictionary.TryGetValue throws on a null key, so roleField must not be null. An
            // unknown field returns Empty.
            if (!SquadRoles.TryGetValue(roleField, out roleKey))
                return AudioBank.Empty;

            // The double modulo wraps any int, negatives included, into 0..3. For example, -1
            // gives ((-1 % 4) + 4) % 4 = 3, which selects "avoice5", and 6 gives 2, which selects
            // "avoice3".
            string folder = VoicePackFolders[
                ((packIndex % VoicePackFolders.Length) + VoicePackFolders.Length) % VoicePackFolders.Length];
            // Prefer the group of this pack.
            List<BankFile> g = _bank.Group(folder + "/" + roleKey);
            if (g.Count > 0) return g;
            // Otherwise fall through any pack that has this group.
            for (int i = 0; i < VoicePackFolders.Length; i++)
            {
                // The scan starts again from pack 0, so it first finds the lowest-indexed pack
                // that has the role, not the pack nearest the requested one.
                g = _bank.Group(VoicePackFolders[i] + "/" + roleKey);
                if (g.Count > 0) return g;
            }
            return AudioBank.Empty;
        }

        // ---- Enemy soldier / dog voice -----------------------------------------
        public List<BankFile> EnemyAlert          { get { return Groups("voice/alert", "voice/notice"); } }
        public List<BankFile> EnemyDamaged        { get { return Groups("voice/damage"); } }
        public List<BankFile> EnemyDeath           { get { return Groups("voice/death"); } }
        public List<BankFile> EnemyKilledPlayer    { get { return Groups("voice/pdead"); } }
        public List<BankFile> EnemyEndSearch       { get { return Groups("voice/endsearch"); } }
        public List<BankFile> DogAttack            { get { return Groups("dog_attack"); } }
        public List<BankFile> DogDamaged           { get { return Groups("dog_damage"); } }
        public List<BankFile> DogDeath              { get { return Groups("dog_death"); } }
        public List<BankFile> DogAlert              { get { return Groups("dog_alert"); } }

        // ------------------------------------------------------- impact / world
        public List<BankFile> HitDirt     { get { return Groups("hitsounds/bullet_hit_dirt", "hitsounds/bullet_hit_rock"); } }
        public List<BankFile> HitMetal     { get { return Groups("hitsounds/bullet_hit_metal"); } }
        public List<BankFile> HitGlass     { get { return Groups("hitsounds/bullet_hit_glass"); } }
        public List<BankFile> HitFlesh     { get { return Groups("hitsounds/bullet_hit_body"); } }
        public List<BankFile> HitWood      { get { return Groups("hitsounds/bullet_hit_wood"); } }

        // Footsteps / terrain (movement ticks).
        public List<BankFile> Footsteps
        {
            get
            {
                // Both walk groups plus two of the foliage scuffs.
                List<BankFile> merged = new List<BankFile>(8);
                // Walk groups are copied whole, left before right, so the result order is walkl
                // entries, then walkr entries, then the foliage picks.
                Append(merged, _bank.Group("walkl"));
                Append(merged, _bank.Group("walkr"));
                List<BankFile> fol = _bank.Group("foliage");
                // Only foliage entries 0 and 2 are taken. A group of two adds just entry 0, and an
                // empty group adds none.
                if (fol.Count > 0) merged.Add(fol[0]);
                if (fol.Count > 2) merged.Add(fol[2]);
                return merged;
            }
        }
        public List<BankFile> FoliageMove  { get { return Groups("foliage", "folmove"); } }
        public List<BankFile> Wading        { get { return One("wadinglp"); } }
        public List<BankFile> Swimming      { get { return One("swimminglp"); } }
        public List<BankFile> HitGround     { get { return Groups("hitground"); } }

        // -------------------------------------------------------- explosives
        public List<BankFile> APMinePlace    { get { return One("apmineplace"); } }
        public List<BankFile> APMineExplode  { get { return Groups("apmineexp"); } }
        public List<BankFile> ATMinePlace    { get { return One("atmineplace"); } }
        public List<BankFile> ATMineExplode  { get { return Groups("atmineexp"); } }
        public List<BankFile> MineExplode    { get { return Groups("mine_explosion", "apmineexp"); } }
        /// <summary>
        /// TNT placement reuses the anti-tank mine placement cue.
        /// </summary>
        public List<BankFile> TntPlace       { get { return One("atmineplace"); } }
        public List<BankFile> TntBeep        { get { return One("tnt_beepshort01"); } }
        public List<BankFile> TntBeepLong    { get { return One("tnt_beeplong01"); } }
        public List<BankFile> TntTicToc      { get { return One("tic_toc"); } }
        public List<BankFile> TntExplode     { get { return One("tnt_explosion"); } }

        public List<BankFile> GrenadeBounce   { get { return Groups("grenade_bounce"); } }
        public List<BankFile> GrenadeExplode  { get { return One("grenade_explosion"); } }
        public List<BankFile> GrenadeThrow    { get { return One("grenade_throw"); } }
        public List<BankFile> GrenadeDraw     { get { return One("grenade_draw01"); } }
        public List<BankFile> CoinThrow        { get { return One("coin_throw"); } }
        public List<BankFile> CoinBounce       { get { return One("coin_bounce"); } }

        public List<BankFile> FirstAid       { get { return One("firstaid"); } }
        public List<BankFile> Binoculars     { get { return One("camera"); } }
        public List<BankFile> DropItem       { get { return One("dropitem"); } }
        public List<BankFile> PickupGun      { get { return One("pickupgun"); } }
        public List<BankFile> PickupItem     { get { return One("pickupitem"); } }

        public List<BankFile> GenericExplode { get { return Groups("expl"); } }
        public List<BankFile> BigExplode     { get { return Groups("boombg", "bigweapons"); } }

        // Rockets
        public List<BankFile> RocketFly      { get { return One("rocket_fly"); } }
        public List<BankFile> RocketExplode  { get { return Groups("rocket_boom"); } }

        public List<BankFile> CarHitBody     { get { return One("carhitbody"); } }

        // Flare / smoke.
        public List<BankFile> FlareFire      { get { return One("flare_fire"); } }
        public List<BankFile> FlareEnd       { get { return One("flare_end"); } }

        // Doors / map / wood break.
        public List<BankFile> MapOpen        { get { return One("map"); } }
        public List<BankFile> Door           { get { return One("door"); } }
        public List<BankFile> WoodBreak      { get { return Groups("woodbreak"); } }
        public List<BankFile> GlassBreak     { get { return Groups("glass"); } }

        // Tank / turret mechanicals.
        public List<BankFile> TankIdle       { get { return Groups("shermanidlelp", "trckidle"); } }
        public List<BankFile> TankMove       { get { return Groups("tank", "trckloop"); } }
        public List<BankFile> TankTurretLoop { get { return One("turret_loop"); } }
        public List<BankFile> TankTurretMove { get { return Groups("turretstartstop"); } }
        // German vs allied tank main gun
        public List<BankFile> TankFire(string objectName)
        {
            // n feeds the substring tests. The "us" token test below is applied to the raw
            // objectName, not to n.
            string n = Norm(objectName);
            // These are substring tests on the normalized name, so a match can fall anywhere in
            // it, except "us", which must be a whole token of the name so that "Ausf" is not read
            // as it. Every name without a match, null included, gets the Panzer IV cue.
            if (n.Contains("sherman") || n.Contains("allied") || Array.IndexOf(NameResolver.Tokenize(objectName), "us") >= 0)
                return Groups("shermanfire");
            return Groups("panzer4-fire");
        }

        // ------------------------------------------------------- vehicles
        public enum VehicleFamily { Jeep, Truck, Bike, Boat }

        /// <summary>
        /// Families are tested in a fixed order and the first match wins. "motorboat" normalizes to
        /// a name containing "motor", so it is a Bike before the boat test runs. "Opel Blitz"
        /// becomes "opelblitz" and is a Truck.
        /// </summary>
        public static VehicleFamily FamilyOf(string objectName)
        {
            string n = Norm(objectName);
            // These are substring tests on the normalized name, so a keyword can sit anywhere in
            // it.
            if (n.Contains("bike") || n.Contains("motor") || n.Contains("bmw") || n.Contains("zundapp"))
                return VehicleFamily.Bike;
            if (n.Contains("truck") || n.Contains("opel") || n.Contains("lorry") || n.Contains("blitz"))
                return VehicleFamily.Truck;
            // Each boat keyword is tested after the bike and truck keywords have all failed.
            if (n.Contains("boat") || n.Contains("uboat") || n.Contains("sub") || n.Contains("ship"))
                return VehicleFamily.Boat;
            // Anything unmatched is treated as a Jeep, including null or empty names, because Norm
            // turns those into "".
            return VehicleFamily.Jeep;
        }

        public List<BankFile> VehicleIdle(VehicleFamily f)
        {
            switch (f)
            {
                case VehicleFamily.Bike:  return One("bike_idlelp");
                case VehicleFamily.Truck: return Groups("truck_idlelp", "trckidle");
                // Boats reuse the single uboat_idle cue for idle, driving and start alike.
                case VehicleFamily.Boat:  return One("uboat_idle");
                default:                  return One("jeep_idlelp");
            }
        }

        public List<BankFile> VehicleDriving(VehicleFamily f)
        {
            switch (f)
            {
                case VehicleFamily.Bike:  return One("bike_drivinglp");
                // The truck merges its own driving loop with the generic track loop group, in that
                // order.
                case VehicleFamily.Truck: return Groups("truck_drivinglp", "trckloop");
                case VehicleFamily.Boat:  return One("uboat_idle");
                default:                  return One("jeep_drivinglp");
            }
        }

        public List<BankFile> VehicleStart(VehicleFamily f)
        {
            switch (f)
            {
                case VehicleFamily.Bike:  return One("bike_start");
                case VehicleFamily.Truck: return One("truck_door_start");
                case VehicleFamily.Boat:  return One("uboat_idle");
                default:                  return One("jeep_door_start");
            }
        }

        public List<BankFile> VehicleStop(VehicleFamily f)
        {
            switch (f)
            {
                case VehicleFamily.Bike:  return One("bike_off");
                case VehicleFamily.Truck: return One("truck_off_door");
                // VehicleStop has no Boat case, so a boat gets the jeep engine-off cue through the
                // default.
                default:                  return One("jeep_off_door");
            }
        }

        public List<BankFile> VehicleCrash         { get { return Groups("car_crash"); } }
        public List<BankFile> VehicleGearChange    { get { return Groups("gearshift"); } }
        public List<BankFile> VehicleSkid          { get { return One("vehicle_skid"); } }
        public List<BankFile> VehicleBrake          { get { return One("brake_squeek"); } }
        public List<BankFile> VehicleHorn           { get { return One("buzzer"); } }
        /// <summary>
        /// Suspension thumps reuse the same hitground group as HitGround.
        /// </summary>
        public List<BankFile> VehicleSuspension    { get { return Groups("hitground"); } }

        // ------------------------------------------------------------- music
        // Music cluster per mission.
        private static readonly string[][] MissionPlaylist =
        {
            new[] { "music/sneaky02",  "music/tension01" },
            new[] { "music/sneaky01",  "music/tension02" },
            new[] { "music/calm01",    "music/tension03" },
            new[] { "music/tension04", "music/sneaky01"  },
            new[] { "music/sneaky03",  "music/calm02"    },
            new[] { "music/sneaky02",  "music/tension01" },
            new[] { "music/calm01",    "music/sneaky03"  },
            new[] { "music/calm02",    "music/calm03"    },
            new[] { "music/tension03", "music/calm01"    },
            new[] { "music/action01",  "music/action03"  }
        };

        /// <summary>
        /// Returns the cues from the mission's playlist row that exist in the bank. If none exist,
        /// it returns any calm or sneaky music instead.
        /// </summary>
        public List<BankFile> MissionMusic(int missionIndex)
        {
            if (MissionPlaylist.Length == 0) return AudioBank.Empty;
            int mi = missionIndex;
            // Negative indices clamp to mission 0 rather than wrapping.
            if (mi < 0) mi = 0;
            // Indices past the table wrap around. For example, 12 % 10 = 2 selects calm01 and
            // tension03.
            if (mi >= MissionPlaylist.Length) mi = mi % MissionPlaylist.Length;
            string[] keys = MissionPlaylist[mi];
            List<BankFile> list = new List<BankFile>(keys.Length);
            for (int i = 0; i < keys.Length; i++)
            {
                // Missing keys are skipped one by one, so a row with one absent cue still returns
                // the other cue.
                BankFile bf = _bank.Get(keys[i]);
                if (bf != null) list.Add(bf);
            }
            // Fallback to any calm section if the mission has no usable cluster.
            if (list.Count == 0) list = Groups("music/calm", "music/sneaky");
            // The result is still empty if neither the playlist nor the calm and sneaky groups
            // resolve.
            return list;
        }

        /// <summary>
        /// Counts the playlist rows. MissionMusic accepts any index, but only 0 up to this count
        /// minus one map directly without clamping or wrapping.
        /// </summary>
        public int MissionCount { get { return MissionPlaylist.Length; } }

        public List<BankFile> MenuMusic     { get { return One("music/menu"); } }
        public List<BankFile> BriefingMusic { get { return One("music/briefing01"); } }
        public List<BankFile> BattleMusic   { get { return Groups("music/battle", "music/action"); } }
        public List<BankFile> VictoryCamMusic { get { return Groups("music/victorycam"); } }
        public List<BankFile> DeathCamMusic   { get { return Groups("music/deathcam"); } }
        public List<BankFile> VictoryDebrief  { get { return One("music/victorydebrief01"); } }
        public List<BankFile> FailDebrief     { get { return One("music/faildebrief01"); } }

        // Briefing voice keys are "briefing/mission<N><kind>"; if the mission number has none,
        // the number is wrapped into 1..10.
        public BankFile BriefingVO(int missionIndex, char kind)
        {
            // Mission numbers in keys start at 1, so index 0 asks for "briefing/mission1" plus the
            // kind char. A negative index clamps to 1.
            int n = missionIndex + 1;
            if (n < 1) n = 1;
            // The kind char is appended as a character, for example index 2 with kind 'a' looks up
            // "briefing/mission3a".
            BankFile bf = _bank.Get("briefing/mission" + n + kind);
            if (bf != null) return bf;
            // The wrap applies only after the direct lookup misses. For example, index 12 first
            // tries "mission13" and then mission 3, because (12 % 10 + 10) % 10 + 1 = 3. Index -5
            // first tries mission 1 and then mission 6.
            int wrapped = ((missionIndex % 10) + 10) % 10 + 1;   // 1..10
            // Unlike the list lookups, this returns Get's result directly, so the caller receives
            // null when neither key exists.
            return _bank.Get("briefing/mission" + wrapped + kind);
        }

        // ------------------------------------------------------------ ambient
        public List<BankFile> AmbientWind    { get { return Groups("wind_light", "windloop5", "wind2lp"); } }
        public List<BankFile> AmbientWindGust { get { return Groups("windgust"); } }
        public List<BankFile> AmbientBirds   { get { return Groups("birds_forest_day", "crow_caw", "seagull"); } }
        public List<BankFile> AmbientNight   { get { return Groups("cricket1lp", "cricket2lp", "owl_hoot", "frog1lp"); } }
        public List<BankFile> AmbientOcean   { get { return Groups("oceanwaves", "waves_rocklp"); } }
        public List<BankFile> AmbientRiver   { get { return Groups("rivermd", "riversm", "river"); } }
        public List<BankFile> AmbientRain    { get { return Groups("rain1lp"); } }
        public List<BankFile> AmbientThunder { get { return Groups("thunder"); } }
        /// <summary>
        /// The underwater and submerge ambiences reuse the swimming and wading loops, but through
        /// Groups rather than One as Swimming and Wading do.
        /// </summary>
        public List<BankFile> AmbientUnderwater{ get { return Groups("swimminglp"); } }
        public List<BankFile> AmbientSubmerge{ get { return Groups("wadinglp"); } }
        public List<BankFile> DistantWar     { get { return Groups("distantmachine_gun", "boombg", "motars"); } }
        public List<BankFile> Planes         { get { return Groups("propplane", "planefly", "bomber2"); } }

        // ---------------------------------------------------------- UI / misc
        public List<BankFile> UiClick       { get { return Groups("clicksound"); } }
        public List<BankFile> UiBeep        { get { return Groups("controlbeep"); } }
        public List<BankFile> UiHover       { get { return Groups("category"); } }

        // ---------------------------------------------------- utility
        static void Append(List<BankFile> dst, List<BankFile> src)
        {
            // Items are copied in order, and src is left unchanged.
            for (int i = 0; i < src.Count; i++) dst.Add(src[i]);
        }
        static string Norm(string s)
        {
            // Null and empty names both become "", which every name switch and substring test
            // treats as matching nothing.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Drop spaces/punctuation, lower-case: "Weapon Colt 45" -> "weaponcolt45".
            char[] buf = new char[s.Length];
            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Only space, underscore, hyphen and the two parentheses are removed. Other
                // characters such as '.' stay, so "Weapon_MP-40" becomes "weaponmp40" but "k.98"
                // keeps its dot.
                if (ch == ' ' || ch == '_' || ch == '-' || ch == '(' || ch == ')') continue;
                buf[n++] = char.ToLowerInvariant(ch);
            }
            // Only the first n slots of buf hold kept characters, so the string is built from that
            // prefix.
            return new string(buf, 0, n);
        }
    }
}
