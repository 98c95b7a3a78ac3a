/*
 * Play builds one binding per animated node path found in the idle and talk poses and resolves
 * each path to a transform under this object. Tick advances each clip on its own looping clock and
 * writes blended rotation, position and scale onto every bound bone. SetTalking sets the blend
 * target, and the weight eases toward it over BlendSeconds. Tick does nothing until Play has bound
 * at least one bone. Shutdown stops ticking, and the next Play rebuilds the bindings.
 */
using UnityEngine;

namespace Pebble
{
    // Plays the idle and talk bone tracks on the armature, blending over
    // to the talk clip while talking.
    //
    // Each tick writes local bone transforms and nothing else: no
    // Animator, no PlayableGraph.
    public class PebbleNpcAnim : MonoBehaviour
    {
        /// <summary>
        /// Weight moves by dt / 0.25 per frame, so a full switch takes 0.25 s; at 60 fps the step
        /// is about 0.067, or about 15 frames.
        /// </summary>
        private const float BlendSeconds = 0.25f;

        /// <summary>
        /// One entry per bone; either track may be null when only one clip animates that node.
        /// </summary>
        private struct Binding
        {
            public Transform Bone;
            public Pose.Track Idle;
            public Pose.Track Talk;
        }

        private Binding[] m_bindings;
        private float m_idleLength;
        private float m_talkLength;
        private float m_idleTime;
        private float m_talkTime;
        /// <summary>
        /// 0 means pure idle and 1 means pure talk.
        /// </summary>
        private float m_weight;
        private bool m_talking;
        private bool m_ready;

        public int Play()
        {
            // Bindings already built are reused, so repeated calls from the companion cost
            // nothing.
            if (m_ready && m_bindings != null) return m_bindings.Length;

            Pose idle = PebbleGlb.IdlePose;
            Pose talk = PebbleGlb.TalkPose;
            // Gives up only when both clips lack tracks; one clip on its own still plays.
            if ((idle == null || idle.Tracks == null || idle.Tracks.Length == 0) &&
                (talk == null || talk.Tracks == null || talk.Tracks.Length == 0))
            {
                PebblePlugin.Log.LogWarning("Pebble: no bone tracks to play.");
                return 0;
            }

            // Keyed by the node path, looked up under this transform.
            var byPath = new System.Collections.Generic.Dictionary<string, Binding>();
            AddTracks(byPath, idle, true);
            AddTracks(byPath, talk, false);

            var bindings = new System.Collections.Generic.List<Binding>(byPath.Count);
            int missing = 0;
            foreach (var pair in byPath)
            {
                Binding binding = pair.Value;
                // Each path is resolved relative to this transform; paths with no match are
                // counted and dropped.
                binding.Bone = transform.Find(pair.Key);
                if (binding.Bone == null)
                {
                    missing++;
                    continue;
                }
                bindings.Add(binding);
            }

            m_bindings = bindings.ToArray();
            // The clips carry different lengths. Each runs on its own
            // clock so the talking clip is not forced into the idle's
            // period.
            m_idleLength = idle != null ? idle.Length : 0f;
            m_talkLength = talk != null ? talk.Length : 0f;
            // When nothing matched, m_ready stays false, Tick stays idle, and the next Play call
            // tries the binding again.
            m_ready = m_bindings.Length > 0;

            if (missing > 0)
            {
                PebblePlugin.Log.LogWarning($"Pebble: {missing} animation bones were not on this armature.");
            }
            PebblePlugin.Log.LogInfo($"Pebble: playing '{(idle != null ? idle.Name : PebbleGlb.IdleName)}' ({m_idleLength:0.00}s) by moving {m_bindings.Length} bones.");
            return m_bindings.Length;
        }

        // Called while the player is within greeting distance, so walking
        // away settles back to the resting clip.
        public void SetTalking(bool talking)
        {
            m_talking = talking;
        }

