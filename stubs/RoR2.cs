// Stand-in of the game (RoR2 and its EntityStates): a plain replacement holding only the types and members that
// the plug-in reads, writes, calls or patches. Each patched method does the game's visible work, computed from
// its inputs, so a patch's effect shows. Catalogs and the asset table are filled by the host's part.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    /// <summary>The game's asset table, read by Addressables and LegacyResourcesAPI. The host's part adds to it;
    /// the two assets the plug-in loads by key ship here as blank placeholders.</summary>
    public static class GameAssets
    {
        public static readonly Dictionary<string, UnityEngine.Object> table = new Dictionary<string, UnityEngine.Object>();

        static GameAssets()
        {
            var effect = new GameObject("AcoLilReapExecuteEffect");
            var numbers = new GameObject("FakeDamageNumbers");
            numbers.transform.SetParent(effect.transform);
            numbers.AddComponent<ParticleSystem>();
            numbers.AddComponent<ParticleSystemRenderer>();
            table["RoR2/DLC4/LilReaper/AcoLilReapExecuteEffect.prefab"] = effect;
            var chest = new GameObject("GoldChest");
            chest.AddComponent<PurchaseInteraction>();
            table["RoR2/Base/GoldChest/iscGoldChest.asset"] = new SpawnCard { name = "iscGoldChest", prefab = chest };
        }

        public static T Load<T>(string key) where T : UnityEngine.Object => key != null && table.TryGetValue(key, out var o) ? o as T : null;
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => GameAssets.Load<T>(path);
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    [Flags] public enum ConVarFlags { None = 0 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public string commandName;
        public int Count => userArgs.Count;
        public string GetArgString(int index) => userArgs[index];
    }

    public class Console : MonoBehaviour
    {
        public delegate void ConCommandDelegate(ConCommandArgs args);
        public class ConCommand
        {
            public ConVarFlags flags;
            public string helpText;
            public ConCommandDelegate action;
        }

        public static Console instance { get; private set; }
        private Dictionary<string, ConCommand> concommandCatalog;

        private void Awake()
        {
            instance = this;
            InitConVars();
        }

        /// <summary>
        /// This stub only makes an empty catalog. The game's InitConVars also registers every
        /// method marked with ConCommandAttribute and every convar, so here a command is found only
        /// once an entry is put into concommandCatalog.
        /// </summary>
        private void InitConVars() { concommandCatalog = new Dictionary<string, ConCommand>(); }

        /// <summary>Runs a typed line: the first word names the command, the rest are its arguments.</summary>
        public void SubmitCmd(string cmd)
        {
            // Splits on spaces and tabs only, so quotes and semicolons stay plain text, while the
            // game's console parses quoted arguments and several commands on one line.
            var parts = cmd.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            if (!concommandCatalog.TryGetValue(parts[0].ToLowerInvariant(), out var command))
            {
                Debug.Log("Command \"" + parts[0] + "\" not found.");
                return;
            }
            command.action(new ConCommandArgs { commandName = parts[0], userArgs = parts.Skip(1).ToList() });
        }
    }

    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public static class Chat
    {
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() => baseToken;
        }

        static readonly List<string> log = new List<string>();
        public static IReadOnlyList<string> readOnlyLog => log;

        /// <summary>
        /// Adds the message to the local log at once, while the game sends it over the network to
        /// every client.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) { AddMessage(message); }
        public static void AddMessage(ChatMessageBase message) { AddMessage(message.ConstructChatString()); }
        public static void AddMessage(string message) { log.Add(message); }
    }

    public class Xoroshiro128Plus
    {
        /// <summary>
        /// The seed is ignored and there are no generator methods, while the game's class is a
        /// seeded random number generator.
        /// </summary>
        public Xoroshiro128Plus(ulong seed) { }
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8 }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int participatingPlayerCount = 1;
        public Xoroshiro128Plus runRNG = new Xoroshiro128Plus(0);

        private void Awake() { instance = this; }
        private void Start() { onRunStartGlobal?.Invoke(this); }
        private void OnDestroy() { if (instance == this) instance = null; }
        public bool CanPickStage(SceneDef sceneDef) => sceneDef && sceneDef.sceneType == SceneType.Stage;
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;
        private void Start() { onStageStartGlobal?.Invoke(this); }
    }

    public static class DLC4TrialSelector
    {
        public static float totalAllotedSecondsForTrials = 600f;
    }

    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission }

    public class SceneCollection : ScriptableObject
    {
        public struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }
        public SceneEntry[] sceneEntries = new SceneEntry[0];
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public int stageOrder;
        public SceneType sceneType = SceneType.Stage;
        public SceneCollection destinationsGroup;
        public SceneCollection loopedDestinationsGroup;
        private bool shouldUpdateSceneCollectionAfterLooping;

        public bool hasAnyDestinations => destinationsGroup && destinationsGroup.sceneEntries.Length > 0;

        public void AddDestinationsToWeightedSelection(WeightedSelection<SceneDef> dest, Func<SceneDef, bool> canAdd = null)
        {
            if (!destinationsGroup) return;
            foreach (var entry in destinationsGroup.sceneEntries)
                if (canAdd == null || canAdd(entry.sceneDef)) dest.AddChoice(entry.sceneDef, entry.weight);
        }
    }

    public static class SceneCatalog
    {
        static SceneDef[] sceneDefs = new SceneDef[0];
        public static void SetSceneDefs(SceneDef[] newSceneDefs) { sceneDefs = newSceneDefs; }
        public static IEnumerable<SceneDef> allStageSceneDefs => sceneDefs.Where(d => d.sceneType == SceneType.Stage);
        public static SceneDef FindSceneDef(string name) => sceneDefs.FirstOrDefault(d => d.cachedName == name);
        public static SceneDef GetSceneDefForCurrentScene() => FindSceneDef(SceneManager.GetActiveScene().name);
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        readonly List<ChoiceInfo> choices = new List<ChoiceInfo>();
        public int Count => choices.Count;
        public float totalWeight => choices.Sum(c => c.weight);
        public void AddChoice(T value, float weight) { choices.Add(new ChoiceInfo { value = value, weight = weight }); }
        public void RemoveChoice(int choiceIndex) { choices.RemoveAt(choiceIndex); }
        public ChoiceInfo GetChoice(int i) => choices[i];

        /// <summary>The choice whose cumulative weight range holds normalizedIndex (0 to 1) of the total.</summary>
        public T Evaluate(float normalizedIndex)
        {
            float target = normalizedIndex * totalWeight, sum = 0f;
            foreach (var choice in choices)
            {
                sum += choice.weight;
                if (target < sum) return choice.value;
            }
            return choices[choices.Count - 1].value;
        }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }
        public int sceneDirectorInteractibleCredits;
        public WeightedSelection<DirectorCard> monsterSelection = new WeightedSelection<DirectorCard>();
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public bool success;
            public GameObject spawnedInstance;
        }
        public GameObject prefab;
        public int directorCreditCost;

        internal SpawnResult DoSpawn(Vector3 position, Quaternion rotation)
        {
            var spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            return new SpawnResult { success = spawned, spawnedInstance = spawned };
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int cost => spawnCard.directorCreditCost;
        public SpawnCard GetSpawnCard() => spawnCard;
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, Random }
        public PlacementMode placementMode;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Spawns the card's prefab at the placement and hands the result to onSpawnedServer.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            var card = directorSpawnRequest.spawnCard;
            if (!card || !card.prefab) return null;
            var rule = directorSpawnRequest.placementRule;
            // Every placement mode spawns at rule.position, while the game finds a spot on the
            // stage's node graph for Approximate and Random placement.
            var result = card.DoSpawn(rule.position, rule.rotation);
            directorSpawnRequest.onSpawnedServer?.Invoke(result);
            return result.spawnedInstance;
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public int interactableCredit;
        public List<DirectorCard> interactableCards = new List<DirectorCard>();

        private void Start() { if (NetworkServer.active) PopulateScene(); }

        /// <summary>Spends the interactable credit on the cards it affords, between the two populate events.</summary>
        private void PopulateScene()
        {
            onPrePopulateSceneServer?.Invoke(this);
            // Walks the cards in list order and places each at the director's own position, while
            // the game draws cards at random by weight and scatters them over the stage.
            foreach (var card in interactableCards)
            {
                if (card.cost > interactableCredit || !DirectorCore.instance) continue;
                interactableCredit -= card.cost;
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card.spawnCard,
                    new DirectorPlacementRule { position = transform.position }, null));
            }
            onPostPopulateSceneServer?.Invoke(this);
        }
    }

    public class Interactor : MonoBehaviour { }

    public class CombatDirector : MonoBehaviour
    {
        public int maximumNumberToSpawnBeforeSkipping = 6;
        public float monsterCredit;
        public DirectorCard currentMonsterCard;

        /// <summary>The dearest card of the stage's monsters that the credit affords.</summary>
        public DirectorCard SelectMonsterCardForCombatShrine(float monsterCredit)
        {
            // Picks the dearest affordable card, so the same credit always gives the same card,
            // while the game draws one at random from the affordable cards by weight.
            DirectorCard best = null;
            var pool = ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterSelection : null;
            for (int i = 0; pool != null && i < pool.Count; i++)
            {
                var card = pool.GetChoice(i).value;
                if (card.cost <= monsterCredit && (best == null || card.cost > best.cost)) best = card;
            }
            return best;
        }

        /// <summary>Takes the shrine's credit and spawns the card it is handed as often as the credit affords.</summary>
        public void CombatShrineActivation(Interactor interactor, float monsterCredit, DirectorCard chosenDirectorCard)
        {
            this.monsterCredit += monsterCredit;
            currentMonsterCard = chosenDirectorCard;
            // Spawns the monsters at once, up to maximumNumberToSpawnBeforeSkipping, while the
            // game's director spends the credit over time on later updates.
            for (int n = 0; chosenDirectorCard != null && n < maximumNumberToSpawnBeforeSkipping && this.monsterCredit >= chosenDirectorCard.cost; n++)
            {
                this.monsterCredit -= chosenDirectorCard.cost;
                chosenDirectorCard.spawnCard.DoSpawn(transform.position, Quaternion.identity);
            }
        }
    }

    public class ShrineCombatBehavior : MonoBehaviour
    {
        public float baseMonsterCredit;
        private DirectorCard chosenDirectorCard;
        /// <summary>
        /// Unscaled in this stub, while the game multiplies the base credit by the stage's
        /// difficulty coefficient.
        /// </summary>
        private float monsterCredit => baseMonsterCredit;

        private void Start()
        {
            var director = GetComponent<CombatDirector>();
            if (director) chosenDirectorCard = director.SelectMonsterCardForCombatShrine(monsterCredit);
        }
    }

    public static class Util
    {
        /// <summary>The stage's monster cards that the credit affords minimumToSpawn times, by their weights.</summary>
        public static WeightedSelection<DirectorCard> CreateReasonableDirectorCardSpawnList(float availableCredit, int maximumNumberToSpawnBeforeSkipping, int minimumToSpawn)
        {
            var list = new WeightedSelection<DirectorCard>();
            var pool = ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterSelection : null;
            for (int i = 0; pool != null && i < pool.Count; i++)
            {
                var choice = pool.GetChoice(i);
                if (choice.value.cost * minimumToSpawn <= availableCredit) list.AddChoice(choice.value, choice.weight);
            }
            return list;
        }

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            // Only the identity's hasAuthority counts here, while the game also grants effective
            // authority on the server for objects that no client owns.
            var identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            return identity && identity.hasAuthority;
        }
    }

    public class TrialController : MonoBehaviour
    {
        public enum TrialControllerState { Idle, TrialActive, ShrineMenu }
        private TrialControllerState state;
        public TrialControllerState trialControllerState { get { return state; } set { state = value; } }
    }

    public enum ItemIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public class BuffDef : ScriptableObject { }

    public static class ItemCatalog
    {
        static ItemDef[] itemDefs = new ItemDef[0];
        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            itemDefs = newItemDefs;
            for (int i = 0; i < itemDefs.Length; i++) itemDefs[i].itemIndex = (ItemIndex)i;
        }
        public static ItemIndex FindItemIndex(string itemName) => itemDefs.FirstOrDefault(d => d.name == itemName)?.itemIndex ?? ItemIndex.None;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public static class PickupCatalog
    {
        static PickupDef[] entries = new PickupDef[0];
        public static void SetEntries(PickupDef[] pickupDefs)
        {
            entries = pickupDefs;
            for (int i = 0; i < entries.Length; i++) entries[i].pickupIndex = new PickupIndex(i);
        }
        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickupIndex.value >= 0 && pickupIndex.value < entries.Length ? entries[pickupIndex.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => entries.FirstOrDefault(e => e.itemIndex == itemIndex)?.pickupIndex ?? PickupIndex.none;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
        }
    }

    public class PickupDropletController : MonoBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;

        /// <summary>Creates a droplet at the position that carries the pickup.</summary>
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // Velocity is ignored and the droplet is a bare new object, while the game spawns its
            // droplet prefab over the network and launches it with that velocity.
            var droplet = new GameObject("PickupDroplet").AddComponent<PickupDropletController>();
            droplet.transform.position = position;
            droplet.createPickupInfo = pickupInfo;
        }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef AdaptiveArmor = new ItemDef { name = "AdaptiveArmor" };
            public static ItemDef BoostHp = new ItemDef { name = "BoostHp" };
        }
        public static class Buffs
        {
            public static BuffDef ArmorBoost = new BuffDef { name = "ArmorBoost" };
        }
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemDef, int> counts = new Dictionary<ItemDef, int>();
        public event Action onInventoryChanged;
        public int GetItemCountEffective(ItemDef itemDef) => itemDef && counts.TryGetValue(itemDef, out var n) ? n : 0;
        public void GiveItemPermanent(ItemDef itemDef, int count = 1)
        {
            counts[itemDef] = GetItemCountEffective(itemDef) + count;
            onInventoryChanged?.Invoke();
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory => GetComponent<Inventory>();
    }

    public class HealthComponent : MonoBehaviour
    {
        public float barrier;
        public void ClearAllExtraHealthAuthority() { barrier = 0f; }
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        readonly HashSet<BuffDef> buffs = new HashSet<BuffDef>();
        CharacterMaster bodyMaster;
        public bool isPlayerControlled;
        public float baseMaxHealth = 100f;
        public float maxHealth = 100f;

        /// <summary>The body's master; the body follows the changes of its master's inventory.</summary>
        public CharacterMaster master
        {
            get => bodyMaster;
            set { bodyMaster = value; if (inventory) inventory.onInventoryChanged += OnInventoryChanged; }
        }
        public Inventory inventory => bodyMaster ? bodyMaster.inventory : null;
        public Vector3 corePosition => transform.position;
        public string GetUserName() => bodyMaster ? bodyMaster.name : name;

        public bool HasBuff(BuffDef buffType) => buffs.Contains(buffType);
        public void AddBuff(BuffDef buffType) { buffs.Add(buffType); }
        public void RemoveBuff(BuffDef buffType) { buffs.Remove(buffType); }

        private void OnEnable() { instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }
        /// <summary>
        /// Empty in this stub, while the game's body runs timed buffs and other per-tick work here.
        /// </summary>
        private void FixedUpdate() { }

        /// <summary>Each BoostHp stack adds a tenth of the base health.</summary>
        private void OnInventoryChanged()
        {
            // Only max health is recomputed, for example base 100 with 3 BoostHp stacks gives 130,
            // while the game's stat recalculation updates every stat.
            maxHealth = baseMaxHealth * (1f + 0.1f * inventory.GetItemCountEffective(RoR2Content.Items.BoostHp));
        }
    }

    public class AcolyteFormController : MonoBehaviour
    {
        public bool isEchoForm;
    }

    public class DamageReport
    {
        public float damageDealt;
    }

    public class BrotherSuperArmorController : MonoBehaviour
    {
        public int requiredKarma = 1;
        public bool shellActive;
        public void OnDamageDealtServer(DamageReport damageReport) { if (damageReport.damageDealt > 0f) shellActive = true; }
    }

    public static class BrotherKarmaUtils
    {
        public static bool IsBrotherStrict(CharacterBody body) => body.name.StartsWith("BrotherBody");
        public static bool IsBrotherHurt(CharacterBody body) => body.name.StartsWith("BrotherHurtBody");
    }

    public class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance { get; private set; }
        public int karma;
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
        public int GetEffectiveKarma() => karma;
    }

    public class BossGroup : MonoBehaviour
    {
        public Transform dropPosition;
        public PickupIndex bossDrop;

        public void DropRewards()
        {
            if (!dropPosition) return;
            // Drops a single droplet of bossDrop, while the game drops one per participating
            // player, spread in a ring around the drop position.
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(bossDrop) },
                dropPosition.position, Vector3.up * 20f);
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public int cost;
        public int Networkcost { get => cost; set => cost = value; }
    }

    public class HoldoutZoneController : MonoBehaviour
    {
        public bool ignoreRadiusModifiers;
        public float charge;
    }

    public class BlightZoneController : MonoBehaviour
    {
        private float expectedTimeOfMaxSizeNormalized = 1f;
        private HoldoutZoneController _holdoutZoneController;

        public void OnStartClient() { _holdoutZoneController = GetComponentInParent<HoldoutZoneController>(); }

        /// <summary>The zone grows with the charge and is full size at expectedTimeOfMaxSizeNormalized.</summary>
        public float GetAdjustedRadius(float holdoutZoneCurrentRadius)
        {
            float charge = _holdoutZoneController ? _holdoutZoneController.charge : 0f;
            return holdoutZoneCurrentRadius * Mathf.Clamp01(charge / expectedTimeOfMaxSizeNormalized);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill[] AllSkills => GetComponents<GenericSkill>();
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
        public int maxStock = 1;
        public int stock;
        public void Reset() { stock = maxStock; }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityState state;
        public void SetState(EntityState newState)
        {
            state?.OnExit();
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }
        private void FixedUpdate() { state?.FixedUpdate(); }
    }

    public static class EntityStateCatalog
    {
        /// <summary>
        /// Only constructs the state, while the game's catalog also applies the field values
        /// configured for that state type.
        /// </summary>
        public static EntityState InstantiateState(Type stateType) => (EntityState)Activator.CreateInstance(stateType);
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public SerializableEntityStateType activationState;
    }
}

