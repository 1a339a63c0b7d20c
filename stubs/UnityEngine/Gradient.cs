// Stand-in for UnityEngine's Gradient and its keys (Unity can't be had here): keys held and blended, only the members the mod calls.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public partial class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                m_ColorKeys = (GradientColorKey[])value.Clone();
                Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                m_AlphaKeys = (GradientAlphaKey[])value.Clone();
                Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>
        /// Keys are always blended linearly here, as this stub has no blend mode; Unity's Gradient
        /// can also be set to a fixed mode, where colours step from key to key without blending.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Blend(m_ColorKeys.Length, i => m_ColorKeys[i].time, i => m_ColorKeys[i].color, time, Color.white);
            c.a = Blend(m_AlphaKeys.Length, i => m_AlphaKeys[i].time, i => new Color(0f, 0f, 0f, m_AlphaKeys[i].alpha), time, Color.white).a;
            return c;
        }

        private static Color Blend(int count, Func<int, float> timeOf, Func<int, Color> colorOf, float time, Color none)
        {
            if (count == 0)
            {
                return none;
            }
            if (time <= timeOf(0))
            {
                return colorOf(0);
            }
            for (int i = 1; i < count; i++)
            {
                if (time <= timeOf(i))
                {
                    float t0 = timeOf(i - 1), t1 = timeOf(i);
                    return Color.LerpUnclamped(colorOf(i - 1), colorOf(i), t1 > t0 ? (time - t0) / (t1 - t0) : 1f);
                }
            }
            return colorOf(count - 1);
        }
    }
}
