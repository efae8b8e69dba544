// Stand-in for the game's own classes that the plugin builds on (the grabbable item, the HUD, the
// round, enemies, players). Plain holders of the state the plugin reads and writes; none of the
// game's behaviour.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class Item : UnityEngine.Object
{
    public float weight = 1f;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld, grabbable = true, isBeingUsed;
    public PlayerControllerB playerHeldBy;

    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public class PhysicsProp : GrabbableObject { }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public string lastTip;

    void Awake() { Instance = this; }

    /// <summary>
    /// Only stores the body text in lastTip and writes both texts to the console; the game's
    /// HUDManager shows the tip on screen, and here isWarning, useSave and prefsKey are ignored.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        lastTip = bodyText;
        Console.WriteLine("[tip] " + headerText + ": " + bodyText);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;

    void Awake() { Instance = this; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    void Awake() { Instance = this; }
}

public class EnemyType : UnityEngine.Object
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public NavMeshAgent agent;
    public EnemyType enemyType;
}

public class MouthDogAI : EnemyAI
{
    public float hearNoiseCooldown;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, performingEmote;
        public Animator playerBodyAnimator;
        public string playerUsername = "Player";
    }
}
