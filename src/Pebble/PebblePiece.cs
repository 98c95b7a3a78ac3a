/*
 * Registers a Hammer building piece, cloned from the stonecutter or else the workbench, once
 * vanilla prefabs are available. The clone loses its crafting-station parts and is made to stand
 * without support. When the model loads, its visuals and colliders give way to the custom NPC
 * model and one capsule. It also gets PebbleCompanion and a build cost read from settings before
 * it goes to Jotunn. Static state tracks progress: s_registered after Jotunn accepts the piece,
 * s_inHammer once it sits in the Hammer table, and s_prefab for RefreshPrefabPlacement.
 * EnsureLocalPlayerKnownPiece counts down with Time.deltaTime, so it expects repeated calls; it
 * retries joining the Hammer table once a second and unlocks the recipe for the local player
 * through reflection.
 */
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Utils;
using Jotunn.Configs;

namespace Pebble
{
    public static class PebblePiece
    {
        public const string PrefabName = "ELVOTIA_PebbleWorkshop";
        private const string BaseSourcePrefab = "piece_stonecutter";
        private const string FallbackSourcePrefab = "piece_workbench";
        private static bool s_registered;
        /// <summary>
        /// Becomes true once RegisterPieceInPieceTable succeeds; after that EnsureHammerEntry
        /// returns at once.
        /// </summary>
        private static bool s_inHammer;
        /// <summary>
        /// Seconds left before the next Hammer-table attempt; it starts at 0, so the first call
        /// tries straight away.
        /// </summary>
        private static float s_hammerRetry;
        private static GameObject s_prefab; // the registered cloned root
        /// <summary>
        /// Both reflection handles are looked up the first time an unlock is needed; if a method is
        /// not found it stays null and its call is skipped.
        /// </summary>
        private static System.Reflection.MethodInfo s_addKnownPieceMethod;
        private static System.Reflection.MethodInfo s_updateAvailablePiecesListMethod;
        /// <summary>
        /// Looked up once when the type loads; if the field does not exist it is null, and
        /// ForceRegisterInZNetScene then does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_namedPrefabsField = typeof(ZNetScene).GetField("m_namedPrefabs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

        public static void Initialize()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
        }

