using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Pebble;
using UnityEngine;
using Xunit;

namespace Pebble.Tests
{
    public class PieceTests : IDisposable
    {
        public void Dispose() => PebbleHost.Stop();

        private static GameObject Workshop => ZNetScene.instance.GetPrefab(PebblePiece.PrefabName);

        private static PieceTable HammerTable =>
            ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        private static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        private static Quaternion[] Bones(PebbleCompanion pebble) =>
            pebble.transform.Find("Pebble_Npc/Armature").GetComponentsInChildren<Transform>(true).Skip(1).Select(t => t.localRotation).ToArray();

        /// <summary>Runs the given change on the game's prefabs before Jotunn hears that they loaded.</summary>
        private static void StartWithPrefabsChanged(Action change, params string[] settings)
        {
            Action handler = () => change();
            GameHost.PrefabsLoaded += handler;
            try { PebbleHost.Start(settings); }
            finally { GameHost.PrefabsLoaded -= handler; }
        }

        private static void DropFromScene(string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            ZNetScene.instance.m_prefabs.Remove(prefab);
            ((IDictionary)Field(ZNetScene.instance, "m_namedPrefabs")).Remove(name.GetStableHashCode());
        }

        [Fact]
        public void WorkshopIsBuiltFromTheStonecutterAndJoinsTheHammer()
        {
            PebbleHost.Start();

            GameObject prefab = Workshop;
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal("Pebble", piece.m_name);
            Assert.Equal(new[] { "Stone 20", "BronzeNails 10", "SurtlingCore 1", "Copper 4" },
                piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            Assert.Empty(prefab.GetComponentsInChildren<CraftingStation>(true));
            Assert.Empty(prefab.GetComponentsInChildren<CircleProjector>(true));
            Assert.Empty(prefab.GetComponentsInChildren<EffectArea>(true));
            Assert.NotNull(prefab.transform.Find("Pebble_Npc"));
            Assert.True(prefab.GetComponent<CapsuleCollider>().enabled);
            Assert.True(prefab.GetComponent<ZNetView>().m_persistent);
            Assert.False(prefab.GetComponent<WearNTear>().m_supports);

            Assert.Contains(prefab, HammerTable.m_pieces);
            Assert.Equal(Jotunn.Managers.PieceManager.Instance.GetPieceCategory("ELVOTIA"), piece.m_category);
            Assert.True(PebbleHost.Player.IsRecipeKnown("Pebble"));
        }

        [Fact]
        public void TheHammerEntryWaitsQuietlyForTheTableAndTheNameAndCostsComeFromTheFiles()
        {
            ItemDrop.ItemData.SharedData hammer = null;
            PieceTable table = null;
            StartWithPrefabsChanged(() =>
            {
                hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared;
                table = hammer.m_buildPieces;
                hammer.m_buildPieces = null;
            }, "2 - Workshop Piece/PieceName=Pebble's Workshop", "2 - Workshop Piece/BuildStoneCost=99");

            Assert.Equal("Pebble", Workshop.GetComponent<Piece>().m_name);
            Assert.Equal(20, Workshop.GetComponent<Piece>().m_resources[0].m_amount);
            PebbleHost.Step(40);
            Assert.DoesNotContain(Workshop, table.m_pieces);
            Assert.False(PebbleHost.Logged("still waiting to join the Hammer menu"));

            hammer.m_buildPieces = table;
            PebbleHost.Step(31);
            Assert.Contains(Workshop, table.m_pieces);
            Assert.True(PebbleHost.Logged("added to the Hammer menu under ELVOTIA"));

            // Another name is kept as set; costs edited in the pricing file and an icon next to
            // the plug-in take effect at the next start.
            string pricing = Path.Combine(PebbleHost.Root, "config", "pebble_pricing.json");
            File.WriteAllText(pricing, File.ReadAllText(pricing).Replace("\"StoneCost\": 20", "\"StoneCost\": 7"));
            File.WriteAllText(PebbleHost.CfgPath, File.ReadAllText(PebbleHost.CfgPath).Replace("PieceName = Pebble's Workshop", "PieceName = Stonemason"));
            File.WriteAllBytes(Path.Combine(PebbleHost.DialogDir, "pebble_icon.png"),
                new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 64, 0, 0, 0, 64 });
            PebbleHost.Restart();
            Piece piece = Workshop.GetComponent<Piece>();
            Assert.Equal("Stonemason", piece.m_name);
            Assert.Equal(7, piece.m_resources[0].m_amount);
            Assert.Equal("pebble_icon", piece.m_icon.name);
            Assert.True(PebbleHost.Player.IsRecipeKnown("Stonemason"));
        }

