/*
 * Holds a named pose clip of a given length as per-path tracks, each with separate position,
 * rotation and scale keyframe channels. Sampling a channel finds the key at or before the
 * requested time, then either holds that key or blends toward the next one, lerping vectors and
 * slerping rotations. An empty or null channel makes the sample method return false and leaves the
 * out value at zero, identity or one.
 */
using UnityEngine;

namespace Pebble
{
    public sealed class Pose
    {
        public string Name;
        public float Length;
        public Track[] Tracks;

        public sealed class Track
        {
            public string Path;

            public float[] PosTimes;
            public Vector3[] Positions;
            public bool PositionStep;

            public float[] RotTimes;
            public Quaternion[] Rotations;
            public bool RotationStep;

            public float[] ScaleTimes;
            public Vector3[] Scales;
            public bool ScaleStep;

            public bool SamplePosition(float time, out Vector3 value)
            {
                // Default gives Vector3.zero as the fallback when there are no position keys.
                value = default;
                return Sample(this.PosTimes, this.Positions, this.PositionStep, time, ref value);
            }

            public bool SampleRotation(float time, out Quaternion value)
            {
                value = Quaternion.identity;

                if (this.RotTimes == null || this.Rotations == null ||
                    this.RotTimes.Length == 0)
                {
                    return false;
                }

                int i = Index(this.RotTimes, time);
                // Step mode, or a time at or past the final key, holds key i instead of slerping
                // toward a next key.
                if (this.RotationStep || i + 1 >= this.RotTimes.Length)
                {
                    value = this.Rotations[i];
                    return true;
                }

                float blend = Blend(this.RotTimes, i, time);
                value = Quaternion.Slerp(this.Rotations[i], this.Rotations[i + 1],
                        blend);
                return true;
            }

            public bool SampleScale(float time, out Vector3 value)
            {
                value = Vector3.one;
                return Sample(this.ScaleTimes, this.Scales, this.ScaleStep, time, ref value);
            }

            private static bool Sample(float[] times, Vector3[] values, bool step,
                    float time, ref Vector3 value)
            {
                // False means the channel has no keys, and value keeps the caller's fallback. Values
                // needs at least as many entries as times.
                if (times == null || values == null || times.Length == 0)
                {
                    return false;
                }

                int i = Index(times, time);
                if (step || i + 1 >= times.Length)
                {
                    value = values[i];
                    return true;
                }

                // For example, times {0, 2} at time 0.5 give index 0 and blend 0.25.
                value = Vector3.Lerp(values[i], values[i + 1], Blend(times, i, time));
                return true;
            }

            /// <summary>
            /// Scans from the start for the last key at or before time, so times are expected in
            /// ascending order; a time before the first key yields 0. For example, times {0, 1, 2}
            /// give 1 at time 1.5 and 2 at time 5.
            /// </summary>
            private static int Index(float[] times, float time)
            {
                int i = 0;
                int last = times.Length - 1;
                while (i < last && times[i + 1] <= time)
                {
                    i++;
                }

                return i;
            }

            private static float Blend(float[] times, int i, float time)
            {
                float span = times[i + 1] - times[i];
                // Avoids dividing by a zero or negative span between two keys.
                if (span <= 0.00001f)
                {
                    return 0f;
                }

                // The clamp holds a time before the first key at that key rather than
                // extrapolating.
                return Mathf.Clamp01((time - times[i]) / span);
            }
        }
    }
}
