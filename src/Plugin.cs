/*
 * Binds every setting in Awake and hands each one to PlushBehaviour or VisualFix as a delegate
 * that reads the entry when called, so later changes are seen without binding again. PlushUI gets
 * the starting volume and mute, plus callbacks that write into the same entries and push the
 * values onto every plush's music source at once. The Bind calls run before SaveOnConfigSet is
 * turned off. After that, the file is written only on a mute change or through PlushUI.OnCommit.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace VelreNia
{
    // 入口：绑定配置（BepInEx/config/meow.VelreNiaItem.cfg），把每个 Config* 和 UI 回调接上。
    [BepInPlugin("meow.VelreNiaItem", "VelreNia", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ConfigEntry<float> volume = Config.Bind("Music", "Volume", 0.9f, "Music volume, 0 to 1");
            ConfigEntry<bool> mute = Config.Bind("Music", "Mute", false, "Mute the plush");
            ConfigEntry<string> nextKey = Config.Bind("Music", "NextKey", "F", "Key that skips to the next track while the plush is held");
            ConfigEntry<float> danceRadius = Config.Bind("Dance", "DanceRadius", 15f, "Players within this radius of the plush dance");
            ConfigEntry<float> heldDanceRadius = Config.Bind("Dance", "HeldDanceRadius", 6f, "Dance radius around the holder while the plush is held");
            ConfigEntry<float> danceChangeInterval = Config.Bind("Dance", "DanceChangeInterval", 6f, "Seconds between TooManyEmotes emote changes");
            ConfigEntry<bool> tooManyEmotes = Config.Bind("Dance", "TooManyEmotes", true, "Use TooManyEmotes emotes when that mod is installed");
            ConfigEntry<bool> enemyDance = Config.Bind("Enemies", "EnemyDance", true, "Enemies in range freeze and dance");
            ConfigEntry<float> enemyRadius = Config.Bind("Enemies", "EnemyRadius", 15f, "Enemies within this radius dance");
            ConfigEntry<float> enemySpinSpeed = Config.Bind("Enemies", "EnemySpinSpeed", 392.727f, "Degrees per second a dancing enemy turns");
            ConfigEntry<bool> enemyQBounce = Config.Bind("Enemies", "EnemyQBounce", true, "Dancing enemies squash and stretch");
            ConfigEntry<string> enemyFilter = Config.Bind("Enemies", "EnemyFilter", "", "Enemies that dance, separated by , ; or | (empty = all)");
            ConfigEntry<bool> hostSync = Config.Bind("Network", "HostSync", true, "Clients use the host's EnemyFilter");
            ConfigEntry<bool> enableUI = Config.Bind("UI", "EnableUI", true, "F10 opens the settings panel");
            ConfigEntry<bool> useUnlit = Config.Bind("Visual", "PlushUseUnlit", true, "Put the plush's materials on HDRP/Unlit");
            // -1 leaves the material's own setting; 0 and 1 force single-sided or double-sided.
            ConfigEntry<int> doubleSided = Config.Bind("Visual", "PlushDoubleSidedOverride", -1, "-1 keep, 0 cull back faces, 1 double-sided");
            ConfigEntry<float> smoothness = Config.Bind("Visual", "PlushSmoothness", -1f, "Lit smoothness, -1 keeps it");
            ConfigEntry<float> emission = Config.Bind("Visual", "PlushEmission", -1f, "Lit emission grey, -1 keeps it");
            // 拖滑杆不写盘，松手 / 关面板时才写
            Config.SaveOnConfigSet = false;

            PlushBehaviour.ConfigVolume = () => volume.Value;
            PlushBehaviour.ConfigMute = () => mute.Value;
            PlushBehaviour.ConfigNextKey = () => nextKey.Value;
            PlushBehaviour.ConfigDanceRadius = () => danceRadius.Value;
            PlushBehaviour.ConfigHeldDanceRadius = () => heldDanceRadius.Value;
            PlushBehaviour.ConfigDanceChangeInterval = () => danceChangeInterval.Value;
            PlushBehaviour.ConfigTooManyEmotes = () => tooManyEmotes.Value;
            PlushBehaviour.ConfigEnemyDance = () => enemyDance.Value;
            PlushBehaviour.ConfigEnemyRadius = () => enemyRadius.Value;
            PlushBehaviour.ConfigEnemySpinSpeed = () => enemySpinSpeed.Value;
            PlushBehaviour.ConfigEnemyQBounce = () => enemyQBounce.Value;
            PlushBehaviour.ConfigEnemyFilter = () => enemyFilter.Value;
            PlushBehaviour.ConfigHostSync = () => hostSync.Value;
            PlushBehaviour.ConfigEnableUI = () => enableUI.Value;
            VisualFix.ConfigUnlit = () => useUnlit.Value;
            VisualFix.ConfigDoubleSidedOverride = () => doubleSided.Value;
            VisualFix.ConfigSmoothness = () => smoothness.Value;
            VisualFix.ConfigEmission = () => emission.Value;
            VisualFix.Log = Logger.LogInfo;

            // Copied once at load; after this PlushUI holds its own values.
            PlushUI.Volume = volume.Value;
            PlushUI.Mute = mute.Value;
            // A volume change only updates memory and the plushes; the dragged value reaches disk
            // through OnCommit.
            PlushUI.OnVolumeChanged = v => { volume.Value = v; ApplyToPlushes(volume.Value, mute.Value); };
            // A mute click is saved at once, unlike a slider drag.
            PlushUI.OnMuteChanged = m => { mute.Value = m; Config.Save(); ApplyToPlushes(volume.Value, mute.Value); };
            PlushUI.OnCommit = Config.Save;
            // With EnableUI false at load no panel object is created, though the callbacks above
            // stay set.
            if (enableUI.Value)
            {
                var ui = new GameObject("VelreNiaUI");
                // Keeps the panel object across scene loads.
                DontDestroyOnLoad(ui);
                ui.AddComponent<PlushUI>();
            }
            Logger.LogInfo("VelreNia 1.0.0 loaded");
        }

        // 面板在 Update 之后画，所以当帧直接改正在播放的音源
        private static void ApplyToPlushes(float volume, bool mute)
        {
            // Looks the plushes up on every change, so plushes spawned after load are covered too.
            foreach (PlushBehaviour plush in FindObjectsOfType<PlushBehaviour>())
            {
                if (plush.musicSource == null) continue;
                plush.musicSource.mute = mute;
                // Muting also drops volume to 0; unmuting restores the clamped setting, so 1.3
                // becomes 1.
                plush.musicSource.volume = mute ? 0f : Mathf.Clamp01(volume);
            }
        }
    }
}
