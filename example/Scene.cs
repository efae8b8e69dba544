/*
 * Creates the objects the plush code looks up in a running game. Round adds the HUD, StartOfRound
 * and RoundManager objects and, by default, a NetworkManager started as host. Player and Enemy
 * then register into StartOfRound.allPlayerScripts and RoundManager.SpawnedEnemies, so Round has
 * to run first. Plush assembles the item with its music source, its playlist and a lit child
 * model.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace VelreNia.Example
{
    // Builds what the game and the plush's asset bundle would: the round, players, enemies, the plush.
    public static class Scene
    {
        // As BepInEx would: a manager object holding the plugin, config file under Paths.ConfigPath.
        public static Plugin LoadPlugin()
        {
            // In the stub engine AddComponent calls Awake at once, so the plugin binds its config
            // before this returns.
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public static GameObject Make(string name, Vector3 position, Transform parent = null)
        {
            var go = new GameObject(name);
            // Parenting without keeping world position, then setting position, leaves the object
            // at the given world point: a Body made at (10,0,0) under an enemy there ends with
            // local position zero.
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go;
        }

        public static void Round(bool host = true)
        {
            Make("HUD", Vector3.zero).AddComponent<HUDManager>();
            Make("StartOfRound", Vector3.zero).AddComponent<StartOfRound>();
            Make("RoundManager", Vector3.zero).AddComponent<RoundManager>();
            if (host) Make("NetworkManager", Vector3.zero).AddComponent<NetworkManager>().StartHost();
        }

        // The first player made is the local one.
        public static PlayerControllerB Player(string name, Vector3 position)
        {
            var go = Make(name, position);
            var player = go.AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.playerBodyAnimator = go.AddComponent<Animator>();
            StartOfRound round = StartOfRound.Instance;
            if (round.localPlayerController == null) round.localPlayerController = player;
            // Copies the current list, treating null as empty, and appends, so creation order is
            // kept and Local stays at index 0.
            var all = new System.Collections.Generic.List<PlayerControllerB>(round.allPlayerScripts ?? new PlayerControllerB[0]) { player };
            round.allPlayerScripts = all.ToArray();
            return player;
        }

        public static T Enemy<T>(string name, Vector3 position) where T : EnemyAI, new()
        {
            var go = Make(name, position);
            var enemy = go.AddComponent<T>();
            // The enemy type's name is the object name, for example "Dog".
            enemy.enemyType = new EnemyType { enemyName = name };
            enemy.agent = go.AddComponent<NavMeshAgent>();
            Make("Body", position, go.transform).AddComponent<SkinnedMeshRenderer>();
            RoundManager.Instance.SpawnedEnemies.Add(enemy);
            return enemy;
        }

        // As the prefab would: an AudioSource, a playlist of clips this long, a child "Model" on HDRP/Lit.
        public static PlushBehaviour Plush(Vector3 position, params float[] trackSeconds)
        {
            var go = Make("VelreNiaPlush", position);
            go.AddComponent<AudioSource>();
            var plush = go.AddComponent<PlushBehaviour>();
            plush.itemProperties = new Item();
            plush.playlist = new AudioClip[trackSeconds.Length];
            for (int i = 0; i < trackSeconds.Length; i++)
                plush.playlist[i] = AudioClip.Create("track" + (i + 1), (int)(trackSeconds[i] * 44100), 2, 44100, false);
            var model = Make("Model", position, go.transform);
            // The model starts at scale 2, which Status prints as the model scale.
            model.transform.localScale = new Vector3(2f, 2f, 2f);
            var material = new Material(Shader.Find("HDRP/Lit")) { name = "PlushMat" };
            material.SetTexture(Shader.PropertyToID("_BaseColorMap"), new Texture2D(4, 4) { name = "PlushTex" });
            material.EnableKeyword("_NORMALMAP");
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
            return plush;
        }
    }
}
