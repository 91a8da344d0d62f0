/*
 * Repoints the game's sound-owning components at recordings from the original game, choosing each
 * clip by the component's role and handing the chosen files to a clip store that either returns a
 * decoded clip at once or calls back when decoding finishes. Per-type Bind methods read native
 * fields, ask the sound map for the role's file list, and route single AudioSource slots through
 * BindSource and clip arrays through BindClipArray, which gathers pending clips in a PendingSet
 * before Commit writes a compacted array. Components bound this way are recorded as claimed by
 * native pointer. Pool objects queued later are bound by object name in DrainDeferred only if
 * nobody claimed them. SweepScene and BindVehicleSounds scan every loaded AudioSource through one
 * shared scratch list, so they must not run inside each other.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using OGSoundRemaster.Audio;
using OGSoundRemaster.Mapping;
using UnityEngine;

namespace OGSoundRemaster.Binding
{
    /// <summary>
    /// Points each native sound-owning component at an original-game recording chosen by its role.
    /// Single clips are set as soon as they are decoded (or when their request completes); clip
    /// arrays are built exact-size and committed only once every requested clip has resolved.
    /// </summary>
    public sealed partial class RoleBinder
    {
        /// <summary>
        /// Running totals: BoundFields counts single clips set (immediately or from a callback),
        /// BoundArrays counts committed clip arrays, SweepReplacements counts immediate sweep
        /// swaps, and the two Deferred counters split drained queue entries into bound and dropped.
        /// </summary>
        public int BoundFields;
        public int BoundArrays;
        public int SweepReplacements;
        public int DeferredResolved;
        public int DeferredSkipped;

        /// <summary>
        /// A queued pool object becomes due this many frames after it was queued; with frame 100
        /// its DueFrame is 130.
        /// </summary>
        private const int DeferFrames = 30;
        /// <summary>
        /// Queue cap; once 512 entries wait, further QueueLoose and QueueLooseLooping calls are
        /// ignored without a warning.
        /// </summary>
        private const int MaxDeferred = 512;

        /// <summary>
        /// Shared collaborators: the store decodes and hands out clips, the map turns roles into
        /// file lists, and the two delegates may be null because every call goes through the ?.
        /// operator.
        /// </summary>
        private readonly AudioBank _bank;
        private readonly ClipStore _store;
        private readonly SoundMap _map;
        private readonly Action<string> _log;
        private readonly Action<string> _warn;

        /// <summary>
        /// Only stores its arguments; nothing is bound until the Bind, Sweep or Drain methods are
        /// called.
        /// </summary>
        public RoleBinder(AudioBank bank, ClipStore store, SoundMap map, Action<string> log, Action<string> warn)
        {
            _bank = bank;
            _store = store;
            _map = map;
            _log = log;
            _warn = warn;
        }

        /// <summary>
        /// Objects already bound by role; the deferred name-based pass leaves these alone.
        /// </summary>
        private readonly HashSet<nint> _claimed = new HashSet<nint>();

        /// <summary>
        /// Bindings for pool objects created after the owner type's setup pass.
        /// </summary>
        private readonly List<Deferred> _deferred = new List<Deferred>(64);

        /// <summary>
        /// Reused by SweepScene and BindVehicleSounds to hold the enumerated sources; each clears
        /// it at start and end, so it holds nothing between calls.
        /// </summary>
        private readonly List<AudioSource> _sweepScratch = new List<AudioSource>(256);

        /// <summary>
        /// Resets both the claim set and the deferred queue, so objects claimed before this call
        /// can be rebound by name afterwards.
        /// </summary>
        public void ClearClaims() { _claimed.Clear(); _deferred.Clear(); }

        /// <summary>
        /// Turns any failure to read the native pointer into zero, which callers treat as "no
        /// object".
        /// </summary>
        private static nint PtrOf(Il2CppObjectBase o) { try { return o == null ? IntPtr.Zero : o.Pointer; } catch { return IntPtr.Zero; } }
        /// <summary>
        /// Returns false and records nothing when the pointer is zero; a pointer already present is
        /// simply kept, since the set ignores duplicates.
        /// </summary>
        private bool Claim(Il2CppObjectBase o) { nint p = PtrOf(o); if (p == IntPtr.Zero) return false; _claimed.Add(p); return true; }

        /// <summary>
        /// Masking with int.MaxValue clears the sign bit, so a negative instance ID still gives a
        /// non-negative seed that is safe to use with %; a failed read gives 0.
        /// </summary>
        private static int StableSeed(UnityEngine.Object o)
        {
            try { return o == null ? 0 : o.GetInstanceID() & int.MaxValue; } catch { return 0; }
        }

        /// <summary>
        /// Returns true once a clip is set or a request is queued, so true does not mean the clip
        /// is already playing; false means a dead source, no options, or an exception while setting
        /// an already decoded clip.
        /// </summary>
        public bool BindSource(AudioSource src, List<BankFile> options, int seed = 0)
        {
            if (!Alive(src) || options == null || options.Count == 0) return false;

            // The clip in place before the swap is kept so Remapper can map it to its replacement,
            // which later lets SweepScene repoint other sources still holding that same original.
            AudioClip original = null;
            try { original = src.clip; } catch { original = null; }

            // The seed picks among variants by modulo: with 3 options and seed 7 the index is 7 %
            // 3 = 1; the default seed 0 always takes the first option.
            var file = options[options.Count == 1 ? 0 : seed % options.Count];
            // The file is registered with the store before asking for it, in both the immediate
            // and the requested path.
            _store.AddBinding(file);

            // A non-null result means the clip is already decoded and can be set synchronously.
            var resolved = _store.GetImmediate(file);
            if (resolved != null)
            {
                try
                {
                    src.clip = resolved;
                    // Pinning is skipped when the source had no clip, since there is nothing to
                    // map from.
                    if (original != null) Remapper.Pin(original, resolved);
                    BoundFields++;
                    return true;
                }
                catch (Exception e) { _warn?.Invoke("BindSource: " + e.Message); return false; }
            }

            // The callback captures src and original; it does nothing if decoding yields null or
            // the source has been destroyed in the meantime, and it swallows any exception from
            // the native setters.
            _store.Request(file, clip =>
            {
                if (clip == null || !Alive(src)) return;
                try
                {
                    // isPlaying is read before the assignment so a source that was sounding can be
                    // restarted on the new clip right after.
                    bool ringing = src.isPlaying;
                    src.clip = clip;
                    if (original != null) Remapper.Pin(original, clip);
                    if (ringing) src.Play();
                    BoundFields++;
                }
                catch { }
            });
            // True here only means the request is outstanding; BoundFields is incremented later,
            // inside the callback.
            return true;
        }

        /// <summary>
        /// Commit only ever receives clips already known to be decoded, so an array binding is
        /// always exact-size; clips still loading are gathered first and committed together.
        /// </summary>
        public bool BindClipArray(Action<Il2CppReferenceArray<AudioClip>> set, List<BankFile> options)
        {
            // Returns false only for missing arguments or an empty option list; once requests are
            // outstanding it returns true even if the eventual commit finds no clip to set.
            if (set == null || options == null || options.Count == 0) return false;
            // clips is indexed like options so each answer lands in its own slot regardless of
            // arrival order.
            int n = options.Count;
            var clips = new AudioClip[n];
            int pending = 0;
            for (int i = 0; i < n; i++)
            {
                var file = options[i];
                // A null file is counted as pending here and resolved to null in the second loop,
                // so it cannot stall the set.
                if (file == null) { pending++; continue; }
                _store.AddBinding(file);
                clips[i] = _store.GetImmediate(file);
                if (clips[i] == null) pending++;
            }

            // Everything decoded already: commit synchronously without creating a PendingSet.
            if (pending == 0) return Commit(set, clips);

            // Remaining is set to the full pending count before any request is issued, so a
            // callback that fires synchronously inside Request cannot bring it to zero early and
            // commit a partial set.
            var pend = new PendingSet { Set = set, Clips = clips, Remaining = pending, Owner = this };
            for (int i = 0; i < n; i++)
            {
                if (clips[i] != null) continue;
                var file = options[i];
                // Copied into a loop-local so each callback keeps its own slot index.
                int slot = i;
                if (file == null) { pend.Complete(slot, null); continue; }

                // Example with three options where slot 0 is decoded, slot 1 is null and slot 2 is
                // loading: pending is 2, slot 1 completes at once leaving 1, and slot 2's callback
                // drops it to 0 and commits.
                _store.Request(file, c => pend.Complete(slot, c));
            }

            return true;
        }

        /// <summary>
        /// Writes a native array holding only the non-null clips, keeping their original order; an
        /// all-null set writes nothing and returns false.
        /// </summary>
        private bool Commit(Action<Il2CppReferenceArray<AudioClip>> set, AudioClip[] clips)
        {
            int present = 0;
            for (int i = 0; i < clips.Length; i++) if (clips[i] != null) present++;
            // With no clips at all the setter is not called, so the component keeps whatever array
            // it already had.
            if (present == 0) return false;

            try
            {
                // Sized to the number of present clips, not to the option count: clips [A, null,
                // C] become the two-element array [A, C].
                var arr = new Il2CppReferenceArray<AudioClip>(present);
                int k = 0;
                // k only advances on non-null entries, so the array is filled densely from index
                // 0.
                for (int i = 0; i < clips.Length; i++) if (clips[i] != null) arr[k++] = clips[i];
                set(arr);
                BoundArrays++;
                return true;
            }
            catch (Exception e) { _warn?.Invoke("clip set commit: " + e.Message); return false; }
        }

        /// <summary>
        /// The player is claimed before the options are checked, so even a binding with no files
        /// keeps the deferred name pass away from it.
        /// </summary>
        public bool BindRandomPlayer(RandomSoundPlayer p, List<BankFile> options)
        {
            if (!Alive(p)) return false;
            Claim(p);
            return BindClipArray(a => p.clips = a, options);
        }

        /// <summary>
        /// Same claim-then-bind sequence as BindRandomPlayer, writing the looping player's clips
        /// field instead.
        /// </summary>
        public bool BindLoopingPlayer(RandomLoopingSoundPlayer p, List<BankFile> options)
        {
            if (!Alive(p)) return false;
            Claim(p);
            return BindClipArray(a => p.clips = a, options);
        }

        /// <summary>
        /// Binds the shared fire and reload sources of any weapon, then the extra sources that only
        /// rocket launchers and Garands carry.
        /// </summary>
        public void BindWeapon(WeaponBase w)
        {
            if (!Alive(w)) return;
            try
            {
                // The runtime type name is passed to the map as the weapon key for the fire and
                // reload lookups.
                string type = w.GetIl2CppType().Name;         // "WeaponMP40", "WeaponGarand"...

                var fire = w.fireSound;
                // A looping fire source is treated as automatic fire and gets the automatic
                // variant from the map; if loop cannot be read the weapon counts as non-automatic.
                bool auto = false;
                if (Alive(fire))
                {
                    try { auto = fire.loop; } catch { }
                }

                BindSource(fire, _map.WeaponFire(type, auto));
                // First-person and third-person reload sources receive the same reload set.
                BindSource(w.reloadSound1st, _map.WeaponReload(type));
                BindSource(w.reloadSound3rd, _map.WeaponReload(type));

                // TryCast returns null for other weapon types, so these extra bindings apply only
                // to matching subclasses.
                var launcher = w.TryCast<WeaponBaseRocketLauncher>();
                if (launcher != null) BindSource(launcher.fireSound1st, _map.WeaponFire(type, false));

                var garand = w.TryCast<WeaponGarand>();
                if (garand != null) BindSource(garand.pingSound, _map.GarandPing);
            }
            catch (Exception e) { _warn?.Invoke("BindWeapon: " + e.Message); }
        }

        /// <summary>
        /// Same looping-fire test as BindWeapon, but with a fixed map key instead of the runtime
        /// type name.
        /// </summary>
        public void BindMG42(WeaponMG42 mg)
        {
            if (!Alive(mg)) return;
            try
            {
                bool auto = false;
                var fire = mg.fireSound;
                if (Alive(fire)) { try { auto = fire.loop; } catch { } }
                BindSource(fire, _map.WeaponFire("weaponmg42", auto));
                BindSource(mg.reloadSound, _map.WeaponReload("weaponmg42"));
            }
            catch (Exception e) { _warn?.Invoke("BindMG42: " + e.Message); }
        }

        /// <summary>The twelve voice lines of one squad-member voice pack.</summary>
        public void BindVoicePack(SquadMemberVoicePack pack, int packIndex)
        {
            // Each of the twelve player fields is bound with the field's own name as the role key,
            // combined with the pack index to select the voice set.
            if (!Alive(pack)) return;
            try
            {
                BindRandomPlayer(pack.attackMyTargetSound, _map.SquadVoice(packIndex, "attackMyTargetSound"));
                BindRandomPlayer(pack.fireAtWillSound, _map.SquadVoice(packIndex, "fireAtWillSound"));
                BindRandomPlayer(pack.followSound, _map.SquadVoice(packIndex, "followSound"));
                BindRandomPlayer(pack.holdFireSound, _map.SquadVoice(packIndex, "holdFireSound"));
                BindRandomPlayer(pack.holdPositionSound, _map.SquadVoice(packIndex, "holdPositionSound"));
                BindRandomPlayer(pack.switchToSound, _map.SquadVoice(packIndex, "switchToSound"));
                BindRandomPlayer(pack.killSound, _map.SquadVoice(packIndex, "killSound"));
                BindRandomPlayer(pack.damagedSound, _map.SquadVoice(packIndex, "damagedSound"));
                BindRandomPlayer(pack.deathSound, _map.SquadVoice(packIndex, "deathSound"));
                BindRandomPlayer(pack.friendlyFireSound, _map.SquadVoice(packIndex, "friendlyFireSound"));
                BindRandomPlayer(pack.objectivesCompleteSound, _map.SquadVoice(packIndex, "objectivesCompleteSound"));
                BindRandomPlayer(pack.noTargetSound, _map.SquadVoice(packIndex, "noTargetSound"));
            }
            catch (Exception e) { _warn?.Invoke("BindVoicePack: " + e.Message); }
        }

        /// <summary>
        /// Damage, death and alert sounds of a controller, chosen by its family: dog, enemy AI or
        /// squad member.
        /// </summary>
        public void BindController(ControllerBase c)
        {
            // Classifies the controller into exactly one family (dog, enemy AI or squad member)
            // for damage and death, then separately binds the alert sound when it is an
            // AIController.
            if (!Alive(c)) return;
            try
            {
                // The dog check runs first and wins: a shepherd is never treated as enemy AI for
                // damage and death.
                bool shepherd = c.TryCast<GermanShepherd>() != null;
                if (!shepherd)
                {
                    // TryCast can come back null; fall back to asking the game object for the component.
                    try { var go = c.gameObject; if (Alive(go) && go.GetComponent<GermanShepherd>() != null) shepherd = true; } catch { }
                }
                // AI is only considered once the shepherd test has failed.
                bool ai = !shepherd && c.TryCast<AIController>() != null;

                // Each field read is guarded separately so one failing getter leaves the other
                // binding intact; a null player is rejected by the Alive check inside
                // BindRandomPlayer.
                RandomSoundPlayer dam = null, death = null;
                try { dam = c.damagedSound; } catch { }
                try { death = c.deathSound; } catch { }

                if (shepherd) { BindRandomPlayer(dam, _map.DogDamaged); BindRandomPlayer(death, _map.DogDeath); }
                else if (ai) { BindRandomPlayer(dam, _map.EnemyDamaged); BindRandomPlayer(death, _map.EnemyDeath); }
                else
                {
                    // A squad member: stable per instance, so one man always reacts the same way.
                    int pack = StableSeed(c) % SoundMap.VoicePackFolders.Length;
                    // The pack comes from the masked instance ID modulo the folder count; with
                    // four folders, an instance ID of -5 masks to 2147483643, and 2147483643 % 4
                    // gives pack 3.
                    BindRandomPlayer(dam, _map.SquadVoice(pack, "damagedSound"));
                    BindRandomPlayer(death, _map.SquadVoice(pack, "deathSound"));
                }

                // Cast again rather than reusing ai, because ai is false for shepherds while a
                // shepherd that is also an AIController still needs its alert, taken from the dog
                // set.
                var aiController = c.TryCast<AIController>();
                if (aiController != null)
                {
                    RandomSoundPlayer alert = null;
                    try { alert = aiController.alertSound; } catch { }
                    BindRandomPlayer(alert, shepherd ? _map.DogAlert : _map.EnemyAlert);
                }
            }
            catch (Exception e) { _warn?.Invoke("BindController: " + e.Message); }
        }

        /// <summary>
        /// NPC line played when it kills the player.
        /// </summary>
        public void BindNpc(NPC npc)
        {
            // A failed field read leaves sp null, which BindRandomPlayer rejects.
            if (!Alive(npc)) return;
            try
            {
                RandomSoundPlayer sp = null;
                try { sp = npc.killedPlayerSound; } catch { }
                BindRandomPlayer(sp, _map.EnemyKilledPlayer);
            }
            catch (Exception e) { _warn?.Invoke("BindNpc: " + e.Message); }
        }

        public void BindDog(GermanShepherd dog)
        {
            if (!Alive(dog)) return;
            try
            {
                RandomSoundPlayer sp = null;
                try { sp = dog.attackSound; } catch { }
                BindRandomPlayer(sp, _map.DogAttack);
            }
            catch (Exception e) { _warn?.Invoke("BindDog: " + e.Message); }
        }

        /// <summary>
        /// Three single-source slots on the player: gun pickup, item pickup and weapon switch.
        /// </summary>
        public void BindPlayer(PlayerController p)
        {
            if (!Alive(p)) return;
            try
            {
                BindSource(p.pickupGunSound, _map.PickupGun);
                BindSource(p.pickupItemSound, _map.PickupItem);
                BindSource(p.switchWeaponSound, _map.WeaponDraw);
            }
            catch (Exception e) { _warn?.Invoke("BindPlayer: " + e.Message); }
        }

        /// <summary>
        /// Binds the four shared bullet-impact sets, then every squad voice pack and every
        /// mission's three voice-over slots; each of the three groups fails independently and is
        /// reported by its own warning.
        /// </summary>
        public void BindGameManager(GameManager gm)
        {
            if (!Alive(gm)) return;
            try
            {
                // Bullet impact sounds, shared by every weapon.
                BindRandomPlayer(gm.bulletHitDirtSound, _map.HitDirt);
                BindRandomPlayer(gm.bulletHitMetalSound, _map.HitMetal);
                BindRandomPlayer(gm.bulletHitGlassSound, _map.HitGlass);
                BindRandomPlayer(gm.bulletHitFleshSound, _map.HitFlesh);

                // Squad member voices: the pack's index in the list picks the original voice set.
                SquadMemberVoicePack[] packs = null;
                // The native list is copied into a managed array first, so any failure while
                // reading it aborts only this group before any pack is bound.
                try
                {
                    var list = gm.squadMemberVoicePacks;
                    if (list != null)
                    {
                        int n = list.Count;
                        // Counts outside 1..4095 are treated as unreadable and skip voice packs
                        // entirely.
                        if (n > 0 && n < 4096)
                        {
                            packs = new SquadMemberVoicePack[n];
                            for (int i = 0; i < n; i++) packs[i] = list[i];
                        }
                    }
                }
                catch (Exception e) { _warn?.Invoke("voice pack list: " + e.Message); }

                if (packs != null)
                {
                    for (int i = 0; i < packs.Length; i++)
                    {
                        var pack = packs[i];
                        // The list position i is the pack index handed to the map, so reordering
                        // the native list changes which voice set each pack receives.
                        if (Alive(pack)) { BindVoicePack(pack, i); }
                    }
                    // The logged count is the length of the list, including entries skipped by the
                    // Alive check.
                    _log?.Invoke("bound " + packs.Length
                                 + " squad voice packs to the original AVoice sets");
                }

                // Mission briefing / debriefing voice-overs, one set per mission entry.

                GameManager.MissionInfo[] missions = null;
                // Same copy-then-bind pattern and count bounds as the voice pack list.
                try
                {
                    Il2CppReferenceArray<GameManager.MissionInfo> arr = gm.missionInfo;
                    if (arr != null)
                    {
                        int n = arr.Length;
                        if (n > 0 && n < 4096)
                        {
                            missions = new GameManager.MissionInfo[n];
                            for (int i = 0; i < n; i++) missions[i] = arr[i];
                        }
                    }
                }
                catch (Exception e) { _warn?.Invoke("mission info array: " + e.Message); }

                if (missions != null)
                {
                    // Counts slots whose request was issued, not clips that have already arrived.
                    int bound = 0;
                    for (int i = 0; i < missions.Length; i++)
                    {
                        var mi = missions[i];
                        if (mi == null) continue;
                        // Both mission and mi are declared inside the loop, so each of the three
                        // setter closures writes to its own entry and asks for its own mission's
                        // files.
                        int mission = i;
                        // The character selects the slot: 'b' for briefing, 's' for the success
                        // debriefing and 'f' for the failure debriefing, matching the fields
                        // written.
                        if (BindMissionVo(c => mi.briefingVO = c, _map.BriefingVO(mission, 'b'))) bound++;
                        if (BindMissionVo(c => mi.debriefingSucceedVO = c, _map.BriefingVO(mission, 's'))) bound++;
                        if (BindMissionVo(c => mi.debriefingFailVO = c, _map.BriefingVO(mission, 'f'))) bound++;
                    }
                    _log?.Invoke("bound " + bound + " mission voice-over lines across " + missions.Length + " missions");
                }
            }
            catch (Exception e) { _warn?.Invoke("BindGameManager: " + e.Message); }
        }

        /// <summary>One briefing/debriefing VO slot, set once its clip has loaded.</summary>
        private bool BindMissionVo(Action<AudioClip> set, BankFile file)
        {
            // Always goes through Request, even when the clip is already decoded, and returns true
            // as soon as the request is made; a null file binds nothing.
            if (file == null) return false;
            _store.AddBinding(file);
            _store.Request(file, clip =>
            {
                if (clip == null) return;
                // Any exception from the native setter is swallowed so one slot cannot affect the
                // others.
                try { set(clip); } catch { }
            });
            return true;
        }

        public void BindSoundManager(SoundManager sm)
        {
            if (!Alive(sm)) return;
            try
            {
                // The log line is written only when BindClipArray accepted the option list,
                // whether or not the array has been committed yet.
                if (BindClipArray(a => sm.battleMusicClips = a, _map.BattleMusic))
                    _log?.Invoke("battle music bound to the original Battle/Action tracks");
            }
            catch (Exception e) { _warn?.Invoke("BindSoundManager: " + e.Message); }
        }

        public void BindMissionManager(MissionManager mm)
        {
            if (!Alive(mm)) return;
            try
            {
                // Falls back to mission 0 if the index cannot be read.
                int mission = 0;
                try { mission = mm.missionIndex; } catch { }

                List<BankFile> music = _map.MissionMusic(mission);
                RandomLoopingSoundPlayer player = null;
                try { player = mm.missionMusicObject; } catch { }
                // The music list is used for both binding and logging below.
                BindLoopingPlayer(player, music);

                if (music.Count > 0)
                {
                    var names = new List<string>(music.Count);
                    for (int i = 0; i < music.Count; i++) names.Add(music[i].Name);
                    // The index is printed one-based, so missionIndex 0 is logged as mission 1.
                    _log?.Invoke("mission " + (mission + 1) + " music: " + string.Join(", ", names)
                                 + " (from the original songs.txt)");
                }
            }
            catch (Exception e) { _warn?.Invoke("BindMissionManager: " + e.Message); }
        }

        public void BindHud(HUD hud)
        {
            if (!Alive(hud)) return;
            try
            {
                RandomLoopingSoundPlayer victory = null, defeat = null;
                try { victory = hud.victoryMusic; } catch { }
                try { defeat = hud.defeatMusic; } catch { }
                // Victory and defeat loops are bound independently; a missing field only skips its
                // own binding.
                BindLoopingPlayer(victory, _map.VictoryCamMusic);
                BindLoopingPlayer(defeat, _map.DeathCamMusic);
            }
            catch (Exception e) { _warn?.Invoke("BindHud: " + e.Message); }
        }

        /// <summary>
        /// Walks up a hierarchy once, returning the root object's name and the whole chain.
        /// </summary>
        private static bool DescribeHierarchy(Component c, out string rootName, out string chain)
        {
            // On any failure both outputs stay null and false is returned.
            rootName = null;
            chain = null;
            try
            {
                Transform t = c.transform;
                if (t == null) return false;

                var parts = new List<string>(6);
                // Caps the walk at 24 levels, so a deeper hierarchy yields a path starting below
                // the true root and a root name that is really the 24th ancestor.
                int guard = 0;
                while (t != null && guard++ < 24)
                {
                    parts.Add(t.name);
                    t = t.parent;
                }
                if (parts.Count == 0) return false;

                // The names were collected leaf first, so the last one is the topmost object
                // reached.
                rootName = parts[parts.Count - 1];
                // Reversed to give a root-first path: a source on Engine under Body under Jeep_01
                // yields root Jeep_01 and chain Jeep_01/Body/Engine.
                parts.Reverse();
                chain = string.Join("/", parts);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A queued pool object; the queue methods set exactly one of Player or Looper, and
        /// DrainDeferred checks Player first.
        /// </summary>
        private struct Deferred
        {
            public RandomSoundPlayer Player;
            public RandomLoopingSoundPlayer Looper;
            /// <summary>
            /// Absolute frame number at or after which the entry may be drained.
            /// </summary>
            public int DueFrame;
        }

        /// <summary>A clip array waiting for its outstanding requests; commits once all have answered.</summary>
        private sealed class PendingSet
        {
            /// <summary>
            /// Receives the compacted array from Commit.
            /// </summary>
            public Action<Il2CppReferenceArray<AudioClip>> Set;
            public AudioClip[] Clips;
            /// <summary>
            /// Outstanding answers; the commit happens when this reaches zero.
            /// </summary>
            public int Remaining;
            /// <summary>
            /// Set just before committing so any later answers for this set are ignored.
            /// </summary>
            public bool Done;
            public RoleBinder Owner;

            /// <summary>
            /// Out-of-range slots are not stored but still count towards Remaining; the unsigned
            /// cast also rejects negative slots in a single comparison.
            /// </summary>
            public void Complete(int slot, AudioClip clip)
            {
                if (Done) return;
                if ((uint)slot < (uint)Clips.Length) Clips[slot] = clip;
                if (--Remaining > 0) return;
                Done = true;
                // Runs on whatever thread or frame delivered the last answer, which is the store's
                // callback context.
                Owner.Commit(Set, Clips);
            }
        }

        /// <summary>
        /// Menu music is a single AudioSource, so it goes through BindSource rather than an array.
        /// </summary>
        public void BindMainMenu(MainMenuScreen menu)
        {
            if (!Alive(menu)) return;
            try
            {
                BindSource(menu.menuMusic, _map.MenuMusic);
            }
            catch (Exception e) { _warn?.Invoke("BindMainMenu: " + e.Message); }
        }

        /// <summary>
        /// The briefing music and the briefing voice-over of the mission about to load.
        /// </summary>
        public void BindBriefingScreen(BriefingScreen b)
        {
            // Binds the briefing music, then the briefing voice-over chosen by the static mission
            // index.
            if (!Alive(b)) return;
            try
            {
                BindSource(b.briefingMusic, _map.BriefingMusic);
                int mission = 0;
                // Mission 0 is used if the static index cannot be read.
                try { mission = BriefingScreen.missionToLoad; } catch { }
                BankFile vo = _map.BriefingVO(mission, 'b');
                // The single voice-over is wrapped in a one-element list so BindSource's variant
                // pick always lands on it.
                if (vo != null) BindSource(b.voSound, new List<BankFile>(1) { vo });
            }
            catch (Exception e) { _warn?.Invoke("BindBriefingScreen: " + e.Message); }
        }

        /// <summary>
        /// Binds both debriefing music sources, then one voice-over chosen by mission index and
        /// outcome.
        /// </summary>
        public void BindDebriefingScreen(DebriefingScreen d)
        {
            if (!Alive(d)) return;
            try
            {
                BindSource(d.victoryMusic, _map.VictoryDebrief);
                BindSource(d.defeatMusic, _map.FailDebrief);

                int mission = 0;
                // Starts as true, so an unreadable status selects the success voice-over ('s').
                bool succeeded = true;
                try { mission = DebriefingScreen.missionIndex; } catch { }
                try { succeeded = DebriefingScreen.missionStatus == MissionManager.MissionStatus.Success; } catch { }

                BankFile vo = _map.BriefingVO(mission, succeeded ? 's' : 'f');
                if (vo != null) BindSource(d.voSound, new List<BankFile>(1) { vo });
            }
            catch (Exception e) { _warn?.Invoke("BindDebriefingScreen: " + e.Message); }
        }

        /// <summary>
        /// The tank's object name selects the fire set in the map; the three loop sources and the
        /// turret start-stop set do not depend on it.
        /// </summary>
        public void BindTank(Tank t)
        {
            if (!Alive(t)) return;
            try
            {
                // Stays empty if the name cannot be read, and TankFire is still called with it.
                string label = "";
                try { label = t.gameObject.name; } catch { }

                BindSource(t.idleLoopSound, _map.TankIdle);
                BindSource(t.moveLoopSound, _map.TankMove);
                BindSource(t.turretLoopSound, _map.TankTurretLoop);

                RandomSoundPlayer fire = null, turret = null;
                try { fire = t.fireSound; } catch { }
                try { turret = t.turretStartStopSound; } catch { }
                BindRandomPlayer(fire, _map.TankFire(label));
                BindRandomPlayer(turret, _map.TankTurretMove);
            }
            catch (Exception e) { _warn?.Invoke("BindTank: " + e.Message); }
        }

        /// <summary>
        /// Claimed before binding so the deferred name pass cannot override footsteps bound by
        /// role.
        /// </summary>
        public void BindFootsteps(FootStepSoundPlayer f)
        {
            if (!Alive(f)) return;
            try
            {
                Claim(f);
                BindClipArray(a => f.clips = a, _map.Footsteps);
            }
            catch (Exception e) { _warn?.Invoke("BindFootsteps: " + e.Message); }
        }

        // ---------- equipment (pickups, rockets, land mines) ----------

        public void BindEquipment(EquipmentBase eq)
        {
            // The first equipment type that matches decides the bindings, and its branch returns,
            // so an object gets sounds from only one family; anything else is tried as a weapon
            // last.
            if (!Alive(eq)) return;
            try
            {
                var mine = eq.TryCast<EquipmentAPMine>();
                if (mine != null)
                {
                    BindSource(mine.useSound, _map.APMinePlace);
                    RandomSoundPlayer explode = null;
                    try { explode = mine.explodeSound; } catch { }
                    BindRandomPlayer(explode, _map.APMineExplode);
                    return;
                }

                var tnt = eq.TryCast<EquipmentDynamite>();
                if (tnt != null)
                {
                    BindSource(tnt.useSound, _map.TntPlace);
                    BindSource(tnt.beepSound, _map.TntBeep);
                    BindSource(tnt.tictocSound, _map.TntTicToc);

                    RandomSoundPlayer explode = null;
                    try { explode = tnt.explodeSound; } catch { }
                    BindRandomPlayer(explode, _map.TntExplode);
                    return;
                }

                var grenade = eq.TryCast<EquipmentGrenade>();
                if (grenade != null)
                {
                    RandomSoundPlayer bounce = null, explode = null;
                    try { bounce = grenade.bounceSound; } catch { }
                    try { explode = grenade.explodeSound; } catch { }
                    BindRandomPlayer(bounce, _map.GrenadeBounce);
                    BindRandomPlayer(explode, _map.GrenadeExplode);
                    return;
                }

                var coin = eq.TryCast<EquipmentCoin>();
                if (coin != null)
                {
                    BindSource(coin.useSound, _map.CoinThrow);
                    RandomSoundPlayer bounce = null;
                    try { bounce = coin.bounceSound; } catch { }
                    BindRandomPlayer(bounce, _map.CoinBounce);
                    return;
                }

                var medkit = eq.TryCast<EquipmentMedkit>();
                if (medkit != null)
                {
                    BindSource(medkit.useSound, _map.FirstAid);
                    return;
                }

                var binoc = eq.TryCast<EquipmentBinoculars>();
                if (binoc != null)
                {
                    BindSource(binoc.useSound, _map.Binoculars);
                    BindSource(binoc.dismissSound, _map.DropItem);
                    return;
                }

                // The final fallback: equipment that is a weapon goes through the weapon bindings.
                var wb = eq.TryCast<WeaponBase>();
                if (wb != null) BindWeapon(wb);
            }
            catch (Exception e) { _warn?.Invoke("BindEquipment: " + e.Message); }
        }

        public void BindRocket(ProjectileRocket r)
        {
            if (!Alive(r)) return;
            try
            {
                // The looping flight sound is one source; the explosion is a random set.
                BindSource(r.flySound, _map.RocketFly);

                RandomSoundPlayer explode = null;
                try { explode = r.explosionSound; } catch { }
                BindRandomPlayer(explode, _map.RocketExplode);
            }
            catch (Exception e) { _warn?.Invoke("BindRocket: " + e.Message); }
        }

        // ---------- attachments (car body hit, grenade throw) ----------

        public void BindAttachmentHandler(AttachmentHandler a)
        {
            // Two unrelated single sources that happen to live on the same component.
            if (!Alive(a)) return;
            try
            {
                BindSource(a.carHitBodySound, _map.CarHitBody);
                BindSource(a.throwGrenadeSound, _map.GrenadeThrow);
            }
            catch (Exception e) { _warn?.Invoke("BindAttachmentHandler: " + e.Message); }
        }

        // ---------- explosions ----------

        public void BindExplodeWhenDamaged(ExplodeWhenDamaged x)
        {
            // One explosion set shared by every damage-triggered exploder.
            if (!Alive(x)) return;
            try
            {
                RandomSoundPlayer sp = null;
                try { sp = x.explodeSound; } catch { }
                BindRandomPlayer(sp, _map.GenericExplode);
            }
            catch (Exception e) { _warn?.Invoke("BindExplodeWhenDamaged: " + e.Message); }
        }

        /// <summary>
        /// Minefield explosions use their own set, separate from the placed AP mine's set.
        /// </summary>
        public void BindMineField(MineField m)
        {
            if (!Alive(m)) return;
            try
            {
                RandomSoundPlayer sp = null;
                try { sp = m.explodeSound; } catch { }
                BindRandomPlayer(sp, _map.MineExplode);
            }
            catch (Exception e) { _warn?.Invoke("BindMineField: " + e.Message); }
        }

        // ---------- deferred bindings for pool objects ----------

        public void QueueLoose(RandomSoundPlayer p, int frame)
        {
            // Dead players and entries beyond the cap are dropped silently; the same player can be
            // queued more than once.
            if (!Alive(p) || _deferred.Count >= MaxDeferred) return;
            _deferred.Add(new Deferred { Player = p, DueFrame = frame + DeferFrames });
        }

        /// <summary>
        /// Same as QueueLoose but for looping players, marked by setting Looper instead of Player.
        /// </summary>
        public void QueueLooseLooping(RandomLoopingSoundPlayer p, int frame)
        {
            if (!Alive(p) || _deferred.Count >= MaxDeferred) return;
            _deferred.Add(new Deferred { Looper = p, DueFrame = frame + DeferFrames });
        }

        /// <summary>Binds whatever has come due; anything that already holds a role is left alone.</summary>
        public void DrainDeferred(int frame, NameResolver resolver)
        {
            // Entries wait until their due frame, then are bound by object name unless something
            // has claimed them in the meantime; a null resolver leaves the whole queue untouched.
            if (_deferred.Count == 0 || resolver == null) return;
            // Walking backwards lets RemoveAt drop the current entry without shifting entries not
            // yet visited.
            for (int i = _deferred.Count - 1; i >= 0; i--)
            {
                var d = _deferred[i];
                // Entries not yet due stay queued for a later frame.
                if (d.DueFrame > frame) continue;
                // Removed before binding, so an entry is attempted once and never retried,
                // whatever the outcome.
                _deferred.RemoveAt(i);

                if (d.Player != null)
                {
                    // A role binding made after queuing wins: claimed or destroyed players count
                    // as skipped.
                    if (IsClaimed(d.Player) || !Alive(d.Player)) { DeferredSkipped++; continue; }
                    // Binding through BindRandomPlayer also claims the player, so a second queued
                    // copy of it is skipped later.
                    if (BindByObjectName(c => BindRandomPlayer(d.Player, c), d.Player.gameObject, resolver)) DeferredResolved++;
                    else DeferredSkipped++;
                }
                else if (d.Looper != null)
                {
                    if (IsClaimed(d.Looper) || !Alive(d.Looper)) { DeferredSkipped++; continue; }
                    if (BindByObjectName(c => BindLoopingPlayer(d.Looper, c), d.Looper.gameObject, resolver)) DeferredResolved++;
                    else DeferredSkipped++;
                }
            }
        }

        /// <summary>
        /// Serve a pooled speaker created after the sweep by resolving its role from the game
        /// object's name and binding every variant of the resolved file.
        /// </summary>
        private bool BindByObjectName(Func<List<BankFile>, bool> bind, GameObject go, NameResolver resolver)
        {
            // Returns false for a dead object, an empty name, an unresolved name or any exception;
            // otherwise it returns what the bind delegate reports.
            try
            {
                if (!Alive(go)) return false;
                string text = null;
                try { text = go.name; } catch { }
                if (string.IsNullOrEmpty(text)) return false;

                // The confidence value is read but not used to reject weak matches.
                float confidence;
                var resolved = resolver.Resolve(text, out confidence);
                if (resolved == null) return false;

                // All variants of the resolved file are passed on, so an array player receives the
                // whole set.
                return bind(resolver.VariantsOf(resolved));
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks every loaded AudioSource and repoints those still holding original audio: first
        /// through clips already remapped, otherwise by resolving the current clip's name.
        /// </summary>
        public void SweepScene(NameResolver resolver)
        {
            // found counts sources still holding a foreign clip; swapped counts only those changed
            // synchronously, so deferred swaps are not reflected in the log.
            int swapped = 0;
            int found = 0;

            // Sources are collected before any is touched, so a failure while enumerating returns
            // before anything has been changed.
            _sweepScratch.Clear();
            try
            {
                // FindObjectsOfTypeAll also returns inactive and unloaded-scene objects, not only
                // active ones.
                var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<AudioSource>());
                if (all == null) return;
                int count = all.Length;
                // Lengths outside 0..200000 abort the sweep as implausible.
                if (count < 0 || count > 200000) return;
                for (int i = 0; i < count; i++)
                {
                    AudioSource src;
                    try { src = all[i].TryCast<AudioSource>(); } catch { src = null; }
                    if (src != null) _sweepScratch.Add(src);
                }
            }
            catch (Exception e) { _warn?.Invoke("SweepScene enumerate: " + e.Message); return; }

            for (int i = 0; i < _sweepScratch.Count; i++)
            {
                AudioSource src = _sweepScratch[i];
                if (!Alive(src)) continue;

                AudioClip current = null;
                try { current = src.clip; } catch { }
                // Sources with no clip, or with one of ours, are not counted in found.
                if (current == null) continue;     // no clip yet
                // Clips produced by this mod are skipped, so repeated sweeps do not rebind sources
                // already switched.
                if (ClipRegistry.IsOurs(current.Pointer)) continue;

                found++;

                // An original that was pinned earlier is reused directly, skipping name resolution
                // and the store.
                AudioClip remapped = Remapper.Resolve(current);
                if (remapped != null)
                {
                    try
                    {
                        bool was = src.isPlaying;
                        src.clip = remapped;
                        // Restarted only if it was playing before, keeping silent sources silent.
                        if (was) src.Play();
                        swapped++;
                    }
                    catch { }
                    // Skips name resolution whether or not the swap succeeded.
                    continue;
                }

                string name = null;
                try { name = current.name; } catch { }
                if (string.IsNullOrEmpty(name)) continue;

                float confidence;
                // Resolution is by the current clip's name, independent of where the source sits
                // in the hierarchy.
                var file = resolver.Resolve(name, out confidence);
                if (file == null) continue;

                // Registered before either path so the store knows this file is in use.
                _store.AddBinding(file);
                var sweepClip = _store.GetImmediate(file);
                if (sweepClip == null)
                {
                    // Not decoded yet; swap and replay the instant it lands.
                    _store.Request(file, c =>
                    {
                        // src and current are loop-locals, so each callback swaps and pins only
                        // its own source.
                        if (c == null || !Alive(src)) return;
                        try
                        {
                            bool was = src.isPlaying;
                            src.clip = c;
                            // Pinning records the mapping so later sweeps route other sources
                            // holding the same original through Remapper.
                            Remapper.Pin(current, c);
                            if (was) src.Play();
                        }
                        catch { }
                    });
                }
                else
                {
                    // Same swap, pin and replay steps as the callback, done now because the clip
                    // is already decoded.
                    try
                    {
                        bool was = src.isPlaying;
                        src.clip = sweepClip;
                        Remapper.Pin(current, sweepClip);
                        if (was) src.Play();
                        swapped++;
                    }
                    catch { }
                }
            }

            // Cleared again so the scratch list does not keep native sources alive between sweeps.
            _sweepScratch.Clear();
            SweepReplacements += swapped;

            // Nothing is logged when every source was empty or already ours.
            if (found > 0)
            {
                _log?.Invoke("scene sweep: " + swapped + " of " + found + " pre-assigned audio sources switched to original audio");
            }
        }

        /// <summary>
        /// Binds every AudioSource that sits in a vehicle hierarchy to the original vehicle
        /// recording for its role, read from the hierarchy path and the clip name.
        /// </summary>
        public void BindVehicleSounds()
        {
            // Counts sources for which BindSource accepted a file, including those still waiting
            // for decoding.
            int bound = 0;
            // Shares the scratch list with SweepScene and follows the same collect-then-process
            // order and length bounds.
            _sweepScratch.Clear();
            try
            {
                var found = Resources.FindObjectsOfTypeAll(Il2CppType.Of<AudioSource>());
                if (found == null) return;
                int n = found.Length;
                if (n < 0 || n > 200000) return;
                for (int i = 0; i < n; i++)
                {
                    AudioSource src;
                    try { src = found[i].TryCast<AudioSource>(); } catch { src = null; }
                    if (src != null) _sweepScratch.Add(src);
                }
            }
            catch (Exception e) { _warn?.Invoke("BindVehicleSounds enumerate: " + e.Message); return; }

            for (int i = 0; i < _sweepScratch.Count; i++)
            {
                AudioSource src = _sweepScratch[i];
                if (!Alive(src)) continue;
                string root, path;
                // Sources whose transform cannot be walked are skipped.
                if (!DescribeHierarchy(src, out root, out path)) continue;
                // Either the root name or the whole path must contain a vehicle hint.
                if (!LooksLikeVehicle(root) && !LooksLikeVehicle(path)) continue;

                string clipName = "";
                try { AudioClip c = src.clip; if (c != null) clipName = c.name; } catch { }

                // Lower-cased here because Contains compares ordinally and all keywords are lower
                // case; the clip name adds hints that the object names may lack.
                string subject = (path + " " + clipName).ToLowerInvariant();
                // The family comes from names only, never the clip, and picks family-specific
                // start, stop, idle and driving sets.
                SoundMap.VehicleFamily family = SoundMap.FamilyOf(root + " " + path);

                // Example: path jeep_01/engine with clip idle_loop misses every earlier keyword
                // and returns the idle set, although "engine" would have matched the driving set
                // further down.
                List<BankFile> files = VehicleRoleFor(subject, family);
                if (files == null || files.Count == 0) continue;
                // No seed is passed, so the first file of the role's list is chosen every time.
                if (BindSource(src, files)) bound++;
            }

            _sweepScratch.Clear();
            if (bound > 0) _log?.Invoke("bound " + bound
                                        + " vehicle audio sources to the original vehicle recordings");
        }

        /// <summary>Which bank role a vehicle component is, from its own hierarchy path.</summary>
        private List<BankFile> VehicleRoleFor(string subject, SoundMap.VehicleFamily family)
        {
            // Horn first.
            if (Contains(subject, "horn")) return _map.VehicleHorn;

            // Impacts before anything else: a crash sound may also mention the engine.
            if (Contains(subject, "crash", "collision", "impact")) return _map.VehicleCrash;

            // The first matching keyword group decides the role, so a subject mentioning both a
            // gear and a skid gets the gear change set.
            if (Contains(subject, "gear", "shift", "transmission", "whine")) return _map.VehicleGearChange;
            if (Contains(subject, "skid", "tire", "tyre", "squeal")) return _map.VehicleSkid;
            if (Contains(subject, "brake", "hiss")) return _map.VehicleBrake;
            if (Contains(subject, "suspension", "bump")) return _map.VehicleSuspension;

            // ordered - "start" is contained by "startup"
            if (Contains(subject, "start", "ignition")) return _map.VehicleStart(family);
            // "off" is a bare substring test, so any word containing it also selects the stop set.
            if (Contains(subject, "stop", "shutdown", "off")) return _map.VehicleStop(family);
            if (Contains(subject, "idle")) return _map.VehicleIdle(family);

            // Driving is the last engine-related fallback, reached only when no start, stop or
            // idle keyword matched.
            if (Contains(subject, "running", "engine", "rpm", "exhaust")
                || Contains(subject, "motor", "drive")) return _map.VehicleDriving(family);

            // No keyword matched: the caller skips the source and leaves its clip unchanged.
            return null;
        }

        /// <summary>
        /// True if any needle occurs as an exact, case-sensitive substring; with no needles it
        /// returns false.
        /// </summary>
        private static bool Contains(string haystack, params string[] needles)
        {
            for (int i = 0; i < needles.Length; i++)
                if (haystack.IndexOf(needles[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Lower-cases its own input, so callers can pass raw object names.
        /// </summary>
        private static bool LooksLikeVehicle(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // Example: "Kubelwagen_Rear" lower-cases to "kubelwagen_rear" and matches the "kubel"
            // hint.
            string t = s.ToLowerInvariant();
            for (int i = 0; i < VehicleRootHints.Length; i++)
            {
                if (t.IndexOf(VehicleRootHints[i], StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Matched as substrings, so the shorter hints such as "car" and "bike" also match longer
        /// names that contain them.
        /// </summary>
        private static readonly string[] VehicleRootHints =
        {
            "jeep", "willys", "kubel", "kubelwagen", "car", "truck", "opel", "blitz", "lorry",
            "bike", "motorcycle", "motorbike", "bmw", "zundapp", "sidecar", "vehicle", "boat", "uboat"
        };
    }
}
