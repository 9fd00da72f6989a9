using UnityEngine;

namespace QuakeLoader.Quake
{
    public sealed class BuildOptions
    {
        /// <summary>
        /// At 0.0254, a 56-unit tall item box is about 1.42 m.
        /// </summary>
        public float MetersPerUnit = 0.0254f;   // 1 Quake unit = 1 inch
        public float SurfaceDetail = 1f;
        public float LightBoost = 1f;
        public float MinLight = 0f;             // world-light floor
        public int PageSize = 2048;             // atlas page edge
    }
}
