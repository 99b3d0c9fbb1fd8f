// Stand-in for Unity's AnimationCurve and Keyframe: Hermite evaluation between keys, clamped at the ends.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
    }

    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        /// <summary>
        /// Before the first key and after the last the curve holds the end value.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            Keyframe last = m_Keys[m_Keys.Length - 1];
            if (time >= last.time) return last.value;
            for (int index = 0; index < m_Keys.Length - 1; index++)
            {
                Keyframe a = m_Keys[index], b = m_Keys[index + 1];
                if (time > b.time) continue;
                float span = b.time - a.time;
                if (span <= 0f) return b.value;
                float t = (time - a.time) / span, t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * span * a.outTangent
                    + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * span * b.inTangent;
            }
            return last.value;
        }
    }
}
