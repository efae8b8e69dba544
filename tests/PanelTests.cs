/*
 * Drives the plush's settings panel one simulated frame at a time and checks what reaches the
 * music source and the config file. F10 opens the panel and frees the cursor. A slider value
 * changes the volume at once, but the file is written only on mouse release, and a further release
 * with no new change writes nothing. The mute toggle saves straight away, a second F10 closes the
 * panel and locks the cursor, and loading with the UI disabled leaves no PlushUI in the scene.
 */
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace VelreNia.Tests
{
    public class PanelTests
    {
        /// <summary>
        /// Each helper sets one input and then steps one frame, so the code under test has reacted
        /// before the next assertion runs.
        /// </summary>
        static void PressF10()
        {
            Keyboard.current.f10Key.Press();
            FrameLoop.Step();
        }

        static void ReleaseMouse()
        {
            Mouse.current.leftButton.Release();
            FrameLoop.Step();
        }

        static void Slide(float value)
        {
            GUI.nextSliderValue = value;
            FrameLoop.Step();
        }

        [Fact]
        public void TheSliderSetsTheVolumeAtOnceAndTheReleaseSavesIt()
        {
            Harness.Load();
            PlushBehaviour plush = Harness.Plush();
            Harness.Use(plush);

            PressF10();
            Assert.True(PlushUI.Visible && Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Contains("音量 90%", GUI.drawn);
            Assert.Contains("怪物白名单请改 BepInEx/config/meow.VelreNiaItem.cfg", GUI.drawn);

            Slide(0.5f);
            Assert.Equal(0.5f, plush.musicSource.volume);
            // The file still holds the old 0.9 here, which shows that sliding alone does not save.
            Assert.Contains("Volume = 0.9", File.ReadAllText(Harness.ConfigFile));

            ReleaseMouse();
            Assert.Contains("Volume = 0.5", File.ReadAllText(Harness.ConfigFile));
        }

        [Fact]
        public void NoChangeWritesNothingMuteIsKeptAndTheFileDecides()
        {
            Harness.Load("[Music]", "Volume = 0.3");
            PlushBehaviour plush = Harness.Plush();
            Harness.Use(plush);
            PressF10();
            Assert.Contains("音量 30%", GUI.drawn);
            Slide(0.7f);
            ReleaseMouse();
            // The file is deleted between two releases, so its absence proves the second release,
            // with no slider change since the first, wrote nothing.
            File.Delete(Harness.ConfigFile);
            ReleaseMouse();
            Assert.False(File.Exists(Harness.ConfigFile));

            // The toggle recreates the file on its own frame, without any mouse release.
            GUI.nextToggleValue = true;
            FrameLoop.Step();
            Assert.True(plush.musicSource.mute);
            Assert.Contains("Mute = True", File.ReadAllText(Harness.ConfigFile));

            PressF10();
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Empty(GUI.drawn);

            Harness.Load("[UI]", "EnableUI = false");
            Assert.Empty(Object.FindObjectsOfType<PlushUI>());
        }
    }
}
