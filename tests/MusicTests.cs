/*
 * Checks the plush's music through its AudioSource, trackIndex and tip text. Activation plays,
 * pauses and resumes; a single clip loops; a playlist advances and wraps; and the next-track key
 * works only while the plush is held. Harness.Plush takes track lengths in seconds, two of 3 by
 * default.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using VelreNia.Example;
using Xunit;

namespace VelreNia.Tests
{
    public class MusicTests
    {
        [Fact]
        public void UsePlaysPausesAndResumes()
        {
            Harness.Load("[Music]", "Volume = 0.4");
            PlushBehaviour plush = Harness.Plush();
            AudioSource source = plush.musicSource;

            Harness.Use(plush, 15);
            Assert.True(source.isPlaying);
            Assert.Equal("track1", source.clip.name);
            Assert.Equal(0.4f, source.volume);
            Assert.Equal("♪ 1/2（左键暂停）", Harness.Tip);

            Harness.Use(plush, 10);
            // Fifteen played frames give 0.5 seconds, so frames run at 30 per second; after
            // resuming, 3 frames add 0.1.
            float pausedAt = source.time;
            Assert.False(source.isPlaying);
            Assert.Equal(0.5f, pausedAt, 2);
            Assert.Equal("暂停（左键继续）", Harness.Tip);

            Harness.Use(plush, 3);
            Assert.True(source.isPlaying);
            Assert.Equal(pausedAt + 0.1f, source.time, 3);
            Assert.Equal("继续（左键暂停）", Harness.Tip);
        }

        [Fact]
        public void ASingleClipLoopsAndAPlaylistAdvancesAndWraps()
        {
            Harness.Load("[Music]", "Mute = true");
            PlushBehaviour single = Harness.Plush(1f);
            // Forty-five frames is 1.5 seconds, past the end of the 1-second clip, so still
            // playing means it loops; Mute also sets the volume to 0.
            Harness.Use(single, 45);
            Assert.Equal("♪ 唱歌中（左键暂停）", Harness.Tip);
            Assert.True(single.musicSource.isPlaying);
            Assert.True(single.musicSource.mute);
            Assert.Equal(0f, single.musicSource.volume);

            Harness.Load();
            PlushBehaviour plush = Harness.Plush(1f, 1f);
            // Forty frames, about 1.33 seconds, reach into the second 1-second track; 30 more pass
            // its end and wrap back to track1.
            Harness.Use(plush, 40);
            Assert.Equal("track2", plush.musicSource.clip.name);
            FrameLoop.Run(30);
            Assert.Equal("track1", plush.musicSource.clip.name);
            Assert.True(plush.musicSource.isPlaying);
        }

        [Fact]
        public void TheNextKeySkipsOnlyWhileHeldAndAnUnknownNameIsReportedOnce()
        {
            foreach (string key in new[] { "F", "Foo" })
            {
                Harness.Load("[Music]", "NextKey = " + key);
                PlushBehaviour plush = Harness.Plush();
                Harness.Use(plush);
                // The plush is not held yet, so this press must not skip.
                Keyboard.current[Key.F].Press();
                FrameLoop.Step();
                Assert.Equal(0, plush.trackIndex);

                plush.isHeld = true;
                plush.playerHeldBy = Scene.Player("Holder", Vector3.zero);
                Keyboard.current[Key.F].Press();
                FrameLoop.Run(3);
                Assert.Equal(key == "F" ? 1 : 0, plush.trackIndex);
                // An unknown key name must be logged exactly once, giving a split into two parts,
                // across all frames run since Load cleared the log.
                if (key == "F") Assert.Equal("♪ 2/2（F 下一首）", Harness.Tip);
                else Assert.Equal(2, Harness.Log.Split("[VelreNia] unknown next-track key: Foo").Length);
            }
        }
    }
}