        /// <summary>
        /// Clearing both flags lets a later Initialize register the piece and join the Hammer table
        /// again; the reflection handles are kept.
        /// </summary>
        public static void Shutdown()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            s_registered = false;
            s_inHammer = false;
            s_hammerRetry = 0f;
            s_prefab = null;
        }

        /// <summary>
        /// Repeats the ApplyPlacement call that RegisterPiece makes on the template; it does
        /// nothing before registration or after Shutdown.
        /// </summary>
        public static void RefreshPrefabPlacement()
        {
            if (s_prefab != null) PebbleCompanion.ApplyPlacement(s_prefab.transform, true);
        }

        private static void RegisterPiece()
        {
            // Registration needs only the master switch; the piece has no separate toggle.
            if (s_registered || !PebbleSettings.Enabled.Value) return;

            try
            {
                // Build on the stonecutter, falling back to the vanilla workbench.
                GameObject source = PrefabManager.Instance.GetPrefab(BaseSourcePrefab);
                // The lookup order is Jotunn's stonecutter, the scene's stonecutter, Jotunn's
                // workbench, then the scene's workbench, and the first one found wins.
                if (source == null && ZNetScene.instance != null)
                {
                    source = ZNetScene.instance.GetPrefab(BaseSourcePrefab);
                }
                if (source == null)
                {
                    source = PrefabManager.Instance.GetPrefab(FallbackSourcePrefab);
                }
                if (source == null && ZNetScene.instance != null)
                {
                    source = ZNetScene.instance.GetPrefab(FallbackSourcePrefab);
                }
                if (source == null)
                {
                    PebblePlugin.Log.LogWarning("Pebble: could not find base piece prefab to clone.");
                    return;
                }

                // Clone with the base inactive, then restore its active state.
                bool wasActive = source.activeSelf;
                // Instantiating from an inactive source gives an inactive copy, so the copy's
                // components do not start up during cloning.
                if (wasActive) source.SetActive(false);
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                // Restores the vanilla prefab to the state it was found in.
                if (wasActive) source.SetActive(true);
                if (prefab == null)
                {
                    PebblePlugin.Log.LogError("Pebble: failed to clone " + source.name + ".");
                    return;
                }
                // The clone inherited the inactive state, so it is switched back on here.
                prefab.SetActive(true);

                // Stripping runs before the model swap, so the later collider and renderer passes
                // only see what is left.
                StripCraftingStation(prefab);
                KeepPieceStanding(prefab);

                string pieceName = PebbleSettings.PieceName.Value;
                // The default setting is shortened to the bare name; any other value is used as it
                // stands. For example, "Pebble's Workshop" becomes "Pebble", while "Stone Friend"
                // stays "Stone Friend".
                if (pieceName == "Pebble's Workshop")
                {
                    pieceName = "Pebble";
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = pieceName;
                    piece.m_description = "Pebble. Talk to upgrade your pack, craft lift-assist harnesses, and buy provisions and draughts.";
                    // Lets the Hammer remove a placed piece.
                    piece.m_canBeRemoved = true;
                }

                // Sampled to colour the custom NPC's materials. StoneGolem's skinned mesh first,
                // the base piece's renderer as the fallback.
                Material sampleMaterial = null;
                // The true argument also searches inactive children. If StoneGolem or its skinned
                // mesh is missing, the first renderer of the source piece is used, and if none
                // exists the material stays null.
                GameObject golemSource = PrefabManager.Instance.GetPrefab("StoneGolem");
                Renderer referenceRenderer = golemSource != null
                    ? golemSource.GetComponentInChildren<SkinnedMeshRenderer>(true)
                    : null;
                if (referenceRenderer == null)
                {
                    referenceRenderer = source.GetComponentInChildren<Renderer>(true);
                }
                if (referenceRenderer != null)
                {
                    sampleMaterial = referenceRenderer.sharedMaterial;
                }

                // With no model, the piece keeps the stonecutter's visuals and colliders but still
                // gets PebbleCompanion and registration below.
                GameObject customModelPrefab = PebbleModel.GetCustomPrefab(sampleMaterial);
                if (customModelPrefab != null)
                {
                    // This must run before the NPC is added, because it disables every renderer
                    // under the root and would hide the NPC too.
                    HideVanillaVisual(prefab);
                    GameObject npc = UnityEngine.Object.Instantiate(customModelPrefab, prefab.transform, false);
                    npc.name = "Pebble_Npc";
                    npc.SetActive(true);
                    // Clears hide flags on the copy and each descendant, so none of the template's
                    // HideAndDontSave setting stays on the piece.
                    npc.hideFlags = HideFlags.None;
                    // Resets the copy to the root's origin, rotation and unit scale.
                    npc.transform.localPosition = Vector3.zero;
                    npc.transform.localRotation = Quaternion.identity;
                    npc.transform.localScale = Vector3.one;
                    foreach (Transform child in npc.GetComponentsInChildren<Transform>(true))
                    {
                        child.gameObject.hideFlags = HideFlags.None;
                    }

                    // The base piece's colliders give way to a single capsule sized to the NPC.
                    foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                    {
                        // Every collider under the root is disabled except one on the NPC's own
                        // root object. The capsule added next is not included because it does not
                        // exist yet when this list is taken.
                        if (collider != null && collider.gameObject != npc)
                        {
                            collider.enabled = false;
                        }
                    }
                    // With height 1.15 and center 0.55 the capsule runs from about -0.025 to 1.125
                    // above the root, and direction 1 is the Y axis.
                    CapsuleCollider capsule = prefab.AddComponent<CapsuleCollider>();
                    capsule.height = 1.15f;
                    capsule.radius = 0.32f;
                    capsule.center = new Vector3(0f, 0.55f, 0f);
                    capsule.direction = 1;

                    // Each NPC node is moved onto the root's layer, so the model shares the
                    // piece's layer.
                    int layer = prefab.layer;
                    foreach (Transform child in npc.GetComponentsInChildren<Transform>(true))
                    {
                        child.gameObject.layer = layer;
                    }
                }
                else
                {
                    PebblePlugin.Log.LogError("Pebble: NPC model missing, so the piece is still the stonecutter. Put pebble_npc.glb next to Pebble.dll.");
                }

                // Added only when not already present, so the prefab ends up with exactly one
                // PebbleCompanion.
                if (prefab.GetComponent<PebbleCompanion>() == null)
                {
                    prefab.AddComponent<PebbleCompanion>();
                }
                // s_prefab is stored here, so RefreshPrefabPlacement works from now on even if
                // Jotunn later rejects the piece.
                s_prefab = prefab;
                PebbleCompanion.ApplyPlacement(prefab.transform, true);

                PieceConfig pieceConfig = new PieceConfig
                {
                    PieceTable = "Hammer",
                    Category = "ELVOTIA",
                    Name = pieceName,
                    Description = "Talk to Pebble.",
                    Enabled = true
                };
                // Each cost comes from settings, with zero extra per level, and true marks the
                // materials as recovered when the piece is removed.
                pieceConfig.AddRequirement(new RequirementConfig("Stone", PebbleSettings.BuildStoneCost.Value, 0, true));
                pieceConfig.AddRequirement(new RequirementConfig("BronzeNails", PebbleSettings.BuildBronzeNailsCost.Value, 0, true));
                pieceConfig.AddRequirement(new RequirementConfig("SurtlingCore", PebbleSettings.BuildSurtlingCoreCost.Value, 0, true));
                pieceConfig.AddRequirement(new RequirementConfig("Copper", PebbleSettings.BuildCopperCost.Value, 0, true));

                // Without an icon the build menu keeps the cloned piece's icon.
                Sprite icon = LoadIcon();
                if (icon != null)
                    pieceConfig.Icon = icon;
                else
                    PebblePlugin.Log.LogWarning("Pebble: no build-menu icon next to the plugin, so the Hammer falls back to the stone cutter icon.");

                CustomPiece customPiece = new CustomPiece(prefab, false, pieceConfig);
                // A rejected piece leaves s_registered false, so the next vanilla-prefabs event
                // tries the whole registration again.
                if (!PieceManager.Instance.AddPiece(customPiece))
                {
                    PebblePlugin.Log.LogError("Pebble: Jotunn rejected the workshop piece.");
                    return;
                }

                // Registered after AddPiece so the prefab is in ZNetScene once Jotunn is done.
                ForceRegisterInZNetScene(prefab);

                // Sets the icon directly on the registered Piece as well as through the config.
                if (icon != null && customPiece.Piece != null)
                    customPiece.Piece.m_icon = icon;

                // This flag is the gate for EnsureHammerEntry and EnsureLocalPlayerKnownPiece.
                s_registered = true;
                PebblePlugin.Log.LogInfo("Pebble: built " + pieceName + ". He joins the Hammer menu once that list exists.");
            }
            catch (System.Exception ex)
            {
                PebblePlugin.Log.LogError("Pebble: error registering workshop piece: " + ex);
            }
        }

        /// <summary>
        /// Loads the Pebble portrait shipped next to the plugin (pebble_icon.png, else icon.jpg).
        /// Returns null if the file is missing or unreadable.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                string assemblyDir = System.IO.Path.GetDirectoryName(typeof(PebblePiece).Assembly.Location) ?? "";
                // An empty assembly directory returns null at once, without checking the
                // plugin-folder candidates.
                if (string.IsNullOrEmpty(assemblyDir)) return null;

                string dataDir = System.IO.Path.Combine(BepInEx.Paths.PluginPath ?? "", "Pebble");
                // Prefer the dedicated build-menu icon; fall back to icon.jpg.
                string[] candidates =
                {
                    System.IO.Path.Combine(assemblyDir, "pebble_icon.png"),
                    System.IO.Path.Combine(dataDir, "pebble_icon.png"),
                    System.IO.Path.Combine(assemblyDir, "icon.jpg"),
                    System.IO.Path.Combine(dataDir, "icon.jpg"),
                };
                // Checks the PNG in both folders before the JPG. A file that exists but fails to
                // load is passed over for the next candidate.
                foreach (string path in candidates)
                {
                    if (!System.IO.File.Exists(path)) continue;
                    Sprite sprite = AssetUtils.LoadSpriteFromFile(path);
                    if (sprite != null) return sprite;
                }
            }
            catch (System.Exception ex)
            {
                PebblePlugin.Log.LogWarning("Pebble: could not load the build menu icon: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Makes sure the workshop is in the Hammer menu and known to the local player.
        /// </summary>
        public static void EnsureLocalPlayerKnownPiece()
        {
            // First, ensure the Hammer piece table entry
            EnsureHammerEntry();

            // If the local player doesn't have the piece's recipe unlocked (Player.m_knownRecipes is a
            // local-only field), unlock it and refresh the Hammer menu.
            if (!s_registered || Player.m_localPlayer == null) return;

            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName);
            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(PrefabName);
            }
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // The known-recipe check uses the piece's display name, so a renamed piece counts as
            // unknown until it is unlocked.
            if (piece != null && !Player.m_localPlayer.IsRecipeKnown(piece.m_name))
            {
                if (s_addKnownPieceMethod == null)
                {
                    s_addKnownPieceMethod = typeof(Player).GetMethod("AddKnownPiece", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                }
                if (s_updateAvailablePiecesListMethod == null)
                {
                    s_updateAvailablePiecesListMethod = typeof(Player).GetMethod("UpdateAvailablePiecesList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                }

                // Any failure is swallowed; because the recipe stays unknown, the next call tries
                // the unlock again.
                try
                {
                    s_addKnownPieceMethod?.Invoke(Player.m_localPlayer, new object[] { piece });
                    s_updateAvailablePiecesListMethod?.Invoke(Player.m_localPlayer, null);
                    PebblePlugin.Log.LogInfo($"Pebble: unlocked {piece.m_name} in the Hammer menu for the local player.");
                }
                catch
                {
                    // Defensive fallback
                }
            }
        }

        /// <summary>
        /// Puts the piece in the Hammer's piece table under its own 'ELVOTIA' category.
        /// Retries once a second until the Hammer piece table exists.
        /// </summary>
        private static void EnsureHammerEntry()
        {
            if (!s_registered || s_inHammer) return;
            // Called every frame at 60 fps, the countdown drops by about 0.0167 a call, so about
            // 60 calls pass between attempts. The first call starts at 0, goes below zero and
            // tries straight away.
            s_hammerRetry -= Time.deltaTime;
            if (s_hammerRetry > 0f) return;
            s_hammerRetry = 1.0f;

            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName);
            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(PrefabName);
            }
            // The timer is already reset, so a missing prefab is looked up again one second later.
            if (prefab == null) return;

            try
            {
                // The category is added before the piece is placed in it.
                Jotunn.Managers.PieceManager.Instance.AddPieceCategory("ELVOTIA");
                Jotunn.Managers.PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "ELVOTIA");
                // Registering a second time is harmless, because ForceRegisterInZNetScene skips
                // entries that already exist.
                ForceRegisterInZNetScene(prefab);
                s_inHammer = true;
                PebblePlugin.Log.LogInfo("Pebble: added to the Hammer menu under ELVOTIA.");
            }
            catch (System.Exception ex)
            {
                // The missing-PieceTable error is expected until the Hammer table loads, so it is
                // not logged. Every other message, including a null one, is logged as a warning,
                // once per attempt.
                if (ex.Message == null || ex.Message.IndexOf("Could not find PieceTable", System.StringComparison.Ordinal) < 0)
                {
                    PebblePlugin.Log.LogWarning("Pebble: still waiting to join the Hammer menu: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Removes the crafting-station machinery (station, range rings, effect areas) from the cloned piece.
        /// </summary>
        private static void StripCraftingStation(GameObject root)
        {
            // DestroyImmediate is used instead of Destroy so that objects removed here are already
            // gone when the later GetComponentsInChildren passes in this method run.
            foreach (CraftingStation station in root.GetComponentsInChildren<CraftingStation>(true))
            {
                if (station == null) continue;
                DestroyIfChild(root, station.m_areaMarker);
                DestroyIfChild(root, station.m_inUseObject);
                DestroyIfChild(root, station.m_haveFireObject);
                if (station.m_effectAreaCollider != null)
                {
                    DestroyCollider(root, station.m_effectAreaCollider);
                }
                UnityEngine.Object.DestroyImmediate(station);
            }

            CircleProjector[] projectors = root.GetComponentsInChildren<CircleProjector>(true);
            for (int i = 0; i < projectors.Length; i++)
            {
                // Deleting a parent object earlier also destroys the components under it, and
                // Unity then compares them equal to null, so they are skipped.
                if (projectors[i] == null) continue;
                // A projector on the root loses only its component, so the root survives; a
                // projector on a child takes its whole object with it.
                if (projectors[i].gameObject == root)
                {
                    UnityEngine.Object.DestroyImmediate(projectors[i]);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(projectors[i].gameObject);
                }
            }

            EffectArea[] areas = root.GetComponentsInChildren<EffectArea>(true);
            for (int i = 0; i < areas.Length; i++)
            {
                if (areas[i] == null) continue;
                Collider[] colliders = areas[i].GetComponents<Collider>();
                for (int c = 0; c < colliders.Length; c++)
                {
                    // Only trigger colliders are removed; solid colliders on the same object stay.
                    if (colliders[c] != null && colliders[c].isTrigger)
                    {
                        DestroyCollider(root, colliders[c]);
                    }
                }
                UnityEngine.Object.DestroyImmediate(areas[i]);
            }
        }

        /// <summary>
        /// Never destroys the root itself. A collider on the root is removed as a component, while
        /// one on any other object takes that object with it.
        /// </summary>
        private static void DestroyCollider(GameObject root, Collider collider)
        {
            if (collider == null) return;
            if (collider.gameObject == root)
            {
                UnityEngine.Object.DestroyImmediate(collider);
                return;
            }
            UnityEngine.Object.DestroyImmediate(collider.gameObject);
        }

        private static void DestroyIfChild(GameObject root, GameObject child)
        {
            // Destroys the given object unless it is null or the root itself.
            if (child != null && child != root)
            {
                UnityEngine.Object.DestroyImmediate(child);
            }
        }

        /// <summary>
        /// Lets the piece stand without support or roof and keeps it in the world save.
        /// </summary>
        private static void KeepPieceStanding(GameObject root)
        {
            WearNTear wear = root.GetComponent<WearNTear>();
            // With no WearNTear nothing is changed, including the ZNetView persistence below.
            if (wear == null) return;
            wear.m_supports = false;
            wear.m_noSupportWear = true;
            wear.m_noRoofWear = true;
            // Health is raised to at least 1000 and never lowered, so 400 becomes 1000 while 1500
            // stays 1500.
            wear.m_health = Mathf.Max(wear.m_health, 1000f);
            ZNetView netView = root.GetComponent<ZNetView>();
            if (netView != null)
            {
                // Marks the piece's network object as persistent.
                netView.m_persistent = true;
            }
        }

        /// <summary>
        /// Adds the prefab to ZNetScene's prefab list and its name-hash table so placed pieces survive a save.
        /// </summary>
        private static void ForceRegisterInZNetScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            // Any missing piece, including the reflected field, makes this return silently.
            if (prefab == null || scene == null || scene.m_prefabs == null || s_namedPrefabsField == null) return;

            // The Contains check keeps repeat calls from RegisterPiece and EnsureHammerEntry from
            // adding duplicates.
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            // The table is keyed by the stable hash of the prefab's name, so a piece saved under
            // this name is found by the same hash on load.
            int hash = prefab.name.GetStableHashCode();
            try
            {
                // The non-generic IDictionary cast reads the reflected field without naming its
                // generic type, and the Contains check keeps Add from throwing on a key that is
                // already present.
                System.Collections.IDictionary namedPrefabs = (System.Collections.IDictionary)s_namedPrefabsField.GetValue(scene);
                if (namedPrefabs != null && !namedPrefabs.Contains(hash))
                {
                    namedPrefabs.Add(hash, prefab);
                    PebblePlugin.Log.LogInfo("Pebble: prefab '" + prefab.name + "' is in the world save table.");
                }
            }
            catch (System.Exception ex)
            {
                PebblePlugin.Log.LogWarning("Pebble: could not register '" + prefab.name + "' for world save: " + ex.Message);
            }
        }

        private static void HideVanillaVisual(GameObject root)
        {
            // Renderers in inactive children are included through the true argument.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (LODGroup lodGroup in root.GetComponentsInChildren<LODGroup>(true))
            {
                lodGroup.enabled = false;
            }
        }
    }
}
