/*
 * Builds a procedural night sky once and then queues it, each frame, into a CommandBuffer centred
 * on the camera. The constructor creates every mesh up front from fixed random seeds, so the sky
 * is the same on every run: a dome (textured from an embedded panorama when it loads, otherwise
 * vertex-coloured), nebula patches, galaxies, a static star field, a smaller set of twinkling
 * stars, shared trail topology and 23 rock fragments. Draw places these as nested spheres at
 * fractions of the camera's far clip plane and draws them back to front. Along the way it rewrites
 * the colours of the twinkling stars and the vertices of the trail mesh, throttled by age. Dispose
 * destroys every mesh, material and texture the instance created.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// A compact dedicated cosmos: a dome, nebulosity, distant galaxies, a dense
    /// star field, drifting crust fragments, rare comet and shooting-star trails,
    /// all drawn into a CommandBuffer around the camera.
    /// </summary>
    internal sealed class JormNightSkyArt : IDisposable
    {
        /// <summary>
        /// Fragment indices fall into groups by the thresholds in DrawFragments: 0–3 are the larger
        /// ordinary ones, 4–15 the small ones, 16–19 massive and 20–22 colossal.
        /// </summary>
        private const int DebrisCount = 23;

        /// <summary>
        /// Shared alpha-blended, unculled, non-depth-writing material used for every layer except a
        /// textured dome. It stays null when no usable shader is found, and Ready then reports
        /// false.
        /// </summary>
        private readonly Material material;
        private readonly Mesh dome;
        private readonly Mesh stars;
        private readonly Mesh trails;
        private readonly Mesh galaxies;
        private readonly Mesh twinkleStars;
        private readonly Mesh nebulae;
        /// <summary>
        /// Reusable trail buffers sized 5 events × 49 samples × 5 lateral vertices = 1225. The
        /// first four events are shooting stars and the fifth is the comet; PoseTrail rewrites its
        /// slot in place.
        /// </summary>
        private readonly Vector3[] trailP = new Vector3[4 * 49 * 5 + 49 * 5];
        private readonly Color[] trailC = new Color[4 * 49 * 5 + 49 * 5];
        private readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        /// <summary>
        /// The mutable colour array handed back to the twinkling-star mesh. It starts as a clone of
        /// twinkleBase so the base colours are never lost while alphas are modulated.
        /// </summary>
        private Color[] twinkleColors;
        private Color[] twinkleBase;
        /// <summary>
        /// Starts far from any real age so that the first PoseTwinkle call always passes the 0.1
        /// throttle.
        /// </summary>
        private float lastTwinkle = -100f;

        private readonly Material debrisMaterial;
        private readonly Mesh[] debrisModels = new Mesh[DebrisCount];
        /// <summary>
        /// Carries the per-frame brightness and alpha for all fragment draws. It is overwritten on
        /// every DrawFragments call before any mesh is queued.
        /// </summary>
        private readonly MaterialPropertyBlock debrisTint = new MaterialPropertyBlock();

        // Null while the embedded image is unavailable; the dome then falls back
        // to its vertex colours.  When the image loads, dome vertices carry
        // equirectangular longitude/latitude UVs for a spherical skybox.
        private readonly Material domeMaterial;
        private readonly Texture2D domeTexture;

        /// <summary>
        /// Builds everything in a fixed order from seeded System.Random instances. Adding, removing
        /// or reordering any rnd.NextDouble call shifts every value drawn after it, which changes
        /// the look of later stars and the twinkling set.
        /// </summary>
        internal JormNightSkyArt()
        {
            // Hidden/Internal-Colored honours vertex colours and exposes blend, cull and depth
            // properties; Sprites/Default is only a fallback.
            Shader flat = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            // Leaves every field null. Ready stays false, Draw draws nothing, and Dispose skips
            // each null.
            if (flat == null || !flat.isSupported) return;

            material = new Material(flat);
            // Standard alpha blending. Culling off lets the inside of each sphere be seen from the
            // camera at its centre. ZWrite off keeps the translucent shells from hiding each
            // other, and LessEqual lets scene geometry in front cover the sky.
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_ZTest", (int)CompareFunction.LessEqual);

            var domeV = new System.Collections.Generic.List<Vector3>();
            var domeC = new System.Collections.Generic.List<Color>();
            var domeTriangles = new System.Collections.Generic.List<int>();
            var domeUV = new System.Collections.Generic.List<Vector2>();
            // This shader samples mainTexture and multiplies it by vertex colour, so the textured
            // dome sets its vertex colours to white.
            Shader texturedDome = Shader.Find("Sprites/Default");
            int longitude;
            int latitude;
            if (texturedDome != null && texturedDome.isSupported)
            {
                Texture2D texture = null;
                Material textured = null;
                try
                {
                    // The panorama is embedded as raw 8192 x 4096 RGB24 bytes
                    // inside the DLL.
                    using (System.IO.Stream textureStream =
                        typeof(JormNightSkyArt).Assembly.GetManifestResourceStream(
                            "Jormungandr.CosmicNight280hm"))
                    {
                        // The resource is accepted only when it exists, the GPU can hold an
                        // 8192-wide texture, and its length is exactly 8192 × 4096 × 3 =
                        // 100,663,296 bytes of raw RGB24. That size still fits in an int for the
                        // buffer.
                        if (textureStream != null && SystemInfo.maxTextureSize >= 8192 &&
                            textureStream.Length == 8192L * 4096L * 3L)
                        {
                            byte[] bytes = new byte[(int)textureStream.Length];
                            int offset = 0;
                            // Stream.Read may return fewer bytes than requested, so reading loops
                            // until the buffer is full. A zero return before then means truncated
                            // data and throws, which the catch turns into the vertex-coloured
                            // fallback.
                            while (offset < bytes.Length)
                            {
                                int read = textureStream.Read(bytes, offset,
                                    bytes.Length - offset);
                                if (read <= 0)
                                    throw new System.IO.EndOfStreamException();
                                offset += read;
                            }
                            texture = new Texture2D(8192, 4096,
                                TextureFormat.RGB24, false)
                            { name = "Great Darkness detailed spherical art" };
                            // Repeat on U lets longitude wrap across the seam at 0/2π. Clamp on V
                            // keeps the poles from bleeding into the opposite edge.
                            texture.wrapModeU = TextureWrapMode.Repeat;
                            texture.wrapModeV = TextureWrapMode.Clamp;
                            texture.filterMode = FilterMode.Bilinear;
                            texture.LoadRawTextureData(bytes);
                            // Uploads without generating mipmaps. The second argument marks the
                            // texture non-readable, so Unity can release the CPU-side copy of the
                            // pixels.
                            texture.Apply(false, true);
                            textured = new Material(texturedDome)
                            {
                                mainTexture = texture,
                                color = Color.white
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Fall back to the vertex-coloured dome.
                    UnityEngine.Debug.LogWarning(
                        "[Jormungandr/CosmicNight] Background texture unavailable: " +
                        ex.Message);
                    // Destroys whatever was created before the failure, so a half-built texture or
                    // material is not kept in the fields.
                    if (texture != null) UnityEngine.Object.Destroy(texture);
                    if (textured != null) UnityEngine.Object.Destroy(textured);
                    texture = null;
                    textured = null;
                }
                domeTexture = texture;
                domeMaterial = textured;
            }
            UnityEngine.Debug.Log("[Jormungandr/CosmicNight] Background texture=" +
                (domeTexture != null ? "8192x4096 loaded" : "fallback") +
                " maxTextureSize=" + SystemInfo.maxTextureSize);

            // The textured dome uses 161 × 81 = 13,041 vertices because detail comes from the
            // image. The fallback uses 401 × 201 = 80,601, which exceeds 16-bit indices and is why
            // the dome mesh uses UInt32.
            longitude = domeMaterial != null ? 161 : 401;
            latitude = domeMaterial != null ? 81 : 201;
            for (int y = 0; y < latitude; y++)
            {
                for (int x = 0; x < longitude; x++)
                {
                    // Latitude runs from −π/2 at y = 0 to +π/2 at the last row, so the first and
                    // last rows collapse to the south and north poles.
                    float lat = Mathf.Lerp(-1.57079632f, 1.57079632f, y / (float)(latitude - 1));
                    // x = 0 and x = longitude − 1 both land on the same meridian (0 and 2π). That
                    // duplicate column lets U run from 0 to 1 without a wrap inside a triangle.
                    float lon = (x / (float)(longitude - 1)) * Mathf.PI * 2f;
                    Vector3 v = new Vector3(
                        Mathf.Cos(lon) * Mathf.Cos(lat),
                        Mathf.Sin(lat),
                        Mathf.Sin(lon) * Mathf.Cos(lat));
                    domeV.Add(v);
                    domeC.Add(domeMaterial != null ? Color.white : SkyColor(v));
                    // Equirectangular mapping: U is longitude / 2π and V is (latitude + π/2) / π,
                    // matching the grid indices directly.
                    domeUV.Add(new Vector2(x / (float)(longitude - 1),
                        y / (float)(latitude - 1)));
                    int i = y * longitude + x;
                    // Each grid cell except the last row and column emits two triangles, to the
                    // right neighbour (i + 1) and the row above (i + longitude).
                    if (y < latitude - 1 && x < longitude - 1)
                        domeTriangles.AddRange(new[] {
                            i, i + 1, i + longitude,
                            i + 1, i + longitude + 1, i + longitude });
                }
            }
            dome = new Mesh { name = "Great Darkness cosmic nebula dome", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = domeV.ToArray(), colors = domeC.ToArray(),
                uv = domeUV.ToArray(), triangles = domeTriangles.ToArray() };
            dome.RecalculateBounds();

            // The same lists are reused for each later mesh. Clearing them here means the star
            // mesh starts at vertex 0.
            domeV.Clear(); domeC.Clear(); domeTriangles.Clear();
            // A dense star survey; the last 6000 stars follow a Milky Way band.
            System.Random rnd = new System.Random(280464);
            for (int i = 0; i < 62000; i++)
            {
                // Uniform z in [−1, 1] with uniform azimuth gives directions spread evenly over
                // the unit sphere. Max(0, …) guards against a tiny negative caused by rounding
                // when |z| is 1.
                float z = 2f * (float)rnd.NextDouble() - 1f;
                float phi = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float r0 = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
                Vector3 v = new Vector3(Mathf.Cos(phi) * r0, z, Mathf.Sin(phi) * r0);
                // For i from 56,000 to 61,999 the random direction is discarded and replaced by a
                // band position, though its two random draws are still consumed.
                if (i >= 56000)
                {
                    // ~10% of the stars form a Milky Way strip that follows the
                    // dome's equirectangular latitude.
                    float mw = Mathf.Pow((float)rnd.NextDouble(), 1.5f);
                    // mw is skewed toward 0 by the 1.5 power. lat moves along the band from −0.23
                    // at mw = 0 with a sinusoidal bend.
                    float lat = -0.23f + 0.60f * mw - 0.12f * Mathf.Sin(mw * 5f);
                    float featherRadians = 0.36f * Mathf.Pow(1f - mw, 1.25f) + 0.026f;
                    // The sum of two uniforms minus 1 gives a triangular spread on [−1, 1] peaked
                    // at 0, so stars crowd the band's centre line. The spread is widest (0.386) at
                    // mw = 0 and narrowest (0.026) at mw = 1.
                    float featherDistance = ((float)rnd.NextDouble() + (float)rnd.NextDouble() - 1f) * featherRadians;
                    // Converts panorama pixel coordinates to angles. The column (530 to 4130 of
                    // 8192) becomes longitude in radians, and the row (2100 plus up to 1580 of
                    // 4096) becomes latitude in the range −π/2 to π/2.
                    float bandLongitude = (530f + 3600f * mw) / 8192f * Mathf.PI * 2f;
                    float bandLatitude = ((2100f + 1580f * (lat + featherDistance + 1f) * 0.5f) / 4096f - 0.5f) * Mathf.PI;
                    v = new Vector3(Mathf.Cos(bandLongitude) * Mathf.Cos(bandLatitude),
                        Mathf.Sin(bandLatitude), Mathf.Sin(bandLongitude) * Mathf.Cos(bandLatitude));
                }
                // Builds a basis in the plane tangent to the star. Normalising gives a zero vector
                // only when v is almost exactly vertical, and the check then substitutes
                // Vector3.right.
                Vector3 tangent = Vector3.Cross(v, Vector3.up).normalized;
                if (tangent.sqrMagnitude < 0.01f) tangent = Vector3.right;
                Vector3 binormal = Vector3.Cross(tangent, v).normalized;
                float brightness = (float)rnd.NextDouble();
                // The 8th power keeps most stars tiny. Brightness 0.5 gives a size of about
                // 0.000727, and brightness 1 gives 0.00242 on the unit sphere.
                float size = 0.00072f + 0.0017f * Mathf.Pow(brightness, 8f);
                float spectrum = (float)rnd.NextDouble();
                // Spectrum thresholds split the stars into about 22% bluish, 32% yellow-orange, 7%
                // reddish and 39% near-white.
                Color hue = spectrum < 0.22f ? new Color(0.73f, 0.84f, 1f) : spectrum < 0.54f ? new Color(1f, 0.82f, 0.62f) : spectrum < 0.61f ? new Color(1f, 0.58f, 0.44f) : new Color(0.97f, 0.96f, 0.92f);
                // Magnitudes follow a long faint-to-bright tail rather than
                // every star sharing one nominal opacity.
                hue.a = Mathf.Lerp(0.28f, 0.95f, Mathf.Pow(brightness, 1.3f));
                // Each star is a centre vertex with the star's alpha plus four rim vertices at
                // alpha 0. Four triangles fan between them, so the colour fades from the centre to
                // a soft edge; 62,000 stars give 310,000 vertices.
                int c = domeV.Count;
                domeV.Add(v); domeC.Add(hue);
                for (int j = 0; j < 4; j++)
                {
                    float t = j * Mathf.PI * 0.5f;
                    domeV.Add((v + (tangent * Mathf.Cos(t) + binormal * Mathf.Sin(t)) * size).normalized);
                    domeC.Add(new Color(hue.r, hue.g, hue.b, 0f));
                }
                // (j + 1) % 4 closes the fan from the fourth rim vertex back to the first.
                for (int j = 0; j < 4; j++) domeTriangles.AddRange(new[] { c, c + 1 + j, c + 1 + (j + 1) % 4 });
            }
            stars = new Mesh { name = "Great Darkness dense stars", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = domeV.ToArray(), colors = domeC.ToArray(), triangles = domeTriangles.ToArray() };
            stars.RecalculateBounds();

            domeV.Clear(); domeC.Clear(); domeTriangles.Clear();
            // Keeps drawing from the same rnd, so these 1800 stars depend on everything generated
            // above. Their 9000 vertices fit the default 16-bit index format.
            for (int i = 0; i < 1800; i++)
            {
                float z = 2f * (float)rnd.NextDouble() - 1f;
                float phi = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float r0 = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
                Vector3 v = new Vector3(Mathf.Cos(phi) * r0, z, Mathf.Sin(phi) * r0);
                Vector3 tangent = Vector3.Cross(v, Vector3.up).normalized;
                if (tangent.sqrMagnitude < 0.01f) tangent = Vector3.right;
                Vector3 binormal = Vector3.Cross(tangent, v).normalized;
                // The 4th power biases sizes toward the low end of 0.0011–0.0028, and the alpha is
                // fixed at 0.85 before twinkling.
                float size = Mathf.Lerp(0.0011f, 0.0028f, Mathf.Pow((float)rnd.NextDouble(), 4f));
                Color hot = Color.Lerp(new Color(0.77f, 0.87f, 1.0f, 0.85f), new Color(1.0f, 0.85f, 0.66f, 0.85f), (float)rnd.NextDouble());
                int i0 = domeV.Count;
                domeV.Add(v); domeC.Add(hot);
                for (int j = 0; j < 4; j++)
                {
                    float phase = j * Mathf.PI * 0.5f;
                    domeV.Add((v + (tangent * Mathf.Cos(phase) + binormal * Mathf.Sin(phase)) * size).normalized);
                    domeC.Add(new Color(hot.r, hot.g, hot.b, 0f));
                }
                for (int j = 0; j < 4; j++) domeTriangles.AddRange(new[] { i0, i0 + 1 + j, i0 + 1 + (j + 1) % 4 });
            }
            // twinkleBase keeps the original alphas. Every 5th entry is a star centre, the one
            // PoseTwinkle modulates.
            twinkleBase = domeC.ToArray();
            twinkleColors = (Color[])twinkleBase.Clone();
            twinkleStars = new Mesh { name = "Great Darkness individually twinkling stars",
                vertices = domeV.ToArray(), colors = twinkleColors,
                triangles = domeTriangles.ToArray() };
            // Marks the mesh as frequently updated, since its colours are rewritten at most every
            // 0.1 age units.
            twinkleStars.MarkDynamic();
            twinkleStars.RecalculateBounds();

            galaxies = BuildGalaxies();
            nebulae = BuildVisibleNebulae();
            UnityEngine.Debug.Log("[Jormungandr/CosmicNight] Independent nebula patches=12 vertices=" +
                nebulae.vertexCount);

            // Static topology shared by the trail events: four staggered
            // shooting stars and one rare comet.
            domeTriangles.Clear();
            for (int e = 0; e < 5; e++)
                for (int s = 0; s < 48; s++)
                    for (int q = 0; q < 4; q++)
                    {
                        // Vertex index = (event × 49 + sample) × 5 + lateral. i + 1 is the next
                        // lateral vertex and i + 5 the next sample along the trail, so each event
                        // gets 48 × 4 quads and the whole mesh 5760 indices.
                        int i = (e * 49 + s) * 5 + q;
                        domeTriangles.AddRange(new[] { i, i + 1, i + 5, i + 1, i + 6, i + 5 });
                    }
            trails = new Mesh { name = "Great Darkness comets and shooting stars" };
            trails.MarkDynamic();
            trails.vertices = trailP; trails.colors = trailC; trails.triangles = domeTriangles.ToArray();
            // Trail vertices always lie on the unit sphere. A fixed 3-unit box therefore covers
            // them and is never recalculated when they move.
            trails.bounds = new Bounds(Vector3.zero, Vector3.one * 3f);
            // Copies the shared material's shader and blend settings so fragment depth writes can
            // be toggled without affecting the sky layers.
            debrisMaterial = new Material(material);
            debrisMaterial.SetInt("_ZWrite", (int)UnityEngine.Rendering.BlendMode.One);
            debrisMaterial.SetInt("_Cull", (int)CullMode.Off);
            // Each fragment's shape depends only on its index, so rebuilding gives identical
            // meshes.
            for (int i = 0; i < DebrisCount; i++) debrisModels[i] = BuildCrustFragment(i);
            UnityEngine.Debug.Log("[Jormungandr/CosmicNight] Detailed planetary crust fragments=23 (16 original + 4 massive + 3 colossal)");
        }

        /// <summary>
        /// Shifts the Perlin sample point by a seed so different seeds read different, unrelated
        /// regions of the same noise field.
        /// </summary>
        private static float DebrisNoise(float x, float y, float seed)
        {
            return Mathf.PerlinNoise(x + seed * 3.71f, y + seed * 7.13f);
        }

        /// <summary>
        /// Gaussian bump: 1 at x = 0, about 0.37 at ±1 and about 0.018 at ±2. It is used throughout
        /// as a soft band or falloff.
        /// </summary>
        private static float Bell(float x)
        {
            return Mathf.Exp(-x * x);
        }

        /// <summary>
        /// Returns the same near-black opaque colour for every direction.
        /// </summary>
        private static Color SkyColor(Vector3 direction)
        {
            return new Color(0.008f, 0.008f, 0.012f, 1f);
        }

        /// <summary>
        /// Builds 45 galaxies as square grids in the tangent plane at each centre, projected onto
        /// the unit sphere. Their shape is encoded entirely in vertex alpha.
        /// </summary>
        private static Mesh BuildGalaxies()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            var colors = new System.Collections.Generic.List<Color>();
            var triangles = new System.Collections.Generic.List<int>();
            System.Random rnd = new System.Random(280466);
            // 42 small spirals spread over the sky plus three large showpieces.
            for (int g = 0; g < 45; g++)
            {
                // Indices 42–44 are the three large showpieces, which get a finer grid and
                // hand-placed positions.
                bool showpiece = g >= 42;
                int grid = showpiece ? 113 : 65;
                // The small galaxies are spaced in height from 1 − 1/42 down to −(1 − 1/42),
                // turning by the golden angle each step. This spreads the 42 centres evenly
                // without clumping.
                float height = !showpiece ? 1f - 2f * (g + 0.5f) / 42f :
                    g == 42 ? 0.5f : g == 43 ? 0.3f : 0.68f;
                float azimuth = !showpiece ? g * 2.399963f + 0.36f :
                    g == 42 ? 1.15f : g == 43 ? 3.72f : 5.48f;
                float ring = Mathf.Sqrt(Mathf.Max(0f, 1f - height * height));
                Vector3 center = new Vector3(Mathf.Cos(azimuth) * ring, height, Mathf.Sin(azimuth) * ring);
                // No centre height reaches ±1 (the extremes are ±0.976), so the cross product with
                // up is never zero here.
                Vector3 tangent = Vector3.Cross(center, Vector3.up).normalized;
                Vector3 binormal = Vector3.Cross(tangent, center).normalized;
                // The draw order matters: tilt is always drawn, size only for small galaxies with
                // g % 11 ≠ 0, and aspect only for small galaxies. Changing these conditions shifts
                // every later galaxy.
                float tilt = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float tiltCos = Mathf.Cos(tilt);
                float tiltSin = Mathf.Sin(tilt);
                float size = !showpiece ?
                    (g % 11 == 0 ? 0.067f : Mathf.Lerp(0.009f, 0.035f, (float)rnd.NextDouble())) :
                    g == 42 ? 0.165f : g == 43 ? 0.125f : 0.105f;
                float aspect = !showpiece ? Mathf.Lerp(0.32f, 0.95f, (float)rnd.NextDouble()) :
                    g == 42 ? 0.78f : g == 43 ? 0.34f : 0.65f;
                Color armColor = g % 3 == 0 ? new Color(0.66f, 0.3f, 0.24f) :
                    g % 3 == 1 ? new Color(0.47f, 0.46f, 0.65f) : new Color(0.65f, 0.53f, 0.39f);
                Color coreColor = new Color(1f, 0.87f, 0.64f);
                int start = vertices.Count;
                for (int row = 0; row < grid; row++)
                {
                    for (int col = 0; col < grid; col++)
                    {
                        // Maps the grid to x, y in [−1, 1]; for a 65 grid, column 32 is x = 0.
                        float x = 2 * col / (float)(grid - 1) - 1f;
                        float y = 2 * row / (float)(grid - 1) - 1f;
                        // Rotates by tilt and stretches the second axis by 1/aspect. Circles in
                        // (u, w) therefore appear as tilted ellipses in the quad.
                        float u = x * tiltCos - y * tiltSin;
                        float w = (x * tiltSin + y * tiltCos) / aspect;
                        float radius = Mathf.Sqrt(u * u + w * w);
                        float theta = Mathf.Atan2(w, u);
                        float swirl = Mathf.PerlinNoise(u * 12f + g * 7, w * 12f + g * 3);
                        float dust = Mathf.PerlinNoise(u * 6f + g * 3, w * 6f + g * 9);
                        // Spiral arms: cos(k·θ − 10·radius) twists with distance from the centre,
                        // with k = 3 arms for galaxy 44 and 2 elsewhere. Perlin swirl perturbs the
                        // phase, and the power narrows the bright arms.
                        float arms = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(theta * (g == 44 ? 3 : 2) - radius * 10f + swirl * 0.9f),
                            showpiece ? 5f : 3.8f);
                        float grain = Mathf.PerlinNoise(u * 39f + g * 11, w * 39f + g * 5);
                        float halo = Bell(radius * 2.25f);
                        float nucleus = Bell(radius * 9f);
                        // Fades density from full at radius 0.66 to zero at radius 1. The quad's
                        // corners (radius of at least √2 before tilt) are always transparent, so
                        // no square outline shows.
                        float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.66f, 1f, radius));
                        // Density combines a broad halo weighted by arm strength and noise with a
                        // bright nucleus term, all cut by the edge fade and clamped to [0, 1].
                        float density = Mathf.Clamp01((halo * (0.12f + arms * (showpiece ? 1.18f : 0.69f)) *
                            (0.16f + 0.37f * swirl + 0.47f * grain) * (0.18f + 0.82f * dust) + nucleus * 0.92f) * edge);
                        Color color = Color.Lerp(armColor, coreColor, Bell(radius * 4f));
                        color.a = density * (showpiece ? 0.96f : g % 11 == 0 ? 0.78f : 0.62f);
                        // Offsets in the tangent plane and normalises, which bends the flat quad
                        // onto the sphere. The galaxy's angular size is therefore about size × the
                        // grid half-width.
                        vertices.Add((center + (tangent * x + binormal * y) * size).normalized);
                        colors.Add(color);
                        int id = start + row * grid + col;
                        if (row < grid - 1 && col < grid - 1)
                            triangles.AddRange(new[] { id, id + 1, id + grid, id + 1, id + grid + 1, id + grid });
                    }
                }
            }
            // 42 × 65² + 3 × 113² = 215,757 vertices, which needs 32-bit indices.
            var mesh = new Mesh { name = "Great Darkness distant galaxies", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = vertices.ToArray(), colors = colors.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds 12 nebula patches with the same tangent-plane grid method as the galaxies, but
        /// every parameter comes from a fixed table instead of a random generator.
        /// </summary>
        private static Mesh BuildVisibleNebulae()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            var colors = new System.Collections.Generic.List<Color>();
            var triangles = new System.Collections.Generic.List<int>();
            // longitude, latitude, size, aspect, tilt, palette, shape
            float[,] patches = new float[,]
            {
                { 0.42f, 0.52f, 0.35f, 0.72f, 0.42f, 0f, 0f },
                { 2.45f, 0.68f, 0.32f, 0.74f, -0.7f, 1f, 1f },
                { 4.65f, 0.43f, 0.39f, 0.68f, 0.33f, 2f, 2f },
                { 1.65f, 0.3f, 0.15f, 0.84f, 0.2f, 3f, 3f },
                { 3.28f, 0.22f, 0.13f, 0.63f, -0.8f, 0f, 2f },
                { 5.57f, 0.73f, 0.16f, 0.69f, 0.5f, 1f, 0f },
                { 0.98f, 0.99f, 0.105f, 0.76f, 0.7f, 2f, 3f },
                { 3.94f, 0.99f, 0.115f, 0.85f, -0.1f, 3f, 1f },
                { 5.95f, 0.19f, 0.095f, 0.82f, 0.9f, 0f, 3f },
                { 2.07f, 0.18f, 0.085f, 0.72f, -0.4f, 2f, 2f },
                { 4.12f, 0.29f, 0.07f, 0.9f, 0.2f, 1f, 3f },
                { 0.15f, 0.85f, 0.075f, 0.75f, -0.6f, 3f, 2f }
            };
            // Each palette index pairs a deep colour with a light colour of the same hue family.
            // Columns 5 and 6 of the table must stay in 0–3.
            Color[] deep =
            {
                new Color(0.8f, 0.25f, 0.14f), new Color(0.56f, 0.29f, 0.76f),
                new Color(0.2f, 0.68f, 0.57f), new Color(0.73f, 0.48f, 0.25f)
            };
            Color[] light =
            {
                new Color(1f, 0.76f, 0.47f), new Color(0.93f, 0.73f, 1f),
                new Color(0.8f, 1f, 0.92f), new Color(1f, 0.91f, 0.72f)
            };
            for (int g = 0; g < patches.GetLength(0); g++)
            {
                float lon = patches[g, 0];
                float lat = patches[g, 1];
                float size = patches[g, 2];
                float aspect = patches[g, 3];
                float tilt = patches[g, 4];
                // The table stores palette and shape as floats, and the cast truncates them to
                // indices.
                int palette = (int)patches[g, 5];
                int shape = (int)patches[g, 6];
                // lon and lat are in radians. All latitudes in the table stay below π/2, so the
                // tangent basis never degenerates.
                Vector3 center = new Vector3(Mathf.Cos(lon) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Sin(lon) * Mathf.Cos(lat));
                Vector3 tangent = Vector3.Cross(center, Vector3.up).normalized;
                Vector3 binormal = Vector3.Cross(tangent, center).normalized;
                float tiltCos = Mathf.Cos(tilt);
                float tiltSin = Mathf.Sin(tilt);
                // The first three patches are the large ones with 145² vertices. The others use
                // 89², for 3 × 21,025 + 9 × 7,921 = 134,364 vertices in total.
                int grid = g < 3 ? 145 : 89;
                int start = vertices.Count;
                for (int row = 0; row < grid; row++)
                {
                    for (int col = 0; col < grid; col++)
                    {
                        float x = 2 * col / (float)(grid - 1) - 1f;
                        float y = 2 * row / (float)(grid - 1) - 1f;
                        float u = x * tiltCos - y * tiltSin;
                        float w = (x * tiltSin + y * tiltCos) / aspect;
                        // Four noise octaves at frequencies 3, 9, 28 and 63, each offset by the
                        // patch index, so no two patches share a pattern.
                        float broad = Mathf.PerlinNoise(u * 3f + g * 11.7f, w * 3f + g * 5.2f);
                        float medium = Mathf.PerlinNoise(u * 9f + g * 2.9f, w * 9f + g * 8.6f);
                        float fine = Mathf.PerlinNoise(u * 28f + g * 6.4f, w * 28f + g * 13.1f);
                        float grain = Mathf.PerlinNoise(u * 63f + g * 4.3f, w * 63f + g * 7.9f);
                        // Domain warp: the broad and medium noise displace the sample point, so
                        // the edge, rings and ridges below become irregular instead of geometric.
                        float warpU = u + 0.22f * (broad - 0.5f) + 0.1f * (medium - 0.5f);
                        float warpW = w + 0.27f * (broad - 0.5f) + 0.12f * (medium - 0.5f);
                        float radius = Mathf.Sqrt(warpU * warpU + warpW * warpW);
                        // Fades the patch out between warped radius 0.56 and 1, so the square grid
                        // never shows its border.
                        float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.56f, 1f, radius));
                        float ridge = 0.19f * Mathf.Sin(warpU * 5.1f + g) + 0.12f * Mathf.Sin(warpU * 11f) + 0.24f * (broad - 0.5f);
                        float form;
                        // Shape 0 is two bands along a wavy ridge, shape 1 two concentric shells,
                        // and shape 2 three thin filaments. The default covers shape 3 and any
                        // other value, giving a shell plus a faint band.
                        switch (shape)
                        {
                            case 0:
                                form = Bell((warpW - ridge) / (0.2f + 0.19f * medium)) * 0.82f +
                                    Bell((warpW - ridge + 0.3f) / 0.14f) * 0.51f;
                                break;
                            case 1:
                                form = Bell((radius - 0.62f - 0.2f * (broad - 0.5f)) / 0.085f) * 0.95f +
                                    Bell((radius - 0.37f + 0.13f * (medium - 0.5f)) / 0.055f) * 0.62f;
                                break;
                            case 2:
                                form = Bell((warpW - ridge) / 0.095f) * 0.86f +
                                    Bell((warpW - ridge - 0.25f - 0.12f * Mathf.Sin(warpU * 9f)) / 0.06f) * 0.78f +
                                    Bell((warpW + ridge + 0.32f) / 0.1f) * 0.48f;
                                break;
                            default:
                                form = Bell((radius - 0.57f - 0.14f * (broad - 0.5f)) / 0.12f) * 0.9f +
                                    Bell((warpW - ridge) / 0.18f) * 0.33f;
                                break;
                        }
                        // texture gives overall mottling. filaments smoothsteps the combined noise
                        // between 0.3 and 0.59 into stringy structure that scales the body between
                        // 28% and 100%.
                        float texture = Mathf.Clamp01(0.2f + 0.32f * broad + 0.46f * medium + 0.35f * fine + 0.17f * grain);
                        float filaments = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.59f, 0.52f * medium + 0.34f * fine + 0.14f * grain));
                        float glow = Bell((medium + 0.22f * (fine - 0.5f) - 0.54f) * 10.5f) * (0.38f + 0.62f * grain);
                        float body = edge * form * texture * (0.28f + 0.72f * filaments);
                        Color color = Color.Lerp(deep[palette], light[palette], Mathf.Clamp01(glow * 0.78f + fine * 0.23f));
                        // Alpha is the body, slightly boosted on the smaller patches, plus a small
                        // glow term. Glow also pushes the colour toward the light palette entry.
                        color.a = Mathf.Clamp01(body * (g < 3 ? 0.94f : 1.04f) + edge * form * glow * 0.17f);
                        vertices.Add((center + (tangent * x + binormal * y) * size).normalized);
                        colors.Add(color);
                        int id = start + row * grid + col;
                        if (row < grid - 1 && col < grid - 1)
                            triangles.AddRange(new[] { id, id + 1, id + grid, id + 1, id + grid + 1, id + grid });
                    }
                }
            }
            var mesh = new Mesh { name = "Great Darkness independent visible nebulae", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = vertices.ToArray(), colors = colors.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Updates the alpha of each twinkling star's centre vertex, then uploads the colours. It
        /// runs only when age has moved at least 0.1 from the last update, in either direction.
        /// </summary>
        private void PoseTwinkle(float age)
        {
            if (twinkleStars == null || Mathf.Abs(age - lastTwinkle) < 0.1f) return;
            lastTwinkle = age;
            // Steps by 5 so that only centre vertices change. The four rim vertices stay at alpha
            // 0.
            for (int i = 0; i < twinkleColors.Length; i += 5)
            {
                float id = i / 5f;
                Color color = twinkleBase[i];
                // The multiplier stays within 0.72 ± 0.19 ± 0.09, so each star dims to as low as
                // 44% of its base alpha and never exceeds it. id % 7 picks one of seven
                // frequencies from 0.85 to 1.99, and the golden-angle phase keeps neighbouring
                // stars out of step.
                color.a *= 0.72f + 0.19f * Mathf.Sin(age * (0.85f + (id % 7f) * 0.19f) + id * 2.399963f) +
                    0.09f * Mathf.Sin(age * 2.3f + id * 0.731f);
                twinkleColors[i] = color;
            }
            // The array must be assigned back because changing it alone does not update the mesh.
            twinkleStars.colors = twinkleColors;
        }

        /// <summary>
        /// Writes the 49 × 5 vertices of one trail slot into trailP and trailC. Progress runs from
        /// 0 to 1 over the event's life, and any value outside that range makes the slot fully
        /// transparent.
        /// </summary>
        private void PoseTrail(int slot, float progress, float seed, bool comet)
        {
            float angle = seed * 2.399963f;
            // The head starts on the horizon at an azimuth set by the seed times the golden angle,
            // so successive seeds point in well-separated directions.
            Vector3 head = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 tangent = Vector3.Cross(head, Vector3.up).normalized;
            // Fades in over the first 1/12 of progress and out over the last 1/12. At progress 0.5
            // both factors are 1.
            float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress * 12f)) *
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - progress) * 12f));
            if (progress < 0f || progress > 1f) fade = 0f;
            float arc = comet ? 2.75f : 0.65f;
            // The head climbs along the great circle from the horizon toward the zenith. A
            // shooting star starts 0.75 rad up and moves 0.65 rad; the comet starts at 0.17 rad
            // and moves 2.75 rad, past the zenith.
            float c0 = comet ? 0.17f + progress * arc : 0.75f + progress * arc;
            float tail = comet ? 0.67f : 0.18f;
            const int count = 49;
            for (int i = 0; i < count; i++)
            {
                float t = i / (count - 1f);
                float c = c0 - t * tail;
                // Each sample sits tail × t radians behind the head on that arc. It is pushed
                // sideways by a tangent offset that grows with t², which curves the tail.
                Vector3 p = (head * Mathf.Cos(c) + Vector3.up * Mathf.Sin(c) +
                    tangent * (0.13f + t * t * (comet ? 0.16f : 0.025f))).normalized;
                // Width grows and then shrinks along the trail: the factor (1 + 3t)(1 − 0.55t) is
                // 1 at the head, peaks at about 1.91 near t = 0.74 and is 1.8 at the tail.
                float ribbon = (comet ? 0.016f : 0.0025f) * (1f + 3f * t) * (1f - 0.55f * t);
                float alpha = fade * Mathf.Pow(1f - t, 1.45f);
                for (int k = 0; k < 5; k++)
                {
                    // Five lateral positions at −1, −0.5, 0, 0.5 and 1 of the ribbon width. Alpha
                    // scales by 1 − |lateral|, so both edges are transparent and the centre line
                    // is brightest.
                    float lateral = (k - 2) * 0.5f;
                    // Uses the same index layout as the triangles built in the constructor, and
                    // the slot picks which block of 245 vertices is written.
                    int id = (slot * count + i) * 5 + k;
                    trailP[id] = (p + tangent * lateral * ribbon).normalized;
                    Color blueWhite = Color.Lerp(new Color(0.87f, 0.98f, 1.0f, 1f),
                        new Color(0.23f, 0.53f, 0.91f, 1f), Mathf.Clamp01(t + Mathf.Abs(lateral) * 0.6f));
                    blueWhite.a = alpha * (1f - Mathf.Abs(lateral)) * (comet ? 0.92f : 0.82f);
                    trailC[id] = blueWhite;
                }
            }
        }

        private float lastAge = -100f;
        /// <summary>
        /// Poses all five trail slots and uploads them, throttled to changes in age of at least
        /// 0.066.
        /// </summary>
        private void PoseTrails(float age)
        {
            if (Mathf.Abs(age - lastAge) < 0.066f) return;
            lastAge = age;
            for (int slot = 0; slot < 4; slot++)
            {
                // Each shooting star repeats every 11.8 age units, with the slots staggered by
                // 3.1, and is visible while its local time is between 1.0 and 3.8. For example,
                // slot 0 at age 2.4 gives progress 0.5. The seed changes with the cycle, so every
                // pass takes a new direction.
                float shifted = age + slot * 3.1f;
                float cycle = Mathf.Floor(shifted / 11.8f);
                float local = shifted - cycle * 11.8f;
                PoseTrail(slot, (local - 1.0f) / 2.8f, cycle * 4f + slot + 17f, false);
            }
            // The comet appears during ages 95–175, 525–605, 955–1035 and 1385–1465. Before 95 its
            // progress is negative, and after 1465 the block stays clamped at 3, so progress
            // exceeds 1 and the comet stays hidden.
            int block = Mathf.Clamp(Mathf.FloorToInt((age - 95f) / 430f), 0, 3);
            float start = 95f + 430f * block;
            PoseTrail(4, (age - start) / 80f, block + 4, true);
            // Reassigns the same arrays so the mesh picks up the new positions and colours.
            trails.vertices = trailP; trails.colors = trailC;
        }

        /// <summary>
        /// Builds one rock fragment in local space: a star-shaped top surface and a lower
        /// underside, each a ring grid around a centre, joined by a side wall of 9 slices. The
        /// result has 2 × 1281 + 720 = 3282 vertices.
        /// </summary>
        private static Mesh BuildCrustFragment(int id)
        {
            float seed = 5.17f + id * 1.618f;
            int family = id % 4;
            // The index modulo 4 picks one of four proportions. Family 1 is the longest and
            // thinnest, and family 0 the roundest and deepest.
            float stretch = family == 0 ? 1.12f : family == 1 ? 1.85f : family == 2 ? 1.68f : 1.28f;
            float narrow = family == 0 ? 0.83f : family == 1 ? 0.38f : family == 2 ? 0.59f : 0.69f;
            float depth = family == 0 ? 0.62f : family == 1 ? 0.17f : family == 2 ? 0.25f : 0.43f;
            // Silhouette radius by angle: several sine harmonics plus a notch of up to 0.30 where
            // a equals seed modulo 2π, clamped to the range 0.38–1.22.
            System.Func<float, float> rim = a => Mathf.Clamp(0.87f + 0.15f * Mathf.Sin(3f * a + seed)
                + 0.10f * Mathf.Sin(7f * a - seed) + 0.065f * Mathf.Sin(19f * a + seed)
                + 0.035f * Mathf.Sin(41f * a - seed)
                - 0.30f * Bell(Mathf.Sin((a - seed) * 0.5f) * 7f), 0.38f, 1.22f);
            // Polar point scaled by stretch and narrow. Family 2 also lifts y by up to 0.57 at x =
            // 0, tapering to 0 at |x| = stretch, which gives an arched outline.
            System.Func<float, float, Vector2> point = (a, r) => {
                float u = r * rim(a); float x = Mathf.Cos(a) * u * stretch;
                float y = Mathf.Sin(a) * u * narrow;
                if (family == 2) y += 0.57f * (1f - Mathf.Clamp01((x * x) / (stretch * stretch)));
                return new Vector2(x, y); };
            // Cellular crack field on a 3.2-per-unit grid with warped coordinates. It searches the
            // 3 × 3 neighbouring cells, each with one jittered feature point, for the nearest and
            // second-nearest squared distances.
            System.Func<Vector2, float, float> cleft = (q, layerSeed) => {
                float x = q.x + 0.12f * (DebrisNoise(q.x * 4f, q.y * 4f, layerSeed) - 0.5f);
                float y = q.y + 0.13f * (DebrisNoise(q.y * 5f, q.x * 5f, layerSeed + 9f) - 0.5f);
                float nearest = 10f, second = 10f;
                int cellX = Mathf.FloorToInt(x * 3.2f), cellY = Mathf.FloorToInt(y * 3.2f);
                for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++) {
                    float sx = cellX + ox, sy = cellY + oy;
                    float dx = sx + 0.15f + 0.70f * DebrisNoise(sx * 0.71f, sy * 0.91f, layerSeed + 2f) - x * 3.2f;
                    float dy = sy + 0.15f + 0.70f * DebrisNoise(sx * 0.83f, sy * 0.67f, layerSeed + 6f) - y * 3.2f;
                    float distSq = dx * dx + dy * dy;
                    if (distSq < nearest) { second = nearest; nearest = distSq; }
                    else if (distSq < second) second = distSq; }
                // Near 1 where the two nearest distances are almost equal, that is, on a cell
                // boundary, and 0 once they differ by 1/13 (about 0.077) or more. The result marks
                // thin cracks.
                return Mathf.Clamp01(1f - (second - nearest) * 13f); };
            // The height is a dome (0.31 at the centre, falling with x² and y²) plus noise. The
            // underside sits one noise-varied thickness lower and has stronger noise, and cracks
            // are cut twice as deep there.
            System.Func<Vector2, float, float, Vector3> surface = (q, radial, layer) => {
                float noise = (DebrisNoise(q.x * 8f, q.y * 8f, seed) - 0.5f) * 0.10f
                    + (DebrisNoise(q.x * 24f, q.y * 24f, seed + 3f) - 0.5f) * 0.052f;
                float baseZ = 0.31f - 0.20f * q.x * q.x - 0.33f * q.y * q.y;
                // Every fragment has its own strata thickness, crack field and rim silhouette.
                float thickness = depth * (0.72f + 0.28f * DebrisNoise(q.x * 5f, q.y * 5f, seed + 8f));
                float fracture = cleft(q, seed + layer * 2f);
                float z = baseZ - layer * thickness + noise * (1f + layer * 0.8f)
                    - fracture * 0.045f * (layer > 0.5f ? 2f : 1f);
                return new Vector3(q.x, q.y, z); };
            // Mixes dark soil toward a deep red in fractured areas. It then blends in glowing lava
            // where the crack field coincides with high moss noise, scaled by the fracture
            // argument.
            System.Func<Vector2, float, float, Color> shade = (q, layer, fracture) => {
                float moss = DebrisNoise(q.x * 9f, q.y * 9f, seed + 4f);
                float speckle = DebrisNoise(q.x * 41f, q.y * 41f, seed + 11f);
                float fissure = Mathf.Pow(cleft(q, seed + layer * 2f), 3.5f) *
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, 0.80f, moss));
                fissure *= Mathf.Lerp(0.32f, 0.92f, fracture);
                Color dirt = Color.Lerp(new Color(0.009f, 0.009f, 0.012f, 1f),
                    new Color(0.050f, 0.037f, 0.032f, 1f),
                    Mathf.Clamp01(moss * 0.68f + speckle * 0.32f));
                if (fracture > 0.1f)
                    dirt = Color.Lerp(dirt, new Color(0.038f, 0.015f, 0.009f, 1f), fracture * 0.55f);
                Color lava = Color.Lerp(new Color(0.28f, 0.025f, 0.006f, 1f),
                    new Color(0.85f, 0.20f, 0.032f, 1f), fissure);
                return Color.Lerp(dirt, lava, Mathf.Clamp01(fissure * 1.12f)); };
            const int rings = 16, around = 80;
            var v = new System.Collections.Generic.List<Vector3>(); var c = new System.Collections.Generic.List<Color>(); var t = new System.Collections.Generic.List<int>();
            // Topside and interior underside are separate layers with different depth,
            // colour and crack patterns.  The rim is automatically the shared seam.
            for (int layer = 0; layer < 2; layer++) {
            // b is the index of this layer's centre vertex: 0 for the top and 1281 for the
            // underside.
            int b = v.Count;
            Vector2 start = point(0, 0); v.Add(surface(start, 0f, layer)); c.Add(shade(start, layer, layer * 0.8f));
            for (int k = 1; k <= rings; k++) for (int j = 0; j < around; j++) {
                float angle = j * Mathf.PI * 2f / around; float radial = k / (float)rings;
                Vector2 q = point(angle, radial);
                v.Add(surface(q, radial, layer)); c.Add(shade(q, layer, layer * 0.8f));
                int vertexId = b + 1 + (k - 1) * around + j;
                int next = b + 1 + (k - 1) * around + (j + 1) % around;
                // The first ring fans to the centre. Later rings form quads with the matching
                // vertex one ring inward (index minus around), and (j + 1) % around closes each
                // ring.
                if (k == 1) t.AddRange(new[] { b, vertexId, next });
                else t.AddRange(new[] { vertexId - around, vertexId, next, vertexId - around, next, next - around });
            }
            }
            // A visibly altered shell section makes the fracture span both layers.
            int h = rings * around + 1, side = v.Count;
            for (int slice = 0; slice <= 8; slice++) {
                for (int step = 0; step < around; step++) {
                    float angle = step * Mathf.PI * 2f / around; float along = slice / 8f;
                    Vector2 q = point(angle, 1f);
                    // Wall slices interpolate straight from the top's rim (along = 0) to the
                    // underside's rim (along = 1).
                    Vector3 vertex = Vector3.Lerp(v[h - around + step], v[2 * h - around + step], along);
                    // The sin(along·π) factor is 0 at both ends, so the first and last wall slices
                    // coincide exactly with the two rims. In between, the wall bulges radially by
                    // a noisy amount.
                    float torn = Mathf.Sin(along * Mathf.PI) * (0.065f * (DebrisNoise(step * 0.19f, along * 7f, seed + 14f) - 0.5f) - 0.035f);
                    vertex += new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * torn;
                    v.Add(vertex); c.Add(shade(q + new Vector2(along * 0.38f, along * 0.63f), along, 1f));
                    // Each slice after the first forms quads with the slice before it, which is
                    // around vertices back.
                    if (slice > 0) { int a = side + slice * around + step, d = side + slice * around + (step + 1) % around;
                        t.AddRange(new[] { a - around, a, d, a - around, d, d - around }); }
                }
            }
            var mesh = new Mesh { name = "Great Darkness fractured planetary crust " + id,
                vertices = v.ToArray(), colors = c.ToArray(), triangles = t.ToArray() };
            mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Queues the 23 fragments as flattened rocks near the far plane, centred on the camera,
        /// tinted by alpha and darkened with age. Nothing is drawn when distant is false.
        /// </summary>
        private void DrawFragments(CommandBuffer commands, Camera camera, float alpha, float age, bool distant)
        {
            if (debrisMaterial == null) return;
            // Depth writes are enabled only when the fragments are effectively opaque, above 0.99
            // alpha.
            debrisMaterial.SetInt("_ZWrite", alpha > 0.99f ? 1 : 0);
            // Brightness falls linearly from 1 at age 0 to 0.72 at age 1800 and stays there; at
            // age 900 it is 0.86.
            float freshSpace = Mathf.Lerp(1f, 0.72f, Mathf.Clamp01(age / 1800f));
            MaterialPropertyBlock block = debrisTint;
            block.SetColor("_Color", new Color(freshSpace, freshSpace, freshSpace, Mathf.Clamp01(alpha)));
            for (int i = 0; i < DebrisCount; i++)
            {
                if (!distant || debrisModels[i] == null) continue;
                bool massive = i >= 16;
                bool colossal = i >= 20;
                // Massive and colossal fragments drift at 48% and 41% of the base rate, so the
                // large ones move more slowly.
                float drift = age * (colossal ? 0.41f : massive ? 0.48f : 1f);
                float seed = 5.17f + i * 1.618f;
                float angle = seed * 1.49f + drift * (0.00095f + (i % 5) * 0.00015f);
                // (i × 11) % 19 spreads the base latitudes over 0.08 to 1.10 rad. Indices 19–22
                // repeat the values of 0–3 but differ in azimuth. A slow sine adds ±0.09 rad.
                float vertical = 0.08f + 1.02f * (((i * 11) % 19) / 18f) + 0.09f * Mathf.Sin(drift * 0.00195f + seed * 0.67f);
                Vector3 sky = new Vector3(Mathf.Cos(angle) * Mathf.Cos(vertical), Mathf.Sin(vertical),
                    Mathf.Sin(angle) * Mathf.Cos(vertical)).normalized;
                Vector3 tangent = Vector3.Cross(sky, Vector3.up).normalized;
                Vector3 binormal = Vector3.Cross(tangent, sky).normalized;
                // A small wobble in the local tangent and binormal, renormalised to stay a unit
                // direction.
                sky = (sky + tangent * Mathf.Sin(drift * 0.00285f + seed) * 0.042f
                    + binormal * Mathf.Cos(drift * 0.00165f + seed * 0.53f) * 0.024f).normalized;
                // Size is a fraction of the placement distance, so a fragment's apparent angular
                // size does not change with the far clip plane.
                float size = i >= 20 ? Mathf.Lerp(0.086f, 0.112f, (i - 20) / 2f) :
                    i >= 16 ? Mathf.Lerp(0.056f, 0.077f, (i - 16) / 3f) :
                    i < 4 ? Mathf.Lerp(0.022f, 0.032f, i / 3f) :
                    Mathf.Lerp(0.0055f, 0.0135f, ((i * 7) % 11) / 10f);
                // Each distant asteroid carries a persistent slow spin in
                // addition to its drift across the sky.
                Quaternion spin = Quaternion.Euler(
                    seed * 43f + drift * (0.48f + (i % 3) * 0.12f),
                    seed * 89f - drift * (0.405f + (i % 4) * 0.09f),
                    seed * 21f + drift * (0.54f + (i % 5) * 0.075f));
                // Places fragments at 0.906–0.918 of the far plane: outside the trail shell at
                // 0.90 and inside the star shell at 0.92.
                float distance = camera.farClipPlane *
                    (colossal ? 0.9095f : massive ? 0.906f : 0.918f);
                Quaternion toTarget = Quaternion.FromToRotation(Vector3.forward, sky);
                // Rotates the sky direction onto the forward axis, scales that axis to 7.5%, and
                // rotates back. This squashes each rock along the line of sight without changing
                // its outline on screen.
                Matrix4x4 flatten = Matrix4x4.Rotate(toTarget) *
                    Matrix4x4.Scale(new Vector3(1f, 1f, 0.075f)) *
                    Matrix4x4.Rotate(Quaternion.Inverse(toTarget));
                // Applied right to left: spin and uniform scale in object space, then the
                // world-space flattening, then the move to the camera-relative position.
                Matrix4x4 trs = Matrix4x4.Translate(camera.transform.position + sky * distance) *
                    flatten *
                    Matrix4x4.TRS(Vector3.zero, spin, Vector3.one * (distance * size));
                commands.DrawMesh(debrisModels[i], trs, debrisMaterial, 0, 0, block);
            }
        }

        /// <summary>
        /// Covers only the meshes that Draw uses without its own null check. Nebulae and twinkling
        /// stars are checked separately where they are drawn.
        /// </summary>
        internal bool Ready => material != null && dome != null && stars != null && trails != null && galaxies != null;

        /// <summary>
        /// Draws only the fragments, independent of Ready and of the sky alpha gate in Draw.
        /// </summary>
        internal void DrawDebrisOnly(CommandBuffer commands, Camera camera, float alpha, float age)
        {
            DrawFragments(commands, camera, alpha, age, true);
        }

        /// <summary>
        /// Queues one frame of sky: dome, nebulae, galaxies, stars, twinkling stars, fragments and
        /// trails, in that order. The shells shrink from 0.94 to 0.90 of the far plane, so drawing
        /// order matches back-to-front order for the blending.
        /// </summary>
        internal void Draw(CommandBuffer commands, Camera camera, float alpha, float age,
            float fragmentAge, float fragmentAlpha)
        {
            // A near-zero sky alpha skips everything, including the fragments and the twinkle and
            // trail updates, whatever fragmentAlpha is.
            if (!Ready || alpha <= 0.001f) return;
            props.SetColor("_Color", new Color(1, 1, 1, Mathf.Clamp01(alpha)));
            // Every sky layer except the trails turns together about one fixed tilted axis at 0.01
            // degrees per age unit; at age 3600 the sky has turned 36 degrees. Negative ages are
            // held at 0.
            Quaternion rotation = Quaternion.AngleAxis(Mathf.Max(0f, age) * 0.010f,
                new Vector3(0.31f, 0.83f, 0.46f).normalized);
            // Centring on the camera position means the sky never shows parallax when the camera
            // moves.
            Matrix4x4 trs = Matrix4x4.TRS(camera.transform.position, rotation,
                Vector3.one * (camera.farClipPlane * 0.94f));
            // Uses the textured material when the panorama loaded and the flat material otherwise.
            // The props alpha applies in both cases.
            commands.DrawMesh(dome, trs, domeMaterial != null ? domeMaterial : material, 0, 0, props);
            if (nebulae != null)
            {
                trs = Matrix4x4.TRS(camera.transform.position, rotation,
                    Vector3.one * (camera.farClipPlane * 0.935f));
                commands.DrawMesh(nebulae, trs, material, 0, 0, props);
            }
            trs = Matrix4x4.TRS(camera.transform.position, rotation,
                Vector3.one * (camera.farClipPlane * 0.93f));
            commands.DrawMesh(galaxies, trs, material, 0, 0, props);
            trs = Matrix4x4.TRS(camera.transform.position, rotation, Vector3.one * (camera.farClipPlane * 0.92f));
            commands.DrawMesh(stars, trs, material, 0, 0, props);
            // Updates the twinkle colours, then draws the twinkling stars with the same transform
            // as the static stars so they share one shell.
            PoseTwinkle(age);
            if (twinkleStars != null)
                commands.DrawMesh(twinkleStars, trs, material, 0, 0, props);
            // Fragments use their own age and alpha and are positioned from the camera, not
            // rotated with the sky.
            DrawFragments(commands, camera, fragmentAlpha, fragmentAge, true);
            PoseTrails(age);
            // Trails use no rotation, so their paths stay fixed relative to the world horizon
            // instead of turning with the sky.
            trs = Matrix4x4.TRS(camera.transform.position, Quaternion.identity,
                Vector3.one * (camera.farClipPlane * 0.90f));
            commands.DrawMesh(trails, trs, material, 0, 0, props);

        }

        /// <summary>
        /// Destroys every mesh, material and texture this instance created. Each null check covers
        /// objects that were never built because of the early return or a failed texture load.
        /// </summary>
        public void Dispose()
        {
            if (dome != null) UnityEngine.Object.Destroy(dome);
            if (stars != null) UnityEngine.Object.Destroy(stars);
            if (trails != null) UnityEngine.Object.Destroy(trails);
            foreach (Mesh model in debrisModels)
                if (model != null) UnityEngine.Object.Destroy(model);
            if (debrisMaterial != null) UnityEngine.Object.Destroy(debrisMaterial);
            if (twinkleStars != null) UnityEngine.Object.Destroy(twinkleStars);
            if (galaxies != null) UnityEngine.Object.Destroy(galaxies);
            if (nebulae != null) UnityEngine.Object.Destroy(nebulae);
            if (material != null) UnityEngine.Object.Destroy(material);
            if (domeMaterial != null) UnityEngine.Object.Destroy(domeMaterial);
            if (domeTexture != null) UnityEngine.Object.Destroy(domeTexture);
        }
    }
}
