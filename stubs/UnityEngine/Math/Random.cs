// Stand-in for Unity (UnityEngine): Random, backed by one System.Random (int Range excludes max, float Range includes it).
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Numbers come from System.Random, so a given seed yields a different sequence than
        /// Unity's own generator gives for that seed.
        /// </summary>
        static System.Random _rng = new System.Random();
        static int _seed;

        public static int seed
        {
            get => _seed;
            set { _seed = value; _rng = new System.Random(value); }
        }

        public static void InitState(int seed)
        {
            _seed = seed;
            _rng = new System.Random(seed);
        }

        public static float value => (float)(_rng.Next(0, 16777217) / 16777216.0);

        public static int Range(int min, int max) => min < max ? _rng.Next(min, max) : (min == max ? min : _rng.Next(max + 1, min + 1));
        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (Vector3.Dot(v, v) <= 1f) return v;
                }
            }
        }

        public static Quaternion rotation
        {
            get
            {
                // Uniform random rotation (Shoemake's method).
                double u1 = _rng.NextDouble(), u2 = _rng.NextDouble() * 2 * Math.PI, u3 = _rng.NextDouble() * 2 * Math.PI;
                double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
    }
}
