// The host's part for the tests: one game world and one load of RenneTo through the loader stand-in, shared by
// all tests (Harmony patches are process-wide), with everything written to standard output captured.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneTo.Tests
{
    /// <summary>
    /// The xUnit fixture for the game collection, built before the collection's first test and
    /// disposed after its last. The constructor redirects standard output, prepares a temporary
    /// config directory and file, fills the item, pickup and scene catalogs, and then loads the
    /// plugins.
    /// </summary>
    public class Host : IDisposable
    {
        public const string ExecuteEffectKey = "RoR2/DLC4/LilReaper/AcoLilReapExecuteEffect.prefab";
        /// <summary>
        /// Everything written to standard output is appended here. Logged reads slices of it by
        /// offset, which depends on tests not running in parallel.
        /// </summary>
        public static readonly StringBuilder Output = new StringBuilder();
        /// <summary>
        /// A new temporary directory each run, deleted with its contents in Dispose.
        /// </summary>
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "renneto-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigFile => Path.Combine(ConfigDir, Plugin.PluginGuid + ".cfg");
        public static readonly Color Purple = new Color(0.6f, 0.1f, 0.9f);
        /// <summary>
        /// The shader used by RampMaterial's materials, with a _RemapTex texture property and a
        /// _TintColor colour property.
        /// </summary>
        public static Shader RemapShader = new Shader("Remap").With("_RemapTex", UnityEngine.Rendering.ShaderPropertyType.Texture).With("_TintColor", UnityEngine.Rendering.ShaderPropertyType.Color);

        public Host()
        {
            System.Console.SetOut(new StringWriter(Output));
            Paths.ConfigPath = ConfigDir;
            Directory.CreateDirectory(ConfigDir);
            // A value edited in the settings file before the load.
            File.WriteAllText(ConfigFile, "[Enforcer]\nKineticDurationMultiplier = 2\n");
            // Marks the process as the network server so code guarded by an active-server check
            // runs in the tests.
            NetworkServer.active = true;
            GameAssets.table[ExecuteEffectKey] = PurpleEffect();
            // Five named items plus two from RoR2Content. The pickups are built after SetItemDefs
            // so that each reads its item's index.
            var items = new[] { "PageDie", "PageDieConsumed", "PageDieCooldown", "PageOther", "Syringe" }
                .Select(n => new ItemDef { name = n }).Concat(new[] { RoR2Content.Items.AdaptiveArmor, RoR2Content.Items.BoostHp }).ToArray();
            ItemCatalog.SetItemDefs(items);
            PickupCatalog.SetEntries(items.Select(i => new PickupDef { itemIndex = i.itemIndex }).ToArray());
            // Scene graph: golemplains (1) → goolake (2) → fungal and frozenwall (3) →
            // dampcavesimple (4).
            var depths = Scene("dampcavesimple", 4);
            SceneDef caverns = Scene("fungal", 3, depths), wall = Scene("frozenwall", 3, depths);
            var lake = Scene("goolake", 2, caverns, wall);
            SceneCatalog.SetSceneDefs(new[] { Scene("golemplains", 1, lake), lake, caverns, wall, depths });
            // RiskOfOptions is loaded before the mod; the settings test shows that registration
            // adds nothing while RiskOfOptions is missing from the loaded plugins.
            Chainloader.LoadPlugin(typeof(RiskOfOptions.RiskOfOptionsPlugin));
            Chainloader.LoadPlugin(typeof(Plugin));
        }

        public void Dispose() => Directory.Delete(ConfigDir, true);

        /// <summary>A purple effect: a particle system drawing with a purple ramp, a light and the damage numbers.</summary>
        public static GameObject PurpleEffect()
        {
            var root = new GameObject("AcoLilReapExecuteEffect");
            var flash = Child(root, "Flash");
            StartColor(flash.AddComponent<ParticleSystem>(), Purple);
            flash.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { RampMaterial("matFlash", Purple) };
            flash.AddComponent<Light>().color = Purple;
            // A single numbers child; the green test expects six after the run frame.
            var numbers = Child(root, "FakeDamageNumbers");
            StartColor(numbers.AddComponent<ParticleSystem>(), Purple);
            numbers.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { RampMaterial("matNumbers", Purple) };
            return root;
        }

        public static ParticleSystem StartColor(ParticleSystem system, Color color)
        {
            var main = system.main;
            main.startColor = new ParticleSystem.MinMaxGradient(color);
            return system;
        }

        /// <summary>
        /// The name token is the upper-cased name plus _NAME (golemplains → GOLEMPLAINS_NAME), and
        /// each destination weighs 1.
        /// </summary>
        static SceneDef Scene(string name, int stageOrder, params SceneDef[] destinations) => new SceneDef
        {
            cachedName = name, nameToken = name.ToUpperInvariant() + "_NAME", stageOrder = stageOrder,
            destinationsGroup = new SceneCollection { sceneEntries = destinations.Select(d => new SceneCollection.SceneEntry { sceneDef = d, weight = 1f }).ToArray() }
        };

        public static PickupIndex Pickup(string itemName) => PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(itemName));

        /// <summary>A body with its master and the master's inventory.</summary>
        public static CharacterBody Body(string name, Vector3 position, bool player = false)
        {
            // The master sits on its own object, which Destroy removes along with the body.
            var master = new GameObject(name + "Master");
            master.AddComponent<Inventory>();
            var body = new GameObject(name).AddComponent<CharacterBody>();
            body.transform.position = position;
            body.isPlayerControlled = player;
            body.master = master.AddComponent<CharacterMaster>();
            return body;
        }

        public static void Destroy(params Component[] components)
        {
            // For a body, the master's separate object is destroyed too, so masters don't stay
            // behind.
            foreach (var c in components) { if (c is CharacterBody b && b.master) Object.Destroy(b.master.gameObject); Object.Destroy(c.gameObject); }
        }

        /// <summary>The live objects of a type that the action created.</summary>
        public static T[] Created<T>(Action action) where T : Object
        {
            // Objects alive before the action are excluded, leaving only the ones it created.
            var before = Object.FindObjectsOfType<T>();
            action();
            return Object.FindObjectsOfType<T>().Except(before).ToArray();
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        public static Material RampMaterial(string name, Color color)
        {
            // An 8×1 ramp named after the material with a Ramp suffix and filled with one colour,
            // so the first pixel and the tint both read back as that colour.
            var ramp = new Texture2D(8, 1) { name = name + "Ramp" };
            var pixels = new Color[8];
            for (int i = 0; i < 8; i++) pixels[i] = color;
            ramp.SetPixels(pixels);
            var material = new Material(RemapShader) { name = name };
            material.SetTexture("_RemapTex", ramp);
            material.SetColor("_TintColor", color);
            return material;
        }

        /// <summary>What was written to standard output while the action ran.</summary>
        public static string Logged(Action action)
        {
            // Text is taken from the mark to the current end, so output written before the action
            // is left out.
            int mark = Output.Length;
            action();
            return Output.ToString(mark, Output.Length - mark);
        }
    }

    /// <summary>
    /// Binds the "game" collection to one shared Host, so every test class in it uses the same
    /// world and the same plugin load.
    /// </summary>
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Host> { }
}
