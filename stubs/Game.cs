// Stand-in for the game's own types, which cannot be had here: the fields this plug-in reads, set by
// the run as the game would set them.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled = true, isPlayerDead, isTypingChat, inTerminalMenu;
        public bool criticallyInjured, performingEmote, isInsideFactory, isInHangarShipRoom;
        public int health = 100;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public QuickMenuManager quickMenuManager;
        public Animator playerBodyAnimator;
        public Transform playerEye;
        public DeadBodyInfo deadBody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            // This stub only lowers health. The game's version also syncs the hit and kills the
            // player at zero.
            health -= damageNumber;
            if (health < 20) criticallyInjured = true;
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GrabbableObject : NetworkBehaviour
{
    public int scrapValue;
    public bool isInFactory, isInShipRoom;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
}

public class DeadBodyInfo : MonoBehaviour
{
    public bool isInShip;
    public GrabbableObject grabBodyObject;
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead, isOutside = true, movingTowardsTargetPlayer;
    public int currentBehaviourStateIndex;
    public GameNetcodeStuff.PlayerControllerB targetPlayer;
}

public class MaskedPlayerEnemy : EnemyAI
{
    public GameNetcodeStuff.PlayerControllerB mimickingPlayer;
    public SkinnedMeshRenderer rendererLOD0, rendererLOD1, rendererLOD2;

    public void Start() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public float fearLevel;
    public bool fearLevelIncreasing;
    public Collider shipInnerRoomBounds;

    private void Awake() => Instance = this;
    public void OnDestroy() { if (Instance == this) Instance = null; }
}
