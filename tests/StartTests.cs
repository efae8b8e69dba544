/*
 * Checks that a first load writes every listed default to the config file, and that an edited
 * DanceRadius decides whether a player 10 units away starts emoting.
 */
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using VelreNia.Example;
using Xunit;

namespace VelreNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingWritesTheDefaultsAndAnEditedDanceRadiusIsUsed()
        {
            Harness.Load();
            string written = File.ReadAllText(Harness.ConfigFile);
            foreach (string line in new[] { "Volume = 0.9", "NextKey = F", "DanceRadius = 15", "EnemySpinSpeed = 392.727", "EnemyFilter = ", "HostSync = True", "PlushDoubleSidedOverride = -1" })
                Assert.Contains(line, written);

            // A radius of 15 reaches the player at x = 10, so performingEmote is true; a radius of
            // 5 does not reach the player, so it stays false.
            foreach (int radius in new[] { 15, 5 })
            {
                Harness.Load(Harness.NoTooManyEmotes, "DanceRadius = " + radius);
                PlayerControllerB player = Scene.Player("Player", new Vector3(10, 0, 0));
                Harness.Use(Harness.Plush());
                Assert.Equal(radius > 10, player.performingEmote);
            }
        }
    }
}
