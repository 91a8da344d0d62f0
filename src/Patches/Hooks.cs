/*
 * Intercepts the game's audio calls and the startup methods of its scene objects through Harmony.
 * Apply stores the binder and logger, then installs each target through Patch, which counts
 * successes and records failures instead of throwing. The three AudioSource prefixes ask Remapper
 * for a replacement clip on each play and note the clip that actually sounds in ClipRegistry. The
 * postfixes run after an object's Start or Awake and hand the new instance to the matching
 * RoleBinder method through Safe, which does nothing until Binder is set. The two random sound
 * players are queued with the current frame number instead of being bound at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using OGSoundRemaster.Audio;
using OGSoundRemaster.Binding;
using OGSoundRemaster.Mapping;
using UnityEngine;

namespace OGSoundRemaster.Patches
{
    /// <summary>
    /// Harmony interception. Everything is wrapped so a missing member on a future
    /// game build simply disables that one hook instead of killing the mod.
    /// </summary>
    public static class Hooks
    {
        /// <summary>
        /// Assigned by Apply before any patch is installed. While it is null, every postfix returns
        /// without doing anything because Safe checks it.
        /// </summary>
        internal static RoleBinder Binder;
        internal static NameResolver Resolver;
        /// <summary>
        /// Optional logger. Each use goes through ?.Invoke, so a null value just silences the
        /// warnings.
        /// </summary>
        internal static Action<string> Warn;
        /// <summary>
        /// Read by the runtime report. Patch increments these counters and nothing in this class
        /// resets them.
        /// </summary>
        public static int PatchesApplied;
        public static int PatchesFailed;
        /// <summary>
        /// One entry per failed target, holding the type and method label plus either "(not found)"
        /// or the exception type and message.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();

        private static Harmony _harmony;

        public static void Apply(Harmony harmony, RoleBinder binder, NameResolver resolver,
                                 Action<string> warn)
        {
            // The statics are assigned before the first Patch call, so a hook that fires as soon
            // as it is installed already sees the binder and logger.
            _harmony = harmony;
            Binder = binder;
            Resolver = resolver;
            Warn = warn;

            // Type.EmptyTypes selects the parameterless Play overload only, so the overload that
            // takes a delay is left unpatched.
            Patch(typeof(AudioSource), "Play", Type.EmptyTypes,
                  nameof(AudioSource_Play_Prefix), null);
            // The two PlayOneShot overloads are told apart by their argument arrays, and each gets
            // its own prefix so the volume argument can be carried through.
            Patch(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip) },
                  nameof(AudioSource_PlayOneShot1_Prefix), null);
            Patch(typeof(AudioSource), "PlayOneShot", new[] { typeof(AudioClip), typeof(float) },
                  nameof(AudioSource_PlayOneShot2_Prefix), null);

            Patch(typeof(GameManager), "Awake", Type.EmptyTypes, null,
                  nameof(GameManager_Awake_Postfix));
            Patch(typeof(SoundManager), "Start", Type.EmptyTypes, null,
                  nameof(SoundManager_Start_Postfix));
            Patch(typeof(MissionManager), "Start", Type.EmptyTypes, null,
                  nameof(MissionManager_Start_Postfix));
            Patch(typeof(HUD), "Start", Type.EmptyTypes, null,
                  nameof(HUD_Start_Postfix));
            Patch(typeof(MainMenuScreen), "Awake", Type.EmptyTypes, null,
                  nameof(MainMenuScreen_Awake_Postfix));
            Patch(typeof(BriefingScreen), "Start", Type.EmptyTypes, null,
                  nameof(BriefingScreen_Start_Postfix));
            Patch(typeof(DebriefingScreen), "Start", Type.EmptyTypes, null,
                  nameof(DebriefingScreen_Start_Postfix));
            Patch(typeof(WeaponBase), "Start", Type.EmptyTypes, null,
                  nameof(WeaponBase_Start_Postfix));
            Patch(typeof(WeaponMG42), "Start", Type.EmptyTypes, null,
                  nameof(WeaponMG42_Start_Postfix));
            // The equipment subclasses all reuse one postfix. Its parameter is typed to
            // EquipmentBase, so each subclass instance arrives as the base type.
            Patch(typeof(EquipmentBase), "Awake", Type.EmptyTypes, null,
                  nameof(EquipmentBase_Awake_Postfix));
            Patch(typeof(EquipmentAPMine), "Awake", Type.EmptyTypes, null,
                  nameof(EquipmentBase_Awake_Postfix));
            Patch(typeof(EquipmentDynamite), "Awake", Type.EmptyTypes, null,
                  nameof(EquipmentBase_Awake_Postfix));
            Patch(typeof(EquipmentGrenade), "Awake", Type.EmptyTypes, null,
                  nameof(EquipmentBase_Awake_Postfix));
            Patch(typeof(EquipmentCoin), "Awake", Type.EmptyTypes, null,
                  nameof(EquipmentBase_Awake_Postfix));
            Patch(typeof(EquipmentMedkit), "Awake", Type.EmptyTypes, null,
                  nameof(EquipmentBase_Awake_Postfix));
            Patch(typeof(EquipmentBinoculars), "Awake", Type.EmptyTypes, null,
                  nameof(EquipmentBase_Awake_Postfix));

            Patch(typeof(PlayerController), "Start", Type.EmptyTypes, null,
                  nameof(PlayerController_Start_Postfix));
            // AIController and SquadMember share a postfix whose parameter is ControllerBase.
            Patch(typeof(AIController), "Start", Type.EmptyTypes, null,
                  nameof(Controller_Start_Postfix));
            Patch(typeof(NPC), "Start", Type.EmptyTypes, null,
                  nameof(NPC_Start_Postfix));
            Patch(typeof(SquadMember), "Start", Type.EmptyTypes, null,
                  nameof(Controller_Start_Postfix));
            Patch(typeof(GermanShepherd), "Awake", Type.EmptyTypes, null,
                  nameof(GermanShepherd_Awake_Postfix));
            Patch(typeof(Tank), "Start", Type.EmptyTypes, null,
                  nameof(Tank_Start_Postfix));

            Patch(typeof(FootStepSoundPlayer), "Start", Type.EmptyTypes, null,
                  nameof(FootStep_Start_Postfix));
            Patch(typeof(ProjectileRocket), "Start", Type.EmptyTypes, null,
                  nameof(Rocket_Start_Postfix));
            Patch(typeof(AttachmentHandler), "Start", Type.EmptyTypes, null,
                  nameof(Attachment_Start_Postfix));
            Patch(typeof(ExplodeWhenDamaged), "Awake", Type.EmptyTypes, null,
                  nameof(ExplodeWhenDamaged_Awake_Postfix));
            Patch(typeof(MineField), "Awake", Type.EmptyTypes, null,
                  nameof(MineField_Awake_Postfix));

            // These two go through the binder's queue rather than a direct bind, and the frame
            // number is passed along with each instance.
            Patch(typeof(RandomSoundPlayer), "Awake", Type.EmptyTypes, null,
                  nameof(RandomSoundPlayer_Awake_Postfix));
            Patch(typeof(RandomLoopingSoundPlayer), "Awake", Type.EmptyTypes, null,
                  nameof(RandomLoopingSoundPlayer_Awake_Postfix));
        }

        private static void Patch(Type declaring, string method, Type[] args,
                                  string prefix, string postfix)
        {
            // A label such as "AudioSource.PlayOneShot" identifies the target in the counts and
            // warnings. Both PlayOneShot overloads produce the same label.
            string label = declaring.Name + "." + method;
            try
            {
                // AccessTools.Method matches on the exact argument types. A null result is counted
                // and listed, but unlike an exception it is not sent to Warn.
                MethodInfo original = AccessTools.Method(declaring, method, args);
                if (original == null)
                {
                    PatchesFailed++;
                    FailedPatches.Add(label + " (not found)");
                    return;
                }

                // A null prefix or postfix name becomes a null HarmonyMethod, so Harmony installs
                // only the kind of patch that was asked for.
                HarmonyMethod pre = prefix == null ? null :
                    new HarmonyMethod(AccessTools.Method(typeof(Hooks), prefix));
                HarmonyMethod post = postfix == null ? null :
                    new HarmonyMethod(AccessTools.Method(typeof(Hooks), postfix));

                // Any exception thrown here lands in the catch below, so one broken target never
                // stops the remaining Patch calls in Apply.
                _harmony.Patch(original, prefix: pre, postfix: post);
                PatchesApplied++;
            }
            catch (Exception e)
            {
                PatchesFailed++;
                FailedPatches.Add(label + " (" + e.GetType().Name + ": " + e.Message + ")");
                Warn?.Invoke("could not patch " + label + ": " + e.Message);
            }
        }

        // =========================================================
        //  Interception prefixes
        // =========================================================

        public static void AudioSource_Play_Prefix(AudioSource __instance)
        {
            // As a void prefix this always lets Play continue. It only swaps the source's clip
            // field, so Play starts the replacement. A null source or clip, or any exception,
            // leaves the original clip in place.
            try
            {
                if (__instance == null) return;
                AudioClip clip = __instance.clip;
                if (clip == null) return;

                // Remapper.Resolve yields null when there is no replacement. In both branches the
                // clip that will actually play is the one recorded.
                AudioClip replacement = Remapper.Resolve(clip);
                if (replacement != null)
                {
                    __instance.clip = replacement;
                    ClipRegistry.NotePlayed(replacement);
                }
                else
                {
                    ClipRegistry.NotePlayed(clip);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returning true lets the game's call play its own clip. Returning false skips that call
        /// after the replacement has been played here. A null argument, a missing replacement or an
        /// exception all return true, so the sound is never dropped. The replacement plays at
        /// volume scale 1, matching this one-argument overload.
        /// </summary>
        public static bool AudioSource_PlayOneShot1_Prefix(AudioSource __instance, AudioClip clip)
        {
            try
            {
                if (__instance == null || clip == null) return true;
                AudioClip replacement = Remapper.Resolve(clip);
                if (replacement == null)
                {
                    ClipRegistry.NotePlayed(clip);
                    return true;
                }
                ClipRegistry.NotePlayed(replacement);
                // Plays through the helper directly instead of calling PlayOneShot, so the patched
                // method is not entered a second time.
                AudioSource.PlayOneShotHelper(__instance, replacement, 1f);
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Same flow as the one-argument prefix, but it forwards the caller's volumeScale. For
        /// example, PlayOneShot(clip, 0.5f) with a replacement plays the replacement at 0.5 and
        /// skips the original call.
        /// </summary>
        public static bool AudioSource_PlayOneShot2_Prefix(AudioSource __instance, AudioClip clip,
                                                           float volumeScale)
        {
            try
            {
                if (__instance == null || clip == null) return true;
                AudioClip replacement = Remapper.Resolve(clip);
                if (replacement == null)
                {
                    ClipRegistry.NotePlayed(clip);
                    return true;
                }
                ClipRegistry.NotePlayed(replacement);
                AudioSource.PlayOneShotHelper(__instance, replacement, volumeScale);
                return false;
            }
            catch
            {
                return true;
            }
        }

        // =========================================================
        //  Post-init role binding
        // =========================================================

        public static void GameManager_Awake_Postfix(GameManager __instance)
        {
            // Each postfix here runs after the game's own method has returned, so whatever that
            // method set up on the instance is already in place. Safe keeps any binder exception
            // out of the game's call.
            Safe(() => Binder.BindGameManager(__instance));
        }

        public static void SoundManager_Start_Postfix(SoundManager __instance)
        {
            Safe(() => Binder.BindSoundManager(__instance));
        }

        public static void MissionManager_Start_Postfix(MissionManager __instance)
        {
            Safe(() => Binder.BindMissionManager(__instance));
        }

        public static void HUD_Start_Postfix(HUD __instance)
        {
            Safe(() => Binder.BindHud(__instance));
        }

        public static void MainMenuScreen_Awake_Postfix(MainMenuScreen __instance)
        {
            Safe(() => Binder.BindMainMenu(__instance));
        }

        public static void BriefingScreen_Start_Postfix(BriefingScreen __instance)
        {
            Safe(() => Binder.BindBriefingScreen(__instance));
        }

        public static void DebriefingScreen_Start_Postfix(DebriefingScreen __instance)
        {
            Safe(() => Binder.BindDebriefingScreen(__instance));
        }

        public static void WeaponBase_Start_Postfix(WeaponBase __instance)
        {
            Safe(() => Binder.BindWeapon(__instance));
        }

        public static void WeaponMG42_Start_Postfix(WeaponMG42 __instance)
        {
            Safe(() => Binder.BindMG42(__instance));
        }

        public static void EquipmentBase_Awake_Postfix(EquipmentBase __instance)
        {
            Safe(() => Binder.BindEquipment(__instance));
        }

        /// <summary>
        /// The player gets the player-specific bind and then the general controller bind inside one
        /// Safe call. If BindPlayer throws, BindController is skipped as well.
        /// </summary>
        public static void PlayerController_Start_Postfix(PlayerController __instance)
        {
            Safe(() =>
            {
                Binder.BindPlayer(__instance);
                Binder.BindController(__instance);
            });
        }

        /// <summary>
        /// Shared by AIController and SquadMember, which Harmony passes in as ControllerBase.
        /// </summary>
        public static void Controller_Start_Postfix(ControllerBase __instance)
        {
            Safe(() => Binder.BindController(__instance));
        }

        public static void NPC_Start_Postfix(NPC __instance)
        {
            Safe(() => Binder.BindNpc(__instance));
        }

        public static void GermanShepherd_Awake_Postfix(GermanShepherd __instance)
        {
            Safe(() => Binder.BindDog(__instance));
        }

        public static void Tank_Start_Postfix(Tank __instance)
        {
            Safe(() => Binder.BindTank(__instance));
        }

        public static void FootStep_Start_Postfix(FootStepSoundPlayer __instance)
        {
            Safe(() => Binder.BindFootsteps(__instance));
        }

        public static void Rocket_Start_Postfix(ProjectileRocket __instance)
        {
            Safe(() => Binder.BindRocket(__instance));
        }

        public static void Attachment_Start_Postfix(AttachmentHandler __instance)
        {
            Safe(() => Binder.BindAttachmentHandler(__instance));
        }

        public static void ExplodeWhenDamaged_Awake_Postfix(ExplodeWhenDamaged __instance)
        {
            Safe(() => Binder.BindExplodeWhenDamaged(__instance));
        }

        public static void MineField_Awake_Postfix(MineField __instance)
        {
            Safe(() => Binder.BindMineField(__instance));
        }

        public static void RandomSoundPlayer_Awake_Postfix(RandomSoundPlayer __instance)
        {
            // The frame is read through CurrentFrame, so a failure there yields frame 0 instead of
            // an exception.
            Safe(() => Binder.QueueLoose(__instance, CurrentFrame()));
        }

        public static void RandomLoopingSoundPlayer_Awake_Postfix(RandomLoopingSoundPlayer __instance)
        {
            Safe(() => Binder.QueueLooseLooping(__instance, CurrentFrame()));
        }

        /// <summary>
        /// Returns 0 when Unity's frame counter cannot be read.
        /// </summary>
        private static int CurrentFrame()
        {
            try { return Time.frameCount; } catch { return 0; }
        }

        /// <summary>
        /// Skips the action entirely until Apply has set Binder. It turns any exception into a
        /// single "hook: " warning, so nothing propagates back into the patched game method.
        /// </summary>
        private static void Safe(Action a)
        {
            try
            {
                if (Binder != null) a();
            }
            catch (Exception e)
            {
                Warn?.Invoke("hook: " + e.Message);
            }
        }
    }
}
