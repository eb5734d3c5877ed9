// Stand-in for the game's own classes (Assembly-CSharp): the fields the plugin reads and the
// methods it calls or patches, under the game's names, with plain bodies. Written from the
// plugin's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using TMPro;

public enum CauseOfDeath { Unknown, Gravity, Suffocation, Mauling }
public enum LevelWeatherType { None = -1, Rainy, Eclipsed }

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public SelectableLevel currentLevel;
    public float mapSizeMultiplier = 1f;
    public int currentDungeonType = -1;
    public bool dungeonCompletedGenerating;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public List<ulong> playersFinishedGeneratingFloor = new List<ulong>();
    public DunGen.DungeonGenerator dungeonGenerator;
    public void DespawnEnemyOnServer(NetworkObjectReference enemyNetworkObject)
    {
        if (enemyNetworkObject.TryGet(out NetworkObject networkObject)) networkObject.Despawn();
    }
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) { }
    private void Awake() { Instance = this; }
    private void Update() { }
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel) { }
    /// <summary>The level's size times the map multiplier becomes the generator's length multiplier.</summary>
    public void GenerateNewFloor()
    {
        if (dungeonGenerator == null) dungeonGenerator = new DunGen.DungeonGenerator();
        dungeonGenerator.LengthMultiplier = currentLevel.factorySizeMultiplier * mapSizeMultiplier;
        dungeonGenerator.Generate();
    }
    public void GeneratedFloorPostProcessing() { }
    public void FinishGeneratingLevel() { }
    public void FinishGeneratingNewLevelClientRpc() { }
    private void Generator_OnGenerationStatusChanged(DunGen.DungeonGenerator generator, DunGen.GenerationStatus status) { }
    public void SetExitIDs(Vector3 mainEntrancePosition) { }
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        foreach (EntranceTeleport t in FindObjectsOfType<EntranceTeleport>())
            if (t.entranceId == 0 && t.isEntranceToBuilding == getOutsideEntrance)
                return getTeleportPosition && t.entrancePoint != null ? t.entrancePoint.position : t.transform.position;
        return Vector3.zero;
    }
    public void SpawnScrapInLevel() { }
    public void RefreshEnemiesList() { }
    public void PlotOutEnemiesForNextHour() { }
    public void SpawnEnemiesOutside() { }
    public void SpawnDaytimeEnemiesOutside() { }
    public void SpawnOutsideHazards() { }
    public void SpawnWeedEnemies(int currentHour) { }
    public bool SpawnRandomOutsideEnemy(GameObject[] spawnPoints, float timeUpToCurrentHour) => SpawnRandomEnemy(currentLevel.OutsideEnemies, spawnPoints);
    public bool SpawnRandomDaytimeEnemy(GameObject[] spawnPoints, float timeUpToCurrentHour) => SpawnRandomEnemy(currentLevel.DaytimeEnemies, spawnPoints);
    /// <summary>Spawns one enemy of the list at one of the points; answers whether one spawned.</summary>
    private bool SpawnRandomEnemy(List<SpawnableEnemyWithRarity> enemies, GameObject[] spawnPoints)
    {
        if (enemies.Count == 0 || spawnPoints.Length == 0) return false;
        EnemyType type = enemies[UnityEngine.Random.Range(0, enemies.Count)].enemyType;
        Vector3 position = spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)].transform.position;
        return SpawnEnemyGameObject(position, 0f, -1, type).TryGet(out NetworkObject _);
    }
    public void AssignRandomEnemyToVent(EnemyVent vent, float spawnTime) { }
    public void SpawnEnemyOnServer(Vector3 spawnPosition, float yRot, int enemyNumber = -1) { }
    /// <summary>Spawns a copy of the type's prefab; the stand-in keeps prefabs inactive, so the copy is switched on.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        enemy.SetActive(true);
        NetworkObject networkObject = enemy.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(true);
        return networkObject;
    }
    /// <summary>
    /// Despawns everything when told to; otherwise what lies outside the ship, what is
    /// deactivated, and on a team wipe every scrap item. What stays is marked as persisted.
    /// </summary>
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        bool allDead = StartOfRound.Instance != null && StartOfRound.Instance.allPlayersDead;
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            if (despawnAllItems || (!item.isHeld && !item.isInShipRoom) || item.deactivated || (allDead && item.itemProperties != null && item.itemProperties.isScrap))
            {
                if (item.NetworkObject != null && item.NetworkObject.IsSpawned) item.NetworkObject.Despawn();
                else Destroy(item.gameObject);
            }
            else
            {
                item.scrapPersistedThroughRounds = true;
            }
        }
    }
}
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public bool allPlayersDead;
    public int livingPlayers;
    public int connectedPlayersAmount;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipDoorsEnabled;
    public bool hangarDoorsClosed;
    public bool suckingPlayersOutOfShip;
    public bool suckingFurnitureOutOfShip;
    public int randomMapSeed;
    public Transform elevatorTransform;
    public Transform middleOfShipNode;
    public Transform shipDoorNode;
    public Transform outsideDoorPosition;
    public Collider shipBounds;
    public Camera activeCamera;
    public Camera spectateCamera;
    public bool overrideSpectateCamera;
    public AudioClip[] creakOpenDoorMetal = new AudioClip[0];
    public AudioClip[] creakOpenDoorWooden = new AudioClip[0];
    public AudioClip[] shutDoorMetal = new AudioClip[0];
    public AudioClip hitPlayerSFX;
    public AudioClip openingHangarDoorAudio;
    public AudioSource shipDoorAudioSource;
    public void SetDoorsClosedServerRpc(bool closed) { SetShipDoorsClosed(closed); }
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null) { }
    public void SwitchCamera(Camera newCamera) { activeCamera = newCamera; }
    private void Awake() { Instance = this; }
    private void Start() { }
    private void Update() { if (suckingPlayersOutOfShip) SuckLocalPlayerOutOfShipDoor(); }
    private void LateUpdate() { }
    public void StartGame() { }
    public void ShipLeave() { }
    public void SetShipReadyToLand() { inShipPhase = true; shipHasLanded = false; }
    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            player.isPlayerDead = false;
            player.health = 100;
        }
        allPlayersDead = false;
        livingPlayers = allPlayerScripts.Length;
    }
    /// <summary>Puts every piece of furniture back at its default spot.</summary>
    public void ResetShip()
    {
        allPlayersDead = false;
        foreach (PlaceableShipObject placeable in FindObjectsOfType<PlaceableShipObject>())
        {
            placeable.transform.position = Vector3.zero;
            placeable.transform.eulerAngles = Vector3.zero;
        }
    }
    public void ResetShipFurniture(bool onlyClearBoughtFurniture = false, bool despawnProps = true) { }
    public void LoadUnlockables() { }
    public void AutoSaveShipData() { }
    public void EndPlayersFiredSequenceClientRpc() { }
    public void SetShipDoorsClosed(bool closed) { hangarDoorsClosed = closed; }
    public void SetShipDoorsOverheatServerRpc()
    {
        HangarShipDoor door = FindObjectOfType<HangarShipDoor>();
        if (door != null) door.overheated = true;
        SetShipDoorsClosed(false);
    }
    /// <summary>Pulls the local player out through the open door.</summary>
    public void SuckLocalPlayerOutOfShipDoor()
    {
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        player.externalForces += Vector3.back * 25f;
    }
    /// <summary>The living do not hear the dead; the dead hear everyone, flat.</summary>
    public void UpdatePlayerVoiceEffects()
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player == local || player.voicePlayerState == null) continue;
            player.voicePlayerState.Volume = !player.isPlayerDead || local.isPlayerDead ? 1f : 0f;
            if (player.currentVoiceChatAudioSource != null) player.currentVoiceChatAudioSource.spatialBlend = player.isPlayerDead ? 0f : 1f;
        }
    }
    private IEnumerator openingDoorsSequence() { yield break; }
}
public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    public HUDElement Inventory = new HUDElement();
    public Image[] itemSlotIconFrames = new Image[0];
    public Image[] itemSlotIcons = new Image[0];
    public Image itemOnlySlotIconFrame;
    public Image itemOnlySlotIcon;
    public TextMeshProUGUI utilitySlotKeyText;
    public Image holdingTwoHandedItem;
    public Image holdInteractionFillAmount;
    public float holdFillAmount;
    public TextMeshProUGUI spectatingPlayerText;
    public TextMeshProUGUI loadingText;
    public Animator LoadingScreen;
    public Animator gameOverAnimator;
    public AudioLowPassFilter audioListenerLowPass;
    private float playerPingingScan;
    private List<ScanNodeProperties> nodesOnScreen = new List<ScanNodeProperties>();
    public void ClearControlTips() { }
    public bool HoldInteractionFill(float timeToHold, float speedMultiplier = 1f) { holdFillAmount += Time.deltaTime * speedMultiplier; return holdFillAmount >= timeToHold; }
    public void PingHUDElement(HUDElement element, float delay = 2f, float startAlpha = 1f, float endAlpha = 0.2f) { }
    public void RemoveSpectateUI() { }
    public void SetCracksOnVisor(float amount) { }
    public void ShakeCamera(ScreenShakeType shakeType) { }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
    private void Awake() { Instance = this; }
    private void Start() { }
    private void Update() { playerPingingScan -= Time.deltaTime; }
    public List<string> ChatMessageHistory = new List<string>();
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        ChatMessageHistory.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage);
    }
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) => AddChatMessage(chatMessage, "", playerId);
    private void AssignNewNodes(PlayerControllerB playerScript) { }
    /// <summary>Hidden when the element index is beyond the HUD's nodes or the local player is out of the node's range.</summary>
    private bool NodeIsNotVisible(ScanNodeProperties node, int elementIndex)
    {
        float distance = Vector3.Distance(GameNetworkManager.Instance.localPlayerController.transform.position, node.transform.position);
        return elementIndex >= nodesOnScreen.Count || distance < node.minRange || distance > node.maxRange;
    }
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public TextMeshProUGUI globalNotificationText;
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
    }
    public void DisplayGlobalNotification(string displayText)
    {
        if (globalNotificationText != null) globalNotificationText.text = displayText;
    }
    public void SetSpectatingTextToPlayer(PlayerControllerB playerScript) { }
}
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }
    private void Awake() { Instance = this; }
    public bool currentDayTimeStarted;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float globalTimeSpeedMultiplier = 1f;
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    public int profitQuota = 130;
    public int timesFulfilledQuota;
    public float totalTime = 900f;
    public float timeUntilDeadline;
    public int daysUntilDeadline;
    public QuotaSettings quotaVariables = new QuotaSettings();

    /// <summary>Server side: starts the next quota and tells every client, which resets the deadline.</summary>
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        SyncNewProfitQuotaClientRpc(profitQuota, timesFulfilledQuota);
    }

    public void SyncNewProfitQuotaClientRpc(int newProfitQuota, int fulfilledQuota)
    {
        profitQuota = newProfitQuota;
        timesFulfilledQuota = fulfilledQuota;
        timeUntilDeadline = totalTime * quotaVariables.deadlineDaysAmount;
        daysUntilDeadline = quotaVariables.deadlineDaysAmount;
    }
}
[Serializable]
public class QuotaSettings
{
    public int deadlineDaysAmount = 3;
}
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public int connectedPlayers = 1;
    private void Awake() { Instance = this; }
    public void ResetUnlockablesListValues(bool onlyResetPrices = false) { }
}
public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; set; }
    public UnityEngine.Audio.AudioMixerGroup[] playerVoiceMixers = new UnityEngine.Audio.AudioMixerGroup[0];
}
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; set; }
    public UnityEngine.InputSystem.PlayerInput playerInput;
    private void Awake() { Instance = this; }
}
public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public SelectableLevel[] moonsCatalogueList = new SelectableLevel[0];
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();
    public TMP_InputField screenText;
    public bool terminalInUse;
    private void Start() { }
    private void Update() { }
    public void BeginUsingTerminal() { }
    public void QuitTerminal(bool syncTerminalInUse = true) { }
    /// <summary>The game stocks a few random decor items at a time.</summary>
    public void RotateShipDecorSelection()
    {
        List<TerminalNode> all = StartOfRound.Instance.unlockablesList.unlockables
            .Where(u => u.shopSelectionNode != null && !u.alwaysInStock).Select(u => u.shopSelectionNode).ToList();
        ShipDecorSelection.Clear();
        ShipDecorSelection.AddRange(all.OrderBy(_ => UnityEngine.Random.value).Take(2));
    }
    /// <summary>
    /// Returns the text unchanged in this stub; the game fills placeholders in terminal text before
    /// showing it.
    /// </summary>
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node) => modifiedDisplayText;
}
public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int buyRerouteToMoon = -1;
    public int itemCost;
    public int shipUnlockableID = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}
