/*
 * Reworks one monster's behaviour through Harmony patches. The haunted player is kept waiting less
 * between appearances, and the chase is forced after a set number of sightings. That chase ramps
 * up in speed and teleports her closer. A catch turns into a hide-and-seek game with blackouts,
 * paralysis and scheduled sounds. Every frame the patched Update hands each ghost's own GirlState
 * to OwnerTick (on the owning, haunted client) and to HostCheck (on the server). Named network
 * messages carry the host's settings, target switches and "in her game" flags. The plugin's own
 * Update drives the shared blackout overlay, the sound timeline and the paralysis timer.
 * EnsureHandlers must have run for the current messaging manager before any message can be sent or
 * received.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GhostGirlNowWePlay
{
    /// <summary>
    /// All mod state is static, so one set of fields serves every ghost in the session. Values that
    /// belong to a single ghost are kept in the States table, and the single plugin instance only
    /// supplies the Update loop and the coroutines that load sounds.
    /// </summary>
    [BepInPlugin("GhostGirlNowWePlay", "GhostGirlNowWePlay", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake. Every static helper below logs through it, including the
        /// error paths of PatchMethod and LoadClip.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Local config values. For the entries marked as host settings, a client reads these only
        /// until the host's copy arrives in OnSettings; after that the clamped properties below
        /// return the h-prefixed fields instead.
        /// </summary>
        internal static ConfigEntry<float> WaitMultiplier;
        internal static ConfigEntry<int> SightingsToPlay;
        internal static ConfigEntry<float> OutsideGraceSeconds;
        internal static ConfigEntry<float> ChaseMaxSpeed;
        internal static ConfigEntry<float> ChaseTeleportSeconds;
        internal static ConfigEntry<float> HideSeconds;
        internal static ConfigEntry<float> HideMaxDistance;
        internal static ConfigEntry<float> HintEverySeconds;
        internal static ConfigEntry<int> OneMoreRoundChance;
        internal static ConfigEntry<float> SpotDistance;
        internal static ConfigEntry<int> ChaseSoundMood;
        internal static ConfigEntry<bool> FinaleApparition;
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Message names for the custom messaging manager. EnsureHandlers registers the settings,
        /// haunt and hidden handlers on every peer, and the request, game-state and give-up
        /// handlers only on the server, which is the only receiver of those three.
        /// </summary>
        private const string SettingsRequestMsg = "GhostGirlNowWePlay.SettingsRequest";
        private const string SettingsMsg = "GhostGirlNowWePlay.Settings";
        private const string HauntMsg = "GhostGirlNowWePlay.Haunt";
        private const string GameStateMsg = "GhostGirlNowWePlay.Game";
        private const string GiveUpMsg = "GhostGirlNowWePlay.GiveUp";

        // Her chase starts at vanilla speed and ramps up to MaxSpeed; she catches you within CatchDistance at your height.
        private const float ChaseStartSpeed = 5.25f;
        /// <summary>
        /// The speed ramp starts only after ChaseStartPause. With MaxSpeed 9, at 15 s past the
        /// pause the factor is 0.5 and her agent speed is 5.25 + 0.5 × 3.75 = 7.125; from 30 s on
        /// it stays at 9.
        /// </summary>
        private const float ChaseRampSeconds = 30f;
        /// <summary>
        /// Measured on the horizontal plane only. The vertical gap is checked separately against 2
        /// m, so she cannot catch the player through a floor directly above or below.
        /// </summary>
        private const float CatchDistance = 1.5f;
        /// <summary>
        /// Used only in Caught, for the quiet time: QuietUntil becomes 8 + 10 = 18 s after the
        /// catch. The paralysis itself lasts FirstBlackoutSeconds.
        /// </summary>
        private const float CaughtParalyseSeconds = 8f;

        // When the chase starts she stands still for a moment ("You better run"), then comes for you.
        private const float ChaseStartPause = 4f;
        /// <summary>
        /// Default fade times of the black overlay. Blackout clamps any fade it is given to at
        /// least 0.05 s, so nothing in BlackoutTick divides by zero.
        /// </summary>
        private const float BlackoutFadeIn = 0.25f;
        private const float BlackoutFadeOut = 0.6f;
        // Length of the blackout after she catches you, before the first round starts.
        private const float FirstBlackoutSeconds = 15.2f;
        // She does not appear for this long after a chase or a game.
        private const float QuietSeconds = 10f;

        // Her heart grows louder and faster during the chase.
        private const float HeartbeatRampSeconds = 40f;
        /// <summary>
        /// HeartbeatTick raises the pitch linearly from 1 to this over HeartbeatRampSeconds of
        /// chase time, pause included: at 20 s the pitch is 1.3.
        /// </summary>
        private const float HeartbeatMaxPitch = 1.6f;

        // She hides at least this far away.
        private const float HideMinDistance = 12f;
        /// <summary>
        /// Like CatchDistance, this is a horizontal distance with a separate 2 m height limit, and
        /// it is used both in the hiding state and when she walks up to the player.
        /// </summary>
        private const float FoundDistance = 1.5f;

        // In the last seconds of a round the heart speeds up.
        private const float HeartRampSeconds = 16f;
        // Finding her faster than this always means one more round; slower than HardFindSeconds never does.
        private const float EasyFindSeconds = 15f;
        /// <summary>
        /// Found compares SpottedAfter with both limits. At 10 s there is always another round, at
        /// 30 s there is one if a 0-99 roll is under AgainChance, and at 50 s there never is.
        /// </summary>
        private const float HardFindSeconds = 45f;

        // Time's up: timing of the finale, in seconds after it starts.
        private const float FinaleGhostlyAt = 3f;
        /// <summary>
        /// Finale timeline relative to LoseStart. The screen stays black until 8 s. If the
        /// apparition shows, the screen clears over 2.5 s (8 to 10.5), stays clear until 12 and is
        /// black again at 13. The clock and heart stop at 16, and the voice line plays at 18.
        /// </summary>
        private const float ApparitionStart = 8f;
        private const float ApparitionFadeIn = 2.5f;
        private const float ApparitionGone = 12f;
        private const float ApparitionFadeOut = 1f;
        private const float FinaleTickStop = 16f;
        /// <summary>
        /// StartLose adds the TimesUp clip length (2.7 s if the clip is absent) plus 2 s to this,
        /// so the whole finale lasts 22.7 s in that case before the player is killed.
        /// </summary>
        private const float FinaleTimesUpAt = 18f;

        // You spotted her - she comes to you.
        private const float ComeSpeed = 5.25f;
        /// <summary>
        /// Upper limit on her walk toward a player who spotted her. Spotted paralyses for 11 s, so
        /// the player stays frozen until she arrives or this deadline passes.
        /// </summary>
        private const float ComeMaxSeconds = 10f;

        /// <summary>
        /// The messaging manager the handlers are registered on. A different instance means a new
        /// session, and EnsureHandlers then registers again and resets the session state.
        /// </summary>
        private static CustomMessagingManager registeredFor;
        /// <summary>
        /// Becomes true only in OnSettings, which runs on clients after their request. The host
        /// never requests, so it always reads its own config. Re-registration sets it back to
        /// false.
        /// </summary>
        private static bool hasHost;
        // The host's copy of the settings.
        private static float hWait, hGrace, hMaxSpeed, hTeleport, hHideSeconds, hHideDist, hHint;
        /// <summary>
        /// Filled in OnSettings in the fixed order that OnSettingsRequest writes them, and read
        /// only while hasHost is true.
        /// </summary>
        private static int hSightings, hAgain;
        private static float hSpot;

        // Chase starts and stops we make ourselves, so the ones we block stay blocked.
        private static bool allowStopChasing;
        /// <summary>
        /// Each flag is true only inside the try/finally around the mod's own Invoke of StopChasing
        /// or BeginChasing. The prefixes let such calls through and judge every other call on its
        /// own.
        /// </summary>
        private static bool allowBeginChasing;

        /// <summary>
        /// A pending "game over" message that EndGame defers. Update sends it once unhideAt has
        /// passed. There is a single slot, so a later deferred EndGame replaces an earlier one.
        /// </summary>
        private static DressGirlAI unhideGirl;
        private static float unhideAt = -1f;
        /// <summary>
        /// True while the local player is in her game. It makes GrabPrefix block picking items up,
        /// and it keeps ResetAfterChase from restoring the world sound.
        /// </summary>
        private static bool localPlaying;
        /// <summary>
        /// Mixer snapshot that SnapshotPrefix substitutes into every SetDiageticMixerSnapshot call.
        /// A value of -1 means calls pass through unchanged.
        /// </summary>
        private static int forcedSnapshot = -1;

        /// <summary>
        /// Each setting property takes the host's value once one has arrived and the local config
        /// otherwise, then clamps to the same range as the config description. That range therefore
        /// also bounds whatever a host sends.
        /// </summary>
        private static float Wait
        {
            get
            {
                return Mathf.Clamp(hasHost ? hWait : WaitMultiplier.Value, 0.1f, 1f);
            }
        }
        private static int Sightings
        {
            get
            {
                return Mathf.Clamp(hasHost ? hSightings : SightingsToPlay.Value, 1, 4);
            }
        }
        private static float Grace
        {
            get
            {
                return Mathf.Clamp(hasHost ? hGrace : OutsideGraceSeconds.Value, 5f, 30f);
            }
        }
        private static float MaxSpeed
        {
            get
            {
                // The lower bound is the start speed, so the lerp in ChaseTick can only keep her
                // speed the same or raise it, never slow her down.
                return Mathf.Clamp(hasHost ? hMaxSpeed : ChaseMaxSpeed.Value, ChaseStartSpeed, 15f);
            }
        }
        private static float TeleportEvery
        {
            get
            {
                return Mathf.Clamp(hasHost ? hTeleport : ChaseTeleportSeconds.Value, 2f, 10f);
            }
        }
        private static float RoundSeconds
        {
            get
            {
                return Mathf.Clamp(hasHost ? hHideSeconds : HideSeconds.Value, 20f, 180f);
            }
        }
        private static float HideDistance
        {
            get
            {
                return Mathf.Clamp(hasHost ? hHideDist : HideMaxDistance.Value, 20f, 120f);
            }
        }
        private static float HintEvery
        {
            get
            {
                return Mathf.Clamp(hasHost ? hHint : HintEverySeconds.Value, 3f, 30f);
            }
        }
        private static int AgainChance
        {
            get
            {
                return Mathf.Clamp(hasHost ? hAgain : OneMoreRoundChance.Value, 0, 100);
            }
        }
        private static float SpotDist
        {
            get
            {
                return Mathf.Clamp(hasHost ? hSpot : SpotDistance.Value, 5f, 60f);
            }
        }
        /// <summary>
        /// paralysedUntil is -1 when nobody is held, so this is false until Paralyse sets a future
        /// time.
        /// </summary>
        private static bool Paralysed
        {
            get
            {
                return Time.time < paralysedUntil;
            }
        }

        // ----- per-ghost state -----

        private class GirlState
        {
            /// <summary>
            /// The haunt interval is scaled only once per ghost, on its first owner tick; later
            /// ticks would otherwise keep multiplying an already shortened value.
            /// </summary>
            public bool IntervalApplied;
            public bool WasStaring;
            /// <summary>
            /// The last timesSeenByPlayer value read, so OwnerTick logs a sighting only when the
            /// count goes up. ResetAfterChase, ChoosePlayerPostfix and ApplyHaunt rewrite it.
            /// </summary>
            public int LastSeen;
            public int Appearances;
            /// <summary>
            /// Starts at -1 so the first owner tick always registers a state change. A ghost
            /// already in state 1 at that moment still gets OnChaseStarted.
            /// </summary>
            public int LastState = -1;
            /// <summary>
            /// Time the haunted player was first seen outside by HostCheck; -1 means no outside
            /// timer is running.
            /// </summary>
            public float OutsideSince = -1f;

            // her chase
            public float ChaseTime;
            /// <summary>
            /// Time of the next teleport attempt, as a Time.time value.
            /// </summary>
            public float NextTeleport;
            public bool PauseOver;
            public bool RunSaid;
            /// <summary>
            /// FindHauntPositionPrefix refuses every appearance until this time. Writers mostly
            /// raise it with Mathf.Max, so a longer quiet period is not cut short.
            /// </summary>
            public float QuietUntil;
            /// <summary>
            /// Extra looping source added next to her heartbeat source the first time a chase
            /// starts, then reused for every later chase of this ghost.
            /// </summary>
            public AudioSource HeartBoost;

            // hide and seek
            // 0: haunting - 1: blackout before a round - 2: she is hiding - 3: time's up - 4: you spotted her, she comes to you
            public int Game;
            /// <summary>
            /// Seconds into the round at which she was spotted or touched; Found decides between
            /// another round and giving up from it.
            /// </summary>
            public float SpottedAfter;
            public float ComeDeadline;
            /// <summary>
            /// Next time ComeTick may recompute her path, so pathing runs at most four times a
            /// second.
            /// </summary>
            public float NextPath;
            /// <summary>
            /// Time at which state 1 (blackout) turns into a new round.
            /// </summary>
            public float GameStartAt;
            public float RoundEnd;
            public float NextHint;
            /// <summary>
            /// Highest round quarter already handled, 0 to 3. Only reaching quarter 2 plays a voice
            /// line.
            /// </summary>
            public int QuarterSaid;
            public int Round;
            /// <summary>
            /// Time at which the finale ends and the player is killed.
            /// </summary>
            public float EndAt;
            public float NextBeat;
            /// <summary>
            /// Origin of the finale timeline that LoseTick measures against.
            /// </summary>
            public float LoseStart;
            /// <summary>
            /// Tried marks the one attempt to place her, On that it succeeded, Done that the
            /// fade-out finished, and Checked that the one diagnostic at 10.5 s was logged.
            /// </summary>
            public bool ApparitionTried;
            public bool ApparitionOn;
            public bool ApparitionDone;
            public bool ApparitionChecked;
            /// <summary>
            /// Next time KeepApparitionVisible re-enables her mesh; it re-enables it every 0.5 s.
            /// </summary>
            public float NextMeshRefresh;
            /// <summary>
            /// A child object of her, created on the first giggle and kept for later rounds.
            /// </summary>
            public AudioSource HintSource;
            // host only: the haunted player is in her game
            public bool HostGameRunning;
            /// <summary>
            /// HostCheck runs at most once a second per ghost.
            /// </summary>
            public float NextHostCheck;
            /// <summary>
            /// Keeps the "nobody inside" note to one line until someone goes inside again.
            /// </summary>
            public bool LoggedWaiting;
        }
        /// <summary>
        /// Per-ghost state keyed by the ghost object. A ConditionalWeakTable does not keep a ghost
        /// alive, and GetOrCreateValue builds a fresh GirlState with the defaults above on first
        /// use.
        /// </summary>
        private static readonly ConditionalWeakTable<DressGirlAI, GirlState> States = new ConditionalWeakTable<DressGirlAI, GirlState>();

        // ----- reflection to her internals -----

        private static readonly FieldInfo HauntIntervalField = AccessTools.Field(typeof(DressGirlAI), "hauntInterval");
        /// <summary>
        /// Private fields are found by name. A lookup that fails yields null, and Get and Set then
        /// return the default or do nothing, so the mod degrades instead of throwing.
        /// </summary>
        private static readonly FieldInfo HauntingLocalField = AccessTools.Field(typeof(DressGirlAI), "hauntingLocalPlayer");
        private static readonly FieldInfo HauntingPlayerField = AccessTools.Field(typeof(DressGirlAI), "hauntingPlayer");
        private static readonly FieldInfo StaringField = AccessTools.Field(typeof(DressGirlAI), "staringInHaunt");
        private static readonly FieldInfo SeenThisTimeField = AccessTools.Field(typeof(DressGirlAI), "seenByPlayerThisTime");
        private static readonly FieldInfo TimesSeenField = AccessTools.Field(typeof(DressGirlAI), "timesSeenByPlayer");
        private static readonly FieldInfo TimesStaredField = AccessTools.Field(typeof(DressGirlAI), "timesStared");
        private static readonly FieldInfo DisappearingField = AccessTools.Field(typeof(DressGirlAI), "disappearingFromStare");
        private static readonly FieldInfo VanishingField = AccessTools.Field(typeof(DressGirlAI), "disappearByVanishing");
        private static readonly FieldInfo ChoseDisappearField = AccessTools.Field(typeof(DressGirlAI), "choseDisappearingPosition");
        private static readonly FieldInfo CouldNotStareField = AccessTools.Field(typeof(DressGirlAI), "couldNotStareLastAttempt");
        private static readonly FieldInfo TimerField = AccessTools.Field(typeof(DressGirlAI), "timer");
        private static readonly FieldInfo ChaseTimerField = AccessTools.Field(typeof(DressGirlAI), "chaseTimer");
        private static readonly FieldInfo MeshEnabledField = AccessTools.Field(typeof(DressGirlAI), "enemyMeshEnabled");
        private static readonly FieldInfo SfxLerpField = AccessTools.Field(typeof(DressGirlAI), "SFXVolumeLerpTo");
        private static readonly FieldInfo HeartbeatField = AccessTools.Field(typeof(DressGirlAI), "heartbeatMusic");
        private static readonly FieldInfo AppearSfxField = AccessTools.Field(typeof(DressGirlAI), "appearStaringSFX");

        /// <summary>
        /// These two come from the EnemyAI base class, not from DressGirlAI.
        /// </summary>
        private static readonly FieldInfo MoveTowardsField = AccessTools.Field(typeof(EnemyAI), "moveTowardsDestination");
        private static readonly FieldInfo MovingToPlayerField = AccessTools.Field(typeof(EnemyAI), "movingTowardsTargetPlayer");

        private static readonly FieldInfo BreathingField = AccessTools.Field(typeof(DressGirlAI), "breathingSFX");
        private static readonly FieldInfo DisappearCoroutineField = AccessTools.Field(typeof(DressGirlAI), "disappearOnDelayCoroutine");
        /// <summary>
        /// Filled asynchronously by the LoadClip coroutines started in Awake. Clip returns null for
        /// a sound that is not loaded yet or failed to load, and the sound helpers then play
        /// nothing.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static AudioClip Clip(string name) { AudioClip c; return Clips.TryGetValue(name, out c) ? c : null; }

        /// <summary>
        /// Private methods invoked by the mod itself, always with the matching allow flag set.
        /// </summary>
        private static readonly MethodInfo BeginChasingMethod = AccessTools.Method(typeof(DressGirlAI), "BeginChasing");
        private static readonly MethodInfo StopChasingMethod = AccessTools.Method(typeof(DressGirlAI), "StopChasing");

        // ----- setup -----

        private void Awake()
        {
            // Harmony patches, config binding and sound loading all happen once here; the static
            // ticks need Log and the config entries to be set first.
            Log = Logger;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            // Each entry's AcceptableValueRange matches the clamp in its property. The host
            // settings are sent to clients in OnSettingsRequest, in a fixed order.
            WaitMultiplier = Config.Bind("Build-up", "WaitMultiplier", 0.5f,
                new ConfigDescription("The waiting time between the Ghost Girl's appearances is multiplied by this (vanilla is 20 s). 1 = vanilla, 0.5 = half. (Host setting)", new AcceptableValueRange<float>(0.1f, 1f)));
            SightingsToPlay = Config.Bind("Build-up", "SightingsToPlay", 3,
                new ConfigDescription("She starts chasing the Nth time you notice her (always, no dice roll). Vanilla is the 3rd or 4th time, with an 85% chance. (Host setting)", new AcceptableValueRange<int>(1, 4)));
            OutsideGraceSeconds = Config.Bind("Interior only", "OutsideGraceSeconds", 10f,
                new ConfigDescription("If the haunted player stays outside the facility this long, she switches to a living player inside. She never appears in the ship. (Host setting)", new AcceptableValueRange<float>(5f, 30f)));
            ChaseMaxSpeed = Config.Bind("Chase", "ChaseMaxSpeed", 9f,
                new ConfigDescription("Her chase starts at vanilla speed (5.25) and reaches this speed after 30 seconds. (Host setting)", new AcceptableValueRange<float>(ChaseStartSpeed, 15f)));
            ChaseTeleportSeconds = Config.Bind("Chase", "ChaseTeleportSeconds", 4f,
                new ConfigDescription("During the chase, every this many seconds she teleports closer to you if you are not looking at her. (Host setting)", new AcceptableValueRange<float>(2f, 10f)));
            HideSeconds = Config.Bind("Hide and seek", "HideSeconds", 66.6f,
                new ConfigDescription("Seconds you have to find her. (Host setting)", new AcceptableValueRange<float>(20f, 180f)));
            HideMaxDistance = Config.Bind("Hide and seek", "HideMaxDistance", 66.6f,
                new ConfigDescription("She hides at most this many meters (straight line) from where you were caught. (Host setting)", new AcceptableValueRange<float>(20f, 120f)));
            HintEverySeconds = Config.Bind("Hide and seek", "HintEverySeconds", 6f,
                new ConfigDescription("She giggles from her hiding spot every this many seconds. (Host setting)", new AcceptableValueRange<float>(3f, 30f)));
            OneMoreRoundChance = Config.Bind("Hide and seek", "OneMoreRoundChance", 50,
                new ConfigDescription("Found her after 15-45 s: chance (%) that she wants one more round. Otherwise she sulks and haunts someone else. Under 15 s is always another round, over 45 s never. (Host setting)", new AcceptableValueRange<int>(0, 100)));
            ChaseSoundMood = Config.Bind("Chase", "ChaseSoundMood", 1,
                new ConfigDescription("How the world sounds during her chase. 0 = normal, 1 = Ghost Girl muffled, 2 = ears ringing (stun grenade), 3 = game over. (Your own setting)", new AcceptableValueRange<int>(0, 3)));
            SpotDistance = Config.Bind("Hide and seek", "SpotDistance", 45f,
                new ConfigDescription("Seeing her within this many meters counts as finding her: you freeze and she comes to you. (Host setting)", new AcceptableValueRange<float>(5f, 60f)));
            FinaleApparition = Config.Bind("Hide and seek", "FinaleApparition", true,
                "If true, when time runs out she slowly appears somewhere around you in the darkness before the end. (Your own setting)");
            DebugLog = Config.Bind("Debug", "DebugLog", false,
                "If true, writes a short line to the BepInEx log for each Ghost Girl event. Useful for testing. (Your own setting)");

            // The postfix on DressGirlAI.Update drives the whole mod. Prefixes that return false
            // skip the original method, and postfixes adjust results or state after it.
            var harmony = new Harmony("GhostGirlNowWePlay");
            PatchMethod(harmony, typeof(DressGirlAI), "Update", null, "UpdatePostfix");
            PatchMethod(harmony, typeof(DressGirlAI), "ChoosePlayerToHaunt", null, "ChoosePlayerPostfix");
            PatchMethod(harmony, typeof(DressGirlAI), "TryFindingHauntPosition", "FindHauntPositionPrefix", null);
            PatchMethod(harmony, typeof(DressGirlAI), "StopChasing", "StopChasingPrefix", null);
            PatchMethod(harmony, typeof(DressGirlAI), "BeginChasing", "BeginChasingPrefix", null);
            PatchMethod(harmony, typeof(DressGirlAI), "DisappearDuringHaunt", null, "DisappearPostfix");
            PatchMethod(harmony, typeof(PlayerControllerB), "BeginGrabObject", "GrabPrefix", null);
            PatchMethod(harmony, typeof(SoundManager), "SetDiageticMixerSnapshot", "SnapshotPrefix", null);
            PatchMethod(harmony, typeof(EnemyAI), "PlayerIsTargetable", "TargetablePrefix", null);
            PatchMethod(harmony, typeof(EnemyAI), "CheckLineOfSightForPlayer", null, "SeePlayerPostfix");
            PatchMethod(harmony, typeof(EnemyAI), "CheckLineOfSightForClosestPlayer", null, "SeePlayerPostfix");
            PatchMethod(harmony, typeof(Turret), "CheckForPlayersInLineOfSight", null, "SeePlayerPostfix");
            PatchMethod(harmony, typeof(DressGirlAI), "OnCollideWithPlayer", "CollidePrefix", null);
            PatchMethod(harmony, typeof(PlayerControllerB), "ConnectClientToPlayerObject", null, "ConnectPostfix");
            // While she holds you, these input actions are blocked outright.
            foreach (var inputMethod in new[] { "ActivateItem_performed", "ItemSecondaryUse_performed", "ItemTertiaryUse_performed", "ScrollMouse_performed", "UseUtilitySlot_performed", "InspectItem_performed", "QEItemInteract_performed", "Interact_performed", "Discard_performed", "Jump_performed", "Crouch_performed", "Emote1_performed", "Emote2_performed" })
                PatchMethod(harmony, typeof(PlayerControllerB), inputMethod, "InputPrefix", null, quiet: true);
            // Only these four lookups raise this error. Other missing fields fall back through Get
            // and Set, and missing methods are reported by PatchMethod.
            if (BeginChasingMethod == null || StopChasingMethod == null || StaringField == null || TimesSeenField == null)
                Log.LogError("Could not find parts of the Ghost Girl's code - parts of this mod will not work.");

            // One coroutine per embedded sound. The clip's key is the file name without extension;
            // two clips are also kept in the heartbeat fields used by HeartBuildUp and HeartFast.
            foreach (var clipFile in EmbeddedSounds.Base64.Keys)
            {
                var key = Path.GetFileNameWithoutExtension(clipFile);
                StartCoroutine(LoadClip(clipFile, c => { Clips[key] = c; if (key == "HeartRamp") heartRampClip = c; if (key == "HeartLoop") heartLoopClip = c; }));
            }
            Log.LogInfo("GhostGirlNowWePlay loaded.");
        }

        /// <summary>
        /// Prefix and postfix names resolve to static methods on Plugin. A missing target method or
        /// an exception from Harmony is logged and that single patch is skipped, so the remaining
        /// patches still apply.
        /// </summary>
        private static void PatchMethod(Harmony harmony, Type type, string methodName, string prefix, string postfix, bool quiet = false)
        {
            var original = AccessTools.Method(type, methodName);
            if (original == null)
            {
                Log.LogError("Could not find " + type.Name + "." + methodName + " - this part of the mod will not work.");
                return;
            }
            try
            {
                harmony.Patch(original,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
                if (!quiet)
                    Log.LogInfo("Patched " + type.Name + "." + methodName);
            }
            catch (Exception e)
            {
                Log.LogError("Patching " + type.Name + "." + methodName + " failed - this part of the mod will not work: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the decoded base64 bytes to a file in the temporary cache folder, then loads it
        /// as an Ogg Vorbis clip through UnityWebRequest. The done callback runs only on success;
        /// any failure logs a warning and ends the coroutine.
        /// </summary>
        private IEnumerator LoadClip(string name, Action<AudioClip> done)
        {
            string dir = Path.Combine(Application.temporaryCachePath, "GhostGirlNowWePlay");
            string path = Path.Combine(dir, name);
            try
            {
                Directory.CreateDirectory(dir);
                // The file is rewritten on every start, so a stale copy from an earlier run is
                // replaced.
                File.WriteAllBytes(path, Convert.FromBase64String(EmbeddedSounds.Base64[name]));
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not prepare sound " + name + ": " + e.Message);
                yield break;
            }
            // UnityWebRequest needs a URL, so the local path is turned into a file URI first.
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning("Could not load sound " + name + ": " + request.error);
                    yield break;
                }
                // Renamed to the key without extension, so the clip name matches the Clips
                // dictionary key.
                var clip = DownloadHandlerAudioClip.GetContent(request);
                clip.name = Path.GetFileNameWithoutExtension(name);
                done(clip);
                if (DebugLog.Value)
                    Log.LogInfo("Sound loaded: " + name + " (" + clip.length.ToString("0.00") + " s).");
            }
        }

        private static void Note(string text)
        {
            if (DebugLog.Value)
                Log.LogInfo("[Ghost Girl] " + text);
        }

        /// <summary>
        /// Returns default(T) when the field is null or reading or casting fails. For example,
        /// Get&lt;bool&gt; on a missing field gives false, so conditions that need it to be true
        /// never pass.
        /// </summary>
        private static T Get<T>(FieldInfo field, object obj)
        {
            try
            {
                return (field != null) ? (T)field.GetValue(obj) : default(T);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Writes are skipped silently when the field is missing or the value does not fit it.
        /// </summary>
        private static void Set(FieldInfo field, object obj, object value)
        {
            try
            {
                if (field != null)
                    field.SetValue(obj, value);
            }
            catch { }
        }

        private static PlayerControllerB LocalPlayer
        {
            get
            {
                return (GameNetworkManager.Instance != null) ? GameNetworkManager.Instance.localPlayerController : null;
            }
        }

        // ----- per-ghost tick -----

        internal static void UpdatePostfix(DressGirlAI __instance)
        {
            // Runs after every vanilla Update of every ghost, on every peer.
            if (__instance == null)
                return;
            // Called before the dead check so that handlers get registered as soon as any ghost
            // updates; it returns at once when the manager is unchanged.
            EnsureHandlers();
            if (__instance.isEnemyDead)
                return;
            try
            {
                // The server and the owner share this state object whenever the host is the
                // haunted player.
                var s = States.GetOrCreateValue(__instance);
                var netMgr = NetworkManager.Singleton;
                // The server checks every ghost, whoever owns it, so it can move a ghost away from
                // a player who stays outside.
                if (netMgr != null && netMgr.IsServer)
                    HostCheck(__instance, s);
                // Only the client that owns her and whose local player is haunted runs the game.
                // HostSwitch moves ownership to the new target's client, so this is normally that
                // one client.
                if (!__instance.IsOwner || !Get<bool>(HauntingLocalField, __instance))
                    return;
                OwnerTick(__instance, s);
            }
            catch (Exception e)
            {
                // An exception costs only this frame's tick and is retried on the next one.
                Log.LogWarning("Ghost Girl check failed: " + e.Message);
            }
        }

        private static void OwnerTick(DressGirlAI girl, GirlState s)
        {
            // Example: with a vanilla interval of 20 s and Wait 0.5, the interval becomes 10 s.
            // With Wait 0.1 it would be 2 s, but the floor of 5 s applies.
            if (!s.IntervalApplied && HauntIntervalField != null)
            {
                s.IntervalApplied = true;
                float vanilla = Get<float>(HauntIntervalField, girl);
                float wait = Mathf.Max(5f, vanilla * Wait);
                Set(HauntIntervalField, girl, wait);
                Note("Waiting time between appearances: vanilla " + vanilla.ToString("0.#") + " s, now " + wait.ToString("0.#") + " s.");
            }
            // While a game runs, the haunting and chase logic below is skipped completely.
            if (s.Game != 0)
            {
                GameTick(girl, s);
                return;
            }

            int seen = Get<int>(TimesSeenField, girl);
            if (seen > s.LastSeen)
                Note("You noticed her (" + seen + " of " + Sightings + ").");
            s.LastSeen = seen;

            // The code treats behaviour state 1 as the chase. Entering it starts the mod's chase
            // setup, and leaving it by any route other than EndChase or Caught resets the chase
            // here.
            int state = girl.currentBehaviourStateIndex;
            if (state != s.LastState)
            {
                if (state == 1)
                {
                    OnChaseStarted(girl, s);
                }
                else if (s.LastState == 1)
                {
                    ResetAfterChase(girl, s, 1f);
                    Note("Chase over, back to haunting.");
                }
                s.LastState = state;
            }
            if (state == 1)
            {
                ChaseTick(girl, s);
                return;
            }

            // Counts appearances only on the rising edge of staringInHaunt, so one long stare
            // counts once.
            bool staring = Get<bool>(StaringField, girl);
            if (staring && !s.WasStaring)
            {
                s.Appearances++;
                Note("She appeared (appearance " + s.Appearances + ").");
            }
            s.WasStaring = staring;

            // Forces the chase once she is staring, has been seen enough times, was seen during
            // this appearance and is not already vanishing. The try/finally clears
            // allowBeginChasing even if the invoke throws, so BeginChasingPrefix goes back to
            // judging vanilla calls.
            if (staring && seen >= Sightings && Get<bool>(SeenThisTimeField, girl) && !Get<bool>(DisappearingField, girl) && BeginChasingMethod != null)
            {
                Note("Seen enough - she starts now.");
                allowBeginChasing = true;
                try
                {
                    BeginChasingMethod.Invoke(girl, null);
                }
                finally
                {
                    allowBeginChasing = false;
                }
            }
        }

        // ----- the chase -----

        private static void OnChaseStarted(DressGirlAI girl, GirlState s)
        {
            // Resets the chase clock and flags; the first teleport is due after the pause plus one
            // interval, for example 4 + 4 = 8 s.
            s.ChaseTime = 0f;
            s.PauseOver = false;
            s.RunSaid = false;
            s.NextTeleport = Time.time + ChaseStartPause + TeleportEvery;
            Note("She started chasing (standing still for " + ChaseStartPause + " s first).");
            StartHeartBoost(girl, s);
            // Set before the mixer call, so SnapshotPrefix lets the chosen mood through and keeps
            // forcing it on later calls. Mood 0 leaves forcing off, and the call then sets
            // snapshot 0.
            forcedSnapshot = ChaseSoundMood.Value > 0 ? ChaseSoundMood.Value : -1;
            try
            {
                if (SoundManager.Instance != null)
                    SoundManager.Instance.SetDiageticMixerSnapshot(ChaseSoundMood.Value, 1f);
            }
            catch { }
        }

        /// <summary>
        /// Runs each owner frame while the behaviour state is 1. It keeps the vanilla timers
        /// pinned, and it holds her still for the first 4 s, playing one voice line at 2 s. After
        /// that it ramps her speed and checks for a catch, then tries a teleport on schedule.
        /// </summary>
        private static void ChaseTick(DressGirlAI girl, GirlState s)
        {
            var me = Get<PlayerControllerB>(HauntingPlayerField, girl);
            // A dead player, a missing target or a player outside the facility ends the chase
            // through EndChase, which passes StopChasingPrefix on purpose.
            if (me == null || me.isPlayerDead || !me.isInsideFactory)
            {
                EndChase(girl, s, "You left the facility - the chase is over.");
                return;
            }
            s.ChaseTime += Time.deltaTime;
            // Rewritten after every vanilla Update, so those counters never advance during the
            // mod's chase. StopChasingPrefix pins the chase timer to the same 20.
            Set(ChaseTimerField, girl, 20f);
            Set(TimerField, girl, 0f);
            HeartbeatTick(girl, s);

            // During the pause her speed is forced to 0 every frame and the walk animation is off.
            if (s.ChaseTime < ChaseStartPause)
            {
                if (!s.RunSaid && s.ChaseTime >= 2f)
                {
                    s.RunSaid = true;
                    PlayNearHead(girl, Clip("YouBetterRun"), Behind, 1f);
                }
                if (girl.agent != null)
                    girl.agent.speed = 0f;
                if (girl.creatureAnimator != null)
                    girl.creatureAnimator.SetBool("Walk", false);
                return;
            }
            if (!s.PauseOver)
            {
                s.PauseOver = true;
                if (girl.creatureAnimator != null)
                    girl.creatureAnimator.SetBool("Walk", true);
                Note("Pause over - here she comes.");
            }
            // Speed is recomputed every frame from ChaseTime, so a changed MaxSpeed takes effect
            // immediately.
            if (girl.agent != null)
                girl.agent.speed = Mathf.Lerp(ChaseStartSpeed, MaxSpeed, Mathf.Clamp01((s.ChaseTime - ChaseStartPause) / ChaseRampSeconds));

            Vector3 herPos = girl.transform.position;
            Vector3 myPos = me.transform.position;
            Vector3 flat = herPos - myPos;
            flat.y = 0f;
            if (flat.magnitude < CatchDistance && Mathf.Abs(herPos.y - myPos.y) < 2f)
            {
                Caught(girl, s);
                return;
            }
            // The next attempt is scheduled before trying, so a failed attempt still waits a full
            // interval.
            if (Time.time >= s.NextTeleport)
            {
                s.NextTeleport = Time.time + TeleportEvery;
                TryTeleportCloser(girl, me);
            }
        }

        /// <summary>
        /// Only teleports while the player cannot see her. The new spot is an AI node 6 m to
        /// min(distance − 3, 25) m from the player that the player cannot see either. Example: at
        /// 20 m the limit is 17 m; at 8 m it would be 5 m, which is under 6, so she stays put.
        /// </summary>
        private static void TryTeleportCloser(DressGirlAI girl, PlayerControllerB me)
        {
            if (girl.allAINodes == null || girl.agent == null)
                return;
            if (me.HasLineOfSightToPosition(girl.transform.position + Vector3.up * 0.4f, 70f, 100, 10f, -1))
                return;
            Vector3 myPos = me.transform.position;
            float distance = Vector3.Distance(girl.transform.position, myPos);
            float maxDist = Mathf.Min(distance - 3f, 25f);
            if (maxDist < 6f)
                return;
            // All qualifying nodes are collected and one is picked at random, so repeated
            // teleports do not always land on the same node.
            var spots = new List<Vector3>();
            foreach (var node in girl.allAINodes)
            {
                if (node == null)
                    continue;
                Vector3 p = node.transform.position;
                float d = Vector3.Distance(p, myPos);
                if (d < 6f || d > maxDist)
                    continue;
                if (me.HasLineOfSightToPosition(p + Vector3.up * 0.4f, 80f, 100, 8f, -1))
                    continue;
                spots.Add(p);
            }
            if (spots.Count == 0)
                return;
            Vector3 spot = spots[UnityEngine.Random.Range(0, spots.Count)];
            // The node is snapped onto the navmesh within 5 m before Warp, which moves the agent
            // without walking it there.
            spot = RoundManager.Instance.GetNavMeshPosition(spot, default(NavMeshHit), 5f, -1);
            girl.agent.Warp(spot);
            Note("Teleported closer (" + distance.ToString("0") + " m -> " + Vector3.Distance(spot, myPos).ToString("0") + " m).");
        }

        /// <summary>
        /// Turns the chase into the game. Items are dropped first. localPlaying is set before the
        /// resets so they keep the chase's world sound, and the chase is stopped with the allow
        /// flag. Then come paralysis and blackout for 15.2 s, the opening scene, state 1, and a
        /// message telling the host she is playing with this player.
        /// </summary>
        private static void Caught(DressGirlAI girl, GirlState s)
        {
            Note("Caught you! Now we play.");
            var me = Get<PlayerControllerB>(HauntingPlayerField, girl);
            if (me != null)
            {
                try
                {
                    me.DropAllHeldItemsAndSyncNonexact();
                }
                catch (Exception e)
                {
                    Log.LogWarning("Dropping items failed: " + e.Message);
                }
            }
            // Must be true before ResetAfterChase and EndChase, or both would switch the world
            // sound back to normal; the forced mood stays on until EndGame.
            localPlaying = true;
            ResetAfterChase(girl, s, 0.05f);
            EndChase(girl, s, null);
            // Overrides the 10 s quiet time the resets just set, giving 18 s without new
            // appearances.
            s.QuietUntil = Time.time + CaughtParalyseSeconds + QuietSeconds;
            Paralyse(FirstBlackoutSeconds);
            // Black for 14.2 s after a 0.25 s fade-in, then a 1 s fade-out ending exactly when the
            // paralysis ends.
            Blackout(FirstBlackoutSeconds - 1f, BlackoutFadeIn, 1f);
            FirstBlackoutScene(girl);
            // Set to 0 so that when the game ends and state 1 shows up again, OwnerTick sees it as
            // a new chase.
            s.LastState = 0;
            s.Round = 0;
            s.Game = 1;
            // 0.5 s before the paralysis ends, so the round has her hidden before the player can
            // move.
            s.GameStartAt = Time.time + FirstBlackoutSeconds - 0.5f;
            // On the host this is handled directly; a client sends a message. Either way the host
            // marks the player hidden from other monsters.
            SendGameState(girl, true);
        }

        /// <summary>
        /// A null reason means no log line, which Caught uses because it logs its own.
        /// </summary>
        private static void EndChase(DressGirlAI girl, GirlState s, string reason)
        {
            if (reason != null)
                Note(reason);
            // Lets the mod's own StopChasing pass StopChasingPrefix, which would otherwise block
            // it while the player is inside.
            allowStopChasing = true;
            try
            {
                StopChasingMethod?.Invoke(girl, null);
            }
            finally
            {
                allowStopChasing = false;
            }
            ResetAfterChase(girl, s, 1f);
        }

        /// <summary>
        /// Zeroes the vanilla sighting counters, so the next chase again needs the full number of
        /// sightings. It also extends the quiet time to at least 10 s from now and stops both
        /// heartbeat sources.
        /// </summary>
        private static void ResetAfterChase(DressGirlAI girl, GirlState s, float soundTransition)
        {
            Set(TimesSeenField, girl, 0);
            Set(TimesStaredField, girl, 0);
            s.LastSeen = 0;
            s.ChaseTime = 0f;
            s.PauseOver = false;
            s.QuietUntil = Mathf.Max(s.QuietUntil, Time.time + QuietSeconds);
            StopHeartbeat(girl, s);
            // Skipped during a game, so the chase mood carries on through the hide-and-seek.
            if (!localPlaying)
                SetWorldSoundNormal(soundTransition);
        }

        // vanilla heartbeat: a booster copy plays in unison
        private static void StartHeartBoost(DressGirlAI girl, GirlState s)
        {
            // Returns without a booster when her heartbeat source or its clip cannot be read.
            var heart = Get<AudioSource>(HeartbeatField, girl);
            if (heart == null || heart.clip == null)
                return;
            if (!heart.isPlaying)
                heart.Play();
            // Created once per ghost on the same object, with the same spatial blend and mixer
            // group, so both sources are heard from the same place.
            if (s.HeartBoost == null)
            {
                s.HeartBoost = heart.gameObject.AddComponent<AudioSource>();
                s.HeartBoost.playOnAwake = false;
                s.HeartBoost.loop = true;
                s.HeartBoost.spatialBlend = heart.spatialBlend;
                s.HeartBoost.outputAudioMixerGroup = heart.outputAudioMixerGroup;
            }
            s.HeartBoost.clip = heart.clip;
            s.HeartBoost.volume = 0f;
            s.HeartBoost.pitch = 1f;
            s.HeartBoost.Play();
            // Play is called first and the playback position is copied afterwards, so the copy
            // sits at the same point in the clip as the vanilla source and the beats line up.
            s.HeartBoost.time = heart.time;
        }

        private static void HeartbeatTick(DressGirlAI girl, GirlState s)
        {
            // Example at 20 s of chase time: t = 0.5, pitch 1.3 on both sources, booster volume
            // 0.65. The vanilla source eases toward full volume at three times the frame time per
            // frame.
            float t = Mathf.Clamp01(s.ChaseTime / HeartbeatRampSeconds);
            float pitch = Mathf.Lerp(1f, HeartbeatMaxPitch, t);
            var heart = Get<AudioSource>(HeartbeatField, girl);
            if (heart != null)
            {
                heart.volume = Mathf.Lerp(heart.volume, 1f, 3f * Time.deltaTime);
                heart.pitch = pitch;
            }
            if (s.HeartBoost != null)
            {
                s.HeartBoost.volume = Mathf.Lerp(0.3f, 1f, t);
                s.HeartBoost.pitch = pitch;
            }
        }

        private static void StopHeartbeat(DressGirlAI girl, GirlState s)
        {
            // Only the vanilla source is silenced and its pitch reset; the booster is stopped
            // outright.
            var heart = Get<AudioSource>(HeartbeatField, girl);
            if (heart != null)
            {
                heart.volume = 0f;
                heart.pitch = 1f;
            }
            if (s.HeartBoost != null)
                s.HeartBoost.Stop();
        }

        // ----- hide and seek -----

        private static int lastHint = -1;

        /// <summary>
        /// Runs each owner frame while Game is not 0 and dispatches on the state. A dead or missing
        /// player ends the game at once. Leaving the facility in states 1, 2 or 4 starts the
        /// finale. State 2 then checks touch, sight, time-out, heart, half time and giggles in that
        /// order.
        /// </summary>
        private static void GameTick(DressGirlAI girl, GirlState s)
        {
            var me = Get<PlayerControllerB>(HauntingPlayerField, girl);
            if (me == null || me.isPlayerDead)
            {
                EndGame(girl, s, 0f);
                return;
            }
            float now = Time.time;
            // State 3 is left out, so leaving the facility during the finale does not start it
            // again.
            if (s.Game != 3 && !me.isInsideFactory)
            {
                Note("You left the facility during her game - you lose.");
                if (girl.agent != null)
                    girl.agent.speed = 0f;
                Set(MoveTowardsField, girl, false);
                StartLose(girl, s, me);
                return;
            }
            if (s.Game == 1)
            {
                if (now >= s.GameStartAt)
                    StartRound(girl, s, me);
                return;
            }
            if (s.Game == 3)
            {
                LoseTick(girl, s, me);
                return;
            }
            if (s.Game == 4)
            {
                ComeTick(girl, s, me);
                return;
            }

            // Held at 0 every frame while she hides.
            if (girl.agent != null)
                girl.agent.speed = 0f;
            Vector3 herPos = girl.transform.position;
            Vector3 myPos = me.transform.position;
            Vector3 flat = herPos - myPos;
            flat.y = 0f;
            if (flat.magnitude < FoundDistance && Mathf.Abs(herPos.y - myPos.y) < 2f)
            {
                // Example: with 66.6 s rounds and 50 s still left, SpottedAfter is 16.6 s.
                s.SpottedAfter = RoundSeconds - (s.RoundEnd - now);
                Found(girl, s);
                return;
            }
            // Seeing her counts within SpotDist and only if she is in the player's line of sight.
            // The check aims 1 m above her position, with a range of SpotDist rounded up.
            if (Vector3.Distance(herPos, myPos) <= SpotDist && me.HasLineOfSightToPosition(herPos + Vector3.up * 1f, 45f, Mathf.CeilToInt(SpotDist), -1f, -1))
            {
                Spotted(girl, s, me);
                return;
            }
            if (now >= s.RoundEnd)
            {
                StartLose(girl, s, me);
                return;
            }
            float left = s.RoundEnd - now;
            // Example: with 8 s left the ramp value is 1 − 8/16 = 0.5, so the heart clip plays
            // from its middle at volume 0.65.
            if (left <= HeartRampSeconds)
                HeartBuildUp(1f - left / HeartRampSeconds);
            // Example: with 33.3 of 66.6 s left, (1 − 0.5) × 4 = 2, the half-time quarter. The
            // clamp stops at 3, so the final moment never counts as a fifth quarter.
            int quarter = Mathf.Clamp((int)((1f - left / RoundSeconds) * 4f), 0, 3);
            if (quarter > s.QuarterSaid)
            {
                s.QuarterSaid = quarter;
                if (quarter == 2)
                {
                    Note("Half time (\"Don't stop!\")");
                    PlayNearHead(girl, Clip("DontStop"), Behind, 1f);
                }
            }
            // The first giggle comes 3 s into the round, then every HintEvery seconds.
            if (now >= s.NextHint)
            {
                s.NextHint = now + HintEvery;
                PlayHint(girl, s);
                Note("Giggle (she is " + Vector3.Distance(herPos, myPos).ToString("0") + " m away, " + left.ToString("0") + " s left).");
            }
        }

        private static void StartRound(DressGirlAI girl, GirlState s, PlayerControllerB me)
        {
            // Tries 12 m to HideDistance first, then 8 m to 1.5 × HideDistance (99.9 m for the
            // default 66.6). When neither search finds a spot the game ends at once, and the host
            // gets the "not playing" message.
            Vector3 spot;
            string info;
            if (!FindHidingSpot(girl, me, HideMinDistance, HideDistance, out spot, out info) && !FindHidingSpot(girl, me, 8f, HideDistance * 1.5f, out spot, out info))
            {
                Note("No hiding spot found - no game this time.");
                EndGame(girl, s, 0f);
                return;
            }
            // Counted only once a spot is found, so the log shows rounds that actually began.
            s.Round++;
            // Both move flags are cleared before the Warp, so the EnemyAI base does not walk her
            // off the spot.
            Set(MoveTowardsField, girl, false);
            Set(MovingToPlayerField, girl, false);
            if (girl.agent != null)
            {
                girl.agent.Warp(spot);
                if (girl.agent.isOnNavMesh)
                    girl.agent.ResetPath();
                girl.agent.speed = 0f;
            }
            // She faces the player's position horizontally; the check skips the rotation when the
            // player is right on the spot.
            Vector3 look = me.transform.position - spot;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
                girl.transform.rotation = Quaternion.LookRotation(look);
            if (girl.creatureAnimator != null)
                girl.creatureAnimator.SetBool("Walk", false);
            // Shown while hiding, so she can be seen and spotted; Found and StartLose hide her
            // again.
            girl.EnableEnemyMesh(true, true, false);
            Set(MeshEnabledField, girl, true);
            float now = Time.time;
            s.Game = 2;
            // Read each frame by GameTick, which fixes RoundSeconds at the start of the round.
            s.RoundEnd = now + RoundSeconds;
            s.NextHint = now + 3f;
            s.QuarterSaid = 0;
            Note("Round " + s.Round + ": she hides " + info + ". You have " + RoundSeconds.ToString("0.#") + " s.");
        }

        private static void Spotted(DressGirlAI girl, GirlState s, PlayerControllerB me)
        {
            // Starts state 4. The player is frozen for 11 s and she walks over, with a one-off
            // voice line. NextPath 0 makes the first ComeTick set a path at once.
            float now = Time.time;
            s.SpottedAfter = RoundSeconds - (s.RoundEnd - now);
            s.Game = 4;
            s.ComeDeadline = now + ComeMaxSeconds;
            s.NextPath = 0f;
            Paralyse(11f);
            if (girl.creatureAnimator != null)
                girl.creatureAnimator.SetBool("Walk", true);
            PlayNearHead(girl, Clip("WatchOut"), Behind, 1f);
            Note("You spotted her after " + s.SpottedAfter.ToString("0") + " s (" + Vector3.Distance(girl.transform.position, me.transform.position).ToString("0") + " m) - she is coming to you.");
        }

        private static void ComeTick(DressGirlAI girl, GirlState s, PlayerControllerB me)
        {
            // She counts as found on reaching the player by the same distance test as touching, or
            // when the 10 s deadline passes, whichever comes first. Either way she is stopped and
            // Found runs.
            float now = Time.time;
            Vector3 herPos = girl.transform.position;
            Vector3 myPos = me.transform.position;
            Vector3 flat = herPos - myPos;
            flat.y = 0f;
            if ((flat.magnitude < FoundDistance && Mathf.Abs(herPos.y - myPos.y) < 2f) || now >= s.ComeDeadline)
            {
                if (girl.agent != null)
                    girl.agent.speed = 0f;
                Set(MoveTowardsField, girl, false);
                if (girl.creatureAnimator != null)
                    girl.creatureAnimator.SetBool("Walk", false);
                Found(girl, s);
                return;
            }
            if (girl.agent != null)
                girl.agent.speed = ComeSpeed;
            // Paths to the player's current position every 0.25 s, so she follows a player who
            // drifts while frozen.
            if (now >= s.NextPath)
            {
                s.NextPath = now + 0.25f;
                girl.SetDestinationToPosition(myPos, false);
                Set(MoveTowardsField, girl, true);
            }
        }

        private static void Found(DressGirlAI girl, GirlState s)
        {
            // Hides her and stops the heart, then branches on SpottedAfter. Another round plays
            // the short scene and goes back to state 1 without telling the host, so the player
            // stays hidden from other monsters. Otherwise the game ends and she leaves this
            // player.
            girl.EnableEnemyMesh(false, true, true);
            Set(MeshEnabledField, girl, false);
            StopHeart();
            float after = s.SpottedAfter;
            bool again = after < EasyFindSeconds || (after < HardFindSeconds && UnityEngine.Random.Range(0, 100) < AgainChance);
            string what = "Found her after " + after.ToString("0") + " s";
            if (again)
            {
                Note(what + "! (\"Too easy! One more round!\")");
                // The returned length drives paralysis, blackout and the next GameStartAt. Example
                // with the fallback line length: 6 + 3.9 + 2 = 11.9 s.
                float length = AgainBlackoutScene(girl);
                Paralyse(length);
                Blackout(length - BlackoutFadeOut, BlackoutFadeIn, BlackoutFadeOut);
                s.Game = 1;
                // 0.5 s before the paralysis ends, as in Caught.
                s.GameStartAt = Time.time + length - 0.5f;
                return;
            }

            AudioClip foundMe = Clip("FoundMe");
            // Example with the fallback clip length: 8 + 2.9 + 2 = 12.9 s of paralysis and
            // blackout. The clock fades at 6 s and the voice line starts at 8 s.
            float endIn = 8f + (foundMe != null ? foundMe.length : 2.9f) + 2f;
            Note(what + "! (\"You've found me... for now\") - she moves on " + (endIn + QuietSeconds).ToString("0") + " s from now.");
            Paralyse(endIn);
            Blackout(endIn - BlackoutFadeOut, BlackoutFadeIn, BlackoutFadeOut);
            ClearScene();
            AudioSource clock = PlayFlat(Clip("ClockTick"), 0.7f);
            Schedule(6f, () => AddFade(clock, clock != null ? clock.volume : 0f, 0f, 0.3f));
            Schedule(8f, () => PlayNearHead(girl, foundMe, Behind, 1f));
            // The delay keeps the host treating the player as in her game until the blackout is
            // over, through the pending unhide slot that Update processes.
            EndGame(girl, s, endIn);
            // Set after EndGame, which would only have raised it to 10 s. No appearance can happen
            // until 2 s after the give-up message below.
            s.QuietUntil = Time.time + endIn + QuietSeconds + 2f;
            // After the quiet time the host is asked to give up this player. A host handles the
            // request directly; a client sends it.
            Schedule(endIn + QuietSeconds, () =>
            {
                try
                {
                    if (girl != null)
                        SendToHost(GiveUpMsg, girl, true);
                }
                catch (Exception e)
                {
                    Log.LogWarning("Moving on failed: " + e.Message);
                }
            });
        }

        private static void StartLose(DressGirlAI girl, GirlState s, PlayerControllerB me)
        {
            Note("Time's up!");
            // Hides her and stops her movement state. It drops the player's items, then paralyses
            // and blacks out for the whole finale plus 1 s, starts the fast heart, and schedules
            // the clock stop and two voice lines on the timeline constants.
            girl.EnableEnemyMesh(false, true, true);
            Set(MeshEnabledField, girl, false);
            s.Game = 3;
            s.LoseStart = Time.time;
            AudioClip timesUp = Clip("TimesUp");
            // Example: with the fallback TimesUp length, 18 + 2.7 + 2 = 22.7 s until the kill.
            float length = FinaleTimesUpAt + (timesUp != null ? timesUp.length : 2.7f) + 2f;
            s.EndAt = Time.time + length;
            s.NextBeat = Time.time;
            // Reset here because a player can reach the finale more than once with the same ghost.
            s.ApparitionTried = s.ApparitionOn = s.ApparitionDone = s.ApparitionChecked = false;
            s.NextMeshRefresh = 0f;
            try
            {
                me.DropAllHeldItemsAndSyncNonexact();
            }
            catch (Exception e)
            {
                Log.LogWarning("Dropping items failed: " + e.Message);
            }
            Paralyse(length + 1f);
            // Set before any camera change, so EndFinale knows it has camera, overlay and HUD to
            // restore.
            finaleActive = true;
            HeartFast();
            Blackout(length + 1f, 1f, BlackoutFadeOut);
            // The override takes over from the timed fade. It starts at 0 here, and LoseTick
            // raises it to 1 on its first pass.
            blackoutOverride = 0f;
            ClearScene();
            AudioSource clock = PlayFlat(Clip("ClockTick"), 0.7f);
            Schedule(FinaleGhostlyAt, () => PlayNearHead(girl, Clip("GhostlyGirl"), Behind, 1f));
            Schedule(FinaleTickStop, () =>
            {
                AddFade(clock, clock != null ? clock.volume : 0f, 0f, 0.3f);
                StopHeart();
            });
            Schedule(FinaleTimesUpAt, () => PlayNearHead(girl, timesUp, Behind, 1f));
        }

        private static void LoseTick(DressGirlAI girl, GirlState s, PlayerControllerB me)
        {
            // Drives the overlay from the finale clock. Until 8 s it stays black. If the
            // apparition showed, it clears with SmoothStep: at t = 9.25 the value is 0.5, so the
            // overlay is half transparent. It closes again from 12 to 13 s. After that, or when
            // she could not appear, it stays black.
            float now = Time.time;
            float t = now - s.LoseStart;
            // The looping fast heart is re-asserted every frame until the clock stops, since
            // another call may have switched the shared source.
            if (t < FinaleTickStop)
                HeartFast();
            if (t < ApparitionStart)
            {
                blackoutOverride = 1f;
            }
            else
            {
                // A single placement attempt; if it fails, the screen simply stays black.
                if (!s.ApparitionTried)
                {
                    s.ApparitionTried = true;
                    s.ApparitionOn = FinaleApparition.Value && ShowApparition(girl, me);
                }
                if (s.ApparitionOn && !s.ApparitionDone)
                {
                    KeepApparitionVisible(girl, s, me, t);
                    if (t < ApparitionGone)
                    {
                        blackoutOverride = 1f - Mathf.SmoothStep(0f, 1f, (t - ApparitionStart) / ApparitionFadeIn);
                    }
                    else if (t < ApparitionGone + ApparitionFadeOut)
                    {
                        blackoutOverride = Mathf.SmoothStep(0f, 1f, (t - ApparitionGone) / ApparitionFadeOut);
                    }
                    else
                    {
                        // Once the fade-out is over she is hidden and the camera is restored while
                        // the screen is black, so the restore is never seen.
                        s.ApparitionDone = true;
                        girl.EnableEnemyMesh(false, true, true);
                        Set(MeshEnabledField, girl, false);
                        RestoreFinaleCamera();
                        blackoutOverride = 1f;
                    }
                }
                else
                {
                    blackoutOverride = 1f;
                }
            }
            // EndGame runs before the kill so that EndFinale restores the camera, overlay and HUD
            // and the host learns the game is over.
            if (now >= s.EndAt)
            {
                Note("She got you.");
                EndGame(girl, s, 0f);
                PlayNeckCrack();
                try
                {
                    me.KillPlayer(Vector3.zero, false, CauseOfDeath.Unknown, 1, default(Vector3), false);
                }
                catch (Exception e)
                {
                    Log.LogWarning("Kill failed: " + e.Message);
                }
            }
        }

        private static void EndGame(DressGirlAI girl, GirlState s, float stayHiddenFor = 0f)
        {
            // Makes EndGame safe to call more than once; only the first call does the cleanup.
            if (s.Game == 0)
                return;
            s.Game = 0;
            localPlaying = false;
            // Ending the game is what finally returns the world sound to normal after the chase
            // mood.
            SetWorldSoundNormal(1f);
            StopHeart();
            girl.EnableEnemyMesh(false, true, true);
            Set(MeshEnabledField, girl, false);
            s.QuietUntil = Mathf.Max(s.QuietUntil, Time.time + QuietSeconds);
            EndFinale();
            // With a delay, the "not playing" message waits in the pending slot for Update;
            // without one it is sent now.
            if (stayHiddenFor > 0f)
            {
                unhideGirl = girl;
                unhideAt = Time.time + stayHiddenFor;
                return;
            }
            SendGameState(girl, false);
        }

        // ----- the finale: she appears near you in the dark -----

        private static GameObject apparitionLight;
        /// <summary>
        /// Camera state saved while the finale shows her against black, restored by
        /// RestoreFinaleCamera.
        /// </summary>
        private static bool finaleActive;
        private static Camera finaleCamera;
        private static int savedCullingMask;
        private static Component savedHdData;
        private static object savedClearMode;
        private static object savedBackground;

        /// <summary>
        /// Looks for a spot on rings of 3, 2.5, 2, 1.6 and 1.2 m around the player, eight headings
        /// 45° apart starting from a random one. A point counts if the navmesh lies within 1 m of
        /// it, its height is within 1.2 m of the player's, and a clear line runs to it from the
        /// camera. Outer rings are tried first.
        /// </summary>
        private static bool ShowApparition(DressGirlAI girl, PlayerControllerB me)
        {
            try
            {
                Camera cam = me.gameplayCamera;
                StartOfRound round = StartOfRound.Instance;
                if (cam == null || round == null || girl.agent == null)
                    return false;
                Vector3 eye = cam.transform.position;
                Vector3 spot = Vector3.zero;
                bool found = false;
                // A random starting heading, so she does not always appear at the same bearing.
                int startDir = UnityEngine.Random.Range(0, 8);
                foreach (float dist in new[] { 3f, 2.5f, 2f, 1.6f, 1.2f })
                {
                    for (int i = 0; i < 8 && !found; i++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, (startDir + i) * 45f, 0f) * Vector3.forward;
                        NavMeshHit hit;
                        // The navmesh sample has a radius of 1 m around each ring point.
                        if (!NavMesh.SamplePosition(me.transform.position + dir * dist, out hit, 1f, -1))
                            continue;
                        if (Mathf.Abs(hit.position.y - me.transform.position.y) > 1.2f)
                            continue;
                        // Linecast returns true when something blocks, so blocked spots are
                        // skipped; the target is 1.2 m above the navmesh point.
                        if (Physics.Linecast(eye, hit.position + Vector3.up * 1.2f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                            continue;
                        spot = hit.position;
                        found = true;
                    }
                    if (found)
                        break;
                }
                if (!found)
                {
                    Note("No room around you for her to appear.");
                    return false;
                }
                // Warped, stopped and turned to face the player, then shown; the same steps as
                // placing her in StartRound.
                girl.agent.Warp(spot);
                girl.agent.speed = 0f;
                Vector3 look = me.transform.position - spot;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f)
                    girl.transform.rotation = Quaternion.LookRotation(look);
                if (girl.creatureAnimator != null)
                    girl.creatureAnimator.SetBool("Walk", false);
                girl.EnableEnemyMesh(true, true, false);
                Set(MeshEnabledField, girl, true);

                // A copy of the player's night-vision light goes on her, 1.6 m up and 0.9 m
                // forward. Its range is at least 4 m and its intensity is tripled, so she is lit
                // while all else is black.
                if (me.nightVision != null)
                {
                    apparitionLight = UnityEngine.Object.Instantiate(me.nightVision.gameObject, girl.transform);
                    apparitionLight.name = "GhostGirlNowWePlayLight";
                    apparitionLight.transform.localPosition = new Vector3(0f, 1.6f, 0.9f);
                    apparitionLight.SetActive(true);
                    var light = apparitionLight.GetComponent<Light>();
                    if (light != null)
                    {
                        light.enabled = true;
                        light.range = Mathf.Max(light.range, 4f);
                        light.intensity *= 3f;
                    }
                }

                // The camera shows only her layer (19), against black.
                finaleCamera = cam;
                // Saved before it is overwritten; RestoreFinaleCamera writes it back.
                savedCullingMask = cam.cullingMask;
                cam.cullingMask = 1 << 19;
                // The camera's additional data is found by type name and its fields through
                // reflection. Its clear mode is set to the enum member with value 1 and its
                // background to black.
                savedHdData = cam.GetComponent("HDAdditionalCameraData");
                if (savedHdData != null)
                {
                    Type hdType = savedHdData.GetType();
                    FieldInfo clearField = hdType.GetField("clearColorMode");
                    FieldInfo backgroundField = hdType.GetField("backgroundColorHDR");
                    if (clearField != null && backgroundField != null)
                    {
                        savedClearMode = clearField.GetValue(savedHdData);
                        savedBackground = backgroundField.GetValue(savedHdData);
                        clearField.SetValue(savedHdData, Enum.ToObject(clearField.FieldType, 1));
                        backgroundField.SetValue(savedHdData, Color.black);
                    }
                    else
                    {
                        // Without both fields nothing is changed, and clearing the reference makes
                        // the restore skip them.
                        savedHdData = null;
                    }
                }
                // The HUD stays hidden until EndFinale shows it again.
                if (HUDManager.Instance != null)
                    HUDManager.Instance.HideHUD(true);
                Note("She appears near you (" + Vector3.Distance(spot, me.transform.position).ToString("0.0") + " m).");
                return true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Finale appearance failed: " + e.Message);
                RestoreFinaleCamera();
                return false;
            }
        }

        private static void KeepApparitionVisible(DressGirlAI girl, GirlState s, PlayerControllerB me, float t)
        {
            // Runs every frame while she is shown. If anything changes the culling mask, it is set
            // back to her layer alone.
            if (finaleCamera != null && finaleCamera.cullingMask != 1 << 19)
            {
                finaleCamera.cullingMask = 1 << 19;
                Note("Something reset the camera during the finale - set it again.");
            }
            // Her mesh is re-enabled every 0.5 s, so a vanilla call that hides her cannot keep her
            // hidden.
            if (Time.time >= s.NextMeshRefresh)
            {
                s.NextMeshRefresh = Time.time + 0.5f;
                girl.EnableEnemyMesh(true, true, false);
            }
            // One diagnostic at 10.5 s, when the fade-in ends. It counts renderers that are
            // enabled and on layer 19 against all renderers, and logs her distance and her angle
            // from the view.
            if (!s.ApparitionChecked && t >= 10.5f)
            {
                s.ApparitionChecked = true;
                int visible = 0;
                int total = 0;
                if (girl.skinnedMeshRenderers != null)
                {
                    foreach (var r in girl.skinnedMeshRenderers)
                    {
                        if (r == null)
                            continue;
                        total++;
                        if (r.enabled && r.gameObject.layer == 19)
                            visible++;
                    }
                }
                if (girl.meshRenderers != null)
                {
                    foreach (var r in girl.meshRenderers)
                    {
                        if (r == null)
                            continue;
                        total++;
                        if (r.enabled && r.gameObject.layer == 19)
                            visible++;
                    }
                }
                Camera cam = me.gameplayCamera;
                float angle = cam != null ? Vector3.Angle(cam.transform.forward, girl.transform.position + Vector3.up - cam.transform.position) : -1f;
                Note("Finale check: " + visible + "/" + total + " body parts visible, " + Vector3.Distance(girl.transform.position, me.transform.position).ToString("0.0") + " m away, " + angle.ToString("0") + " deg from where you look, light " + (apparitionLight != null ? "on" : "MISSING") + ".");
            }
        }

        /// <summary>
        /// Can be called more than once: the light is destroyed once and the references are
        /// cleared. When finaleCamera is null, the culling mask is left alone.
        /// </summary>
        private static void RestoreFinaleCamera()
        {
            if (apparitionLight != null)
            {
                UnityEngine.Object.Destroy(apparitionLight);
                apparitionLight = null;
            }
            try
            {
                if (finaleCamera != null)
                    finaleCamera.cullingMask = savedCullingMask;
                if (savedHdData != null)
                {
                    Type hdType = savedHdData.GetType();
                    hdType.GetField("clearColorMode")?.SetValue(savedHdData, savedClearMode);
                    hdType.GetField("backgroundColorHDR")?.SetValue(savedHdData, savedBackground);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Restoring the camera failed: " + e.Message);
            }
            // Cleared even after a failed restore, so a later call does not write stale values.
            finaleCamera = null;
            savedHdData = null;
        }

        /// <summary>
        /// Guarded by finaleActive, so only the first call after StartLose restores anything.
        /// </summary>
        private static void EndFinale()
        {
            if (!finaleActive)
                return;
            finaleActive = false;
            RestoreFinaleCamera();
            // -1 hands the overlay back to the timed fade, and BlackoutTick hides it once that
            // fade has run out.
            blackoutOverride = -1f;
            try
            {
                if (HUDManager.Instance != null)
                    HUDManager.Instance.HideHUD(false);
            }
            catch { }
        }

        // ----- her giggles from the hiding spot -----

        private static void PlayHint(DressGirlAI girl, GirlState s)
        {
            // The mod's four laughs are used when loaded; otherwise the vanilla appear sounds.
            // When both are empty there is no giggle.
            var clips = new List<AudioClip>();
            foreach (var n in new[] { "Laugh1", "Laugh2", "Laugh3", "Laugh4" })
            {
                var c = Clip(n);
                if (c != null)
                    clips.Add(c);
            }
            var pool = clips.Count > 0 ? clips.ToArray() : Get<AudioClip[]>(AppearSfxField, girl);
            if (pool == null || pool.Length == 0)
                return;
            // A 3D source with linear falloff from 4 m to 45 m, so the giggle gives her direction
            // and cannot be heard beyond 45 m.
            if (s.HintSource == null)
            {
                var src = new GameObject("GhostGirlNowWePlayHint");
                src.transform.SetParent(girl.transform, false);
                src.transform.localPosition = Vector3.up * 1.2f;
                s.HintSource = src.AddComponent<AudioSource>();
                s.HintSource.playOnAwake = false;
                s.HintSource.spatialBlend = 1f;
                s.HintSource.dopplerLevel = 0f;
                s.HintSource.rolloffMode = AudioRolloffMode.Linear;
                s.HintSource.minDistance = 4f;
                s.HintSource.maxDistance = 45f;
            }
            // Avoids the same clip twice in a row. Example with four clips and last index 2: a
            // repeat 2 moves by 1 to 3 places, mod 4, so it never lands on 2 again. lastHint is
            // shared by all ghosts.
            int idx = UnityEngine.Random.Range(0, pool.Length);
            if (pool.Length > 1 && idx == lastHint)
                idx = (idx + UnityEngine.Random.Range(1, pool.Length)) % pool.Length;
            lastHint = idx;
            s.HintSource.PlayOneShot(pool[idx], 1f);
        }

        // ----- the heartbeat while you search -----

        private static AudioSource heartLoop;
        /// <summary>
        /// Set by the loading callbacks in Awake; the two heart methods do nothing until their clip
        /// has loaded.
        /// </summary>
        private static AudioClip heartRampClip;
        private static AudioClip heartLoopClip;
        /// <summary>
        /// A persistent holder for the shared heart source, recreated if it was destroyed.
        /// </summary>
        private static GameObject fxRoot;

        /// <summary>
        /// The one 2D source that both HeartBuildUp and HeartFast use, so switching clips replaces
        /// the other sound instead of layering it.
        /// </summary>
        private static AudioSource HeartSource()
        {
            if (fxRoot == null)
            {
                fxRoot = new GameObject("GhostGirlNowWePlaySounds");
                UnityEngine.Object.DontDestroyOnLoad(fxRoot);
            }
            if (heartLoop == null)
            {
                heartLoop = fxRoot.AddComponent<AudioSource>();
                heartLoop.playOnAwake = false;
                heartLoop.spatialBlend = 0f;
            }
            return heartLoop;
        }

        /// <summary>
        /// Plays the ramp clip from the point that matches t, so its build-up lines up with the
        /// time left. Example: t = 0.25 with a 16 s clip starts at 4 s. The start is capped 0.05 s
        /// before the end.
        /// </summary>
        private static void HeartBuildUp(float t)
        {
            try
            {
                if (heartRampClip == null)
                    return;
                var src = HeartSource();
                t = Mathf.Clamp01(t);
                if (src.clip != heartRampClip || !src.isPlaying)
                {
                    // Once the ramp has played to its end near the end of the round, it is not
                    // started again.
                    if (src.clip == heartRampClip && t > 0.98f)
                        return; // the ramp has played to its end
                    src.Stop();
                    src.clip = heartRampClip;
                    src.loop = false;
                    src.Play();
                    src.time = Mathf.Clamp(t * heartRampClip.length, 0f, heartRampClip.length - 0.05f);
                }
                src.volume = Mathf.Lerp(0.3f, 1f, t);
            }
            catch { }
        }

        /// <summary>
        /// Switches the shared source to the looping clip at full volume; if it already plays, only
        /// the volume is set.
        /// </summary>
        private static void HeartFast()
        {
            try
            {
                if (heartLoopClip == null)
                    return;
                var src = HeartSource();
                if (src.clip != heartLoopClip || !src.isPlaying)
                {
                    src.Stop();
                    src.clip = heartLoopClip;
                    src.loop = true;
                    src.Play();
                }
                src.volume = 1f;
            }
            catch { }
        }

        /// <summary>
        /// Stops whichever clip the shared heart source is playing.
        /// </summary>
        private static void StopHeart()
        {
            if (heartLoop != null)
                heartLoop.Stop();
        }

        // ----- hiding spots -----

        private static bool FindHidingSpot(DressGirlAI girl, PlayerControllerB me, float minDist, float maxDist, out Vector3 spot, out string info)
        {
            // Candidates are AI nodes within the distance band that cannot be seen from the
            // player's eye. Each is scored with Cosiness and moved into its corner. The list is
            // sorted best first and tried for a complete walking path from the player. Returns
            // false for no nodes, no round, no camera, no candidate or no path.
            spot = Vector3.zero;
            info = "";
            GameObject[] nodes = girl.allAINodes;
            StartOfRound round = StartOfRound.Instance;
            if (nodes == null || nodes.Length == 0 || round == null || me.gameplayCamera == null)
                return false;
            int mask = round.collidersAndRoomMaskAndDefault;
            Vector3 myPos = me.transform.position;
            Vector3 myEye = me.gameplayCamera.transform.position;
            NavMeshHit nearest;
            // When no navmesh point lies within 3 m, the raw position is used as the path start.
            Vector3 myStart = NavMesh.SamplePosition(myPos, out nearest, 3f, -1) ? nearest.position : myPos;

            var candidates = new List<KeyValuePair<float, Vector3>>();
            foreach (var node in nodes)
            {
                if (node == null)
                    continue;
                Vector3 p = node.transform.position;
                float dist = Vector3.Distance(p, myPos);
                if (dist < minDist || dist > maxDist)
                    continue;
                // only spots you can't see from where you stand
                if (!Physics.Linecast(myEye, p + Vector3.up, mask, QueryTriggerInteraction.Ignore))
                    continue;
                Vector3 corner;
                float cosiness = Cosiness(p, mask, out corner);
                candidates.Add(new KeyValuePair<float, Vector3>(cosiness, corner));
            }
            if (candidates.Count == 0)
                return false;
            candidates.Sort((a, b) => b.Key.CompareTo(a.Key));

            // The top band holds at least three ranks and otherwise a quarter of the list.
            // Example: 20 candidates give best = 5, so there are 10 random tries among ranks 0-4
            // and then ranks 0-19 in order, 30 tries in all.
            int best = Mathf.Min(candidates.Count, Mathf.Max(3, candidates.Count / 4));
            var path = new NavMeshPath();
            for (int tries = 0; tries < candidates.Count + best * 2; tries++)
            {
                // The first best*2 tries pick at random among the top ranks, so she does not
                // always hide in the same place. Later tries walk the whole list, in rank order. A
                // candidate with no complete walking path from the player is skipped.
                int rank = tries < best * 2 ? UnityEngine.Random.Range(0, best) : tries - best * 2;
                if (rank >= candidates.Count)
                    continue;
                Vector3 target = candidates[rank].Value;
                // The path is checked to the corner, which is where she will stand.
                if (!NavMesh.CalculatePath(myStart, target, -1, path) || path.status != NavMeshPathStatus.PathComplete)
                    continue;
                // The walking length is used only in the log line.
                float walk = 0f;
                var corners = path.corners;
                for (int i = 1; i < corners.Length; i++)
                    walk += Vector3.Distance(corners[i - 1], corners[i]);
                spot = target;
                info = Vector3.Distance(target, myPos).ToString("0") + " m away (" + walk.ToString("0") + " m walk), cosiness " + candidates[rank].Key.ToString("0.0")
                    + " (rank " + (rank + 1) + " of " + candidates.Count + ")";
                return true;
            }
            return false;
        }

        // How wall-like is this spot: 8 rays around, short ones count as blocked.
        // Also returns the spot pulled slightly into the cover it found.
        private static float Cosiness(Vector3 p, int mask, out Vector3 corner)
        {
            // Casts eight 8 m rays, 45° apart, from 1 m above the node. A ray under 3 m counts as
            // blocked and pulls the spot by its length minus 0.6 m. Score = 2 × blocked + 8 − mean
            // open length. Example: three rays at 1 m and five at 8 m give 6 + (8 − 43/8) = 8.625.
            Vector3 eye = p + Vector3.up;
            float open = 0f;
            int blocked = 0;
            Vector3 pull = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                RaycastHit hit;
                float d = Physics.Raycast(eye, dir, out hit, 8f, mask, QueryTriggerInteraction.Ignore) ? hit.distance : 8f;
                open += d;
                if (d < 3f)
                {
                    blocked++;
                    pull += dir * Mathf.Max(0f, d - 0.6f);
                }
            }
            float cosiness = blocked * 2f + (8f - open / 8f);
            corner = p;
            // The spot moves only with at least two blocked rays and a pull over 0.1 m. The pull
            // is capped at 2.5 m, and the new spot must be in clear line from the node and on the
            // navmesh within 1 m.
            if (blocked >= 2 && pull.sqrMagnitude > 0.01f)
            {
                if (pull.magnitude > 2.5f)
                    pull = pull.normalized * 2.5f;
                Vector3 into = p + pull;
                NavMeshHit navHit;
                if (!Physics.Linecast(eye, into + Vector3.up, mask, QueryTriggerInteraction.Ignore) && NavMesh.SamplePosition(into, out navHit, 1f, -1))
                    corner = navHit.position;
            }
            return cosiness;
        }

        // ----- blackout -----

        private static GameObject blackoutRoot;
        /// <summary>
        /// One overlay for the whole session. blackoutOverride at 0 or above sets the alpha
        /// directly; -1 uses the timed fade.
        /// </summary>
        private static Image blackoutImage;
        private static float blackoutStart = -1f, blackoutEnd = -1f, blackoutOverride = -1f;
        private static float blackoutFadeOut = BlackoutFadeOut, blackoutFadeIn = BlackoutFadeIn;

        /// <summary>
        /// Example: Blackout(14.2, 0.25, 1) fades in over 0.25 s, stays black until 14.2 s, fades
        /// out by 15.2 s, and is then hidden by BlackoutTick. Each call restarts the fade from
        /// clear.
        /// </summary>
        private static void Blackout(float seconds, float fadeIn, float fadeOut)
        {
            blackoutFadeIn = Mathf.Max(0.05f, fadeIn);
            blackoutFadeOut = Mathf.Max(0.05f, fadeOut);
            try
            {
                // The canvas is built once and kept across scene loads; its very high sorting
                // order draws it over every other screen canvas.
                if (blackoutRoot == null)
                {
                    blackoutRoot = new GameObject("GhostGirlNowWePlayBlackout");
                    UnityEngine.Object.DontDestroyOnLoad(blackoutRoot);
                    var canvas = blackoutRoot.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Stretched to cover the whole screen; raycastTarget off means it never blocks
                    // clicks.
                    canvas.sortingOrder = 32000; // over every HUD piece
                    var go = new GameObject("Black");
                    go.transform.SetParent(blackoutRoot.transform, false);
                    blackoutImage = go.AddComponent<Image>();
                    blackoutImage.raycastTarget = false;
                    var rt = blackoutImage.rectTransform;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                }
                blackoutImage.color = new Color(0f, 0f, 0f, 0f);
                blackoutRoot.SetActive(true);
                blackoutStart = Time.time;
                blackoutEnd = Time.time + seconds;
            }
            catch (Exception e)
            {
                Log.LogWarning("Blackout failed: " + e.Message);
            }
        }

        /// <summary>
        /// Runs every frame from Update. It hides the overlay when there is no local player, the
        /// player is dead, or the fade-out is over and no override is set; while an override is set
        /// it stays up.
        /// </summary>
        private static void BlackoutTick()
        {
            if (blackoutRoot == null || !blackoutRoot.activeSelf)
                return;
            var me = LocalPlayer;
            float t = Time.time;
            if (me == null || me.isPlayerDead || (t >= blackoutEnd + blackoutFadeOut && blackoutOverride < 0f))
            {
                blackoutRoot.SetActive(false);
                return;
            }
            // Override first, then the fade-in from blackoutStart, then the fade-out after
            // blackoutEnd.
            float alpha = blackoutOverride >= 0f ? blackoutOverride
                : t < blackoutEnd ? Mathf.Clamp01((t - blackoutStart) / blackoutFadeIn)
                : 1f - Mathf.Clamp01((t - blackoutEnd) / blackoutFadeOut);
            blackoutImage.color = new Color(0f, 0f, 0f, alpha);
        }

        // ----- the scenes -----

        private static readonly List<Cue> cues = new List<Cue>();
        /// <summary>
        /// A small timeline run by SceneTick: cues are actions due at a time, and fades are volume
        /// ramps. sceneObjects holds every source MakeSource created, so ClearScene can remove
        /// them.
        /// </summary>
        private static readonly List<Fade> fades = new List<Fade>();
        private static readonly List<GameObject> sceneObjects = new List<GameObject>();
        /// <summary>
        /// The local offset for voices, 0.8 m behind the camera.
        /// </summary>
        private static readonly Vector3 Behind = new Vector3(0f, 0f, -0.8f);
        private static AudioSource orbitSource;
        private static float orbitStart;
        /// <summary>
        /// The orbiting song circles 1.5 m from the head, one full turn every 8 s.
        /// </summary>
        private const float OrbitRadius = 1.5f;
        private const float OrbitSeconds = 8f;

        private class Cue
        {
            public float At;
            public Action Run;
        }

        private class Fade
        {
            public AudioSource Src;
            public float From, To, Start, Dur;
        }

        /// <summary>
        /// Timeline for the 15.2 s first blackout. The clock starts at once and fades out over 1 s
        /// from 14.2 s. The song circles the head from 2 s, and breathing starts 1 s after the song
        /// ends (12.2 s with the fallback length) and fades over 3 s. The "find me" line plays at
        /// 14.2 s.
        /// </summary>
        private static void FirstBlackoutScene(DressGirlAI girl)
        {
            ClearScene();
            AudioSource clock = PlayFlat(Clip("ClockTick"), 0.7f);
            if (clock != null)
                Schedule(14.2f, () => AddFade(clock, clock.volume, 0f, 1f));
            float songAt = 2f;
            AudioClip song = Clip("ComeOutAndPlay");
            Schedule(songAt, () => StartOrbit(girl, song, 1f));
            Schedule(songAt + ((song != null ? song.length : 9.2f) + 1f), () =>
            {
                var breath = PlayNearHead(girl, Get<AudioClip>(BreathingField, girl), Behind, 1f);
                if (breath != null)
                    AddFade(breath, 1f, 0f, 3f);
            });
            Schedule(14.2f, () => PlayNearHead(girl, Clip("FindMe"), Behind, 1f));
        }

        /// <summary>
        /// Timeline for a repeat round. The clock and breathing start together and fade out over
        /// 0.3 s at 3.7 s, and the line plays at 6 s. The returned total is 6 s plus the line plus
        /// 2 s.
        /// </summary>
        private static float AgainBlackoutScene(DressGirlAI girl)
        {
            ClearScene();
            AudioClip line = Clip("FindMeAgain");
            AudioSource clock = PlayFlat(Clip("ClockTick"), 0.7f);
            AudioSource breath = PlayNearHead(girl, Get<AudioClip>(BreathingField, girl), Behind, 1f);
            Schedule(3.7f, () =>
            {
                AddFade(clock, clock != null ? clock.volume : 0f, 0f, 0.3f);
                AddFade(breath, breath != null ? breath.volume : 0f, 0f, 0.3f);
            });
            Schedule(6f, () => PlayNearHead(girl, line, Behind, 1f));
            return 6f + (line != null ? line.length : 3.9f) + 2f;
        }

        /// <summary>
        /// Delays are relative to now; cues run from SceneTick, in the plugin's Update.
        /// </summary>
        private static void Schedule(float delay, Action run)
        {
            cues.Add(new Cue { At = Time.time + delay, Run = run });
        }

        /// <summary>
        /// A null source adds no fade, so callers can pass sources whose clip was not loaded.
        /// </summary>
        private static void AddFade(AudioSource src, float from, float to, float dur)
        {
            if (src != null)
                fades.Add(new Fade { Src = src, From = from, To = to, Start = Time.time, Dur = Mathf.Max(0.05f, dur) });
        }

        /// <summary>
        /// Drops pending cues and fades and destroys the scene's sources. Every scene starts with
        /// it, so two scenes never mix.
        /// </summary>
        private static void ClearScene()
        {
            cues.Clear();
            fades.Clear();
            foreach (var obj in sceneObjects)
            {
                if (obj != null)
                    UnityEngine.Object.Destroy(obj);
            }
            sceneObjects.Clear();
            orbitSource = null;
        }

        /// <summary>
        /// Runs every frame. It returns early when there is nothing to do, and clears the scene
        /// when the local player is gone or dead.
        /// </summary>
        private static void SceneTick()
        {
            if (cues.Count == 0 && fades.Count == 0 && orbitSource == null)
                return;
            var me = LocalPlayer;
            if (me == null || me.isPlayerDead)
            {
                ClearScene();
                return;
            }
            float now = Time.time;
            // Iterates backwards so RemoveAt keeps the remaining indices valid. A cue that throws
            // is logged and removed, and the others still run.
            for (int i = cues.Count - 1; i >= 0; i--)
            {
                if (now < cues[i].At)
                    continue;
                Action run = cues[i].Run;
                cues.RemoveAt(i);
                try
                {
                    run();
                }
                catch (Exception e)
                {
                    Log.LogWarning("Sound cue failed: " + e.Message);
                }
            }
            // A fade whose source was destroyed is dropped; a finished fade sets the final volume
            // once more and is then removed.
            for (int i = fades.Count - 1; i >= 0; i--)
            {
                Fade f = fades[i];
                if (f.Src == null)
                {
                    fades.RemoveAt(i);
                    continue;
                }
                float k = Mathf.Clamp01((now - f.Start) / f.Dur);
                f.Src.volume = Mathf.Lerp(f.From, f.To, k);
                if (k >= 1f)
                    fades.RemoveAt(i);
            }
            if (orbitSource != null)
            {
                // Once the song stops, the orbit ends and the source reference is cleared.
                if (!orbitSource.isPlaying)
                {
                    orbitSource = null;
                    return;
                }
                // The song circles your head, starting in front of you.
                float angle = Mathf.PI + 2f * Mathf.PI * (now - orbitStart) / OrbitSeconds;
                Vector3 center = me.gameplayCamera != null ? me.gameplayCamera.transform.position : me.transform.position + Vector3.up * 1.6f;
                // The circle is built from the player's horizontal facing and rebuilt each frame,
                // so it turns with the player.
                Vector3 back = -me.transform.forward;
                back.y = 0f;
                if (back.sqrMagnitude < 0.01f)
                    back = Vector3.back;
                back.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, back);
                orbitSource.transform.position = center + (back * -Mathf.Cos(angle) + side * Mathf.Sin(angle)) * OrbitRadius;
            }
        }

        /// <summary>
        /// 3D with linear falloff from 2 m to 8 m. Each source is registered in sceneObjects for
        /// ClearScene.
        /// </summary>
        private static AudioSource MakeSource(DressGirlAI girl, string name)
        {
            var go = new GameObject(name);
            sceneObjects.Add(go);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = 8f;
            return src;
        }

        /// <summary>
        /// Parented to the camera at the given offset, so the voice moves with the head. The object
        /// is destroyed half a second after the clip ends. Returns null on a missing clip, player
        /// or camera.
        /// </summary>
        private static AudioSource PlayNearHead(DressGirlAI girl, AudioClip clip, Vector3 offset, float volume)
        {
            try
            {
                var me = LocalPlayer;
                if (clip == null || me == null || me.gameplayCamera == null)
                    return null;
                var src = MakeSource(girl, "GhostGirlNowWePlayVoice");
                src.transform.SetParent(me.gameplayCamera.transform, false);
                src.transform.localPosition = offset;
                src.volume = volume;
                src.clip = clip;
                src.Play();
                UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.5f);
                return src;
            }
            catch (Exception e)
            {
                Log.LogWarning("Sound near the player failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A non-spatial source kept across scene loads and destroyed after the clip. Returns null
        /// on failure, and callers pass that to AddFade, which ignores it.
        /// </summary>
        private static AudioSource PlayFlat(AudioClip clip, float volume)
        {
            try
            {
                if (clip == null)
                    return null;
                var src = MakeSource(null, "GhostGirlNowWePlayFlat");
                UnityEngine.Object.DontDestroyOnLoad(src.gameObject);
                src.spatialBlend = 0f;
                src.volume = volume;
                src.clip = clip;
                src.Play();
                UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.5f);
                return src;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// SceneTick runs at once, so the source sits on its circle from the first frame instead of
        /// at its new object's default position.
        /// </summary>
        private static void StartOrbit(DressGirlAI girl, AudioClip clip, float volume)
        {
            if (clip == null)
                return;
            var src = MakeSource(girl, "GhostGirlNowWePlayOrbit");
            src.volume = volume;
            src.clip = clip;
            orbitStart = Time.time;
            orbitSource = src;
            src.Play();
            SceneTick();
            UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.5f);
        }

        // ----- vanilla behaviour she keeps or doesn't -----

        // She only appears inside the facility, and not while she is quiet or playing.
        internal static bool FindHauntPositionPrefix(DressGirlAI __instance, ref Vector3 __result)
        {
            // Returning true runs vanilla. The && binds first, so vanilla runs when there is no
            // haunted player, or when the player is inside and she is neither quiet nor playing.
            // Otherwise the attempt is marked as a failed stare and returns a zero position.
            var me = Get<PlayerControllerB>(HauntingPlayerField, __instance);
            GirlState s; bool hiding = States.TryGetValue(__instance, out s) && (Time.time < s.QuietUntil || s.Game != 0);
            if (me == null || me.isInsideFactory && !hiding)
                return true;
            Set(CouldNotStareField, __instance, true);
            __result = Vector3.zero;
            return false;
        }

        internal static bool StopChasingPrefix(DressGirlAI __instance)
        {
            // Blocks vanilla chase ends while the chased player is alive and inside, and pins
            // chaseTimer at 20 instead. Every other case, and the mod's own calls, run vanilla.
            if (allowStopChasing)
                return true;
            if (__instance.currentBehaviourStateIndex != 1)
                return true;
            var me = Get<PlayerControllerB>(HauntingPlayerField, __instance);
            if (me == null || me.isPlayerDead || !me.isInsideFactory)
                return true;
            // You are still inside: the chase goes on.
            Set(ChaseTimerField, __instance, 20f);
            return false;
        }

        internal static bool BeginChasingPrefix(DressGirlAI __instance)
        {
            // Vanilla may start a chase once the sightings reach the setting. Earlier tries are
            // blocked, and if she is staring within 7 m of her player, she is made to vanish.
            if (allowBeginChasing)
                return true;
            if (__instance.currentBehaviourStateIndex == 1)
                return true;
            int seen = Get<int>(TimesSeenField, __instance);
            if (seen >= Sightings)
                return true;
            var stared = Get<PlayerControllerB>(HauntingPlayerField, __instance);
            if (stared != null && Get<bool>(StaringField, __instance) && Vector3.Distance(stared.transform.position, __instance.transform.position) < 7f)
            {
                // Too close too early: she vanishes instead.
                Set(DisappearingField, __instance, true);
                Set(VanishingField, __instance, true);
            }
            Note("Vanilla wanted to start the chase early (" + seen + " of " + Sightings + " sightings) - blocked.");
            return false;
        }

        internal static void DisappearPostfix(DressGirlAI __instance)
        {
            // Runs after each vanilla disappearance and zeroes the same timer that ChaseTick and
            // ApplyHaunt zero.
            Set(TimerField, __instance, 0f);
        }

        // ----- world sound during her chase -----

        internal static void SnapshotPrefix(ref int snapshotID)
        {
            // Applies to every call to the mixer snapshot method, from any code, so the chase mood
            // stays on until SetWorldSoundNormal clears it.
            if (forcedSnapshot >= 0)
                snapshotID = forcedSnapshot;
        }

        private static void SetWorldSoundNormal(float transition)
        {
            // Forcing must be off before this call, or the prefix would replace the 0.
            forcedSnapshot = -1;
            try
            {
                if (SoundManager.Instance != null)
                    SoundManager.Instance.SetDiageticMixerSnapshot(0, transition);
            }
            catch { }
        }

        // ----- no picking things up while she plays with you -----

        internal static bool GrabPrefix() { return !localPlaying; }

        // ----- players in her game are ignored by other monsters (the host decides, clients follow) -----

        private static readonly HashSet<int> hiddenPlayers = new HashSet<int>();
        /// <summary>
        /// Keys in hiddenPlayers are playerClientId values, which the haunt message also uses as
        /// indexes into allPlayerScripts.
        /// </summary>
        private const string HiddenMsg = "GhostGirlNowWePlay.Hidden";

        /// <summary>
        /// A dead player never counts as hidden, even while still in the set.
        /// </summary>
        private static bool IsHidden(PlayerControllerB p)
        {
            return p != null && hiddenPlayers.Count > 0 && hiddenPlayers.Contains((int)p.playerClientId) && !p.isPlayerDead;
        }

        /// <summary>
        /// Returning false skips the original and uses the false result, so monsters do not treat a
        /// hidden player as targetable.
        /// </summary>
        internal static bool TargetablePrefix(PlayerControllerB playerScript, ref bool __result)
        {
            if (!IsHidden(playerScript))
                return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Line-of-sight checks from monsters and turrets return null instead of a hidden player.
        /// </summary>
        internal static void SeePlayerPostfix(ref PlayerControllerB __result)
        {
            if (IsHidden(__result))
                __result = null;
        }

        /// <summary>
        /// Changes this peer's set only; the host spreads the change with HostSetHidden.
        /// </summary>
        private static void SetHidden(int playerIndex, bool hidden)
        {
            if (hidden)
                hiddenPlayers.Add(playerIndex);
            else
                hiddenPlayers.Remove(playerIndex);
            var round = StartOfRound.Instance;
            Note((round != null && playerIndex >= 0 && playerIndex < round.allPlayerScripts.Length
                ? round.allPlayerScripts[playerIndex].playerUsername : "#" + playerIndex) + (hidden ? " is in her game - monsters ignore them." : " is out of her game - monsters see them again."));
        }

        /// <summary>
        /// Only the server decides. It applies the change itself, then sends the index and flag, 8
        /// bytes, to every other connected client.
        /// </summary>
        private static void HostSetHidden(PlayerControllerB p, bool hidden)
        {
            var nm = NetworkManager.Singleton;
            if (p == null || nm == null || !nm.IsServer)
                return;
            int idx = (int)p.playerClientId;
            SetHidden(idx, hidden);
            foreach (ulong id in nm.ConnectedClientsIds)
            {
                if (id == nm.LocalClientId)
                    continue;
                using (var buffer = new FastBufferWriter(8, Allocator.Temp))
                {
                    buffer.WriteValueSafe(ref idx);
                    buffer.WriteValueSafe(ref hidden);
                    nm.CustomMessagingManager.SendNamedMessage(HiddenMsg, id, buffer, NetworkDelivery.Reliable);
                }
            }
        }

        private static void OnHidden(ulong sender, FastBufferReader reader)
        {
            // Only messages from the server are applied.
            if (sender != NetworkManager.ServerClientId)
                return;
            reader.ReadValueSafe(out int idx);
            reader.ReadValueSafe(out bool hidden);
            SetHidden(idx, hidden);
        }

        // ----- the neck-crack sound when she gets you (taken from the FlowermanAI prefab) -----

        private static AudioClip neckCrackClip;

        /// <summary>
        /// The search runs once per process, even when it finds nothing.
        /// </summary>
        private static bool neckCrackSearched;

        /// <summary>
        /// On the first call, scans the three spawn lists of every level for a prefab whose
        /// FlowermanAI has a neck-crack clip, and keeps the first one found. Each call then plays
        /// it as a 2D one-shot on a persistent object that is destroyed afterwards.
        /// </summary>
        private static void PlayNeckCrack()
        {
            try
            {
                if (!neckCrackSearched)
                {
                    neckCrackSearched = true;
                    var round = StartOfRound.Instance;
                    if (round != null && round.levels != null)
                    {
                        foreach (SelectableLevel lvl in round.levels)
                        {
                            if (lvl == null || neckCrackClip != null)
                                continue;
                            foreach (var list in new[] { lvl.Enemies, lvl.OutsideEnemies, lvl.DaytimeEnemies })
                            {
                                if (list == null) continue;
                                foreach (var sp in list)
                                {
                                    GameObject prefab = sp?.enemyType?.enemyPrefab;
                                    var flowerman = prefab != null ? prefab.GetComponent<FlowermanAI>() : null;
                                    if (flowerman != null && flowerman.crackNeckSFX != null)
                                    {
                                        neckCrackClip = flowerman.crackNeckSFX;
                                        break;
                                    }
                                }
                                if (neckCrackClip != null)
                                    break;
                            }
                        }
                    }
                    Log.LogInfo(neckCrackClip != null ? "Neck crack sound found: " + neckCrackClip.name : "Neck crack sound not found.");
                }
                if (neckCrackClip == null)
                    return;
                var obj = new GameObject("GhostGirlNowWePlayCrack");
                UnityEngine.Object.DontDestroyOnLoad(obj);
                var src = obj.AddComponent<AudioSource>();
                src.spatialBlend = 0f;
                src.PlayOneShot(neckCrackClip, 1f);
                UnityEngine.Object.Destroy(obj, neckCrackClip.length + 0.5f);
            }
            catch (Exception e)
            {
                Log.LogWarning("Neck crack failed: " + e.Message);
            }
        }

        // During her chase, touching her does not kill; the mod's own catch takes over.
        internal static bool CollidePrefix(DressGirlAI __instance)
        {
            // Returning false skips vanilla touch handling during the chase, so the catch only
            // happens through the distance check in ChaseTick.
            return __instance.currentBehaviourStateIndex != 1;
        }

        // ----- paralysis: you can't move while she holds you -----

        internal static bool InputPrefix() { return !Paralysed; }

        /// <summary>
        /// Each call replaces the deadline rather than extending it, so a later shorter call cuts
        /// an earlier one short. Move input is turned off at once.
        /// </summary>
        private static void Paralyse(float seconds)
        {
            var me = LocalPlayer;
            if (me == null || me.isPlayerDead)
                return;
            paralysedUntil = Time.time + seconds;
            paralyseActive = true;
            me.disableMoveInput = true;
        }

        private static float paralysedUntil = -1f;

        /// <summary>
        /// Runs once a frame on the plugin object. It sends a pending unhide when due, updates the
        /// overlay and sound timeline, and keeps paralysis in force or releases it.
        /// </summary>
        private void Update()
        {
            // Clears the slot before sending, so a failed send is not retried every frame.
            if (unhideAt > 0f && Time.time >= unhideAt) { unhideAt = -1f; try { if (unhideGirl != null) { SendGameState(unhideGirl, false); } } catch { } unhideGirl = null; }
            BlackoutTick();
            SceneTick();
            // Without an active paralysis, move input is never touched here, so input locks set by
            // other code are left alone.
            if (!paralyseActive)
                return;
            var me = LocalPlayer;
            // Other code may turn move input back on, so it is turned off again each frame until
            // the deadline.
            if (Paralysed && me != null && !me.isPlayerDead)
            {
                me.disableMoveInput = true; // re-assert in case something else cleared it
                return;
            }
            // Released once, when time runs out or the player is gone or dead.
            paralyseActive = false;
            paralysedUntil = -1f;
            if (me != null)
                me.disableMoveInput = false;
        }

        /// <summary>
        /// True from Paralyse until Update releases it.
        /// </summary>
        private static bool paralyseActive;

        // ----- who she haunts (host) -----

        internal static void ChoosePlayerPostfix(DressGirlAI __instance)
        {
            // Runs after vanilla chooses a player. Syncing LastSeen stops an old count from being
            // logged as a new sighting, and the outside timer restarts.
            try
            {
                var s = States.GetOrCreateValue(__instance);
                s.LastSeen = Get<int>(TimesSeenField, __instance);
                s.OutsideSince = -1f;
                var target = Get<PlayerControllerB>(HauntingPlayerField, __instance);
                if (target != null)
                    Note("She is haunting " + target.playerUsername + (Get<bool>(HauntingLocalField, __instance) ? " (that's you)." : "."));
            }
            catch { }
        }

        /// <summary>
        /// Runs on the server once a second per ghost. Nothing happens while her player is in her
        /// game. If the haunted player stays outside longer than Grace, for example 10 s, she
        /// switches to a random living player inside; with nobody inside she waits.
        /// </summary>
        private static void HostCheck(DressGirlAI girl, GirlState s)
        {
            if (Time.time < s.NextHostCheck)
                return;
            s.NextHostCheck = Time.time + 1f;

            var haunted = Get<PlayerControllerB>(HauntingPlayerField, girl);
            // No check for a missing, dead or not-controlled player; the timer keeps its value.
            if (haunted == null || !haunted.isPlayerControlled || haunted.isPlayerDead)
                return;

            if (s.HostGameRunning)
            {
                s.OutsideSince = -1f;
                return;
            }

            if (haunted.isInsideFactory)
            {
                s.OutsideSince = -1f;
                s.LoggedWaiting = false;
                return;
            }

            // The timer starts on the first check that finds the player outside and is reset
            // whenever they go back in.
            if (s.OutsideSince < 0f)
                s.OutsideSince = Time.time;
            if (Time.time - s.OutsideSince < Grace)
                return;

            var target = PickPlayerInside(haunted);
            if (target == null)
            {
                if (!s.LoggedWaiting)
                    Note("Nobody is inside the facility - she waits.");
                s.LoggedWaiting = true;
                return;
            }

            s.OutsideSince = -1f;
            s.LoggedWaiting = false;
            HostSwitch(girl, target);
        }

        private static PlayerControllerB PickPlayerInside(PlayerControllerB current)
        {
            var round = StartOfRound.Instance;
            if (round == null)
                return null;
            var inside = new List<PlayerControllerB>();
            foreach (var p in round.allPlayerScripts)
            {
                // Skips the current target, missing, dead and uncontrolled players; the choice
                // among the rest is random.
                if (p == null || p == current || !p.isPlayerControlled || p.isPlayerDead)
                    continue;
                if (p.isInsideFactory)
                    inside.Add(p);
            }
            return inside.Count > 0 ? inside[UnityEngine.Random.Range(0, inside.Count)] : null;
        }

        /// <summary>
        /// Sends the ghost's network id and the player's index to every other client, applies the
        /// switch on the host, then moves the ghost's ownership to the new player's client. Only
        /// the server can do this.
        /// </summary>
        private static void HostSwitch(DressGirlAI girl, PlayerControllerB player, string reason = "Her player stayed outside")
        {
            var netMgr = NetworkManager.Singleton;
            if (netMgr == null || !netMgr.IsServer)
                return;
            ulong netId = girl.NetworkObject.NetworkObjectId;
            int playerIndex = (int)player.playerClientId; // == index into StartOfRound.allPlayerScripts

            Note(reason + " - switching to " + player.playerUsername + ".");

            // A 16-byte buffer holds the ulong id and the int index.
            foreach (ulong id in netMgr.ConnectedClientsIds)
            {
                if (id == netMgr.LocalClientId)
                    continue;
                using (var buffer = new FastBufferWriter(16, Allocator.Temp))
                {
                    buffer.WriteValueSafe(ref netId);
                    buffer.WriteValueSafe(ref playerIndex);
                    netMgr.CustomMessagingManager.SendNamedMessage(HauntMsg, id, buffer, NetworkDelivery.Reliable);
                }
            }
            // Applied on the host before ownership moves, so the host's state is already reset
            // when the new owner starts ticking.
            ApplyHaunt(girl, player);
            girl.ChangeOwnershipOfEnemy(player.actualClientId);
        }

        /// <summary>
        /// Runs on the host and on each client that gets the haunt message. It stops any chase and
        /// pending disappearance, sets the new target and local flag, and clears the vanilla haunt
        /// state. It also hides her and resets this ghost's state with a 10 s quiet time.
        /// </summary>
        private static void ApplyHaunt(DressGirlAI girl, PlayerControllerB player)
        {
            var s = States.GetOrCreateValue(girl);
            bool wasLocal = Get<bool>(HauntingLocalField, girl);
            var oldHaunted = Get<PlayerControllerB>(HauntingPlayerField, girl);
            // Each peer removes the old target from its own hidden set; no hidden message is sent
            // here.
            if (oldHaunted != null)
                hiddenPlayers.Remove((int)oldHaunted.playerClientId);
            // If the local player was haunted, their game state is dropped. Blackout, scene and
            // paralysis keep running until they end.
            if (wasLocal)
            {
                localPlaying = false;
            }

            if (girl.currentBehaviourStateIndex == 1)
            {
                allowStopChasing = true;
                try
                {
                    StopChasingMethod?.Invoke(girl, null);
                }
                finally
                {
                    allowStopChasing = false;
                }
            }
            // A pending disappearance coroutine is stopped, so it cannot act on the new target.
            var disappearCoroutine = Get<Coroutine>(DisappearCoroutineField, girl);
            if (disappearCoroutine != null)
            {
                girl.StopCoroutine(disappearCoroutine);
                Set(DisappearCoroutineField, girl, null);
            }

            Set(HauntingPlayerField, girl, player);
            // True only on the new target's own client, which is what lets UpdatePostfix run
            // OwnerTick there.
            Set(HauntingLocalField, girl, player == LocalPlayer);

            Set(StaringField, girl, false);
            Set(DisappearingField, girl, false);
            Set(VanishingField, girl, false);
            Set(ChoseDisappearField, girl, false);
            Set(SeenThisTimeField, girl, false);
            Set(CouldNotStareField, girl, false);
            Set(TimesSeenField, girl, 0);
            Set(TimesStaredField, girl, 0);
            Set(TimerField, girl, 0f);
            Set(SfxLerpField, girl, 0f);
            // Keep her mesh fully hidden until she actually appears.
            Set(MeshEnabledField, girl, false);
            girl.EnableEnemyMesh(false, true, true);
            if (girl.creatureVoice != null)
                girl.creatureVoice.Stop();
            StopHeartbeat(girl, s);
            s.WasStaring = false;
            s.QuietUntil = Time.time + QuietSeconds;
            s.Game = 0;
            s.HostGameRunning = false;
            s.LastSeen = 0;
            // Set to the current state, so the next owner tick sees no change and starts no chase.
            s.LastState = girl.currentBehaviourStateIndex;
            s.ChaseTime = 0f;
            if (wasLocal)
                SetWorldSoundNormal(1f);

            Note("She is haunting " + player.playerUsername + (player == LocalPlayer ? " (that's you)." : "."));
        }

        /// <summary>
        /// Server-side response to the give-up message. It first tries a living player inside, then
        /// any other living controlled player. With nobody left, the ghost is despawned.
        /// </summary>
        private static void HostGiveUp(DressGirlAI girl)
        {
            var netMgr = NetworkManager.Singleton;
            if (netMgr == null || !netMgr.IsServer || girl == null || girl.isEnemyDead)
                return;
            // Cleared first, so HostCheck runs for this ghost again even if the switch fails.
            States.GetOrCreateValue(girl).HostGameRunning = false;

            var current = Get<PlayerControllerB>(HauntingPlayerField, girl);
            var target = PickPlayerInside(current);
            if (target != null)
            {
                HostSwitch(girl, target, "She doesn't want to play with " + (current != null ? current.playerUsername : "them"));
                return;
            }

            var round = StartOfRound.Instance;
            var candidates = new List<PlayerControllerB>();
            if (round != null)
            {
                foreach (var p in round.allPlayerScripts)
                {
                    if (p != null && p != current && p.isPlayerControlled && !p.isPlayerDead)
                        candidates.Add(p);
                }
            }
            if (candidates.Count > 0)
            {
                target = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                HostSwitch(girl, target, "She doesn't want to play with " + (current != null ? current.playerUsername : "them"));
                return;
            }

            Note("Nobody else to play with - she leaves for the day.");
            try
            {
                RoundManager.Instance.DespawnEnemyOnServer(girl.NetworkObject);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not remove her: " + e.Message);
            }
        }

        // ----- messages: the haunted player tells the host about her game -----

        private static void SendToHost(string msg, DressGirlAI girl, bool flag)
        {
            // On the host it is handled in place with the host's own client id. A client sends the
            // ghost's network id and the flag to the server. Nothing happens without a network
            // manager or a ghost.
            var netMgr = NetworkManager.Singleton;
            if (netMgr == null || girl == null)
                return;
            ulong netId = girl.NetworkObject.NetworkObjectId;
            if (netMgr.IsServer)
            {
                HandleFromPlayer(msg, netMgr.LocalClientId, netId, flag);
                return;
            }
            using (var buffer = new FastBufferWriter(16, Allocator.Temp))
            {
                buffer.WriteValueSafe(ref netId);
                buffer.WriteValueSafe(ref flag);
                netMgr.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, buffer, NetworkDelivery.Reliable);
            }
        }

        private static void SendGameState(DressGirlAI girl, bool running)
        {
            SendToHost(GameStateMsg, girl, running);
        }

        /// <summary>
        /// Applied only if the sender's client is the one whose player this ghost haunts. Game
        /// state sets HostGameRunning and the hidden flag; give-up starts HostGiveUp.
        /// </summary>
        private static void HandleFromPlayer(string msg, ulong sender, ulong id, bool flag)
        {
            var netMgr = NetworkManager.Singleton;
            NetworkObject obj;
            // The id must name a spawned network object that has a ghost on it.
            if (netMgr == null || !netMgr.SpawnManager.SpawnedObjects.TryGetValue(id, out obj))
                return;
            var girl = obj.GetComponent<DressGirlAI>();
            if (girl == null)
                return;
            var haunted = Get<PlayerControllerB>(HauntingPlayerField, girl);
            if (haunted == null || haunted.actualClientId != sender)
                return;
            if (msg == GameStateMsg)
            {
                States.GetOrCreateValue(girl).HostGameRunning = flag;
                HostSetHidden(haunted, flag);
                return;
            }
            if (msg == GiveUpMsg)
                HostGiveUp(girl);
        }

        private static void OnGameState(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out bool flag);
            HandleFromPlayer(GameStateMsg, sender, id, flag);
        }

        private static void OnGiveUp(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out bool flag);
            HandleFromPlayer(GiveUpMsg, sender, id, flag);
        }

        /// <summary>
        /// Runs after a client's player is connected, so handlers are registered even before any
        /// ghost updates.
        /// </summary>
        internal static void ConnectPostfix()
        {
            EnsureHandlers();
        }

        /// <summary>
        /// Registers handlers once per messaging manager. A new manager means a new session:
        /// hasHost, the hidden set, localPlaying and the pending unhide are reset. A client then
        /// asks the host for its settings.
        /// </summary>
        private static void EnsureHandlers()
        {
            var netMgr = NetworkManager.Singleton;
            if (netMgr == null || netMgr.CustomMessagingManager == null)
                return;
            var messaging = netMgr.CustomMessagingManager;
            if (messaging == registeredFor)
                return;
            registeredFor = messaging;
            hasHost = false;
            messaging.RegisterNamedMessageHandler(SettingsMsg, OnSettings);
            messaging.RegisterNamedMessageHandler(HauntMsg, OnHaunt);
            messaging.RegisterNamedMessageHandler(HiddenMsg, OnHidden);
            hiddenPlayers.Clear();
            localPlaying = false;
            unhideAt = -1f;
            unhideGirl = null;
            if (netMgr.IsServer)
            {
                messaging.RegisterNamedMessageHandler(SettingsRequestMsg, OnSettingsRequest);
                messaging.RegisterNamedMessageHandler(GameStateMsg, OnGameState);
                messaging.RegisterNamedMessageHandler(GiveUpMsg, OnGiveUp);
            }
            Log.LogInfo("Messages registered (" + (netMgr.IsServer ? "host" : "client") + ").");
            // A client sends a 4-byte dummy payload as its request; the host answers with its
            // settings.
            if (!netMgr.IsServer)
            {
                using (var buffer = new FastBufferWriter(4, Allocator.Temp))
                {
                    int nothing = 0;
                    buffer.WriteValueSafe(ref nothing);
                    messaging.SendNamedMessage(SettingsRequestMsg, NetworkManager.ServerClientId, buffer, NetworkDelivery.Reliable);
                }
            }
        }

        /// <summary>
        /// Writes eight floats and two ints, 40 bytes, into a 128-byte buffer. The order must match
        /// the reads in OnSettings exactly.
        /// </summary>
        private static void OnSettingsRequest(ulong sender, FastBufferReader reader)
        {
            var netMgr = NetworkManager.Singleton;
            if (netMgr == null || !netMgr.IsServer)
                return;
            using (var buffer = new FastBufferWriter(128, Allocator.Temp))
            {
                float f = WaitMultiplier.Value;
                buffer.WriteValueSafe(ref f);
                int i = SightingsToPlay.Value;
                buffer.WriteValueSafe(ref i);
                f = OutsideGraceSeconds.Value;
                buffer.WriteValueSafe(ref f);
                f = ChaseMaxSpeed.Value;
                buffer.WriteValueSafe(ref f);
                f = ChaseTeleportSeconds.Value;
                buffer.WriteValueSafe(ref f);
                f = HideSeconds.Value;
                buffer.WriteValueSafe(ref f);
                f = HideMaxDistance.Value;
                buffer.WriteValueSafe(ref f);
                f = HintEverySeconds.Value;
                buffer.WriteValueSafe(ref f);
                i = OneMoreRoundChance.Value;
                buffer.WriteValueSafe(ref i);
                f = SpotDistance.Value;
                buffer.WriteValueSafe(ref f);
                netMgr.CustomMessagingManager.SendNamedMessage(SettingsMsg, sender, buffer, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// Reads in the exact order OnSettingsRequest writes. After this the setting properties
        /// return the host's values, clamped.
        /// </summary>
        private static void OnSettings(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out hWait);
            reader.ReadValueSafe(out hSightings);
            reader.ReadValueSafe(out hGrace);
            reader.ReadValueSafe(out hMaxSpeed);
            reader.ReadValueSafe(out hTeleport);
            reader.ReadValueSafe(out hHideSeconds);
            reader.ReadValueSafe(out hHideDist);
            reader.ReadValueSafe(out hHint);
            reader.ReadValueSafe(out hAgain);
            reader.ReadValueSafe(out hSpot);
            hasHost = true;
            Log.LogInfo("Using the host's settings.");
        }

        private static void OnHaunt(ulong sender, FastBufferReader reader)
        {
            // Only a switch sent by the server is applied. The index must fall within
            // allPlayerScripts, and the id must name a spawned ghost.
            if (sender != NetworkManager.ServerClientId)
                return;
            reader.ReadValueSafe(out ulong netId);
            reader.ReadValueSafe(out int playerIndex);
            var netMgr = NetworkManager.Singleton;
            NetworkObject obj;
            if (netMgr == null || !netMgr.SpawnManager.SpawnedObjects.TryGetValue(netId, out obj))
                return;
            var girl = obj.GetComponent<DressGirlAI>();
            var round = StartOfRound.Instance;
            if (girl == null || round == null || playerIndex < 0 || playerIndex >= round.allPlayerScripts.Length)
                return;
            ApplyHaunt(girl, round.allPlayerScripts[playerIndex]);
        }
    }
}
