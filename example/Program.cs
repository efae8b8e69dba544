/*
 * Drives the plush item through a scripted session in the stub engine and prints its state after
 * each step. Main builds the plugin, a hosted round, two players, three enemies and a plush with
 * three 3-second tracks, then steps one frame so every Start runs. Run turns each step into one of
 * three things: frames, a direct item call, or a queued key or GUI value plus one frame. Status
 * reads the results back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TooManyEmotes;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VelreNia.Example
{
    // The host's part: loads the plugin as BepInEx would, builds the scene as the game would, runs
    // Start, then each step, printing a status line after it.
    public static class Program
    {
        /// <summary>
        /// A bare number advances that many frames; every other entry is one action.
        /// </summary>
        static readonly string[] DefaultSteps =
        {
            "use", "20", "hold", "key:F", "10", "drop", "100", "use", "10", "use", "10",
            "key:F10", "slider:0.5", "release", "mute", "mute", "key:F10", "destroy",
        };

        public static void Main(string[] args)
        {
            Scene.LoadPlugin();
            Scene.Round();
            PlayerControllerB local = Scene.Player("Local", new Vector3(3, 0, 0));
            // At x=40 and x=60, this player and the Giant sit outside the default 15-unit dance
            // and enemy radii around the plush at the origin.
            PlayerControllerB far = Scene.Player("Far", new Vector3(40, 0, 0));
            var enemies = new EnemyAI[]
            {
                Scene.Enemy<EnemyAI>("Crawler", new Vector3(5, 0, 2)),
                Scene.Enemy<MouthDogAI>("Dog", new Vector3(10, 0, 0)),
                Scene.Enemy<EnemyAI>("Giant", new Vector3(60, 0, 0)),
            };
            PlushBehaviour plush = Scene.Plush(Vector3.zero, 3f, 3f);
            FrameLoop.Step();
            foreach (string step in args.Length > 0 ? args : DefaultSteps)
            {
                Run(step, plush, local);
                Console.WriteLine("[" + step + "] " + Status(plush, enemies, local, far));
            }
        }

        static void Run(string step, PlushBehaviour plush, PlayerControllerB local)
        {
            // For example "slider:0.5" gives "0.5"; a step without a colon gives an empty string.
            string arg = step.Contains(":") ? step.Substring(step.IndexOf(':') + 1) : "";
            // Numbers are tried first, so "100" runs 100 frames, about 3.3 s at 1/30 s each.
            if (int.TryParse(step, out int frames)) FrameLoop.Run(frames);
            else if (step == "use") plush.ItemActivate(true, true);
            else if (step == "hold") { plush.isHeld = true; plush.playerHeldBy = local; plush.transform.position = local.transform.position; }
            else if (step == "drop") { plush.isHeld = false; plush.playerHeldBy = null; }
            else if (step == "destroy") UnityEngine.Object.Destroy(plush.gameObject);
            else if (step == "tme") InstallTooManyEmotes(local);
            else
            {
                // Key names match regardless of case; a name that is not a Key member makes
                // Enum.Parse throw.
                if (step.StartsWith("key:")) Keyboard.current[(Key)Enum.Parse(typeof(Key), arg, true)].Press();
                else if (step.StartsWith("slider:")) GUI.nextSliderValue = float.Parse(arg, CultureInfo.InvariantCulture);
                else if (step == "mute") GUI.nextToggleValue = !PlushUI.Mute;
                else if (step == "release") Mouse.current.leftButton.Release();
                else throw new ArgumentException("unknown step: " + step);
                // One frame lets Update and OnGUI consume the input; the stub GUI uses a queued
                // value once, then clears it.
                FrameLoop.Step();
            }
        }

        /// <summary>
        /// Set only by the "tme" step; Status calls TmeEmote only after it.
        /// </summary>
        static bool tmeInstalled;

        // TooManyEmotes counts as installed once its assembly is loaded: only these two methods touch it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string TmeEmote(PlayerControllerB local)
        {
            UnlockableEmote emote = local.GetComponent<EmoteControllerPlayer>().performingEmote;
            return emote != null ? emote.emoteName : "none";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void InstallTooManyEmotes(PlayerControllerB local)
        {
            tmeInstalled = true;
            EmotesManager.allUnlockableEmotes.Add(new UnlockableEmote { emoteName = "Sit", isPose = true });
            EmotesManager.allUnlockableEmotes.Add(new UnlockableEmote { emoteName = "Guitar", requiresHeldProp = true });
            EmotesManager.allUnlockableEmotes.Add(new UnlockableEmote { emoteName = "Twerk" });
            EmotesManager.allUnlockableEmotes.Add(new UnlockableEmote { emoteName = "Macarena" });
            // Only the local player gets an emote controller; Status asks players[0], which Main
            // passes as the local one.
            local.gameObject.AddComponent<EmoteControllerPlayer>();
        }

        static string Status(PlushBehaviour plush, EnemyAI[] enemies, params PlayerControllerB[] players)
        {
            string frozen = " frozen=[" + string.Join(",", enemies.Where(e => e.agent.isStopped).Select(e => e.name)) + "]";
            string dancing = " dancing=[" + string.Join(",", players.Where(p => p.performingEmote).Select(p => p.playerUsername)) + "]";
            // Uses the engine's null rule, so after "destroy" only the frozen and dancing parts
            // are reported.
            if (plush == null) return "plush destroyed" + frozen + dancing;
            AudioSource source = plush.musicSource;
            // A source that is not playing but has time above zero reads as paused; a finished
            // track, whose Stop resets time to 0, reads as stopped.
            string music = source.isPlaying ? "playing" : source.time > 0f ? "paused" : "stopped";
            return "music=" + music + " " + (plush.trackIndex + 1) + "/" + plush.playlist.Length + " t=" + source.time.ToString("F2")
                + " volume=" + source.volume.ToString("F2") + " mute=" + source.mute
                + " model=" + plush.model.localScale
                + frozen + dancing
                + (tmeInstalled ? " tme=" + TmeEmote(players[0]) : "")
                + " dogDeaf=" + ((MouthDogAI)enemies[1]).hearNoiseCooldown.ToString("F2")
                + " panel=" + (PlushUI.Visible ? "open" : "closed")
                + " tip=\"" + HUDManager.Instance.lastTip + "\"";
        }
    }
}
