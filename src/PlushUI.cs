/*
 * Runs an IMGUI settings panel, toggled by F10, that edits shared static volume and mute values
 * and reports changes through static callbacks. Update polls the new Input System for the toggle
 * key and, while the panel is open, for a left-button release, which triggers Commit. Closing the
 * panel through SetVisible also commits. OnGUI draws only while Visible, and Draw fires
 * OnVolumeChanged on every slider move for live preview, while saving waits for Commit. Every
 * entry point swallows exceptions, so a failure never escapes into the game loop.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VelreNia
{
    // 游戏内调节 UI：F10 呼出，滑杆调音量 / 开关静音。
    // 走新 InputSystem（Unity 6.3 旧 GetKeyDown/Input.mousePosition 已被拉黑）。
    public class PlushUI : MonoBehaviour
    {
        public static bool Visible;
        public static float Volume = 0.9f;
        public static bool Mute;
        public static Action<float> OnVolumeChanged;   // 拖滑杆时标脏，松手才写盘
        public static Action<bool> OnMuteChanged;
        public static Action OnCommit;                 // 关面板 / 拖完滑杆 => 音量有变化才写盘
        static float _savedVolume = -1f;               // 上次写盘时的值；没调就不写盘

        /// <summary>
        /// Commit compares only Volume against the last committed value, so a mute toggle alone
        /// does not fire OnCommit. Because _savedVolume starts at -1, the first call always fires:
        /// with Volume 0.9 the gap is 1.9.
        /// </summary>
        static void Commit()
        {
            if (Mathf.Abs(_savedVolume - Volume) <= 0.001f) return;
            _savedVolume = Volume;
            try { if (OnCommit != null) OnCommit(); } catch { }
        }

        static Texture2D _bg;
        static GUIStyle _label, _title;

        void Update()
        {
            try
            {
                var kb = Keyboard.current;
                if (kb != null && kb.f10Key.wasPressedThisFrame) SetVisible(!Visible);
                // 松开鼠标（拖完滑杆 / 点完开关）就防抖提交一次，关掉面板也提交
                if (Visible && Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame) Commit();
            }
            catch { }
        }

        static void SetVisible(bool on)
        {
            if (Visible && !on) Commit();   // 关面板 -> 把这次调整存下来
            Visible = on;
            try
            {
                // Opening forces the cursor visible; closing leaves its visibility as it was and
                // only relocks it.
                Cursor.visible = on || Cursor.visible;
                Cursor.lockState = on ? CursorLockMode.None : CursorLockMode.Locked;
            }
            catch { }
        }

        void OnGUI()
        {
            if (!Visible) return;
            try { Draw(); } catch { }
        }

        void Draw()
        {
            EnsureStyles();
            var box = new Rect(40, 40, 340, 170);
            GUI.DrawTexture(box, _bg);
            GUI.Label(new Rect(box.x + 16, box.y + 10, box.width - 32, 28), "VelreNia  音乐设置 (F10)", _title);

            GUI.Label(new Rect(box.x + 16, box.y + 52, 90, 24), "音量 " + Mathf.RoundToInt(Volume * 100) + "%", _label);
            float newVolume = GUI.HorizontalSlider(new Rect(box.x + 110, box.y + 60, box.width - 140, 20), Volume, 0f, 1f);
            // Ignoring moves of 0.001 or less keeps the callback from firing on tiny slider
            // jitter.
            if (Mathf.Abs(newVolume - Volume) > 0.001f)
            {
                Volume = newVolume;
                if (OnVolumeChanged != null) OnVolumeChanged(Volume);   // 音量立即生效 = 预览
            }

            bool newMute = GUI.Toggle(new Rect(box.x + 16, box.y + 96, box.width - 32, 24), Mute, " 静音 (mute)");
            if (newMute != Mute) { Mute = newMute; if (OnMuteChanged != null) OnMuteChanged(Mute); }

            GUI.Label(new Rect(box.x + 16, box.y + 126, box.width - 32, 34),
                "怪物白名单请改 BepInEx/config/meow.VelreNiaItem.cfg", _label);
        }

        /// <summary>
        /// Styles are built lazily from Draw, inside OnGUI, because GUI.skin can only be read
        /// there; each one is created once and reused.
        /// </summary>
        static void EnsureStyles()
        {
            if (_bg == null)
            {
                _bg = new Texture2D(1, 1);
                _bg.SetPixel(0, 0, new Color(0.32f, 0.05f, 0.05f, 0.92f));   // 偏红
                _bg.Apply();
            }
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label);
                _label.normal.textColor = new Color(1f, 0.92f, 0.92f);
                _label.fontSize = 15;
                _title = new GUIStyle(_label);
                _title.fontSize = 18;
                _title.fontStyle = FontStyle.Bold;
                _title.normal.textColor = Color.white;
            }
        }
    }
}
