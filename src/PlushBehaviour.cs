/*
 * Turns a grabbable physics item into a music player that makes nearby creatures dance while it
 * sings. Using the item steps through play, pause and resume. Update then refreshes the audio
 * every frame and animates the model with a looping squash-and-stretch spin. On a fixed tick it
 * freezes and spins nearby enemies, keeps nearby dogs deaf and puts nearby players into an emote,
 * using TooManyEmotes through reflection when that mod is found and enabled and the vanilla emote
 * otherwise. Static Func hooks let a host supply config values, and a named network message
 * carries the host's enemy filter to clients; ReleaseAll undoes everything a song started on
 * pause, stop or destroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VelreNia
{
    /// <summary>
    /// Start must run before Update does anything. The frozen-enemy map, dancer lists and captured
    /// model pose belong to each instance, while the reflection caches, key cache, parsed enemy
    /// filter and synced plush list are static and shared by every plush.
    /// </summary>
    public class PlushBehaviour : PhysicsProp
    {
        /// <summary>
        /// Falls back to the AudioSource on this object in Start; when it is still null, ApplyMusic
        /// does nothing and the playlist never auto-advances.
        /// </summary>
        public AudioSource musicSource;
        /// <summary>
        /// Looked up as a child named Model in Start when unset; its starting local pose is what
        /// ResetModel restores.
        /// </summary>
        public Transform model;
        /// <summary>
        /// Stays set while paused, with musicPaused carrying the pause, so Singing needs both
        /// flags.
        /// </summary>
        public bool musicOn;
        // Playlist: tracks to cycle through. Empty = single clip / loop.
        public AudioClip[] playlist;
        /// <summary>
        /// Index into playlist; it wraps with modulo on advance and is clamped before use, so an
        /// out-of-range inspector value still picks the first or last clip.
        /// </summary>
        public int trackIndex;
        // Per-bundle overrides (0 = use server config defaults).
        public float radiusOverride;
        /// <summary>
        /// Applied to itemProperties.weight in Start only when above 0.01.
        /// </summary>
        public float weightOverride;
        /// <summary>
        /// Set by the second use and cleared by the third use, by NextTrack and by SetMusic(true).
        /// </summary>
        private bool musicPaused;
        /// <summary>
        /// Time.time of the last play, skip or auto-advance; Update waits 0.3 s past it before
        /// advancing again.
        /// </summary>
        private float lastTrackSwitch;

        // Optional: shared config key used for quick next-track (e.g. "F"). Hosts may provide this func.
        public static Func<string> ConfigNextKey;

        // cached parsed key
        private static Key cachedNextKey = Key.None;
        /// <summary>
        /// Together with cachedNextKey, remembers the last trimmed name and its parse result,
        /// including Key.None for an unknown name, so the enum parse and the warning happen once
        /// per distinct string rather than every frame.
        /// </summary>
        private static string cachedNextKeyName = null;

        /// <summary>
        /// Case-insensitive Enum.Parse of the trimmed name; null or empty gives Key.None without
        /// touching the cache. Example: " f " trims to "f" and parses to Key.F, and later calls
        /// with "f" return the cached value.
        /// </summary>
        private static Key ParseNextKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return Key.None;
            name = name.Trim();
            if (name == cachedNextKeyName) return cachedNextKey;
            Key k = Key.None;
            try { k = (Key)Enum.Parse(typeof(Key), name, true); }
            catch { Debug.LogWarning("[VelreNia] unknown next-track key: " + name); }
            cachedNextKeyName = name; cachedNextKey = k; return k;
        }

        /// <summary>
        /// Shows a HUD tip titled VelreNia, and does nothing when no HUD instance exists.
        /// </summary>
        private void Tip(string text)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud != null)
                hud.DisplayTip("VelreNia", text, false, false, "LC_Tip1");
        }

        // Host-provided config overrides (optional). If set, runtime uses these values.
        public static Func<float> ConfigDanceRadius;
        /// <summary>
        /// Each of these hooks, when non-null, replaces the matching inspector field at every read,
        /// so a change in the host's config takes effect on the next call.
        /// </summary>
        public static Func<float> ConfigHeldDanceRadius;
        public static Func<float> ConfigEnemyRadius;
        public static Func<float> ConfigEnemySpinSpeed;
        public static Func<bool> ConfigEnemyQBounce;
        public static Func<bool> ConfigEnemyDance;        // let enemies in range join the Q-bounce (client-local visual)
        public static Func<bool> ConfigTooManyEmotes;     // players use TooManyEmotes emotes when that mod is installed
        public static Func<float> ConfigDanceChangeInterval; // seconds between TME emote switches
        /// <summary>
        /// Read by ApplyMusic every frame; the volume is clamped to 0..1 and defaults to 0.9
        /// without a hook.
        /// </summary>
        public static Func<float> ConfigVolume;
        /// <summary>
        /// Mute wins over volume, because ApplyMusic both sets mute and drops the volume to 0.
        /// </summary>
        public static Func<bool> ConfigMute;
        /// <summary>
        /// Comma, semicolon or pipe separated list parsed by EnemyAllowed; a value received from
        /// the host takes precedence.
        /// </summary>
        public static Func<string> ConfigEnemyFilter;
        public static Func<bool> ConfigEnableUI;
        // Host-driven enemy filter sync: when on, the named message handler is registered so clients
        // receive the server's ConfigEnemyFilter.
        public static Func<bool> ConfigHostSync;
        /// <summary>
        /// Gates most diagnostic logging; several Start lines and the throttled Update tick line
        /// log regardless.
        /// </summary>
        public static bool logVerbose = true;
        /// <summary>
        /// Lets the first-update log fire once.
        /// </summary>
        private bool firstUpdateLogged;
        /// <summary>
        /// Guards Start against a second call and keeps Update idle until Start has run.
        /// </summary>
        private bool startedOnce;
        /// <summary>
        /// Counts Update calls; used only to limit the tick log to the first 6 frames and then
        /// every 300th.
        /// </summary>
        private int framesSinceSpawn;

        // Host-driven enemy filter sync over a named message.
        private const string FilterMessage = "VelreNiaEnemyFilter";
        /// <summary>
        /// Filter text last received from, or broadcast by, the host; while it is null,
        /// EnemyAllowed reads ConfigEnemyFilter locally.
        /// </summary>
        private string hostFilterCsv;
        // The handler is registered once per message name, so it serves every plush listed here.
        private static readonly List<PlushBehaviour> syncedPlushes = new List<PlushBehaviour>();
        /// <summary>
        /// Raw filter string that filterSet was built from; compared ordinally to skip re-parsing,
        /// and reset to null to force a rebuild.
        /// </summary>
        private static string filterRaw;
        /// <summary>
        /// Lower-cased, trimmed filter entries, shared by every plush.
        /// </summary>
        private static readonly HashSet<string> filterSet = new HashSet<string>();

        /// <summary>
        /// Fallback ground dance radius when neither a hook nor radiusOverride applies;
        /// GroundRadius floors it at 0.5.
        /// </summary>
        public float danceRadius = 15f;
        public float heldDanceRadius = 6f;   // dance range while the plush is held
        public float enemyRadius = 15f;   // enemies within this radius of the dance anchor start dancing
        /// <summary>
        /// Seconds between the enemy, dog and vanilla player passes; the model animation and the
        /// enemy spin still run every frame.
        /// </summary>
        public float tickInterval = 0.2f;
        /// <summary>
        /// Animator emoteNumber used for vanilla emotes; ReleaseAll sets the parameter back to 0.
        /// </summary>
        public int emoteNumber = 1;
        /// <summary>
        /// Yaw applied each second to each frozen enemy's root around world up; a magnitude under
        /// 0.01 turns off both the spin and the enemy bounce.
        /// </summary>
        public float enemySpinDegreesPerSecond = 392.727f; // enemies roll along with the plush
        public bool deafenDogsWhileSinging = true;               // chihuahuas are too excitable; keep them deaf
        public bool enemyDance = true;                           // enemies in range join the Q-bounce (client-local, not networked)
        public float dogDeafenRadius = 45f;                      // dogs don't stay in dance range (they chase), so deafen those nearby
        public bool enemyQBounce = true;                         // Q-curve squash & stretch on enemies
        /// <summary>
        /// The hook value wins over the field; when it is false, the next tick unfreezes every
        /// enemy this plush holds.
        /// </summary>
        private bool EnemyDance => ConfigEnemyDance != null ? ConfigEnemyDance() : enemyDance;

        // Squash & stretch curve over one loop:
        //   HorizontalScaleOverTime: 1 -> 1.2 (0.227) -> 0.9 (0.5) -> 1 -> 1
        //   VerticalScaleOverTime:   1 -> 0.8 (0.227) -> 1.1 (0.5) -> 1 -> 1
        private static readonly float[] QTimes = { 0f, 0.22727273f, 0.5f, 0.77272725f, 1f };
        /// <summary>
        /// Keyframe values paired index by index with QTimes; horizontal drives x and z, vertical
        /// drives y, so a 1.2 width meets a 0.8 height at the same key.
        /// </summary>
        private static readonly float[] QHorizontal = { 1f, 1.2f, 0.9f, 1f, 1f };
        private static readonly float[] QVertical = { 1f, 0.8f, 1.1f, 1f, 1f };
        /// <summary>
        /// Seconds per loop of the curve; phases advance by deltaTime divided by this, so one full
        /// loop, and one full model turn, takes this long.
        /// </summary>
        private const float QPeriod = 0.91666667f;

        /// <summary>
        /// Model pose captured in Start; AnimateDance multiplies onto it and ResetModel restores
        /// it.
        /// </summary>
        private Quaternion baseModelRot = Quaternion.identity;
        private Vector3 baseModelScale = Vector3.one;

        /// <summary>
        /// Piecewise smoothstep over QTimes. The loop is wrapped into 0..1, the first key at or
        /// after it picks the segment, and t is eased with 3t²-2t³ before lerping. Example: loop
        /// 0.1136 is half of the 0..0.2273 segment, t 0.5 eases to 0.5, so horizontal gives 1.1 and
        /// vertical gives 0.9.
        /// </summary>
        private static float QEval(float loop01, float[] values)
        {
            loop01 = loop01 - Mathf.Floor(loop01);
            for (int i = 1; i < QTimes.Length; i++)
            {
                // The last-index test makes the final segment take anything not matched earlier.
                if (loop01 <= QTimes[i] || i == QTimes.Length - 1)
                {
                    float a = QTimes[i - 1], b = QTimes[i];
                    // Guards a zero-length segment against division by zero.
                    float t = b > a ? Mathf.Clamp01((loop01 - a) / (b - a)) : 0f;
                    t = t * t * (3f - 2f * t);
                    return Mathf.Lerp(values[i - 1], values[i], t);
                }
            }
            // Reached only if QTimes has fewer than two keys.
            return values[values.Length - 1];
        }

        /// <summary>
        /// Captured with rotation and scale. hasBase stays false when no model is found, which
        /// turns both AnimateDance and ResetModel into no-ops.
        /// </summary>
        private Vector3 baseModelPos;
        private bool hasBase;
        /// <summary>
        /// Accumulated loop count of the plush animation; only its fractional part is used.
        /// </summary>
        private float phase;
        /// <summary>
        /// Countdown to the next tick; zeroed on play, resume and skip, so the next singing frame
        /// ticks at once.
        /// </summary>
        private float timer;
        /// <summary>
        /// Set on the first tick of a song and cleared by ReleaseAll; lets Update call ReleaseAll
        /// once after singing stops rather than every frame.
        /// </summary>
        private bool dancing;
        /// <summary>
        /// Starts at -1 so the first Update always logs the held state.
        /// </summary>
        private int lastHeldState = -1;

        // dog deafen helper
        private static FieldInfo dogHearCooldown;
        /// <summary>
        /// The reflection lookup for the dog cooldown field runs once per process; a missing field
        /// leaves dogHearCooldown null and turns deafening off.
        /// </summary>
        private static bool dogFieldChecked;

        /// <summary>
        /// Enemies this plush has stopped, with what is needed to restore them; Unfreeze is the
        /// path that restores speed and scale.
        /// </summary>
        private readonly Dictionary<EnemyAI, FrozenEnemy> frozenEnemies = new Dictionary<EnemyAI, FrozenEnemy>();
        /// <summary>
        /// Per-enemy record created at freeze time; phase starts at 0 then, so each enemy's bounce
        /// is offset by the moment it was caught.
        /// </summary>
        private class FrozenEnemy
        {
            /// <summary>
            /// Agent speed before freezing, put back by Unfreeze.
            /// </summary>
            public float speed;
            /// <summary>
            /// Child transform found by FindVisual that gets the squash and stretch; null means the
            /// enemy only spins.
            /// </summary>
            public Transform visual;
            /// <summary>
            /// The visual's scale at freeze time, used both as the base of the bounce and as what
            /// Unfreeze restores.
            /// </summary>
            public Vector3 baseScale = Vector3.one;
            public float phase;          // Q-curve phase, per enemy so nearby enemies aren't synchronized
        }
        /// <summary>
        /// Scratch list reused by ApplyEnemies, since frozenEnemies cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<EnemyAI> toRelease = new List<EnemyAI>();
        /// <summary>
        /// Players this plush put into the vanilla emote; ReleaseAll stops exactly these.
        /// </summary>
        private readonly List<PlayerControllerB> vanillaDancers = new List<PlayerControllerB>();

        // ---- TooManyEmotes interop (soft dependency, reflection only) ----
        // When TooManyEmotes is installed, the local player in range dances with one of its emotes instead of the
        // single vanilla emote.
        private static bool tmeChecked, tmeAvailable;
        private static Type tmeControllerType, tmeEmoteType;
        private static PropertyInfo tmeLocalProp;
        private static MethodInfo tmePerform, tmeStop;
        private static FieldInfo tmeAllEmotes, tmeEmotePose, tmeEmoteNeedsProp, tmeEmoteName;
        private readonly List<object> tmeDriven = new List<object>();   // EmoteControllerPlayer we made perform
        /// <summary>
        /// Server-time slot of the last applied emote. Resetting it to int.MinValue makes it differ
        /// from the slot a normal time gives, which forces an emote on the next TmeTick.
        /// </summary>
        private int tmeSlot = int.MinValue;
        /// <summary>
        /// Name of the last applied emote, filled only when the name field was found.
        /// </summary>
        private string lastTmeName = "";

        /// <summary>
        /// Probes the loaded assemblies once per process, since tmeChecked is static, for the
        /// TooManyEmotes types and caches the members used later. tmeAvailable needs PerformEmote,
        /// StopPerformingEmote and the emote list; the pose, prop and name fields are optional and
        /// their checks are skipped when missing. Any exception is logged and leaves tmeAvailable
        /// false.
        /// </summary>
        private void InitTme()
        {
            if (tmeChecked) return;
            tmeChecked = true;
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type ctrl = asm.GetType("TooManyEmotes.EmoteControllerPlayer", false);
                    if (ctrl == null) continue;
                    Type emote = asm.GetType("TooManyEmotes.UnlockableEmote", false);
                    Type manager = asm.GetType("TooManyEmotes.EmotesManager", false);
                    if (emote == null || manager == null) return;
                    tmeControllerType = ctrl;
                    tmeEmoteType = emote;
                    tmeLocalProp = ctrl.GetProperty("emoteControllerLocal",
                        BindingFlags.Static | BindingFlags.Public);
                    // Looks up the overload taking an emote, an int and a bool, which matches the
                    // three-argument Invoke in ApplyTmeEmote.
                    tmePerform = ctrl.GetMethod("PerformEmote", new Type[] { emote, typeof(int), typeof(bool) });
                    tmeStop = ctrl.GetMethod("StopPerformingEmote", BindingFlags.Public | BindingFlags.Instance);
                    tmeAllEmotes = manager.GetField("allUnlockableEmotes",
                        BindingFlags.Static | BindingFlags.Public);
                    tmeEmotePose = emote.GetField("isPose", BindingFlags.Public | BindingFlags.Instance);
                    tmeEmoteNeedsProp = emote.GetField("requiresHeldProp", BindingFlags.Public | BindingFlags.Instance);
                    tmeEmoteName = emote.GetField("emoteName", BindingFlags.Public | BindingFlags.Instance);
                    tmeAvailable = tmePerform != null && tmeAllEmotes != null && tmeStop != null;
                    if (logVerbose) Debug.Log("[VelreNia] TooManyEmotes detected, available=" + tmeAvailable);
                    return;
                }
                if (logVerbose) Debug.Log("[VelreNia] TooManyEmotes not installed");
            }
            catch (Exception e) { Debug.LogWarning("[VelreNia] TooManyEmotes probe failed: " + e.Message); }
        }

        private bool TmeEnabled()
        {
            // No hook means enabled.
            return ConfigTooManyEmotes == null || ConfigTooManyEmotes();
        }

        private bool TmeActive()
        {
            // The one-time probe runs on first use here, so it happens lazily from Update rather
            // than at load.
            InitTme();
            return tmeAvailable && TmeEnabled();
        }

        // Every interval, the local player in the dance radius switches to a TooManyEmotes emote chosen
        // deterministically from the network server time slot, so all clients agree.
        private void TmeTick(Vector3 anchor)
        {
            if (!tmeAvailable) return;
            System.Collections.IList list = null;
            // A failed read is swallowed and treated like an empty list.
            try { list = tmeAllEmotes.GetValue(null) as System.Collections.IList; } catch { }
            if (list == null || list.Count == 0) return;
            float interval = DanceInterval();
            float now = Time.time;
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Server time is used when networking is up, so every client computes the same slot;
            // without a NetworkManager it falls back to local Time.time.
            if (nm != null) now = nm.ServerTime.TimeAsFloat;
            // Example: with a 6 s interval, server time 125 s gives slot 20 and 126 s gives slot
            // 21, so the emote changes once at 126 s and the calls in between return early.
            int slot = Mathf.FloorToInt(now / interval);
            if (slot == tmeSlot) return;
            tmeSlot = slot;
            object emote = PickEmote(list, slot);
            if (emote == null) return;
            ApplyTmeEmote(emote, anchor);
        }

        // Deterministic per-slot pick, skipping poses and emotes that need a held prop.
        private object PickEmote(System.Collections.IList list, int slot)
        {
            // unchecked lets the multiply and the casts wrap instead of throwing.
            unchecked
            {
                // Multiplication binds before XOR, so this is (slot*397) XOR the network id, which
                // gives each plush a different sequence for the same slot.
                int h = slot * 397 ^ (int)NetworkObjectId;
                // Mixes high bits down, masks the sign bit so the modulo stays non-negative, and
                // picks a start index. Example: slot 10 and id 5 give 3970 XOR 5 = 3975, the shift
                // adds 0, and with 50 emotes the scan starts at index 25.
                int start = ((h ^ (h >> 13)) & 0x7FFFFFFF) % list.Count;
                // Walks the whole list once from start, wrapping, and returns the first usable
                // emote; null when every entry is null, a pose or needs a prop.
                for (int k = 0; k < list.Count; k++)
                {
                    object em = list[(start + k) % list.Count];
                    if (em == null) continue;
                    // A field that was not found is not checked, so emotes pass that test.
                    if (tmeEmotePose != null && tmeEmotePose.GetValue(em) is bool pose && pose) continue;
                    if (tmeEmoteNeedsProp != null && tmeEmoteNeedsProp.GetValue(em) is bool needsProp && needsProp) continue;
                    return em;
                }
                return null;
            }
        }

        /// <summary>
        /// Acts only on the local player. The controller may sit on the player or on a child, so
        /// both are searched, inactive children included.
        /// </summary>
        private void ApplyTmeEmote(object emote, Vector3 anchor)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            PlayerControllerB local = sor.localPlayerController;
            if (local == null || !local.isPlayerControlled) return;
            // A held plush uses the held radius around its holder; a plush on the ground uses the
            // ground radius.
            float radius = playerHeldBy != null ? HeldRadius() : GroundRadius();
            // Squared-distance check against the dance radius around the anchor.
            if ((local.transform.position - anchor).sqrMagnitude > radius * radius) return;
            var controller = local.GetComponent(tmeControllerType)
                ?? local.GetComponentInChildren(tmeControllerType, true);
            bool ok = false;
            if (controller != null)
            {
                try
                {
                    // Stops any current emote first, and counts only a true return from
                    // PerformEmote as success.
                    tmeStop.Invoke(controller, null);
                    object r = tmePerform.Invoke(controller, new object[] { emote, -1, false });
                    ok = r is bool performed && performed;
                }
                catch (Exception e)
                {
                    if (logVerbose) Debug.LogWarning("[VelreNia] TME apply failed: " + e.Message);
                }
                // Remembered so StopTme can end the emote later; Contains keeps one entry per
                // controller.
                if (ok && !tmeDriven.Contains(controller)) tmeDriven.Add(controller);
            }
            if (ok)
            {
                lastTmeName = tmeEmoteName != null ? (tmeEmoteName.GetValue(emote) as string ?? "") : "";
                if (logVerbose) Debug.Log("[VelreNia] TME emote -> " + lastTmeName);
                return;
            }
            // When TooManyEmotes could not play the emote, the local player gets the vanilla emote
            // instead and is tracked like the other vanilla dancers.
            if (local.playerBodyAnimator != null)
            {
                local.playerBodyAnimator.SetInteger("emoteNumber", emoteNumber);
                local.performingEmote = true;
                if (!vanillaDancers.Contains(local)) vanillaDancers.Add(local);
            }
        }

        /// <summary>
        /// Stops every controller this plush made perform, then forgets them; an exception on one
        /// controller is logged and the loop goes on.
        /// </summary>
        private void StopTme()
        {
            if (tmeDriven.Count == 0) return;
            for (int i = 0; i < tmeDriven.Count; i++)
            {
                if (tmeDriven[i] != null)
                {
                    try { tmeStop.Invoke(tmeDriven[i], null); }
                    catch (Exception e) { if (logVerbose) Debug.LogWarning("[VelreNia] TME stop failed: " + e.Message); }
                }
            }
            tmeDriven.Clear();
        }

        /// <summary>
        /// Runs once. Captures the model pose before any animation touches it, applies the weight
        /// override, sets the audio source to 3D with linear falloff over 2 to 30 units and no
        /// doppler, and registers the filter message handler unless the host-sync hook returns
        /// false.
        /// </summary>
        public override void Start()
        {
            Debug.Log("[VelreNia] Start enter (already=" + startedOnce + ")");
            if (startedOnce) return;
            startedOnce = true;
            base.Start();
            Debug.Log("[VelreNia] base.Start done");
            if (model == null) model = transform.Find("Model");
            if (model != null)
            {
                baseModelPos = model.localPosition;
                baseModelRot = model.localRotation;
                baseModelScale = model.localScale;
                hasBase = true;
            }
            // Values up to 0.01 leave the item's weight unchanged.
            if (weightOverride > 0.01f && itemProperties != null)
            {
                itemProperties.weight = weightOverride;
                Debug.Log("[VelreNia] runtime weight=" + itemProperties.weight);
            }
            if (musicSource == null) musicSource = GetComponent<AudioSource>();
            if (musicSource != null)
            {
                musicSource.playOnAwake = false;
                // ApplyMusic later resets loop from the playlist size.
                musicSource.loop = true;
                musicSource.spatialBlend = 1f;
                musicSource.rolloffMode = AudioRolloffMode.Linear;
                musicSource.minDistance = 2f;
                musicSource.maxDistance = 30f;
                musicSource.dopplerLevel = 0f;
            }
            // Sync defaults to on when no hook is set.
            bool sync = ConfigHostSync == null || ConfigHostSync();
            Debug.Log("[VelreNia] spawn start sync=" + sync + " pos=" + transform.position);
            try
            {
                if (sync) RegisterFilterSync();
            }
            catch (Exception e) { Debug.LogWarning("[VelreNia] filter sync register failed: " + e); }
            Diag("Start");
            if (logVerbose) DumpHierarchy();
            VisualFix.Apply(gameObject, "start");
            Debug.Log("[VelreNia] Start complete");
        }

        /// <summary>
        /// Logs every renderer under the plush, inactive ones included, with material, shader, mesh
        /// vertex count and bounds, layer and local transform.
        /// </summary>
        private void DumpHierarchy()
        {
            Debug.Log("[VelreNia][dump] rootScale=" + transform.localScale + " rootPos=" + transform.position);
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            Debug.Log("[VelreNia][dump] renderers=" + renderers.Length);
            foreach (Renderer r in renderers)
            {
                Material mat = r.sharedMaterial;
                string shader = mat == null || mat.shader == null ? "null" : mat.shader.name;
                string mesh = "none";
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                    mesh = mf.sharedMesh.name + " v=" + mf.sharedMesh.vertexCount + " mb=" + mf.sharedMesh.bounds.size;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null && smr.sharedMesh != null)
                    mesh = "skinned " + smr.sharedMesh.name + " v=" + smr.sharedMesh.vertexCount;
                Debug.Log("[VelreNia][dump] " + r.name
                    + " type=" + r.GetType().Name
                    + " enabled=" + r.enabled
                    + " layer=" + r.gameObject.layer
                    + " mat=" + (mat == null ? "null" : mat.name)
                    + " shader=" + shader
                    + " mesh=" + mesh
                    + " wb=" + r.bounds.size
                    + " localPos=" + r.transform.localPosition
                    + " localScale=" + r.transform.localScale);
            }
        }

        /// <summary>
        /// One-line state log, used at start and whenever Update sees the held state change.
        /// </summary>
        private void Diag(string tag)
        {
            if (!logVerbose) return;
            Debug.Log("[VelreNia][" + tag + "] held=" + isHeld
                + " heldBy=" + (playerHeldBy == null ? "null" : playerHeldBy.playerUsername)
                + " musicOn=" + musicOn
                + " grabbable=" + grabbable
                + " layer=" + gameObject.layer);
        }

        /// <summary>
        /// A radiusOverride above 0.5 wins; otherwise the hook or the field is used, floored at
        /// 0.5. Example: override 0 and a hook returning 0.2 give 0.5.
        /// </summary>
        private float GroundRadius()
        {
            if (radiusOverride > 0.5f) return radiusOverride;
            float v = ConfigDanceRadius != null ? ConfigDanceRadius() : danceRadius;
            return v > 0.5f ? v : 0.5f;
        }

        /// <summary>
        /// The held radius ignores radiusOverride.
        /// </summary>
        private float HeldRadius()
        {
            float v = ConfigHeldDanceRadius != null ? ConfigHeldDanceRadius() : heldDanceRadius;
            return v > 0.5f ? v : 0.5f;
        }

        /// <summary>
        /// Same precedence and 0.5 floor as GroundRadius, so radiusOverride sets both the ground
        /// range and the enemy range.
        /// </summary>
        private float EnemyRadius()
        {
            if (radiusOverride > 0.5f) return radiusOverride;
            float v = ConfigEnemyRadius != null ? ConfigEnemyRadius() : enemyRadius;
            return v > 0.5f ? v : 0.5f;
        }

        private float SpinSpeed()
        {
            // No floor or clamp; a negative value turns enemies the other way, and a value near
            // zero turns spinning off in SpinFrozenEnemies.
            return ConfigEnemySpinSpeed != null ? ConfigEnemySpinSpeed() : enemySpinDegreesPerSecond;
        }
        /// <summary>
        /// Decides whether an enemy may be frozen. The host's filter wins over the local one, and
        /// an empty or blank filter allows all. Each entry matches the class name or the enemy type
        /// name exactly; entries of three or more characters also match as substrings of those or
        /// of the object name. Example: "Jester; dog" gives {jester, dog}, and MouthDogAI passes
        /// because "mouthdogai" contains "dog".
        /// </summary>
        private bool EnemyAllowed(EnemyAI e)
        {
            string csv = hostFilterCsv != null ? hostFilterCsv : (ConfigEnemyFilter != null ? ConfigEnemyFilter() : "");
            if (string.IsNullOrEmpty(csv) || csv.Trim().Length == 0) return true; // default = affect everything
            if (!string.Equals(csv, filterRaw, StringComparison.Ordinal)) // re-parse only on config change
            {
                filterRaw = csv;
                filterSet.Clear();
                foreach (string s in csv.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = s.Trim().ToLowerInvariant();
                    if (t.Length > 0) filterSet.Add(t);
                }
            }
            // Reached when the filter holds only separators and spaces, which counts as no filter.
            if (filterSet.Count == 0) return true;
            string className = e.GetType().Name.ToLowerInvariant();
            string enemyTypeName = e.enemyType != null && !string.IsNullOrEmpty(e.enemyType.enemyName) ? e.enemyType.enemyName.ToLowerInvariant() : "";
            string objectName = e.name.ToLowerInvariant();
            foreach (string entry in filterSet)
            {
                if (className == entry || enemyTypeName == entry) return true; // exact class/enemy name
                // Shorter entries match only exactly, so an entry like "ai" does not catch every
                // class name ending in AI.
                if (entry.Length >= 3 && (className.Contains(entry) || enemyTypeName.Contains(entry) || objectName.Contains(entry))) return true; // generic -> fuzzy
            }
            return false;
        }

        private float DanceInterval()
        {
            // Defaults to 6 s and is floored at 1 s; it is the width of each emote slot in
            // TmeTick.
            float v = ConfigDanceChangeInterval != null ? ConfigDanceChangeInterval() : 6f;
            return v < 1f ? 1f : v;
        }

        // Dance anchor: while carried/worn the plush belongs to the grabber, so dance around the held player;
        // on the ground, use the plush position.
        private Vector3 Anchor()
        {
            if (playerHeldBy != null) return playerHeldBy.transform.position;
            return transform.position;
        }
        // Direct player usage
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            // Only the button press acts; a release returns after the base call. Each press moves
            // through three states: stopped starts playing from the clamped current track, playing
            // pauses and releases everything, paused resumes where the clip stopped.
            base.ItemActivate(used, buttonDown);
            if (!buttonDown) return;
            bool hasPlaylist = playlist != null && playlist.Length > 1;
            if (!musicOn)
            {
                musicPaused = false;
                // Clamped rather than reset, so playback picks up on the last selected track.
                if (hasPlaylist) trackIndex = Mathf.Clamp(trackIndex, 0, playlist.Length - 1);
                lastTrackSwitch = Time.time;
                SetMusic(true);
                Debug.Log("[VelreNia] play" + (hasPlaylist ? " track " + (trackIndex + 1) + "/" + playlist.Length : ""));
                string label = hasPlaylist
                    ? ("♪ " + (trackIndex + 1) + "/" + playlist.Length + "（左键暂停）")
                    : "♪ 唱歌中（左键暂停）";
                Tip(label);
            }
            else if (!musicPaused)
            {
                musicPaused = true;
                // Pause keeps the clip position, which ApplyMusic later uses to UnPause rather
                // than restart.
                if (musicSource != null && musicSource.isPlaying) musicSource.Pause();
                ReleaseAll();
                ResetModel();
                isBeingUsed = false;
                Debug.Log("[VelreNia] paused");
                Tip("暂停（左键继续）");
            }
            else
            {
                musicPaused = false;
                isBeingUsed = true;
                ApplyMusic();
                // Zeroing the timer makes the next Update tick at once, refreezing enemies and
                // re-emoting players without waiting a full interval.
                timer = 0f;
                Debug.Log("[VelreNia] resumed");
                Tip("继续（左键暂停）");
            }
        }

        // Cycle to the next track in the playlist (works while holding or wearing if the mod handles input).
        public void NextTrack()
        {
            // Needs at least two tracks and is a no-op otherwise. Wraps to 0 after the last track
            // and also starts or resumes playback; ApplyMusic starts a changed clip from time 0.
            if (playlist == null || playlist.Length <= 1) return;
            trackIndex = (trackIndex + 1) % playlist.Length;
            lastTrackSwitch = Time.time;
            musicPaused = false;
            musicOn = true;
            isBeingUsed = true;
            ApplyMusic();
            timer = 0f;
            Debug.Log("[VelreNia] next track " + (trackIndex + 1) + "/" + playlist.Length);
            Tip("♪ " + (trackIndex + 1) + "/" + playlist.Length + "（F 下一首）");
        }

        /// <summary>
        /// Central on/off switch that updates the flags and the audio. Turning off releases enemies
        /// and players and restores the model; turning on forces an emote on the next tick and asks
        /// for the host's enemy filter.
        /// </summary>
        private void SetMusic(bool on)
        {
            musicOn = on;
            isBeingUsed = on;
            if (on) musicPaused = false;
            ApplyMusic();
            if (!on)
            {
                ReleaseAll();
                ResetModel();
            }
            else
            {
                tmeSlot = int.MinValue; // apply the current emote on the next tick
                timer = 0f;
                RequestFilterSync();
            }
        }

        private bool Singing()
        {
            return musicOn && !musicPaused;
        }

        /// <summary>
        /// Called every frame from Update, so volume and mute hooks apply live. A multi-track
        /// playlist turns looping off so a finished clip stops, which is how Update notices the
        /// end, while a single clip loops. A changed track restarts at 0; otherwise a source past
        /// 0.05 s is unpaused and one at the start is played.
        /// </summary>
        private void ApplyMusic()
        {
            if (musicSource == null) return;
            bool mute = ConfigMute != null && ConfigMute();
            float vol = ConfigVolume != null ? ConfigVolume() : 0.9f;
            musicSource.mute = mute;
            musicSource.volume = mute ? 0f : Mathf.Clamp01(vol);
            bool hasPlaylist = playlist != null && playlist.Length > 1;
            musicSource.loop = !hasPlaylist;
            if (!musicOn)
            {
                if (musicSource.isPlaying) musicSource.Stop();
                return;
            }
            if (playlist != null && playlist.Length > 0)
            {
                // trackIndex is clamped here too, so a single-clip playlist plays playlist[0].
                AudioClip target = playlist[Mathf.Clamp(trackIndex, 0, playlist.Length - 1)];
                // A null entry keeps the previous clip.
                if (target != null && musicSource.clip != target)
                {
                    musicSource.clip = target;
                    musicSource.time = 0f;
                }
            }
            if (musicPaused)
            {
                if (musicSource.isPlaying) musicSource.Pause();
                return;
            }
            if (!musicSource.isPlaying)
            {
                if (musicSource.time > 0.05f) musicSource.UnPause();
                else musicSource.Play();
            }
        }

        /// <summary>
        /// Each frame it logs throttled diagnostics, auto-advances the playlist, polls the skip
        /// key, runs the base item update and refreshes the audio. It then tears down when not
        /// singing; otherwise it animates and spins every frame and runs the enemy and player
        /// passes every tickInterval.
        /// </summary>
        public override void Update()
        {
            if (!startedOnce) return;
            framesSinceSpawn++;
            if (framesSinceSpawn <= 6 || (framesSinceSpawn % 300) == 0)
                Debug.Log("[VelreNia] tick n=" + framesSinceSpawn + " frame=" + UnityEngine.Time.frameCount + " held=" + isHeld + " music=" + musicOn + " pos=" + transform.position);
            // Auto-advance playlist tracks when current track ends
            if (musicOn && !musicPaused && playlist != null && playlist.Length > 1 && musicSource != null && !musicSource.isPlaying)
            {
                // At least 0.3 s must pass since the last switch before another advance, which
                // keeps it from advancing on back-to-back frames.
                if (Time.time - lastTrackSwitch > 0.3f)
                {
                    trackIndex = (trackIndex + 1) % playlist.Length;
                    lastTrackSwitch = Time.time;
                    ApplyMusic();
                }
            }
            // Quick-next shortcut (e.g. key "F"). Only polled while held/worn.
            if (isHeld && playerHeldBy != null && ConfigNextKey != null)
            {
                // The hook is read every frame; the ParseNextKey cache keeps this cheap while the
                // name stays the same.
                Key nk = ParseNextKey(ConfigNextKey());
                Keyboard kb = Keyboard.current; // null-safe with the new Input System
                if (nk != Key.None && kb != null && kb[nk].wasPressedThisFrame)
                    NextTrack();
            }

            base.Update();
            if (!firstUpdateLogged)
            {
                firstUpdateLogged = true;
                Debug.Log("[VelreNia] first update frame reached");
            }
            // The held state is compared with last frame's so pick-ups and drops are each logged
            // once.
            int heldState = isHeld ? 1 : 0;
            if (heldState != lastHeldState)
            {
                lastHeldState = heldState;
                Diag(heldState == 1 ? "picked" : "dropped");
            }
            // Runs even when not singing, which also stops or pauses the source to match the
            // flags.
            ApplyMusic();
            if (!Singing())
            {
                // The dancing flag makes this teardown run once rather than on every idle frame.
                if (dancing)
                {
                    ReleaseAll();
                    ResetModel();
                }
                return;
            }
            Vector3 anchor = Anchor();
            AnimateDance();
            SpinFrozenEnemies();
            timer -= Time.deltaTime;
            if (timer <= 0f)
            {
                // Resets to the full interval rather than adding to it, so a long frame does not
                // queue extra ticks.
                timer = tickInterval;
                if (deafenDogsWhileSinging)
                    KeepDogsDeaf();
                ApplyEnemies(anchor);
                // With TooManyEmotes active, players are handled by TmeTick every frame instead,
                // and it acts only when the time slot changes.
                if (!TmeActive())
                    ApplyVanillaPlayers(anchor);
                dancing = true;
            }
            if (TmeActive())
                TmeTick(anchor);
        }

        /// <summary>
        /// Looks the field up once, then on each tick sets it to 0.4 on every MouthDogAI within
        /// dogDeafenRadius of the plush itself, not of the anchor. At the default 0.2 s tick the
        /// value is rewritten twice within 0.4 s.
        /// </summary>
        private void KeepDogsDeaf()
        {
            if (!dogFieldChecked)
            {
                dogFieldChecked = true;
                dogHearCooldown = typeof(MouthDogAI).GetField(
                    "hearNoiseCooldown",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (dogHearCooldown == null) return;
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return;
            Vector3 origin = transform.position;
            float maxSqr = dogDeafenRadius * dogDeafenRadius;
            for (int i = 0; i < rm.SpawnedEnemies.Count; i++)
            {
                MouthDogAI d = rm.SpawnedEnemies[i] as MouthDogAI;
                if (d == null) continue;
                if ((d.transform.position - origin).sqrMagnitude > maxSqr) continue; // only keep nearby ones deaf
                dogHearCooldown.SetValue(d, 0.4f);
            }
        }

        /// <summary>
        /// Advances phase by frame time, wraps it to a loop in 0..1 and sets the model from its
        /// captured base: position unchanged, a turn around up of loop × 360°, x and z scaled by
        /// the horizontal curve and y by the vertical curve. Example: at loop 0.5 the model has
        /// turned 180° and is 0.9 wide and 1.1 tall relative to its base.
        /// </summary>
        private void AnimateDance()
        {
            if (model == null || !hasBase) return;
            phase += Time.deltaTime / QPeriod;
            float loop = phase - Mathf.Floor(phase);
            float horiz = QEval(loop, QHorizontal);
            float vert = QEval(loop, QVertical);
            model.localPosition = baseModelPos;
            // the plush body rotates a full 360 over one q-period
            model.localRotation = baseModelRot * Quaternion.AngleAxis(loop * 360f, Vector3.up);
            model.localScale = Vector3.Scale(baseModelScale, new Vector3(horiz, vert, horiz));
        }

        /// <summary>
        /// Puts the captured base pose back; called whenever singing stops or pauses.
        /// </summary>
        private void ResetModel()
        {
            if (model == null || !hasBase) return;
            model.localPosition = baseModelPos;
            model.localRotation = baseModelRot;
            model.localScale = baseModelScale;
        }

        /// <summary>
        /// Every frame, turns each frozen enemy's root around world up by speed × deltaTime. When
        /// the bounce is on and a visual was found, it also scales the visual from its saved base
        /// along the enemy's own phase. Destroyed enemies are skipped here and dropped on the next
        /// tick.
        /// </summary>
        private void SpinFrozenEnemies()
        {
            if (frozenEnemies.Count == 0) return;
            float speed = SpinSpeed();
            if (Mathf.Abs(speed) < 0.01f) return;
            float step = speed * Time.deltaTime;
            float dt = Time.deltaTime;
            bool qBounce = ConfigEnemyQBounce != null ? ConfigEnemyQBounce() : enemyQBounce;
            foreach (KeyValuePair<EnemyAI, FrozenEnemy> kv in frozenEnemies)
            {
                FrozenEnemy fe = kv.Value;
                if (kv.Key == null || fe == null) continue;
                kv.Key.transform.Rotate(0f, step, 0f, Space.World);
                if (fe.visual == null) continue;
                if (qBounce)
                {
                    fe.phase += dt / QPeriod;
                    float l = fe.phase - Mathf.Floor(fe.phase);
                    float h = QEval(l, QHorizontal);
                    float v = QEval(l, QVertical);
                    fe.visual.localScale = Vector3.Scale(fe.baseScale, new Vector3(h, v, h));
                }
            }
        }

        /// <summary>
        /// Only direct children are inspected, inactive ones included. The first child whose
        /// subtree has a SkinnedMeshRenderer wins; otherwise the first child with any renderer,
        /// otherwise null.
        /// </summary>
        private static Transform FindVisual(Transform root)
        {
            Transform fallback = null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                if (c == null) continue;
                if (c.GetComponentInChildren<SkinnedMeshRenderer>(true) != null) return c;
                if (fallback == null && c.GetComponentInChildren<Renderer>(true) != null) fallback = c;
            }
            return fallback;
        }

        // Wire the host->client enemy filter handler once networking is up.
        private void RegisterFilterSync()
        {
            // Needs a running NetworkManager with a messaging manager; without one it returns
            // before adding the plush to syncedPlushes, so OnFilterMessage will not update it.
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null) return;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(FilterMessage, OnFilterMessage);
                // Listed so incoming messages update this plush's hostFilterCsv and OnDestroy
                // knows when the last one goes.
                syncedPlushes.Add(this);
            }
            catch (Exception e) { Debug.LogWarning("[VelreNia] filter sync register failed: " + e.Message); }
        }

        public override void OnDestroy()
        {
            // Frees frozen enemies and stops the dancers this plush started, as a pause does.
            ReleaseAll();
            // Unregister errors are swallowed so base.OnDestroy still runs.
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                // The shared handler goes only with the last plush that registered it.
                if (syncedPlushes.Remove(this) && syncedPlushes.Count == 0 && nm != null && nm.CustomMessagingManager != null)
                    nm.CustomMessagingManager.UnregisterNamedMessageHandler(FilterMessage);
            }
            catch { }
            base.OnDestroy();
        }

        // Ask the host for the enemy filter (clients) or broadcast ours (host/server).
        private void RequestFilterSync()
        {
            // Called on each play. A server pushes its filter to all clients; a pure client sends
            // an empty message to the server, which OnFilterMessage answers with a broadcast.
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            try
            {
                if (nm.IsServer) BroadcastFilter(nm.CustomMessagingManager, null);
                else if (nm.LocalClientId != Unity.Netcode.NetworkManager.ServerClientId)
                {
                    // The request carries no payload; the 4 bytes are only buffer capacity.
                    using (Unity.Netcode.FastBufferWriter w = new Unity.Netcode.FastBufferWriter(4, Unity.Collections.Allocator.Temp, -1))
                        nm.CustomMessagingManager.SendNamedMessage(FilterMessage, Unity.Netcode.NetworkManager.ServerClientId, w, Unity.Netcode.NetworkDelivery.Reliable);
                }
            }
            catch (Exception e) { if (logVerbose) Debug.LogWarning("[VelreNia] filter sync failed: " + e.Message); }
        }

        /// <summary>
        /// The wire format is an int length followed by that many UTF-8 bytes, which
        /// OnFilterMessage reads back. The host also stores the string in its own hostFilterCsv, so
        /// its filter comes from that copy from then on. The only argument targets one client, and
        /// null sends to all.
        /// </summary>
        private void BroadcastFilter(Unity.Netcode.CustomMessagingManager cmm, ulong? only)
        {
            string csv = ConfigEnemyFilter != null ? (ConfigEnemyFilter() ?? "") : "";
            hostFilterCsv = csv;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(csv);
            // Capacity is the payload plus 4 bytes for the length prefix.
            using (Unity.Netcode.FastBufferWriter w = new Unity.Netcode.FastBufferWriter(bytes.Length + 4, Unity.Collections.Allocator.Temp, -1))
            {
                int len = bytes.Length;
                w.WriteValueSafe(in len);
                if (bytes.Length > 0) w.WriteBytesSafe(bytes);
                if (only != null) cmm.SendNamedMessage(FilterMessage, only.Value, w, Unity.Netcode.NetworkDelivery.ReliableFragmentedSequenced);
                else cmm.SendNamedMessageToAll(FilterMessage, w, Unity.Netcode.NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// On the server, any incoming message is treated as a request and answered with a
        /// broadcast to everyone. On a client, a length outside 0..4096 is dropped; otherwise the
        /// string is copied to every synced plush and the parse cache is cleared so EnemyAllowed
        /// rebuilds its set.
        /// </summary>
        private void OnFilterMessage(ulong senderId, Unity.Netcode.FastBufferReader reader)
        {
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm.IsServer) { BroadcastFilter(nm.CustomMessagingManager, null); return; } // a client asked: send the host's config back
                reader.ReadValueSafe(out int len);
                if (len < 0 || len > 4096) return;
                byte[] bytes = new byte[len];
                if (len > 0) reader.ReadBytesSafe(ref bytes, len);
                string s = len > 0 ? System.Text.Encoding.UTF8.GetString(bytes) : "";
                foreach (PlushBehaviour p in syncedPlushes) p.hostFilterCsv = s;
                filterRaw = null; // force re-parse next time
                if (logVerbose) Debug.Log("[VelreNia] host enemy filter = '" + s + "'");
            }
            catch (Exception e) { Debug.LogWarning("[VelreNia] filter message failed: " + e.Message); }
        }

        /// <summary>
        /// Runs each tick. It freezes each new in-range, allowed enemy that has a nav agent: it
        /// saves the agent speed and the visual's scale, then zeroes the speed and stops the agent.
        /// Frozen enemies are released once destroyed or beyond a slightly larger range, so an
        /// enemy at the edge does not flip between states.
        /// </summary>
        private void ApplyEnemies(Vector3 anchor)
        {
            if (!EnemyDance)
            {
                // No enemy Q-bounce: release anyone we froze so enemies behave normally.
                if (frozenEnemies.Count > 0)
                {
                    List<EnemyAI> keys = new List<EnemyAI>(frozenEnemies.Keys);
                    for (int i = 0; i < keys.Count; i++) Unfreeze(keys[i]);
                    frozenEnemies.Clear();
                }
                return;
            }
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return;
            float er = EnemyRadius();
            float eMaxSqr = er * er;
            for (int i = 0; i < rm.SpawnedEnemies.Count; i++)
            {
                EnemyAI enemy = rm.SpawnedEnemies[i];
                if (enemy == null) continue;
                if ((enemy.transform.position - anchor).sqrMagnitude > eMaxSqr) continue;
                if (!EnemyAllowed(enemy)) continue;
                if (enemy.agent == null) continue;
                if (frozenEnemies.ContainsKey(enemy)) continue;
                FrozenEnemy fe = new FrozenEnemy();
                fe.speed = enemy.agent.speed;
                fe.visual = FindVisual(enemy.transform);
                if (fe.visual != null) fe.baseScale = fe.visual.localScale;
                frozenEnemies[enemy] = fe;
                enemy.agent.speed = 0f;
                enemy.agent.isStopped = true;
                if (logVerbose) Debug.Log("[VelreNia] enemy frozen: " + enemy.name + " visual=" + (fe.visual != null ? fe.visual.name : "none"));
            }
            toRelease.Clear();
            foreach (KeyValuePair<EnemyAI, FrozenEnemy> kv in frozenEnemies)
            {
                // The 1.15 factor applies to squared distance, about 1.072 on plain distance.
                // Example: radius 15 freezes within 15 units and releases beyond about 16.1.
                if (kv.Key == null) toRelease.Add(kv.Key);
                else if ((kv.Key.transform.position - anchor).sqrMagnitude > eMaxSqr * 1.15f) toRelease.Add(kv.Key);
            }
            for (int i = 0; i < toRelease.Count; i++) Unfreeze(toRelease[i]);
        }

        /// <summary>
        /// Runs each tick when TooManyEmotes is not active. Every controlled player within the
        /// dance radius of the anchor gets the vanilla emote, which is retriggered only when it is
        /// not already set.
        /// </summary>
        private void ApplyVanillaPlayers(Vector3 anchor)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return;
            float radius = playerHeldBy != null ? HeldRadius() : GroundRadius();
            float maxSqr = radius * radius;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB pcb = sor.allPlayerScripts[i];
                if (pcb == null || !pcb.isPlayerControlled) continue;
                if ((pcb.transform.position - anchor).sqrMagnitude > maxSqr) continue;
                if (pcb.playerBodyAnimator == null) continue;
                // only (re)trigger when needed to avoid restarting the emote every tick
                if (!pcb.performingEmote || pcb.playerBodyAnimator.GetInteger("emoteNumber") != emoteNumber)
                {
                    pcb.playerBodyAnimator.SetInteger("emoteNumber", emoteNumber);
                    pcb.performingEmote = true;
                }
                // Tracked even when the emote was already set, so ReleaseAll still stops it.
                if (!vanillaDancers.Contains(pcb)) vanillaDancers.Add(pcb);
            }
        }

        /// <summary>
        /// Restores the agent speed, restarts the agent, resets the visual's scale, then drops the
        /// entry. A destroyed enemy is just removed from the map.
        /// </summary>
        private void Unfreeze(EnemyAI e)
        {
            if (e == null) { frozenEnemies.Remove(e); return; }
            FrozenEnemy fe;
            if (frozenEnemies.TryGetValue(e, out fe))
            {
                if (e.agent != null)
                {
                    e.agent.speed = fe.speed;
                    e.agent.isStopped = false;
                }
                if (fe.visual != null) fe.visual.localScale = fe.baseScale;
                frozenEnemies.Remove(e);
            }
        }

        /// <summary>
        /// Undoes everything a song started. It clears dancing and the emote slot, unfreezes every
        /// enemy, stops TooManyEmotes emotes and sets each vanilla dancer's emote back to 0. The
        /// keys are copied first because Unfreeze removes entries from the map being walked.
        /// </summary>
        private void ReleaseAll()
        {
            dancing = false;
            tmeSlot = int.MinValue;
            List<EnemyAI> keys = new List<EnemyAI>(frozenEnemies.Keys);
            for (int i = 0; i < keys.Count; i++) Unfreeze(keys[i]);
            frozenEnemies.Clear();
            StopTme();
            for (int i = 0; i < vanillaDancers.Count; i++)
            {
                PlayerControllerB pcb = vanillaDancers[i];
                if (pcb == null) continue;
                pcb.performingEmote = false;
                if (pcb.playerBodyAnimator != null) pcb.playerBodyAnimator.SetInteger("emoteNumber", 0);
            }
            vanillaDancers.Clear();
        }
    }
}