public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}
public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
}
public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public int levelID;
    public bool lockedForDemo;
    public bool planetHasTime = true;
    public float factorySizeMultiplier = 1f;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}
public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool destroyOnDeath = true;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool spawningDisabled;
}
public class EnemyVent : NetworkBehaviour { }
public class Item : ScriptableObject
{
    public string itemName = "";
    public bool isScrap;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool disallowUtilitySlot;
    public string pocketAnim = "";
    public Sprite itemIcon;
    public int maxValue;
    public GameObject spawnPrefab;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
}
public class ItemGroup : ScriptableObject { }
public class SpawnableOutsideObject : ScriptableObject
{
    public GameObject prefabToSpawn;
}
public class SpawnableOutsideObjectWithRarity
{
    public SpawnableOutsideObject spawnableObject;
}
public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public bool set2D;
}
public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
public class SpawnableEnemyWithRarity
{
    public SpawnableEnemyWithRarity() { }
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
    public EnemyType enemyType;
    public int rarity;
}
public class SpawnableItemWithRarity
{
    public SpawnableItemWithRarity() { }
    public SpawnableItemWithRarity(Item spawnableItem, int rarity) { this.spawnableItem = spawnableItem; this.rarity = rarity; }
    public Item spawnableItem;
    public int rarity;
}
public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public int thisEnemyIndex;
    public float stunNormalizedTimer;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public Collider mainCollider;
    public NetworkObject thisNetworkObject;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public void CancelSpecialAnimationWithPlayer() { inSpecialAnimationWithPlayer = null; }
    /// <summary>
    /// In this stub the hit is applied only on this client, through HitEnemy, and hitDirection is
    /// dropped. The game also sends the hit through the server so other clients apply it.
    /// </summary>
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);
    public void KillEnemyServerRpc(bool destroy) => KillEnemy(destroy);
    public virtual void Start() { }
    public virtual void Update() { if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime; }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    public void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy && enemyType != null && enemyType.destroyOnDeath) Destroy(gameObject);
    }
    /// <summary>Touching a player hurts them.</summary>
    public virtual void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
        if (player != null) player.DamagePlayer(30, true, true, CauseOfDeath.Mauling);
    }
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false) => agent.SetDestination(position);
}
public class SandWormAI : EnemyAI
{
    public AudioSource groundAudio;
    public override void Start() { base.Start(); }
    public void EatPlayer(PlayerControllerB playerScript) { }
}
public class SpringManAI : EnemyAI
{
    public override void OnCollideWithPlayer(Collider other) { base.OnCollideWithPlayer(other); }
}
public class JesterAI : EnemyAI
{
    public AudioSource farAudio;
    public void KillPlayerServerRpc(int playerId) { }
}
public class ClaySurgeonAI : EnemyAI
{
    public bool isJumping;
    public SkinnedMeshRenderer skin;
    public AudioSource musicAudio;
    public AudioSource musicAudio2;
    public override void OnCollideWithPlayer(Collider other) { base.OnCollideWithPlayer(other); }
}
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool isPocketed;
    public bool deactivated;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool scrapPersistedThroughRounds;
    public PlayerControllerB playerHeldBy;
    public PlayerControllerB previousPlayerHeldBy;
    public bool isBeingUsed;
    public virtual void EquipItem() { isPocketed = false; }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { isBeingUsed = used; }
    public virtual void PocketItem() { isPocketed = true; }
}
public class FlashlightItem : GrabbableObject
{
    public override void PocketItem() { base.PocketItem(); }
}
public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public AudioSource entrancePointAudio;
    public EntranceTeleport exitScript;
    public Transform exitPoint;
    public Animator thisEntranceAnimator;
    private bool exitPointDoesntExist = true;
    private bool playingCreakAudio;
    public bool FindExitPoint()
    {
        exitPointDoesntExist = exitScript == null;
        return !exitPointDoesntExist;
    }
    /// <summary>Moves the local player to the paired door; a door with no pair goes nowhere.</summary>
    public void TeleportPlayer()
    {
        if (exitScript == null) return;
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        player.TeleportPlayer(exitScript.entrancePoint != null ? exitScript.entrancePoint.position : exitScript.transform.position);
        player.isInsideFactory = isEntranceToBuilding;
    }
    /// <summary>Plays one of the three creak clips the game expects, whatever the list holds.</summary>
    public void PlayCreakSFX()
    {
        entrancePointAudio.PlayOneShot(StartOfRound.Instance.creakOpenDoorMetal[UnityEngine.Random.Range(0, 3)]);
        playingCreakAudio = true;
    }
}
public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public MeshFilter mainMesh;
    public Collider placeObjectCollider;
}
public class HangarShipDoor : NetworkBehaviour
{
    public bool buttonsEnabled = true;
    public float doorPower = 1f;
    public bool overheated;
    public TextMeshProUGUI doorPowerDisplay;
    public InteractTrigger triggerScript;
    public float doorPowerDuration = 30f;
    /// <summary>Closed doors on a moon run out of power; at zero they overheat and open.</summary>
    private void Update()
    {
        if (StartOfRound.Instance.hangarDoorsClosed && StartOfRound.Instance.shipHasLanded)
        {
            doorPower = Mathf.Clamp01(doorPower - Time.deltaTime / doorPowerDuration);
            if (doorPower <= 0f && !overheated) StartOfRound.Instance.SetShipDoorsOverheatServerRpc();
        }
        else
        {
            doorPower = Mathf.Clamp01(doorPower + Time.deltaTime / doorPowerDuration);
        }
    }
    public void PlayDoorAnimation(bool closed) { }
    public void SetDoorButtonsEnabled(bool doorButtonsEnabled) { }
    private void SetScreenDisplay() { }
}
public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; set; }
    private void Awake() { Instance = this; }
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        placeableObject.transform.position = placementPosition;
        placeableObject.transform.eulerAngles = placementRotation;
    }
    public void ResetShipObjectToDefaultPosition(PlaceableShipObject placeableObject) { }
}
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
    public string subText = "";
    public int nodeType;
    public int minRange = 5;
    public int maxRange = 7;
    public bool requiresLineOfSight = true;
}
public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
    public bool sinkingLocalPlayer;
    public void StopSinkingLocalPlayer(PlayerControllerB playerScript) { sinkingLocalPlayer = false; }
    /// <summary>The local player standing in it starts sinking.</summary>
    public void OnTriggerStay(Collider other)
    {
        PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
        if (player != null && player == GameNetworkManager.Instance.localPlayerController) sinkingLocalPlayer = true;
    }
}
public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isDoorOpened;
    public void LockDoor(float timeToLockPick = 30f) { isLocked = true; }
    /// <summary>
    /// In this stub only the local flag is cleared; the game sends the unlock through the server to
    /// every client.
    /// </summary>
    public void UnlockDoorSyncWithServer() { isLocked = false; }
    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) { if (!isLocked) isDoorOpened = !isDoorOpened; }
}
public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public PlayerControllerB playerScript;
    public GrabbableObject grabBodyObject;
}
public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
}
public class SpikeRoofTrap : NetworkBehaviour
{
    private EntranceTeleport[] entrancesInLevel;
    private bool nearEntrance;
    private void Update() { nearEntrance = GetNearEntrance(); }
    private bool GetNearEntrance()
    {
        for (int i = 0; i < entrancesInLevel.Length; i++)
            if (Vector3.Distance(entrancesInLevel[i].transform.position, transform.position) < 7f) return true;
        return false;
    }
}
public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam;
    public Transform targetedPlayer;
    private void LateUpdate() { cam.transform.position = targetedPlayer.position + Vector3.up * 100f; }
}
public class UnlockableItem
{
    public string unlockableName = "";
    public bool spawnPrefab;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool inStorage;
    public bool hasBeenMoved;
    public bool alwaysInStock;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
    public TerminalNode shopSelectionNode;
}
public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}
public enum ScreenShakeType { Small, Big }
public class HUDElement
{
}
public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public bool isLadder;
    public bool twoHandedItemAllowed = true;
    public bool isPlayingSpecialAnimation;
    public Transform bottomOfLadderPosition;
    private PlayerControllerB playerUsing;

    /// <summary>A ladder puts the player into its climb; a trigger that refuses two-handed items refuses them.</summary>
    public void Interact(Transform playerTransform)
    {
        PlayerControllerB player = playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null;
        if (!interactable || player == null || isPlayingSpecialAnimation) return;
        if (player.twoHanded && !twoHandedItemAllowed) return;
        // In this stub a trigger that is not a ladder does nothing; the game's InteractTrigger
        // also runs its interact event for ordinary triggers.
        if (!isLadder) return;
        isPlayingSpecialAnimation = true;
        playerUsing = player;
        player.isClimbingLadder = true;
        player.inSpecialInteractAnimation = true;
        player.currentTriggerInAnimationWith = this;
    }

    public void StopSpecialAnimation()
    {
        if (playerUsing != null)
        {
            playerUsing.isClimbingLadder = false;
            playerUsing.inSpecialInteractAnimation = false;
            playerUsing.currentTriggerInAnimationWith = null;
        }
        playerUsing = null;
        isPlayingSpecialAnimation = false;
    }
}
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies = true;
    public bool alwaysAllowHitting;
}
public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}
public class AutoParentToShip : MonoBehaviour
{
    public int unlockableID = -1;
}
public class ForestGiantAI : EnemyAI { }
public class RadMechAI : EnemyAI
{
    public Collider ownCollider;
    public AudioSource flyingDistantAudio;
    public AudioSource engineSFX;
    public AudioSource chargeForwardAudio;
    public AudioSource blowtorchAudio;
    public AudioSource LocalLRADAudio;
    public AudioSource LocalLRADAudio2;
    public void DisableThrusterSmoke() { }
    public void DisableSpotlight() { }
    public void DisableBlowtorch() { }
    public void CancelTorchPlayerAnimation() { }
    public void CancelSpecialAnimations() { }
}
public class BlobAI : EnemyAI { }
public class DressGirlAI : EnemyAI
{
    public AudioSource heartbeatMusic;
    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false) { }
}
public class CentipedeAI : EnemyAI
{
    /// <summary>Calls base first and then takes the HP itself, as the game's own enemies do.</summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        enemyHP -= force;
    }
}
public class MouthDogAI : EnemyAI
{
    public void StopKillAnimationServerRpc() { }
}
public class RedLocustBees : EnemyAI
{
    public AudioSource beesIdle;
    public AudioSource beesDefensive;
    public AudioSource beesAngry;
    public AudioSource beeZapAudio;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isTypingChat;
        public bool isClimbingLadder;
        public bool isFreeCamera;
        public bool isGrabbingObjectAnimation;
        public bool isHoldingObject;
        public bool inSpecialInteractAnimation;
        public bool inVehicleAnimation;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public bool criticallyInjured;
        public bool hasBeenCriticallyInjured;
        public bool bleedingHeavily;
        public bool clampLooking;
        public bool disableInteract;
        public bool disableLookInput;
        public bool disableMoveInput;
        public bool overridePoisonValue;
        public bool setPositionOfDeadPlayer;
        public bool hasBegunSpectating;
        public float fallValue;
        public float fallValueUncapped;
        public Vector3 externalForces;
        public Vector2 moveInputVector;
        public bool isSinking;
        public Vector3 placeOfDeath;
        public Vector3 serverPlayerPosition;
        public int currentItemSlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyHeldObjectServer;
        public GameObject heldObjectServerCopy;
        public DeadBodyInfo deadBody;
        public EnemyAI inAnimationWithEnemy;
        public EnemyAI enemyWaitingForBodyRagdoll;
        public InteractTrigger currentTriggerInAnimationWith;
        public PlayerControllerB spectatedPlayerScript;
        public Camera gameplayCamera;
        public TextMeshProUGUI cursorTip;
        public Light helmetLight;
        public Animator playerBodyAnimator;
        public AudioSource movementAudio;
        public CharacterController thisController;
        public QuickMenuManager quickMenuManager;
        public AudioSource currentVoiceChatAudioSource;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public Dissonance.VoicePlayerState voicePlayerState;
        public bool voiceMuffledByEnemy;
        public void ChangeAudioListenerToObject(GameObject addToObject) { }
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false) { }
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { }
        public void ResetZAndXRotation() { }
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject) { gObject.isInShipRoom = droppedInShipRoom; gObject.isInElevator = droppedInElevator; }
        /// <summary>
        /// In this stub only the position is set, and the rotation arguments are ignored; the game
        /// also turns the player when withRotation is true.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) { transform.position = pos; }
        private float timeSinceSwitchingSlots = 1f;
        private bool throwingObject;
        private void Awake() { }
        private void Update()
        {
            timeSinceSwitchingSlots += Time.deltaTime;
            if (IsOwner && isPlayerControlled && !isPlayerDead) SetHoverTipAndCurrentInteractTrigger();
        }
        /// <summary>Marks the player dead where they stand and leaves a body there.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            placeOfDeath = transform.position;
            StartOfRound round = StartOfRound.Instance;
            round.livingPlayers--;
            round.allPlayersDead = round.livingPlayers <= 0;
            if (spawnBody)
            {
                GameObject body = new GameObject("PlayerRagdoll");
                body.transform.position = transform.position + positionOffset;
                deadBody = body.AddComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
                deadBody.playerObjectId = Array.IndexOf(round.allPlayerScripts, this);
            }
        }
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }
        public void BeginGrabObject() { }
        public void DespawnHeldObject() { }
        private void DespawnHeldObjectOnClient() { }
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (currentlyHeldObjectServer == null) return;
            SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, placeObject ? placePosition : transform.position, currentlyHeldObjectServer);
        }
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool dropFromServer = false, bool onlyDropHeldItem = false, Vector3 syncedPlayerPosition = default, Vector3 syncedHeldObjectPosition = default, Vector3 syncedHeldObjectRotation = default, Vector3 syncedPlayerCamPosition = default, Vector3 syncedPlayerCamRotation = default)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != null) DropHeldItem(ItemSlots[i], itemsFall, disconnecting, syncedPlayerPosition, syncedHeldObjectPosition, syncedHeldObjectRotation, syncedPlayerCamPosition, syncedPlayerCamRotation, false, false);
                ItemSlots[i] = null;
            }
            if (ItemOnlySlot != null) DropHeldItem(ItemOnlySlot, itemsFall, disconnecting, syncedPlayerPosition, syncedHeldObjectPosition, syncedHeldObjectRotation, syncedPlayerCamPosition, syncedPlayerCamRotation, false, false);
            ItemOnlySlot = null;
            currentlyHeldObjectServer = null;
            currentlyHeldObject = null;
            isHoldingObject = false;
            twoHanded = false;
        }
        private void DropHeldItem(GrabbableObject dropObject, bool itemsFall, bool disconnecting, Vector3 syncedPlayerPosition, Vector3 syncedHeldObjectPosition, Vector3 syncedHeldObjectRotation, Vector3 syncedPlayerCamPosition, Vector3 syncedPlayerCamRotation, bool a, bool b)
        {
            dropObject.isHeld = false;
            dropObject.playerHeldBy = null;
            dropObject.transform.position = transform.position;
        }
        private void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject networkObject)) return;
            GrabbableObject item = networkObject.GetComponentInChildren<GrabbableObject>();
            int slot = FirstEmptyItemSlot(item);
            if (item == null || slot == -1) return;
            item.isHeld = true;
            item.playerHeldBy = this;
            SwitchToItemSlot(slot, item);
        }
        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem) { if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Grab", setTrue); }
        private void SwitchToSlotServerRpc(int slot) { }
        public int FirstEmptyItemSlot(GrabbableObject attemptingGrab = null)
        {
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == null) return i;
            return -1;
        }
        private int NextItemSlot(bool forward) => forward ? (currentItemSlot + 1) % ItemSlots.Length : (currentItemSlot <= 0 ? ItemSlots.Length - 1 : currentItemSlot - 1);
        private void PlaceObjectClientRpc(NetworkObjectReference parentObjectReference, Vector3 placePositionOffset, bool matchRotationOfParent, NetworkObjectReference grabbedObject) { }
        /// <summary>The game's scroll waits 0.3 s after a switch before it switches again.</summary>
        private void ScrollMouse_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (!IsOwner || timeSinceSwitchingSlots < 0.3f || isGrabbingObjectAnimation || context.ReadValue<float>() == 0f) return;
            int slot = NextItemSlot(context.ReadValue<float>() > 0f);
            SwitchToItemSlot(slot);
            SwitchToSlotServerRpc(slot);
        }
        public void SetAllItemsInElevator(bool inShipRoom, bool inElevator) { }
        private void SetHoverTipAndCurrentInteractTrigger() { }
        private void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            if (currentItemSlot == 50 && ItemOnlySlot == dropObject) ItemOnlySlot = null;
            else if (currentItemSlot >= 0 && currentItemSlot < ItemSlots.Length && ItemSlots[currentItemSlot] == dropObject) ItemSlots[currentItemSlot] = null;
            dropObject.isHeld = false;
            dropObject.playerHeldBy = null;
            dropObject.transform.position = targetFloorPosition;
            SetItemInElevator(droppedInShipRoom, droppedInElevator, dropObject);
            if (currentlyHeldObjectServer == dropObject)
            {
                currentlyHeldObjectServer = null;
                currentlyHeldObject = null;
                isHoldingObject = false;
                twoHanded = false;
            }
        }
        /// <summary>Slot 50 is the utility slot; the others index ItemSlots.</summary>
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            if (fillSlotWithItem != null)
            {
                if (slot == 50) ItemOnlySlot = fillSlotWithItem;
                else ItemSlots[slot] = fillSlotWithItem;
            }
            GrabbableObject item = slot == 50 ? ItemOnlySlot : ItemSlots[slot];
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != item) currentlyHeldObjectServer.PocketItem();
            currentlyHeldObjectServer = item;
            currentlyHeldObject = item;
            isHoldingObject = item != null;
            twoHanded = item != null && item.itemProperties != null && item.itemProperties.twoHanded;
            if (item != null)
            {
                item.playerHeldBy = this;
                item.EquipItem();
            }
            timeSinceSwitchingSlots = 0f;
        }
        /// <summary>The game's utility key toggles between the utility slot and slot 0.</summary>
        private void UseUtilitySlot_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            int slot = currentItemSlot == 50 ? 0 : 50;
            SwitchToItemSlot(slot);
            SwitchToSlotServerRpc(slot);
        }
        private void ActivateItem_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.ItemActivate(true); }
        private void SpectateNextPlayer(bool getClosest = false) { }
        private void UpdatePlayerPositionRpc(Vector3 newPos, bool exhausted, bool sink, bool hauling, bool isInFactory) { serverPlayerPosition = newPos; }
    }
}

namespace Dissonance
{
    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsLocallyMuted { get; set; }
        public float Volume { get; set; } = 1f;
    }
}

namespace DunGen
{
    public class DungeonGenerator
    {
        public float LengthMultiplier = 1f;
        /// <summary>
        /// In this stub nothing is built and the answer is always true; DunGen's generator lays out
        /// the dungeon's rooms.
        /// </summary>
        public bool Generate() => true;
    }
    public enum GenerationStatus { Complete }
    public class Dungeon : MonoBehaviour { }
}

namespace DunGen.Graph
{
    // The plugin names this namespace in a using directive and calls nothing in it.
    public class DungeonFlow : ScriptableObject { }
}

namespace Dissonance.Integrations.Unity_NFGO
{
    public class NfgoPlayer : NetworkBehaviour
    {
        public Vector3 Position => transform.position;
    }
    public class NfgoPlayerModified : NetworkBehaviour
    {
        public Vector3 Position => transform.position;
    }
}
