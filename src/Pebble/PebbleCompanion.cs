using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Pebble
{
    // The shopkeeper NPC: plays its idle and talk animation, turns towards
    // a nearby player, now and then says a line, and opens the shop window
    // when used.
    public class PebbleCompanion : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Horizontal distance in metres within which Pebble turns towards the local player and
        /// talks.
        /// </summary>
        private const float GreetDistance = 6f;
        /// <summary>
        /// Seconds between checks while the stray golem cleanup waits for the server or for a
        /// loaded Pebble.
        /// </summary>
        private const float CleanupInterval = 10f;

        /// <summary>
        /// Both fields are static, so they are shared by every copy. Once a pass completes, the
        /// cleanup does not run again in this process.
        /// </summary>
        private static float s_nextCleanupAttempt;
        private static bool s_cleanupFinished;

        private Transform m_visual;
        private PebbleNpcAnim m_anim;
        private bool m_logged;
        private float m_nextRandomTalkTime;

        private void OnEnable()
        {
            // The first random line comes 30 to 90 seconds after enabling. Each copy draws its own
            // time.
            m_nextRandomTalkTime = Time.time + Random.Range(30f, 90f);

            // Apply the saved placement first, start the animation and then
            // make sure it lives in the world save.
            ApplyPlacement(transform, true);
            TryStartVisual();
            KeepSaved();
        }

        // Pin this object into the persisted part of the ZDO so it is
        // restored from the world save on the next visit.
        private void KeepSaved()
        {
            // Does nothing until the ZNetView has a valid ZDO.
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            ZDO zdo = view.GetZDO();
            if (zdo != null && !zdo.Persistent)
            {
                zdo.Persistent = true;
                PebblePlugin.Log.LogInfo("Pebble: marked this NPC to be kept in the world save.");
            }
        }

        private void OnDisable()
        {
            // This only clears the ready flag. On the next enable, TryStartVisual calls Play,
            // which then rebuilds the bindings.
            if (m_anim != null) m_anim.Shutdown();
        }

        // Reapply the configured placement to a copy that is already in the
        // world.
        public void ReapplyPlacement()
        {
            ApplyPlacement(transform, false);
        }

        // Put this copy where the shared config says it belongs: size,
        // position on the mount tile and the way it faces. Calling it with
        // setFacing off keeps Pebble's own turning towards the player.
        public static void ApplyPlacement(Transform root, bool setFacing)
        {
            if (root == null) return;

            // Missing settings fall back to scale 2 and zero offsets and yaw. Every value passes
            // through the WorkshopConfig clamps.
            float scale = WorkshopConfig.ClampScale(PebbleSettings.NpcScale != null ? PebbleSettings.NpcScale.Value : 2f);
            float ox = WorkshopConfig.ClampOffset(PebbleSettings.NpcOffsetX != null ? PebbleSettings.NpcOffsetX.Value : 0f);
            float oy = WorkshopConfig.ClampOffset(PebbleSettings.NpcOffsetY != null ? PebbleSettings.NpcOffsetY.Value : 0f);
            float oz = WorkshopConfig.ClampOffset(PebbleSettings.NpcOffsetZ != null ? PebbleSettings.NpcOffsetZ.Value : 0f);
            float yaw = WorkshopConfig.ClampYaw(PebbleSettings.NpcYaw != null ? PebbleSettings.NpcYaw.Value : 0f);

            root.localScale = Vector3.one * scale;

            // An offset expressed in metres is turned into a distance
            // inside the scaled object. Otherwise resizing would drag it
            // sideways.
            float innerScale = 1f / scale;
            // For example, scale 2 and a 0.5 m offset give a local offset of 0.25, which the
            // parent scale turns back into 0.5 m.
            Vector3 offset = new Vector3(ox, oy, oz) * innerScale;

            Transform visual = root.Find("Pebble_Npc");
            if (visual != null)
            {
                visual.localPosition = offset;
                if (setFacing) visual.localRotation = Quaternion.Euler(0f, yaw, 0f);
            }

            // Keep the capsule collider underneath the model.
            CapsuleCollider[] capsules = root.GetComponents<CapsuleCollider>();
            for (int i = 0; i < capsules.Length; i++)
            {
                if (capsules[i] == null || !capsules[i].enabled) continue;
                capsules[i].center = new Vector3(offset.x, 0.55f + offset.y, offset.z);
            }
        }

        // Write the config, then move whatever is already standing in the
        // world so the workshop does not need re-opening to see the change.
        public static void CommitPlacement(float scale, float x, float y, float z, float yaw)
        {
            // Creates the Workshop section when the pricing data has none. ClampPlacement runs
            // before the save, so only clamped values are written and applied.
            WorkshopConfig config = PebblePricing.Data.Workshop ?? (PebblePricing.Data.Workshop = new WorkshopConfig());
            config.NpcScale = scale;
            config.NpcOffsetX = x;
            config.NpcOffsetY = y;
            config.NpcOffsetZ = z;
            config.NpcYaw = yaw;
            config.ClampPlacement();
            PebblePricing.Save(false);

            int moved = RefreshAllPlacements();

            PebblePiece.RefreshPrefabPlacement();
            PebblePlugin.Log.LogInfo($"Pebble: placement scale {config.NpcScale:0.00}, offset ({config.NpcOffsetX:0.00}, {config.NpcOffsetY:0.00}, {config.NpcOffsetZ:0.00}) m, facing {config.NpcYaw:0} degrees, on {moved} loaded copy(s).");
        }

        /// <summary>
        /// Includes inactive copies. Returns how many were moved. If an exception is thrown part
        /// way, it is logged and the count so far is returned.
        /// </summary>
        public static int RefreshAllPlacements()
        {
            int moved = 0;
            try
            {
                PebbleCompanion[] all = Object.FindObjectsByType<PebbleCompanion>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    all[i].ReapplyPlacement();
                    moved++;
                }
            }
            catch (System.Exception ex)
            {
                PebblePlugin.Log.LogWarning("Pebble: could not move the loaded copies: " + ex.Message);
            }
            return moved;
        }

        public static void Shutdown()
        {
        }

        /// <summary>
        /// Safe to call every frame. Once the visual is found, only Play runs again, and Play
        /// returns at once while its bindings are ready.
        /// </summary>
        private void TryStartVisual()
        {
            if (m_visual != null)
            {
                if (m_anim != null) m_anim.Play();
                return;
            }

            Transform visual = transform.Find("Pebble_Npc");
            if (visual == null) return;

            // Rebinding comes before Play binds the bones, so the skin follows the same transforms
            // the animation writes.
            int rebound = RebindSkin(visual);

            m_visual = visual;

            // The animation sits on 'Armature' when there is one, otherwise
            // on the visual itself.
            Transform armature = visual.Find("Armature");
            if (armature == null) armature = visual;
            m_anim = armature.GetComponent<PebbleNpcAnim>();
            if (m_anim == null) m_anim = armature.gameObject.AddComponent<PebbleNpcAnim>();
            int bones = m_anim.Play();

            if (!m_logged)
            {
                m_logged = true;

                float height = 0f;
                Renderer rend = visual.GetComponentInChildren<Renderer>();
                if (rend != null) height = rend.bounds.size.y;
                PebblePlugin.Log.LogInfo($"Pebble: NPC placed, about {height:0.00} m tall. Driving '{PebbleGlb.IdleName}' on {bones} bones ({rebound} rebound). '{PebbleGlb.TalkName}' blends in when you walk up.");
            }
        }

        // Point every skin bone at the transform of the same name under the
        // visual, so the skin follows the bones the animation moves.
        //
        // Clearing .sharedMesh before assigning the bones makes the
        // renderer pick up the new bone list.
        private static int RebindSkin(Transform visual)
        {
            SkinnedMeshRenderer skin = visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (skin == null) return 0;

            Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
            Transform[] everything = visual.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < everything.Length; i++)
            {
                // The first transform with a given name wins. Later duplicates are ignored.
                if (!byName.ContainsKey(everything[i].name)) byName[everything[i].name] = everything[i];
            }

            int rebound = 0;
            Transform[] bones = skin.bones;
            if (bones != null)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == null) continue;

                    Transform match;
                    // A bone with no transform of the same name keeps its old reference. rebound
                    // counts only references that changed.
                    if (!byName.TryGetValue(bones[i].name, out match)) continue;
                    if (bones[i] != match) rebound++;
                    bones[i] = match;
                }

                Mesh mesh = skin.sharedMesh;
                skin.sharedMesh = null;
                skin.bones = bones;
                skin.sharedMesh = mesh;
            }

            if (skin.rootBone != null && byName.TryGetValue(skin.rootBone.name, out Transform root))
            {
                skin.rootBone = root;
            }

            // Keep the mesh from being culled when the moved bones leave
            // its authored bounds, and give it bounds over the body.
            skin.updateWhenOffscreen = true;
            skin.localBounds = new Bounds(new Vector3(0f, 0.75f, 0f), new Vector3(1.4f, 1.6f, 1.4f));

            return rebound;
        }

        private void Update()
        {
            if (m_visual == null)
            {
                // Keep trying rather than giving up: the hierarchy can
                // appear a frame late.
                TryStartVisual();
                return;
            }

            Player player = Player.m_localPlayer;
            bool greeting = false;
            float yaw = WorkshopConfig.ClampYaw(PebbleSettings.NpcYaw != null ? PebbleSettings.NpcYaw.Value : 0f);
            // With no player near, this is the resting facing: the root rotation plus the
            // configured yaw, as ApplyPlacement sets on the visual.
            Quaternion target = transform.rotation * Quaternion.Euler(0f, yaw, 0f);

            if (player != null)
            {
                Vector3 toPlayer = player.transform.position - m_visual.position;
                toPlayer.y = 0f;
                float sq = toPlayer.sqrMagnitude;
                // The lower bound stops turning when the player stands almost on the pivot, where
                // the direction is undefined.
                greeting = sq < GreetDistance * GreetDistance && sq > 0.05f;
                if (greeting)
                {
                    target = Quaternion.LookRotation(toPlayer.normalized);

                    // Talk occasionally to a nearby player
                    if (Time.time > m_nextRandomTalkTime)
                    {
                        // Later lines come 45 to 120 seconds apart. The timer is only checked
                        // while a player is within greeting distance.
                        m_nextRandomTalkTime = Time.time + Random.Range(45f, 120f);
                        if (PebbleDialog.Data.Random.Count > 0)
                        {
                            PebbleDialog.Speak(gameObject, PebbleDialog.Data.Random);
                        }
                    }
                }
            }
            // Slightly quicker when somebody is being talked to so it
            // feels alive.
            m_visual.rotation = Quaternion.Slerp(m_visual.rotation, target, Time.deltaTime * (greeting ? 4f : 2f));

            // Talking covers the GUI too, so Pebble is gesturing the whole
            // time the conversation is open, not only while standing
            // within six metres.
            bool talking = greeting || (PebbleGUI.Instance != null && PebbleGUI.Instance.ActiveCompanion == this);
            if (m_anim != null)
            {
                m_anim.SetTalking(talking);
                m_anim.Tick();
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use key does nothing, and only the local player opens the shop.
            if (hold) return false;

            if (user == Player.m_localPlayer)
            {
                PebbleGUI.Instance?.Open(this);
                return true;
            }

            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText() => "[<color=yellow><b>$KEY_Use</b></color>] Talk";
        public string GetHoverName() => "Pebble";
        public float GetHoverOffset() => 0f;

        // Server only: removes StoneGolem objects an older build saved
        // within the cleanup radius of a loaded Pebble. Waits until the
        // server is up and a Pebble is loaded, then runs once.
        public static IEnumerator RunStrayGolemCleanupRoutine()
        {
            // The setting is read only here. Changing it after this point has no effect on this
            // run.
            if (s_cleanupFinished || !PebbleSettings.CleanupStrayGolems.Value) yield break;

            while (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZDOMan.instance == null)
            {
                yield return new WaitForSeconds(CleanupInterval);
            }

            PebbleCompanion[] companions;
            while (true)
            {
                // The list is taken once. A Pebble loaded after this is not used as a reference
                // point in this pass.
                companions = Object.FindObjectsOfType<PebbleCompanion>();
                if (companions != null && companions.Length > 0) break;
                // No reference point yet, look again later.
                yield return new WaitForSeconds(CleanupInterval);
            }

            List<ZDO> found = new List<ZDO>();
            int idx = 0;
            // Returns false until the scan is complete and resumes from idx. It yields one frame
            // per chunk.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("StoneGolem", found, ref idx))
            {
                yield return null;
            }

            // The radius has a floor of 0.5 m and is compared on the ground plane only.
            float limit = Mathf.Max(0.5f, PebbleSettings.CleanupRadius.Value);
            float limitSq = limit * limit;
            int removed = 0;

            foreach (ZDO zdo in found)
            {
                // Only ZDOs this server owns are destroyed.
                if (zdo == null || !zdo.IsOwner()) continue;

                Vector3 pos = zdo.GetPosition();
                bool near = false;
                float distance = 0f;
                foreach (PebbleCompanion companion in companions)
                {
                    if (companion == null) continue;
                    Vector3 delta = companion.transform.position - pos;
                    delta.y = 0f;
                    if (delta.sqrMagnitude <= limitSq)
                    {
                        near = true;
                        distance = delta.magnitude;
                        break;
                    }
                }

                if (!near) continue;

                ZDOMan.instance.DestroyZDO(zdo);
                removed++;
                PebblePlugin.Log.LogWarning($"Pebble: removed a stray StoneGolem at {pos} ({distance:0.0} m from Pebble) that an older build had saved into this world.");
            }

            s_cleanupFinished = true;
            if (removed > 0)
            {
                PebblePlugin.Log.LogWarning($"Pebble: removed {removed} stray StoneGolem(s). Any left elsewhere are next to a Pebble that is not currently loaded, and will be cleaned when you load that area.");
            }
        }
    }
}