        [Fact]
        public void WithoutTheStonecutterTheWorkbenchIsClonedAndWithNeitherNothingIsBuilt()
        {
            StartWithPrefabsChanged(() => DropFromScene("piece_stonecutter"));
            Assert.Equal("piece_workbench_mesh", Workshop.transform.Find("New").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.False(Workshop.transform.Find("New").GetComponent<BoxCollider>().enabled);

            StartWithPrefabsChanged(() => { DropFromScene("piece_stonecutter"); DropFromScene("piece_workbench"); });
            Assert.Null(Workshop);
            Assert.True(PebbleHost.Logged("could not find base piece prefab to clone"));
        }

        [Fact]
        public void PlacedNpcIdlesAndBlendsInTheTalkClipNearThePlayer()
        {
            PebbleHost.Start();
            PebbleCompanion near = PebbleHost.PlacePebble(new Vector3(2f, 0f, 0f));
            PebbleCompanion far = PebbleHost.PlacePebble(new Vector3(20f, 0f, 0f));
            PebbleCompanion talkedTo = PebbleHost.PlacePebble(new Vector3(0f, 0f, 7f));
            talkedTo.Interact(PebbleHost.Player, false, false);
            PebbleHost.Step(3);
            Quaternion[] before = Bones(far);
            PebbleHost.Step(5);

            Assert.NotEqual(before, Bones(far));
            Assert.NotEqual(Bones(near), Bones(far));
            // Beyond 6 m the open window keeps the talk clip in.
            Assert.Equal(Bones(near), Bones(talkedTo));
        }

        [Fact]
        public void WithoutTheModelThePieceKeepsTheStonecutterLookAndTheErrorIsLogged()
        {
            using (PebbleHost.HideShippedModel())
            {
                PebbleHost.Start();
            }
            Assert.NotNull(Workshop);
            Assert.Null(Workshop.transform.Find("Pebble_Npc"));
            Assert.True(Workshop.GetComponentInChildren<MeshRenderer>(true).enabled);
            Assert.True(PebbleHost.Logged("pebble_npc.glb was not found"));
            Assert.True(PebbleHost.Logged("NPC model missing"));
        }

        [Fact]
        public void CompanionIsSavedTalksAndFollowsPlacementChanges()
        {
            PebbleHost.Start();
            PebbleCompanion pebble = PebbleHost.PlacePebble(new Vector3(3f, 0f, 0f));
            Transform visual = pebble.transform.Find("Pebble_Npc");
            PebbleHost.Step(30);
            Assert.True(visual.forward.x < -0.95f);
            Assert.Null(Chat.instance.GetNpcText(pebble.gameObject));
            Engine.Step(91f);
            Assert.Contains(Chat.instance.GetNpcText(pebble.gameObject), PebbleDialog.Data.Random.Select(l => l.Text));

            Assert.True(pebble.GetComponent<ZNetView>().GetZDO().Persistent);
            Assert.Contains("Talk", pebble.GetHoverText());
            Assert.Equal("Pebble", pebble.GetHoverName());

            Assert.True(pebble.Interact(PebbleHost.Player, false, false));
            Assert.Same(pebble, PebbleGUI.Instance.ActiveCompanion);
            PebbleHost.Player.transform.position = new Vector3(12f, 0f, 0f);
            PebbleHost.Step();
            Assert.False(PebbleGUI.IsOpen);

            // Offsets are metres whatever the scale; the prefab for the next build moves too.
            PebbleCompanion.CommitPlacement(5f, 1.5f, 0f, 0f, 90f);
            Assert.Equal(3f, PebblePricing.Data.Workshop.NpcScale);
            Assert.Equal(Vector3.one * 3f, pebble.transform.localScale);
            Assert.Equal(4.5f, visual.position.x, 3);
            Assert.Equal(0.5f, pebble.GetComponent<CapsuleCollider>().center.x, 3);
            Assert.Equal(Vector3.one * 3f, Workshop.transform.localScale);
            Assert.Equal(90f, Workshop.transform.Find("Pebble_Npc").localEulerAngles.y, 1);
        }
        [Fact]
        public void StrayGolemsNearAPebbleAreRemovedOnceTheRoutineHasWaited()
        {
            PebbleHost.Start();
            GameObject golem = ZNetScene.instance.GetPrefab("StoneGolem");
            PebbleHost.PlacePebble(Vector3.zero);
            GameObject near = UnityEngine.Object.Instantiate(golem, new Vector3(2f, 0f, 0f), Quaternion.identity);
            GameObject far = UnityEngine.Object.Instantiate(golem, new Vector3(10f, 0f, 0f), Quaternion.identity);
            PebbleHost.Step();
            Assert.True(near != null);

            Engine.Step(11f);
            PebbleHost.Step(2);
            Assert.True(near == null);
            Assert.True(far != null);
            Assert.Equal(1, ZDOMan.instance.GetAllZDOs().Count(z => z.GetPrefab() == "StoneGolem".GetStableHashCode()));

            PebbleHost.Start("2 - Workshop Piece/CleanupStrayGolems=false");
            PebbleHost.PlacePebble(Vector3.zero);
            near = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("StoneGolem"), new Vector3(2f, 0f, 0f), Quaternion.identity);
            Engine.Step(11f);
            PebbleHost.Step(2);
            Assert.True(near != null);
        }

        [Fact]
        public void OpenWindowCountsAsInventoryAndStoreAndTheBuildGhostTakesThePlacement()
        {
            PebbleHost.Start();
            PebbleCompanion pebble = PebbleHost.PlacePebble(new Vector3(2f, 0f, 0f));
            PlayerController controller = PebbleHost.Player.GetComponent<PlayerController>();
            MethodInfo inInventory = typeof(PlayerController).GetMethod("InInventoryEtc", BindingFlags.Instance | BindingFlags.NonPublic);

            pebble.Interact(PebbleHost.Player, false, false);
            Assert.True((bool)inInventory.Invoke(controller, null));
            Assert.True(StoreGui.IsVisible());
            PebbleGUI.Instance.Close();
            Assert.False((bool)inInventory.Invoke(controller, null));
            Assert.False(StoreGui.IsVisible());

            PebbleHost.Player.SetSelectedPiece(Workshop);
            PebbleHost.Step();
            PebbleSettings.NpcScale.Value = 1.5f;
            PebbleHost.Step();
            var ghost = (GameObject)Field(PebbleHost.Player, "m_placementGhost");
            Assert.Equal(Vector3.one * 1.5f, ghost.transform.localScale);
        }
    }
}
