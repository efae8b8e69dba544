using System;
using System.IO;
using BepInEx;
using UnityEngine;
using VelreNia.Example;
using Xunit;

// The plugin keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelreNia.Tests
{
    public static class Harness
    {
        static readonly StringWriter log = new StringWriter();

        // PlushBehaviour looks for TooManyEmotes once per process. The tests load it first, so it
        // counts as installed in every test, with no emotes until a test adds some: a test of the
        // vanilla emote turns it off in the config file.
        static Harness()
        {
            Console.SetOut(log);
            TooManyEmotes.EmotesManager.allUnlockableEmotes.Clear();
        }

        public const string NoTooManyEmotes = "[Dance]\nTooManyEmotes = false";
        public static string ConfigFile => Path.Combine(Paths.ConfigPath, "meow.VelreNiaItem.cfg");
        public static string Log => log.ToString();
        public static string Tip => HUDManager.Instance.lastTip;

        // A fresh scene with a host, the plugin loaded from a config file of these lines (none: no file).
        public static void Load(params string[] configLines)
        {
            FrameLoop.Reset();
            PlushUI.Visible = false;
            TooManyEmotes.EmotesManager.allUnlockableEmotes.Clear();
            log.GetStringBuilder().Clear();
            LoadPlugin(configLines);
            Scene.Round();
        }

        // The plugin as another process would load it, from its own config file.
        public static void LoadPlugin(params string[] configLines)
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("velrenia").FullName;
            if (configLines.Length > 0) File.WriteAllLines(ConfigFile, configLines);
            Scene.LoadPlugin();
        }

        public static PlushBehaviour Plush(params float[] trackSeconds)
        {
            PlushBehaviour plush = Scene.Plush(Vector3.zero, trackSeconds.Length > 0 ? trackSeconds : new[] { 3f, 3f });
            FrameLoop.Step();
            return plush;
        }

        public static void Use(PlushBehaviour plush, int frames = 1)
        {
            plush.ItemActivate(true, true);
            FrameLoop.Run(frames);
        }
    }
}
