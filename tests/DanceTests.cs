/*
 * Checks the plush's dance through Harness and Scene: each test loads a fresh scene and plugin,
 * places players, enemies and a plush, activates the plush and runs frames. It then reads the
 * players' emote flags, the animator's emoteNumber, the model transform and the enemy agents. A
 * second activation pauses the dance, and destroying the plush ends it.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using TooManyEmotes;
using UnityEngine;
using VelreNia.Example;
using Xunit;

namespace VelreNia.Tests
{
    public class DanceTests
    {
        [Fact]
        public void TheModelAndThePlayersInRangeDanceUntilPausedOrDestroyed()
        {
            // Only the vanilla emote path is checked here, so TooManyEmotes is turned off.
            Harness.Load(Harness.NoTooManyEmotes);
            PlayerControllerB near = Scene.Player("Near", new Vector3(3, 0, 0));
            PlayerControllerB far = Scene.Player("Far", new Vector3(20, 0, 0));
            PlushBehaviour plush = Harness.Plush();
            Vector3 baseScale = plush.model.localScale;

            // Near, 3 units from the plush at the origin, dances; Far, at 20, does not.
            Harness.Use(plush, 8);
            Assert.NotEqual(baseScale, plush.model.localScale);
            Assert.NotEqual(Quaternion.identity, plush.model.localRotation);
            Assert.True(near.performingEmote);
            Assert.Equal(1, near.playerBodyAnimator.GetInteger("emoteNumber"));
            Assert.False(far.performingEmote);

            // Pausing must restore the saved scale exactly, set the rotation back to identity and
            // reset emoteNumber to 0.
            plush.ItemActivate(true, true);
            Assert.Equal(baseScale, plush.model.localScale);
            Assert.Equal(Quaternion.identity, plush.model.localRotation);
            Assert.False(near.performingEmote);
            Assert.Equal(0, near.playerBodyAnimator.GetInteger("emoteNumber"));
            // Destroying the plush while it dances must stop the emote, just as a pause does.
            Harness.Use(plush, 8);
            Object.Destroy(plush.gameObject);
            Assert.False(near.performingEmote);
        }

        [Fact]
        public void TooManyEmotesPicksAnEmotePerSlotAndStopsOnPause()
        {
            Harness.Load("[Dance]", "DanceChangeInterval = 1");
            // Sit is a pose and Guitar needs a held prop, so neither may be picked.
            foreach (string name in new[] { "Sit", "Guitar", "Wave", "Spin", "Clap" })
                EmotesManager.allUnlockableEmotes.Add(new UnlockableEmote { emoteName = name, isPose = name == "Sit", requiresHeldProp = name == "Guitar" });
            PlayerControllerB local = Scene.Player("Local", new Vector3(3, 0, 0));
            var controller = local.gameObject.AddComponent<EmoteControllerPlayer>();
            PlushBehaviour plush = Harness.Plush();

            Harness.Use(plush);
            var seen = new HashSet<string>();
            // Six samples, taken 30 frames apart, must show every other emote: Wave, Spin and
            // Clap.
            for (int second = 0; second < 6; second++)
            {
                Assert.NotNull(controller.performingEmote);
                seen.Add(controller.performingEmote.emoteName);
                FrameLoop.Run(30);
            }
            Assert.Equal(new HashSet<string> { "Wave", "Spin", "Clap" }, seen);
            Assert.False(local.performingEmote);

            plush.ItemActivate(true, true);
            Assert.Null(controller.performingEmote);
        }

        [Fact]
        public void TheHeldRadiusCentresOnTheHolderAndThePrefabOverridesApply()
        {
            Harness.Load(Harness.NoTooManyEmotes);
            // The plush is held by a player at 30, so range is measured from him: Near, 4 units
            // away, dances, and Mid, 8 away, does not.
            PlayerControllerB holder = Scene.Player("Holder", new Vector3(30, 0, 0));
            PlayerControllerB near = Scene.Player("Near", new Vector3(34, 0, 0));
            PlayerControllerB mid = Scene.Player("Mid", new Vector3(38, 0, 0));
            PlushBehaviour plush = Harness.Plush();
            plush.isHeld = true;
            plush.playerHeldBy = holder;
            Harness.Use(plush);
            Assert.True(holder.performingEmote && near.performingEmote);
            Assert.False(mid.performingEmote);

            Harness.Load(Harness.NoTooManyEmotes);
            PlayerControllerB player = Scene.Player("Player", new Vector3(4, 0, 0));
            EnemyAI enemy = Scene.Enemy<EnemyAI>("Crawler", new Vector3(4, 0, 0));
            // The overrides are set before the first Step, which Harness.Plush would run at once.
            // With a radius of 3, the player and the enemy at 4 are left alone.
            plush = Scene.Plush(Vector3.zero, 3f, 3f);
            plush.radiusOverride = 3f;
            plush.weightOverride = 2.5f;
            FrameLoop.Step();
            Harness.Use(plush);
            Assert.Equal(2.5f, plush.itemProperties.weight);
            Assert.False(player.performingEmote);
            Assert.False(enemy.agent.isStopped);
        }
    }
}