namespace RoR2.Quests.TrialQuests
{
    public class TrialQuestSadismMoney
    {
        public float requiredMoneyScalingCoeff = 1f;
        public int baseRequiredMoney = 100;
        public int requiredMoney;
        public void OnEnter() { requiredMoney = (int)Math.Ceiling(baseRequiredMoney * requiredMoneyScalingCoeff); }
        public void OnExit() { requiredMoney = 0; }
    }
}

namespace RoR2.Audio
{
    public class NetworkSoundEventDef : ScriptableObject { }
}

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        protected RoR2.HealthComponent healthComponent => outer.GetComponent<RoR2.HealthComponent>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
    }

    public class BaseState : EntityState { }
}

namespace EntityStates.Enforcer
{
    public class ProtectAndServeBaseState : BaseState
    {
        public float walkSpeedPenalty;
    }

    public class ProtectAndServeActivate : ProtectAndServeBaseState
    {
        public ProtectAndServeActivate() { walkSpeedPenalty = 0.5f; }
    }

    public class KineticCharge2Activate : ProtectAndServeBaseState
    {
        public static float durationLimit = 3f;
        public static float damageLimitFraction = 0.3f;
        public static GameObject chargeEffectPrefab;
        public KineticCharge2Activate() { walkSpeedPenalty = 0.25f; }
        public override void OnEnter() { base.OnEnter(); }
    }

    public class KineticChargeShieldActive : BaseState
    {
        public static float duration = 4f;
    }

    /// <summary>The detonation: each tick wipes the body's extra health.</summary>
    public class KineticChargeExplode : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            healthComponent.ClearAllExtraHealthAuthority();
        }
    }
}

namespace EntityStates.Acolyte.Backpack
{
    public class BackpackActivate : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void OnExit() { base.OnExit(); }
    }
}

namespace EntityStates.AcidLarva
{
    public class LarvaLeap : BaseState { }
}

namespace EntityStates.Captain
{
    public class CaptainSupplyDropBase : BaseState { }
}
