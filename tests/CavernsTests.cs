/*
 * Checks that the caverns scene (fungal) is moved from stage three to stage two once a run starts.
 * It also checks that on that scene interactable credits are trimmed, access-node fights are kept
 * from existing and their chat lines are dropped. Both tests rely on the scene graph the Host
 * fixture builds, where golemplains leads to goolake and goolake leads to fungal and frozenwall.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RenneTo.Tests
{
    [Collection("game")]
    public class CavernsTests
    {
        static WeightedSelection<SceneDef> Destinations(string from)
        {
            var selection = new WeightedSelection<SceneDef>();
            // The same scene's destinations are added twice, so each entry of its group appears
            // twice; the first test expects goolake twice but caverns only once.
            SceneCatalog.FindSceneDef(from).AddDestinationsToWeightedSelection(selection);
            SceneCatalog.FindSceneDef(from).AddDestinationsToWeightedSelection(selection);
            return selection;
        }

        static int Count(WeightedSelection<SceneDef> selection, SceneDef scene) =>
            Enumerable.Range(0, selection.Count).Count(i => selection.GetChoice(i).value == scene);

        [Fact]
        public void CavernsMoveToStageTwoWhenARunStarts()
        {
            var run = new GameObject("Run").AddComponent<Run>();
            // One frame after a Run exists, caverns must have stage order 2, share goolake's
            // destination group, and no longer be one of goolake's own destinations.
            EngineLoop.Frame(0.02f);
            var caverns = SceneCatalog.FindSceneDef("fungal");
            Assert.Equal(2, caverns.stageOrder);
            Assert.Same(SceneCatalog.FindSceneDef("goolake").destinationsGroup, caverns.destinationsGroup);
            Assert.Equal(1, Count(Destinations("golemplains"), caverns));
            Assert.Equal(2, Count(Destinations("golemplains"), SceneCatalog.FindSceneDef("goolake")));
            Assert.Equal(0, Count(Destinations("goolake"), caverns));
            Host.Destroy(run);
        }

        [Fact]
        public void OnTheMovedCavernsCreditsAreTunedAndAccessNodesRemoved()
        {
            var sceneInfo = new GameObject("SceneInfo").AddComponent<SceneInfo>();
            sceneInfo.gameObject.AddComponent<ClassicStageInfo>().sceneDirectorInteractibleCredits = 400;
            var core = sceneInfo.gameObject.AddComponent<DirectorCore>();
            var nodeCard = new SpawnCard { name = "iscAccessNodeFights", prefab = new GameObject("AccessNodeFights") };
            var chestCard = new SpawnCard { name = "iscChest1", prefab = new GameObject("Chest1") };
            (int credit, bool nodeKept, bool nodeSpawned, string chat) Stage(string scene)
            {
                // Each call simulates one stage on the same SceneInfo: it points at the given
                // scene, places a fresh access node and a scene director with 301 credits, runs a
                // frame, then tries to spawn a node card and a chest card through the director
                // core.
                StageMover.Prepare();
                sceneInfo.sceneDef = SceneCatalog.FindSceneDef(scene);
                var node = new GameObject("AccessNodeFights").AddComponent<NetworkIdentity>();
                var director = new GameObject("SceneDirector").AddComponent<SceneDirector>();
                director.interactableCredit = 301;
                EngineLoop.Frame(0.02f);
                var spawned = core.TrySpawnObject(new DirectorSpawnRequest(nodeCard, new DirectorPlacementRule(), null));
                Assert.True(core.TrySpawnObject(new DirectorSpawnRequest(chestCard, new DirectorPlacementRule(), null)));
                int chat = Chat.readOnlyLog.Count;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "ACCESS_NODE_ACTIVATED" });
                Chat.AddMessage("Connection to the node lost");
                Chat.AddMessage("Hello");
                // A destroyed Unity object converts to false, so nodeKept tells whether the placed
                // node survived the frame; chat holds only the lines added after the mark, joined
                // with '|'.
                var result = ((int)director.interactableCredit, (bool)node, (bool)spawned, string.Join("|", Chat.readOnlyLog.Skip(chat)));
                Object.Destroy(director.gameObject);
                return result;
            }

            // On fungal the 301 credits become 211, the node is gone and cannot spawn, and both
            // access-node chat lines are dropped while the plain one stays; golemplains keeps
            // everything.
            Assert.Equal((211, false, false, "Hello"), Stage("fungal"));
            Assert.Equal((301, true, true, "ACCESS_NODE_ACTIVATED|Connection to the node lost|Hello"), Stage("golemplains"));
            Host.Destroy(sceneInfo);

            // The list is split on commas and trimmed: 'accessnode' matches inside 'Big AccessNode
            // 2' regardless of case, while a list of blanks or an empty list matches nothing.
            Assert.True(CavernsTuning.Matches("Big AccessNode 2", " x , accessnode "));
            Assert.False(CavernsTuning.Matches("AccessNode", " , "));
            Assert.False(CavernsTuning.Matches("AccessNode", ""));
        }
    }
}