        public void Tick()
        {
            if (!m_ready || m_bindings == null) return;

            float dt = Time.deltaTime;
            m_idleTime = Advance(m_idleTime, dt, m_idleLength);
            m_talkTime = Advance(m_talkTime, dt, m_talkLength);

            float target = m_talking ? 1f : 0f;
            // MoveTowards never overshoots, so the weight stays within 0 to 1.
            m_weight = Mathf.MoveTowards(m_weight, target, dt / BlendSeconds);

            for (int i = 0; i < m_bindings.Length; i++)
            {
                Apply(m_bindings[i], m_idleTime, m_talkTime, m_weight);
            }
        }

        public void Shutdown()
        {
            m_ready = false;
        }

        private static void AddTracks(System.Collections.Generic.Dictionary<string, Binding> byPath, Pose pose, bool idle)
        {
            if (pose == null || pose.Tracks == null) return;
            for (int i = 0; i < pose.Tracks.Length; i++)
            {
                Pose.Track track = pose.Tracks[i];
                if (track == null || string.IsNullOrEmpty(track.Path)) continue;

                // Binding is a struct, so the changed copy must be written back into the
                // dictionary, or the track assignment would be lost.
                if (!byPath.TryGetValue(track.Path, out Binding binding)) binding = new Binding();
                if (idle) binding.Idle = track;
                else binding.Talk = track;
                byPath[track.Path] = binding;
            }
        }

        private static void Apply(Binding binding, float idleTime, float talkTime, float weight)
        {
            Transform bone = binding.Bone;
            if (bone == null) return;

            // Below this weight the talk track is not sampled at all.
            bool haveTalk = weight > 0.001f;

            // Each channel follows the same rule. With both samples it blends by weight; with idle
            // only it writes idle. Talk alone is written unblended once the weight passes the
            // threshold. With neither, the bone keeps its current value.
            if (binding.Idle != null && binding.Idle.SampleRotation(idleTime, out Quaternion idleRot))
            {
                if (haveTalk && binding.Talk != null && binding.Talk.SampleRotation(talkTime, out Quaternion talkRot))
                {
                    bone.localRotation = Quaternion.Slerp(idleRot, talkRot, weight);
                }
                else
                {
                    bone.localRotation = idleRot;
                }
            }
            else if (haveTalk && binding.Talk != null && binding.Talk.SampleRotation(talkTime, out Quaternion talkOnly))
            {
                bone.localRotation = talkOnly;
            }

            if (binding.Idle != null && binding.Idle.SamplePosition(idleTime, out Vector3 idlePos))
            {
                if (haveTalk && binding.Talk != null && binding.Talk.SamplePosition(talkTime, out Vector3 talkPos))
                {
                    bone.localPosition = Vector3.Lerp(idlePos, talkPos, weight);
                }
                else
                {
                    bone.localPosition = idlePos;
                }
            }
            else if (haveTalk && binding.Talk != null && binding.Talk.SamplePosition(talkTime, out Vector3 talkPosOnly))
            {
                bone.localPosition = talkPosOnly;
            }

            // Scale is driven too, for clips that animate it.
            if (binding.Idle != null && binding.Idle.SampleScale(idleTime, out Vector3 idleScale))
            {
                if (haveTalk && binding.Talk != null && binding.Talk.SampleScale(talkTime, out Vector3 talkScale))
                {
                    bone.localScale = Vector3.Lerp(idleScale, talkScale, weight);
                }
                else
                {
                    bone.localScale = idleScale;
                }
            }
            else if (haveTalk && binding.Talk != null && binding.Talk.SampleScale(talkTime, out Vector3 talkScaleOnly))
            {
                bone.localScale = talkScaleOnly;
            }
        }

        private static float Advance(float time, float dt, float length)
        {
            // A clip of near-zero length stays pinned at time 0.
            if (length <= 0.0001f) return 0f;
            time += dt;
            // The clock wraps by modulo: length 2, time 1.9 and dt 0.3 give 2.2 % 2 = 0.2.
            if (time >= length) time %= length;
            return time;
        }
    }
}
