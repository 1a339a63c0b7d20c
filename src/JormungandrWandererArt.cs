/*
 * Builds procedural Unity art for a wanderer shrine and for a few carried items, and animates
 * parts of that art each frame. Build hides the renderers a root object already has, then creates
 * materials and generated textures. It assembles a stone shrine, a hooded robed figure with a
 * skull-topped staff, lights, a mist veil and a synthesized clip, and returns the parts that need
 * later control through out parameters. Small helpers place primitives, while Plinth, Drape, Robe,
 * Cowl, Loft and BuildVoidCurtain fill vertex and index arrays for MeshPart. UpdateEmbers,
 * UpdateFaceMist and UpdateMist run per frame, and the cached property block is the only state
 * kept between calls.
 */
using System;
using UnityEngine;

namespace JormungandrWorldSerpent {
  internal static class JormungandrWandererArt {
    /// <summary>
    /// Shared by every UpdateEmbers call: it is created on first use and cleared before each fill,
    /// so values from one call never carry into the next set of renderers.
    /// </summary>
    static MaterialPropertyBlock emberBlock;
    /// <summary>
    /// Writes only the properties the shader declares, so one call works whichever shader Build
    /// ends up with. Smoothness is stored as 1 minus roughness, so the default 0.92 gives 0.08. A
    /// positive glow sets emission to the base color times glow; for example, glow 1.2 on the ember
    /// color gives each channel 1.2 times its value.
    /// </summary>
    static Material Make(Shader shader, string name, Color color, float metallic = 0f, float glow = 0f, float roughness = 0.92f) {
      Material material = new Material(shader) { name = name };
      if (material.HasProperty("_Color")) material.SetColor("_Color", color);
      if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
      if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - roughness);
      if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 1f - roughness);
      // Below 0.01 the surface counts as non-metal, and both the float toggles and the matching
      // keywords switch specular highlights and reflections off, so the properties and the shader
      // variant agree.
      if (metallic < 0.01f) {
        if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", 0f);
        if (material.HasProperty("_GlossyReflections")) material.SetFloat("_GlossyReflections", 0f);
        material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
      }
      if (glow > 0f && material.HasProperty("_EmissionColor")) {
        material.EnableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", color * glow);
      }
      return material;
    }
    /// <summary>
    /// Fills a grayscale, fully opaque texture that is the same for a given seed. Woven textures
    /// are 256 pixels square and mix a 4-pixel weave, broad sine bands, a slow fold pattern and
    /// per-pixel noise. Plain ones are 128 pixels square and use only the bands and the noise.
    /// Every tone is clamped to 0..255 before the byte cast.
    /// </summary>
    static Texture2D SurfaceTexture(string name, bool woven, int seed) {
      int size = woven ? 256 : 128;
      Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name,
        wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
      Color32[] pixels = new Color32[size * size];
      System.Random random = new System.Random(seed);
      for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
        // broad combines periods of 32, 64 and 16 pixels. At x = y = 0 it is 0.5, because both
        // sine terms are zero there.
        float noise = (float)random.NextDouble(); float broad = 0.5f + 0.25f * Mathf.Sin(x * 2 * Mathf.PI / 32f) * Mathf.Cos(y * 2 * Mathf.PI / 64f) + 0.18f * Mathf.Sin((x + y) * 2 * Mathf.PI / 16f);
        float xWeave = 0.5f + 0.5f * Mathf.Cos(x * Mathf.PI / 2f); float yWeave = 0.5f + 0.5f * Mathf.Cos(y * Mathf.PI / 2f);
        // Pixels are grouped into 4 by 4 blocks in a checkerboard: even blocks take the stripes
        // that vary along x, odd blocks the stripes that vary along y. For example, x = 5, y = 2
        // gives 5/4 + 2/4 = 1, which is odd, so yWeave is used.
        float weave = ((x / 4 + y / 4) % 2 == 0) ? xWeave : yWeave; float weatherFold = 0.5f + 0.5f * Mathf.Sin(x * 0.083f + Mathf.Sin(y * 0.065f) * 2f) * Mathf.Cos(y * 0.072f);
        // Woven tone starts at 0.34 and plain tone at 0.56, so the stone texture is lighter on
        // average. Example for plain at x = y = 0 with zero noise: 0.56 + 0.28 * 0.5 = 0.70, which
        // becomes byte 178.
        float tone = woven ? 0.34f + 0.27f * weave + 0.16f * broad + 0.13f * weatherFold + 0.10f * noise : 0.56f + 0.28f * broad + 0.14f * noise;
        byte value = (byte)Mathf.Clamp(tone * 255f, 0, 255); pixels[y * size + x] = new Color32(value, value, value, 255);
      }
      // Apply(true, true) builds the mip chain that trilinear filtering samples and then drops the
      // CPU copy, so script can no longer read or change these pixels.
      texture.SetPixels32(pixels); texture.Apply(true, true); return texture;
    }
    /// <summary>
    /// Sets the texture and tiling under both main-texture names, so it works whether the shader
    /// uses _MainTex or _BaseMap.
    /// </summary>
    static void Surface(Material mat, Texture2D tex, Vector2 tiling) {
      if (mat.HasProperty("_MainTex")) { mat.SetTexture("_MainTex", tex); mat.SetTextureScale("_MainTex", tiling); }
      if (mat.HasProperty("_BaseMap")) { mat.SetTexture("_BaseMap", tex); mat.SetTextureScale("_BaseMap", tiling); }
    }
    /// <summary>
    /// Zeroes every gloss, metallic and specular property the shader has, blacks out the specular
    /// and emission colors, and sets the keywords to match. Run after Make, it overrides any glow
    /// or smoothness that Make had set.
    /// </summary>
    static void Matte(Material mat) {
      foreach (string property in new[] { "_Glossiness", "_Gloss", "_Smoothness", "_Metallic", "_GlossMapScale", "_SpecularHighlights", "_GlossyReflections" })
        if (mat.HasProperty(property)) mat.SetFloat(property, 0f);
      foreach (string property in new[] { "_SpecColor", "_SpecularColor", "_EmissionColor" })
        if (mat.HasProperty(property)) mat.SetColor(property, Color.black);
      mat.DisableKeyword("_EMISSION"); mat.DisableKeyword("_METALLICGLOSSMAP");
      mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
    }
    /// <summary>
    /// The normal map is attached only when the shader has a _BumpMap slot and the lookup returns a
    /// texture, and it reuses the diffuse tiling so the two stay aligned. The _NORMALMAP keyword
    /// enabled here is what later makes MeshPart and Robe compute tangents.
    /// </summary>
    static void Fabric(Material mat, Texture2D diffuse, Vector2 tile) {
      Matte(mat); Surface(mat, diffuse, tile);
      if (mat.HasProperty("_BumpMap")) { Texture2D normal = JormungandrEquipmentArt.Texture("cloth_normal", 512, true); if (normal) { mat.SetTexture("_BumpMap", normal); mat.SetTextureScale("_BumpMap", tile); mat.EnableKeyword("_NORMALMAP"); } if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 0.48f); }
    }
    /// <summary>
    /// Passing false to SetParent keeps the new node's local values relative to the parent instead
    /// of preserving its world placement.
    /// </summary>
    static Transform Group(Transform parent, string name, Vector3 at) { GameObject group = new GameObject(name); group.transform.SetParent(parent, false); group.transform.localPosition = at; return group.transform; }
    /// <summary>
    /// Each primitive loses its collider at once, so the art takes no part in physics. It gets the
    /// material as a shared material, so every part built with one material uses that single
    /// instance. The default rotation of zero is the identity.
    /// </summary>
    static Transform Shape(Transform parent, string name, PrimitiveType kind, Vector3 at,
      Vector3 scale, Material material, Vector3 rotation = default) {
      GameObject part = GameObject.CreatePrimitive(kind); part.name = name;
      Collider collider = part.GetComponent<Collider>(); if (collider) UnityEngine.Object.DestroyImmediate(collider);
      Transform transform = part.transform; transform.SetParent(parent, false); transform.localPosition = at;
      transform.localScale = scale; transform.localRotation = Quaternion.Euler(rotation);
      part.GetComponent<Renderer>().sharedMaterial = material; return transform;
    }
    // Keep the inherited object as a non-rendering Valheim anchor, but remove
    // every reusable mesh reference so no inherited silhouette survives.
    internal static int SuppressNativeArt(Renderer[] inherited) {
      // The return value is the number of mesh references cleared: a renderer adds one for its
      // MeshFilter mesh and one more if it is itself skinned and has a mesh. A null array returns
      // 0, and null or destroyed entries are skipped. forceRenderingOff is set as well, so
      // re-enabling a component does not show it again.
      int suppressed = 0;
      if (inherited == null) return suppressed;
      foreach (Renderer renderer in inherited) {
        if (!renderer) continue;
        renderer.enabled = false; renderer.forceRenderingOff = true;
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        if (filter && filter.sharedMesh) { filter.sharedMesh = null; suppressed++; }
        SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
        if (skinned != null && skinned.sharedMesh) { skinned.sharedMesh = null; suppressed++; }
      }
      return suppressed;
    }
    /// <summary>
    /// Normals and bounds are always recomputed from the triangles. Tangents are computed only when
    /// the material has a normal map, which is the case that needs them. The caller's winding
    /// decides which side each triangle faces.
    /// </summary>
    static void MeshPart(Transform parent, string name, Vector3[] vertices, int[] indices, Vector2[] uv, Material material) {
      Mesh mesh = new Mesh { name = name, vertices = vertices, triangles = indices, uv = uv };
      mesh.RecalculateNormals(); mesh.RecalculateBounds(); if (material.IsKeywordEnabled("_NORMALMAP")) mesh.RecalculateTangents();
      GameObject part = Group(parent, name, Vector3.zero).gameObject; part.AddComponent<MeshFilter>().sharedMesh = mesh; part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    /// <summary>
    /// Builds a capped lathe: each row is a ring of 72 segments at heights[row] with radius
    /// radii[row], lightly wobbled by seed, and both ends are closed by fans to a center point.
    /// heights and radii must have the same length, and there must be at least two rows. Each ring
    /// has 73 vertices because the last one repeats the first position with u = 2 instead of 0, so
    /// the texture wraps twice without a seam.
    /// </summary>
    static void Plinth(Transform parent, string name, float[] heights, float[] radii, Material mat, float seed) {
      // Example with 4 heights: 4 * 73 + 2 = 294 vertices, and 3 * 72 * 6 + 432 = 1728 indices.
      // The 432 = 72 * 6 covers the two cap fans, each using three indices per segment.
      int height = heights.Length; Vector3[] vertices = new Vector3[height * 73 + 2]; Vector2[] uv = new Vector2[vertices.Length];
      int[] indices = new int[(height - 1) * 72 * 6 + 432]; int index = 0;
      for (int row = 0; row < height; row++) for (int column = 0; column <= 72; column++) {
        // column % 72 maps the seam vertex back to angle 0. The radius wobble stays within about
        // 2.1 percent either way (0.012 + 0.009).
        float angle = column % 72 * 2 * Mathf.PI / 72f; float radius = radii[row] * (1f + 0.012f * Mathf.Sin(angle * 9f + seed) + 0.009f * Mathf.Cos(angle * 17f + seed));
        // Row 0 gets no height wobble, so the base stays flat.
        float height3 = heights[row] + (row == 0 ? 0f : 0.004f * Mathf.Sin(angle * 11f + seed));
        int vertex = row * 73 + column; vertices[vertex] = new Vector3(Mathf.Cos(angle) * radius, height3, Mathf.Sin(angle) * radius);
        uv[vertex] = new Vector2(column / 72f * 2f, row / (float)(height - 1));
      }
      for (int row = 0; row < height - 1; row++) for (int column = 0; column < 72; column++) {
        // a and b are neighbours on one ring and c and d the vertices above them, because the ring
        // stride is 73. The two triangles make one quad.
        int a = row * 73 + column, b = a + 1, c = a + 72 + 1, d = c + 1;
        indices[index++] = a; indices[index++] = c; indices[index++] = b; indices[index++] = b; indices[index++] = c; indices[index++] = d;
      }
      // The two cap centers are the last two vertices, and both sample the middle of the texture.
      int centerLower = vertices.Length - 2, centerUpper = vertices.Length - 1; vertices[centerLower] = new Vector3(0f, heights[0], 0f);
      vertices[centerUpper] = new Vector3(0f, heights[height - 1], 0f); uv[centerLower] = uv[centerUpper] = new Vector2(.5f,.5f);
      // The bottom fan uses row 0 and the top fan the last ring, with opposite index order,
      // because the two caps face opposite ways.
      for (int column = 0; column < 72; column++) {
        int topA = (height - 1) * 73 + column; indices[index++] = centerLower; indices[index++] = column; indices[index++] = column + 1;
        indices[index++] = centerUpper; indices[index++] = topA + 1; indices[index++] = topA;
      }
      MeshPart(parent, name, vertices, indices, uv, mat);
    }
    /// <summary>
    /// Builds a partial cloth sheet: an 18 by 32 grid that sweeps from start to end degrees around
    /// the vertical axis. Its radius blends from r0 at y0 to r1 at y1, and z is squashed to 78
    /// percent. Each vertex is stored twice and the copy gets reversed winding, so the sheet shows
    /// from both sides under back-face culling. Example: 19 * 33 = 627 vertices per copy, 1254 in
    /// all, and 18 * 32 * 12 = 6912 indices.
    /// </summary>
    static void Drape(Transform parent, string name, float y0, float y1, float r0, float r1,
      float start, float end, Material mat, float seed) {
      int rows = 18, columns = 32, duplicatedOffset = (rows + 1) * (columns + 1);
      Vector3[] vertices = new Vector3[duplicatedOffset * 2]; Vector2[] uv = new Vector2[vertices.Length];
      int[] indices = new int[rows * columns * 12]; int index = 0;
      for (int row = 0; row <= rows; row++) for (int column = 0; column <= columns; column++) {
        float v = row / (float)rows, u = column / (float)columns;
        float angle = Mathf.Lerp(start, end, u) * Mathf.Deg2Rad;
        // The main ripple has amplitude 0.05 at the bottom row (v = 0) and shrinks linearly to
        // 0.015 at the top row. A small 0.011 cosine ripple is added at every row.
        float radius = Mathf.Lerp(r0, r1, v) + (.015f + .035f*(1f-v))*Mathf.Sin(u*23f+v*3f+seed) + .011f*Mathf.Cos(u*43f-v*6f);
        // Vertical folds scale with (1 - v) squared: full at y0, a quarter at the middle row and
        // zero at y1.
        float fold = (1f-v)*(1f-v)*(.06f*Mathf.Sin(u*19f+seed)+.045f*Mathf.Sin(u*53f)+.022f*Mathf.Sin(u*93f+seed));
        int vertex = row * (columns + 1) + column;
        vertices[vertex] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Lerp(y0, y1, v) + fold, Mathf.Sin(angle) * radius * .78f);
        uv[vertex] = new Vector2(u, v); vertices[vertex + duplicatedOffset] = vertices[vertex]; uv[vertex + duplicatedOffset] = uv[vertex];
      }
      for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++) {
        int a = row * (columns + 1) + column, b = a + 1, c = a + columns + 1, d = c + 1;
        // The front copy winds a-c-b and the back copy a-b-c, so each quad faces both ways.
        indices[index++] = a; indices[index++] = c; indices[index++] = b; indices[index++] = b; indices[index++] = c; indices[index++] = d;
        indices[index++] = a + duplicatedOffset; indices[index++] = b + duplicatedOffset; indices[index++] = c + duplicatedOffset;
        indices[index++] = b + duplicatedOffset; indices[index++] = d + duplicatedOffset; indices[index++] = c + duplicatedOffset;
      }
      MeshPart(parent, name, vertices, indices, uv, mat);
    }
    /// <summary>
    /// Builds an open, uncapped tube of rings with 80 vertices each, one ring per entry in heights.
    /// The ring is closed by wrapping the index ((column + 1) % 80) rather than by a repeated seam
    /// vertex. The three wave weights sum to 1, so folds 0.19 lets the radius swing up to 19
    /// percent either way. depth squeezes z into an oval cross-section, and row 0 also gets a
    /// ragged vertical hem.
    /// </summary>
    static void Robe(Transform parent, string name, float[] heights, float[] radii, Material material,
      float folds, float depth) {
      // radii must match heights in length. For the mantle's 15 heights this gives 1200 vertices
      // and 14 * 80 * 6 = 6720 triangle indices.
      Vector3[] vertices = new Vector3[80 * heights.Length]; Vector2[] uv = new Vector2[vertices.Length];
      int[] triangles = new int[(heights.Length-1) * 80 * 6]; int index = 0;
      for (int row = 0; row < heights.Length; row++) for (int column = 0; column < 80; column++) {
        float angle = column * 2f*Mathf.PI/80f;
        float wave = folds*(.65f*Mathf.Sin(angle*9f+row*.27f)+.25f*Mathf.Sin(angle*17f-row*.36f)+.10f*Mathf.Cos(angle*25f+row*.5f));
        float radius = radii[row] * (1f + wave);
        vertices[row*80+column] = new Vector3(Mathf.Cos(angle)*radius,
          heights[row]+(row == 0 ? .055f*Mathf.Sin(angle*5f)+.035f*Mathf.Cos(angle*13f) : 0),
          Mathf.Sin(angle)*radius*depth);
        uv[row*80+column] = new Vector2(column/80f,row/(float)(heights.Length-1));
      }
      for (int row = 0; row < heights.Length-1; row++) for (int column = 0; column < 80; column++) {
        int a = row * 80 + column, b = row * 80 + (column + 1) % 80, c = a + 80, d = b + 80;
        triangles[index++] = a; triangles[index++] = c; triangles[index++] = b;
        triangles[index++] = b; triangles[index++] = c; triangles[index++] = d;
      }
      // Finishes the mesh the same way MeshPart does, including tangents only for normal-mapped
      // materials.
      Mesh mesh = new Mesh{ name = name, vertices = vertices, triangles = triangles, uv = uv };
      mesh.RecalculateNormals(); mesh.RecalculateBounds(); if (material.IsKeywordEnabled("_NORMALMAP")) mesh.RecalculateTangents();
      GameObject part = Group(parent, name, Vector3.zero).gameObject; part.AddComponent<MeshFilter>().sharedMesh = mesh;
      part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    /// <summary>
    /// Builds the hood as a closed two-layer shell. It has 10 rings of 80 vertices in the x-y
    /// plane, stepping along z from -0.275 at row 0 to 0.29, where width and depth shrink nearly to
    /// a point. The inner layer repeats each outer vertex 0.012 closer to the axis with reversed
    /// winding. The last rings fan to two apex points, and row 0 is stitched between the layers, so
    /// the shell has thickness and no open edge.
    /// </summary>
    static void Cowl(Transform parent, Material cloth, Material edge) {
      float[] heights = {-.275f,-.249f,-.210f,-.160f,-.100f,-.020f,.070f,.150f,.220f,.290f};
      float[] widths = {.16f,.194f,.230f,.250f,.260f,.255f,.230f,.180f,.100f,.018f};
      float[] depths = {.22f,.245f,.280f,.310f,.320f,.310f,.290f,.230f,.150f,.025f};
      // The inner layer starts at index duplicate (800). There are 1602 vertices including both
      // apexes, and 9 * 80 * 12 = 8640 side indices plus 80 * 12 = 960 for the apex fans and the
      // rim strip.
      const int sides = 80, rows = 10, columns = 80; int duplicate = sides * rows; Vector3[] vertices = new Vector3[duplicate * 2 + 2];
      Vector2[] uv = new Vector2[vertices.Length]; int[] indices = new int[(rows-1) * columns * 12 + sides * 12]; int index = 0;
      for (int row = 0; row < rows; row++) for (int column = 0; column < sides; column++) {
        float angle = column * 2f*Mathf.PI/sides, x = Mathf.Cos(angle), front = Mathf.Sin(angle);
        int vertex = row * sides + column; float wave = 1f + .065f*Mathf.Sin(angle*11f+row*.38f)+.025f*Mathf.Cos(angle*19f-row*.50f);
        // Where sin(angle) is positive, the ring reaches a further 0.095 in y and is pulled 0.052
        // toward negative z, so that half of each ring extends past the rest.
        vertices[vertex] = new Vector3(x*widths[row]*wave, .090f+front*depths[row] + .095f*Mathf.Max(0,front)+.008f*Mathf.Cos(angle*13f-row*.40f),
          heights[row]-.052f*Mathf.Max(0,front));
        // Both layers share UVs, so the texture lines up across the thickness.
        vertices[vertex+duplicate] = vertices[vertex] - new Vector3(x*.012f,front*.012f,0); uv[vertex] = uv[vertex+duplicate] = new Vector2(column/(float)sides,row/(float)(rows-1));
      }
      for (int row = 0; row < rows - 1; row++) for (int column = 0; column < sides; column++) {
        int a = row*sides+column, b = row*sides+(column+1)%sides, c=a+sides, d=b+sides;
        indices[index++]=a;indices[index++]=b;indices[index++]=c; indices[index++]=b;indices[index++]=d;indices[index++]=c;
        indices[index++]=a+duplicate;indices[index++]=c+duplicate;indices[index++]=b+duplicate; indices[index++]=b+duplicate;indices[index++]=c+duplicate;indices[index++]=d+duplicate;
      }
      int apexOuter = duplicate*2, apexInner = apexOuter+1; vertices[apexOuter]=new Vector3(0,.090f,.295f);vertices[apexInner]=new Vector3(0,.090f,.285f);
      uv[apexOuter]=uv[apexInner]=new Vector2(.5f,1f);
      // For each column this adds a triangle from the last outer ring to the outer apex, a
      // mirrored one from the last inner ring to the inner apex, and a quad joining outer and
      // inner row 0 to close the rim.
      for (int column = 0; column < sides; column++) {
        int next=(column+1)%sides,a=duplicate-sides+column,b=duplicate-sides+next;
        indices[index++]=a;indices[index++]=b;indices[index++]=apexOuter; indices[index++]=a+duplicate;indices[index++]=apexInner;indices[index++]=b+duplicate;
        indices[index++]=column;indices[index++]=column+duplicate;indices[index++]=next; indices[index++]=next;indices[index++]=column+duplicate;indices[index++]=next+duplicate;
      }
      MeshPart(parent, "Closed double-layer folded hood", vertices, indices, uv, cloth);
      // Every fourth column, 20 in all, gets a seam rod along the rim to the vertex four columns
      // on, plus a stitch running 70 percent of the way toward row 1, nudged 0.004 toward negative
      // z.
      for (int column = 0; column < sides; column += 4) {
        Line(parent,"Rolled hood seam",vertices[column],vertices[(column+4)%sides],.015f,edge);
        Vector3 start=vertices[column]+new Vector3(0,0,-.004f), end=Vector3.Lerp(vertices[column],vertices[column+sides],.7f)+new Vector3(0,0,-.004f);
        Line(parent,"Hood hand stitching",start,end,.005f,edge);
      }
    }
    /// <summary>
    /// Sweeps an elliptical cross-section along a polyline and caps both ends with fans to the end
    /// centers. Each ring's frame is built on its own. The tangent is the difference of
    /// neighbouring centers, one-sided at the ends. The side vector is world right made
    /// perpendicular to the tangent, or world up when the tangent lies within about 18 degrees of
    /// right. up is their cross product. centers and radii must match in length, with at least two
    /// points.
    /// </summary>
    static void Loft(Transform parent, string name, Vector3[] centers, Vector2[] radii, Material mat, int sides, float rough, float seed) {
      // stride is sides + 1 because the seam vertex repeats with u = 1. The two tip centers follow
      // the rings. Example with BoneCurve's 5 centers and 12 sides: stride 13, 65 ring vertices,
      // tips at 65 and 66, and 4 * 12 * 6 + 12 * 6 = 360 indices.
      int length = centers.Length; int stride = sides + 1; int tipStart = length * stride; int tipEnd = tipStart + 1;
      Vector3[] vertices = new Vector3[tipEnd + 1]; Vector2[] uv = new Vector2[vertices.Length]; int[] indices = new int[(length - 1) * sides * 6 + sides * 6]; int index = 0;
      for (int row = 0; row < length; row++) {
        Vector3 tangent = (centers[Mathf.Min(length-1,row+1)]-centers[Mathf.Max(0,row-1)]).normalized;
        Vector3 axis = Mathf.Abs(Vector3.Dot(tangent,Vector3.right))>.95f ? Vector3.up : Vector3.right;
        Vector3 side = (axis-tangent*Vector3.Dot(axis,tangent)).normalized, up = Vector3.Cross(tangent,side);
        for (int column = 0; column <= sides; column++) {
          float angle = (column%sides)*2f*Mathf.PI/sides;
          // The wave weights 0.65 and 0.35 sum to 1, so rough is the largest fractional change of
          // radius; the rootwood's 0.22 swells or pinches it by up to 22 percent.
          float wave = 1+rough*(.65f*Mathf.Sin(angle*5+row*.6f+seed)+.35f*Mathf.Cos(angle*11-row*.7f));
          int vertex=row*stride+column;
          // radii.x runs along side and radii.y along up, so a Vector2 of unequal values gives an
          // oval tube.
          vertices[vertex]=centers[row]+wave*(side*(Mathf.Cos(angle)*radii[row].x)+up*(Mathf.Sin(angle)*radii[row].y));
          uv[vertex]=new Vector2(column/(float)sides,row/(float)(length-1));
        }
      }
      for (int row = 0; row < length - 1; row++) for (int column = 0; column < sides; column++) {
        int a=row*stride+column, b=a+1, c=a+stride, d=c+1;
        indices[index++]=a;indices[index++]=b;indices[index++]=c;indices[index++]=b;indices[index++]=d;indices[index++]=c;
      }
      vertices[tipStart]=centers[0]; vertices[tipEnd]=centers[length-1]; uv[tipStart]=uv[tipEnd]=new Vector2(.5f,.5f);
      for (int column = 0; column < sides; column++) {
        int ring = (length-1)*stride+column;
        // The start cap fans row 0 to tipStart and the end cap fans the last ring to tipEnd in
        // mirrored order, because the two caps face opposite ways.
        indices[index++]=tipStart;indices[index++]=column+1;indices[index++]=column;indices[index++]=tipEnd;indices[index++]=ring;indices[index++]=ring+1;
      }
      MeshPart(parent, name, vertices, indices, uv, mat);
    }
    /// <summary>
    /// Five-point tapered horn through a, b and c, with midpoints inserted as extra rings. The
    /// radius falls through r, 0.9r by 0.8r, 0.7r by 0.67r and 0.42r by 0.4r to tip, so the
    /// supraorbital crest goes from 0.021 down to 0.005.
    /// </summary>
    static void BoneCurve(Transform parent, string name, Material mat, Vector3 a, Vector3 b, Vector3 c, float r, float tip) {
      Loft(parent,name,new[]{a,Vector3.Lerp(a,b,.5f),b,Vector3.Lerp(b,c,.5f),c},
        new[]{new Vector2(r,r),new Vector2(r*.9f,r*.8f),new Vector2(r*.7f,r*.67f),new Vector2(r*.42f,r*.4f),new Vector2(tip,tip)},mat,12,.08f,2f);
    }
    static Transform Line(Transform parent, string name, Vector3 a, Vector3 b, float width, Material mat) {
      // The cylinder primitive is 2 units tall with diameter 1, so a y scale of half the distance
      // spans exactly from a to b and width becomes the diameter. Example: points 0.6 apart give y
      // scale 0.3.
      Transform t=Shape(parent,name,PrimitiveType.Cylinder,(a+b)*.5f,new Vector3(width,Vector3.Distance(a,b)*.5f,width),mat);
      // This replaces the rotation Shape set and turns local up onto b - a.
      t.localRotation=Quaternion.FromToRotation(Vector3.up,b-a); return t;
    }
    /// <summary>
    /// Three 0.012-thick rods lie in the x-z plane of a group turned angle degrees about y: a stem
    /// of length size along z and two branches. The parity of variant changes only the end of the
    /// lower branch: -0.38 size in z when even, 0.15 size when odd.
    /// </summary>
    static void Glyph(Transform parent, Vector3 at, float angle, float size, Material mat, int variant) {
      Transform g=Group(parent,"Incised glyph",at); g.localRotation=Quaternion.Euler(0,angle,0);
      Line(g,"Stem",new Vector3(0,0,-size*.5f),new Vector3(0,0,size*.5f),.012f,mat);
      Line(g,"Branch",new Vector3(0,0,size*.27f),new Vector3(size*.32f,0,size*.03f),.012f,mat);
      Line(g,"Branch",new Vector3(0,0,-size*.12f),new Vector3(-size*.32f,0,variant%2==0?-size*.38f:size*.15f),.012f,mat);
    }
    /// <summary>
    /// Builds a flat annulus at height y. It has 64 angle steps, each with an inner vertex at
    /// radius - thickness/2 and an outer one at radius + thickness/2, and two triangles per step;
    /// the last step wraps to the first. It has no UVs and gets opaque white vertex colors.
    /// Example: radius 0.85 with thickness 0.018 spans 0.841 to 0.859.
    /// </summary>
    static void Ring(Transform parent, string name, float radius, float y, float thickness, Material mat) {
      const int sides = 64; Vector3[] vertices = new Vector3[sides*2]; int[] triangles = new int[sides*6];
      for (int i = 0; i < sides; i++) {
        float a = i*2f*Mathf.PI/sides;
        vertices[i*2] = new Vector3(Mathf.Cos(a) * (radius - thickness / 2f), y, Mathf.Sin(a) * (radius - thickness / 2f));
        vertices[i*2+1] = new Vector3(Mathf.Cos(a) * (radius + thickness / 2f), y, Mathf.Sin(a) * (radius + thickness / 2f));
      }
      for (int i = 0; i < sides; i++) {
        int vertex=i*2, next=((i+1)%sides)*2, triangle=i*6; triangles[triangle]=vertex;triangles[triangle+1]=next;triangles[triangle+2]=vertex+1;
        triangles[triangle+3]=vertex+1;triangles[triangle+4]=next;triangles[triangle+5]=next+1;
      }
      Mesh mesh=new Mesh{name=name,vertices=vertices,triangles=triangles}; Color32[] black=new Color32[vertices.Length];
      for(int i=0;i<black.Length;i++)black[i]=new Color32(255,255,255,255); mesh.colors32=black; mesh.RecalculateNormals(); mesh.RecalculateBounds();
      GameObject part=Group(parent,name,Vector3.zero).gameObject; part.AddComponent<MeshFilter>().sharedMesh=mesh; part.AddComponent<MeshRenderer>().sharedMaterial=mat;
    }
    /// <summary>
    /// Builds the whole shrine under root and returns the handles a caller drives later. It needs a
    /// usable shader, Standard or else the shader of the first active child renderer that has a
    /// material; with neither it throws InvalidOperationException before anything is created. runes
    /// and figure come back inactive, and mist is null when Sprites/Default is unavailable.
    /// </summary>
    internal static void Build(GameObject root, out Transform figure, out Transform hood,
      out Transform runes, out Light glow, out AudioSource audio, out Transform mist,
      out Transform faceMist, out Transform emberRunes, out Light floorLight,
      out Light tabletLight) {
      Shader shader = Shader.Find("Standard");
      if (!shader || !shader.isSupported) {
        // GetComponentInChildren is called without includeInactive, so only active renderers can
        // supply the fallback shader.
        Renderer existing = root.GetComponentInChildren<Renderer>();
        if (existing && existing.sharedMaterial) shader = existing.sharedMaterial.shader;
      }
      if (!shader) throw new InvalidOperationException("No shader for Wanderer prototype");
      Material basalt = Make(shader, "Wanderer basalt", new Color(.105f,.105f,.120f));
      Material slate = Make(shader, "Wanderer slate", new Color(.19f,.17f,.16f));
      Material cloth = Make(shader, "Wanderer cloth", new Color(.093f,.085f,.078f));
      Material woven = Make(shader, "Wanderer layered cloth", new Color(.135f,.118f,.102f));
      Material void0 = Make(shader, "Wanderer void", new Color(.009f,.009f,.012f));
      Material metal = Make(shader, "Wanderer bronze", new Color(.36f,.25f,.12f), .42f, 0f, .72f);
      Material bone = Make(shader, "Wanderer aged bone", new Color(.43f,.365f,.27f));
      Material boneSeam = Make(shader, "Wanderer bone crevices", new Color(.19f,.145f,.095f));
      Material bark = Make(shader, "Wanderer raised bark", new Color(.11f,.066f,.035f));
      Material dark = Make(shader, "Wanderer blackened wood", new Color(.057f,.034f,.022f));
      Material seam = Make(shader, "Weathered fabric seam", new Color(.158f,.133f,.109f));
      Material rune = Make(shader, "Dormant rune inlay", new Color(.46f,.30f,.13f), .35f, .45f);
      // Ember materials prefer Sprites/Default and fall back to the main shader. Under the sprite
      // shader they get a white renderer tint and a white texture, so the material color alone
      // decides their look.
      Shader emberShader = Shader.Find("Sprites/Default");
      if (!emberShader || !emberShader.isSupported) emberShader = shader;
      Material ember = Make(emberShader, "Shrine ember inlay",
        new Color(.63f, .105f, .022f), 0f, 1.2f);
      if (ember.HasProperty("_RendererColor")) ember.SetColor("_RendererColor", Color.white);
      // Queue 2995 draws the floor inlay after the opaque (2000) and alpha-test (2450) queues but
      // still before the transparent queue at 3000. risingEmber keeps the shader's default queue.
      if (emberShader.name == "Sprites/Default") { ember.mainTexture = Texture2D.whiteTexture; ember.renderQueue = 2995; }
      Material risingEmber = Make(emberShader, "Shrine rising ember",
        new Color(.98f, .24f, .047f), 0f, 1.4f);
      if (risingEmber.HasProperty("_RendererColor")) risingEmber.SetColor("_RendererColor", Color.white);
      if (emberShader.name == "Sprites/Default") risingEmber.mainTexture = Texture2D.whiteTexture;
      Debug.Log("[Jormungandr/Wanderer] WANDERER_EMBER_RUNES: shader=" +
        emberShader.name + " rings=2 floorGlyphs=12 tablet=1");
      // The fixed seeds make the cloth and stone patterns the same every time Build runs.
      Texture2D weaveTexture = SurfaceTexture("Wanderer woven cloth", true, 217);
      Texture2D stoneTexture = SurfaceTexture("Wanderer weathered stone", false, 218);
      // The three cloth materials share one woven texture at 2 by 2 tiling. Basalt and slate
      // repeat the 128-pixel stone tile three times each way, and the wood materials repeat it 2
      // by 5.
      Fabric(cloth,weaveTexture,new Vector2(2,2)); Fabric(woven,weaveTexture,new Vector2(2,2));
      Fabric(seam,weaveTexture,new Vector2(2,2)); Matte(void0);
      Surface(basalt,stoneTexture,new Vector2(3,3)); Surface(slate,stoneTexture,new Vector2(3,3));
      Surface(bone,stoneTexture,new Vector2(2,2)); Surface(dark,stoneTexture,new Vector2(2,5));
      Surface(boneSeam,stoneTexture,new Vector2(2,2)); Surface(bark,stoneTexture,new Vector2(2,5));
      // This must run before any new art is parented under root, because it collects every
      // renderer under root, inactive ones included. Called later, it would also hide the shrine
      // built here. Its return count is not used.
      SuppressNativeArt(root.GetComponentsInChildren<Renderer>(true));
      Transform ground = Group(root.transform, "Wanderer shrine art", Vector3.zero);
      // The foundation spans heights 0 to 0.225 and the ritual disc 0.217 to 0.345, overlapping by
      // 0.008. The ember rings at 0.35 sit just above the disc top.
      Plinth(ground, "Hand-cut circular basalt foundation", new[]{0f,0.035f,0.17f,0.225f}, new[]{.87f,.985f,.985f,.925f}, basalt, 1.7f);
      Plinth(ground, "Recessed weathered ritual disc", new[]{0.217f,.25f,.322f,.345f}, new[]{.9f,.925f,.91f,.88f}, slate, 2.4f);
      emberRunes=Group(ground,"Ember floor and tablet inlays",Vector3.zero);
      Transform floorInlays=Group(emberRunes,"Floor circle inlays",Vector3.zero);
      Ring(floorInlays,"Outer engraved circle",.85f,.35f,.018f,ember);
      Ring(floorInlays,"Inner engraved circle",.65f,.35f,.014f,ember);
      // Twelve positions 30 degrees (PI/6) apart, with direction (sin, 0, cos) putting rock 0 on
      // +z. Each glyph sits at radius 0.755, between the 0.65 and 0.85 rings, and is yawed rock*30
      // so its stem runs along its radius. Slabs at radius 0.88 are slate for rocks 0, 3, 6 and 9;
      // rocks 1, 4, 7 and 10 also get a hairline fracture.
      for (int rock = 0; rock < 12; rock++) {
        float angle=rock*Mathf.PI/6f; Vector3 direction=new Vector3(Mathf.Sin(angle),0,Mathf.Cos(angle));
        Glyph(floorInlays,direction*.755f+Vector3.up*.355f,rock*30f,.12f,ember,rock);
        Shape(ground,"Weathered rim slab",PrimitiveType.Cube,
          direction*.88f+Vector3.up*(.16f+.017f*Mathf.Sin(rock*2.7f)),
          new Vector3(.32f,.23f,.13f),rock%3==0?slate:basalt,new Vector3(Mathf.Sin(rock*2f)*3,rock*30,Mathf.Cos(rock*3f)*4));
        if(rock%3==1)Line(ground,"Hairline stone fracture",direction*.88f+Vector3.up*.346f,direction*.94f+Vector3.up*.346f+new Vector3(.025f,0,-.024f),.008f,basalt);
      }
      // The touchstone stack sits at z -0.38. The upright, the bronze tablet at 1.16 and the
      // tablet glyph at 1.21 all share the 8-degree yaw, so they line up.
      Shape(ground,"Touchstone base",PrimitiveType.Cube,new Vector3(0,.4f,-.38f),new Vector3(.64f,.18f,.48f),basalt);
      Shape(ground,"Touchstone",PrimitiveType.Cube,new Vector3(0,.77f,-.38f),new Vector3(.46f,.78f,.35f),basalt,new Vector3(0,8,0));
      Shape(ground,"Chipped bronze tablet",PrimitiveType.Cube,new Vector3(0,1.16f,-.38f),new Vector3(.58f,.09f,.46f),metal,new Vector3(0,8,0));
      Glyph(Group(emberRunes,"Tablet inlays",Vector3.zero),new Vector3(0,1.21f,-.38f),8,.28f,ember,0);
      // Both ember lights are shadowless. ForcePixel keeps the floor light a per-pixel light even
      // when other lights compete for the per-pixel slots.
      floorLight=EmberLight(ground,"Low red ring spill",new Vector3(0,.64f,-.10f),2.05f,.45f);
      floorLight.renderMode=LightRenderMode.ForcePixel;
      tabletLight=EmberLight(ground,"Low red tablet spill",new Vector3(0,1.30f,-.38f),.78f,.12f);
      Debug.Log("[Jormungandr/Wanderer] WANDERER_EMBER_LIGHT: floorRange=2.05 tabletRange=.78 clothSpill=True twoShadowlessRedLights=True");
      // side takes -1 and then 1, mirroring the standing stones, their crowns and the rune-lit
      // fissures across x.
      for (int side = -1; side <= 1; side += 2) {
        Shape(ground,"Split standing stone",PrimitiveType.Cube,new Vector3(side*.73f,.57f,.39f),new Vector3(.22f,.67f,.25f),basalt,new Vector3(0,side*20,side*9));
        Shape(ground,"Broken crown",PrimitiveType.Cube,new Vector3(side*.77f,.93f,.39f),new Vector3(.23f,.13f,.25f),slate,new Vector3(side*12,side*20,side*18));
        Line(ground,"Stone fissure",new Vector3(side*.73f,.48f,.25f),new Vector3(side*.77f,.8f,.25f),.019f,rune);
      }
      // Orbiting fragments: nine embers 40 degrees apart on a 0.74 radius with a vertical wobble
      // of 0.08 * sin(2a). The even ones (0, 2, 4, 6, 8) also get a glyph on a 0.79 radius, turned
      // upright by the 90-degree x rotation and yawed i * 40 degrees.
      runes = Group(ground, "Orbiting fragments", new Vector3(0,.55f,.05f));
      for (int i = 0; i < 9; i++) {
        float a=i*2*Mathf.PI/9; Vector3 at=new Vector3(Mathf.Sin(a)*.74f,.08f*Mathf.Sin(a*2f),Mathf.Cos(a)*.74f);
        Shape(runes,"Veil ember",PrimitiveType.Sphere,at,new Vector3(.024f,.044f,.024f),risingEmber);
        if(i%2==0){Transform mote=Group(runes,"Floating rune",new Vector3(Mathf.Sin(a)*.79f,.10f+.10f*Mathf.Cos(a),Mathf.Cos(a)*.79f)); mote.localRotation=Quaternion.Euler(90,i*40,0); Glyph(mote,Vector3.zero,0,.14f,risingEmber,i);}
      }
      // The fragments start hidden, and the caller receives them through runes.
      runes.gameObject.SetActive(false);
      // BuildMist can return null; UpdateMist and UpdateFaceMist both return early on a missing
      // transform.
      mist = BuildMist(ground);
      glow = Group(ground,"Veil glow",new Vector3(0,1.05f,-.22f)).gameObject.AddComponent<Light>();
      glow.type=LightType.Point; glow.color=new Color(1f,.24f,.075f); glow.range=2.8f; glow.intensity=.16f; glow.shadows=LightShadows.None;
      // Grounded tattered robe and shoulder mantle with real folds, not a cube cluster.
      figure=Group(root.transform,"The Nameless Wanderer",new Vector3(0,.40f,.45f));
      // The figure's origin is (0, 0.40, 0.45) in root space. The mantle rises from 0.02 to 1.69,
      // narrows to 0.235 at 1.05, widens to 0.37 at 1.55 and then closes to 0.115. The shoulder
      // cloak layers over it from 0.52 upward.
      Robe(figure,"Layered floor-length mantle",
        new[]{.02f,.090f,.170f,.260f,.380f,.540f,.720f,.910f,1.05f,1.19f,1.32f,1.45f,1.55f,1.62f,1.69f},
        new[]{.39f,.39f,.38f,.36f,.33f,.30f,.275f,.25f,.235f,.24f,.27f,.32f,.37f,.27f,.115f},
        cloth,.19f,.74f);
      Robe(figure,"Overlapping shoulder cloak",
        new[]{.52f,.61f,.73f,.85f,.98f,1.12f,1.26f,1.38f,1.49f,1.56f,1.64f,1.73f},
        new[]{.36f,.35f,.34f,.31f,.30f,.30f,.33f,.375f,.40f,.36f,.30f,.11f},
        woven,.16f,.84f);
      // The two drapes meet at 89 degrees. Together they span -94 to 264, and their different
      // seeds give each a different fold pattern.
      Drape(figure,"Weather-beaten outer mantle left",.13f,1.57f,.48f,.38f,-94,89,cloth,2.0f);
      Drape(figure,"Weather-beaten outer mantle right",.10f,1.57f,.47f,.38f,89,264,cloth,4.0f);
      // Each stole is its own group, tilted 4 degrees about x and 5 about z with the sign mirrored
      // by side. Its 22 diagonal stitches climb from y -0.70 in 0.05 steps, the last at 0.35,
      // below the stole top at 0.44.
      for (int side=-1; side<=1; side+=2) {
        Transform stole=Group(figure,"Hanging stole",new Vector3(side*.15f,.91f,-.225f)); stole.localRotation=Quaternion.Euler(4,0,side*5);
        Robe(stole,"Folded stole",new[]{-.79f,-.60f,-.15f,.44f},new[]{.072f,.084f,.075f,.07f},seam,.18f,.32f);
        Line(stole,"Stole seam",new Vector3(0,-.72f,-.08f),new Vector3(0,.4f,-.08f),.009f,seam);
        for (int stitch=0;stitch<22;stitch++) { float y=-.7f+stitch*.05f; Line(stole,"Weathered thread stitch",new Vector3(-.018f,y,-.083f),new Vector3(.018f,y+.018f,-.083f),.005f,woven); }
        Shape(figure,"Shoulder clasp",PrimitiveType.Sphere,new Vector3(side*.25f,1.50f,-.22f),new Vector3(.105f,.13f,.06f),metal);
      }
      // A cylinder with y scale 0.037 is 0.074 tall; the x and z scales of 0.51 and 0.39 make the
      // belt oval like the robe.
      Shape(figure,"Leather belt",PrimitiveType.Cylinder,new Vector3(0,1.04f,0),new Vector3(.51f,.037f,.39f),dark);
      Shape(figure,"Belt clasp",PrimitiveType.Cube,new Vector3(0,1.04f,-.205f),new Vector3(.13f,.09f,.035f),metal);
      Shape(figure,"Pendant",PrimitiveType.Sphere,new Vector3(0,1.36f,-.30f),new Vector3(.085f,.11f,.045f),rune);
      // There is no invented shoulder or sword: closed robed arms descend from the mantle.
      Line(figure,"Left sleeve",new Vector3(-.31f,1.48f,0),new Vector3(-.41f,.91f,-.07f),.23f,cloth);
      Shape(figure,"Left cuff",PrimitiveType.Cylinder,new Vector3(-.41f,.91f,-.07f),new Vector3(.24f,.055f,.24f),woven);
      Shape(figure,"Left glove",PrimitiveType.Sphere,new Vector3(-.41f,.80f,-.07f),new Vector3(.10f,.18f,.11f),void0);
      Line(figure,"Right upper sleeve",new Vector3(.31f,1.47f,0),new Vector3(.44f,1.19f,-.07f),.23f,cloth);
      Line(figure,"Right forearm sleeve",new Vector3(.44f,1.19f,-.07f),new Vector3(.54f,1.30f,-.19f),.20f,woven);
      Shape(figure,"Staff grip glove",PrimitiveType.Sphere,new Vector3(.54f,1.30f,-.19f),new Vector3(.14f,.13f,.15f),void0);
      // Child pivot for the hood.
      hood=Group(figure,"Hood pivot",new Vector3(0,1.68f,0));
      // The hood pivot sits at 1.68, the top of the mantle. Cowl, void curtain, eyes and face
      // smoke are all parented to it, so turning the pivot moves them together.
      Cowl(hood,cloth,woven);
      // If Unlit/Color is supported, it serves both the void and the eyes. Otherwise the eyes fall
      // back to the lit shader and Unlit/Texture is tried for the void, and if that also fails the
      // void uses the lit shader made matte. unlitTexture ends true whenever either unlit shader
      // is usable.
      Shader unlitShader=Shader.Find("Unlit/Color"); bool unlit=unlitShader&&unlitShader.isSupported;
      Shader backfaceShader=unlit?unlitShader:shader;
      if(!unlit) unlitShader=Shader.Find("Unlit/Texture");
      bool unlitTexture=unlitShader&&unlitShader.isSupported;
      if(!unlitTexture) unlitShader=shader;
      Material abyss=Make(unlitShader,"Wanderer lightless void",new Color(0,0,0,1));
      if(abyss.HasProperty("_BaseColor")) abyss.SetColor("_BaseColor",Color.black);
      // A 2 by 2 black texture, so shaders that multiply color by texture still produce black.
      // Apply(false, true) skips mipmaps and drops the CPU copy.
      Texture2D abyssTexture=new Texture2D(2,2,TextureFormat.RGBA32,false){name="Opaque black hood interior"};
      abyssTexture.SetPixels(new[]{Color.black,Color.black,Color.black,Color.black}); abyssTexture.Apply(false,true);
      Surface(abyss,abyssTexture,Vector2.one);
      if(abyss.HasProperty("_EmissionColor")) abyss.SetColor("_EmissionColor",Color.black);
      Matte(abyss);
      Shader overlayShader=Shader.Find("Sprites/Default");
      Material abyssOverlay=null;
      // Some clients/drivers ignore Unlit/Color. The overlay samples a generated
      // all-black texture directly, without Standard lighting or sprite tint, so it
      // still contributes 100% black if that driver rejects either custom shader.
      if(!unlitTexture && overlayShader&&overlayShader.isSupported) {
        // The overlay exists only when neither unlit shader is usable but Sprites/Default is;
        // otherwise it stays null and BuildVoidCurtain skips it. Queue 2990 draws it after opaque
        // geometry.
        abyssOverlay=new Material(overlayShader){name="Wanderer unlit shadow overlay",mainTexture=abyssTexture,color=Color.white,renderQueue=2990};
        if(abyssOverlay.HasProperty("_RendererColor")) abyssOverlay.SetColor("_RendererColor",Color.white);
      }
      BuildVoidCurtain(hood,abyss,abyssOverlay);
      // Emission 1.1 applies only on the lit fallback; with Unlit/Color the base color alone
      // shows. The eyes are two flattened spheres at x ±0.065, tilted ±12 degrees about z.
      Material glowingEyes=Make(backfaceShader,"Wanderer suspended amber eyes",new Color(.85f,.49f,.16f,1),0,unlit?0:1.1f);
      if(glowingEyes.HasProperty("_BaseColor"))glowingEyes.SetColor("_BaseColor",new Color(.85f,.49f,.16f,1));
      for(int side=-1;side<=1;side+=2)Shape(hood,"Floating amber eye",PrimitiveType.Sphere,new Vector3(side*.065f,.15f,-.258f),new Vector3(.030f,.011f,.009f),glowingEyes,new Vector3(0,0,side*12));
      // The log reports 0 smoke groups when the smoke builder returns no transform.
      faceMist=JormungandrWandererSmoke.Build(hood); Debug.Log("[Jormungandr/Wanderer] WANDERER_FACE_VOID: unlit=" + unlitTexture + " shader=" + unlitShader.name + " overlay=" + (abyssOverlay?abyssOverlay.shader.name:"none") + " mistProfile=native_particles_v229 smokeGroups=" + (faceMist?faceMist.childCount:0));
      Transform staffArt=Group(figure,"Serpent staff",new Vector3(.54f,0,-.19f));
      // Central engraved rod: rooted tapered core with a separate bark mass.
      Vector3[] rootPath={new Vector3(.060f,0,.030f),new Vector3(.035f,.19f,.04f),new Vector3(.015f,.48f,.02f),
        new Vector3(-.025f,.73f,.035f),new Vector3(.02f,1.01f,-.025f),new Vector3(0,1.30f,0),
        new Vector3(-.033f,1.51f,.015f),new Vector3(-.065f,1.75f,.034f),new Vector3(-.04f,1.91f,.005f),new Vector3(.01f,2.08f,-.025f)};
      // The core radius tapers linearly from 0.035 at the root toward 0.026 at the top, with a
      // ±0.004 sine ripple, and the y radius is 89 percent of x. Example for piece 9: 0.035 -
      // 0.009 + 0.004 * sin(18.9) ≈ 0.0262.
      Vector2[] rootRadii=new Vector2[rootPath.Length];
      for(int piece=0;piece<rootPath.Length;piece++){float rr=.035f-.009f*piece/(rootPath.Length-1)+.004f*Mathf.Sin(piece*2.1f);rootRadii[piece]=new Vector2(rr,rr*.89f);}
      Loft(staffArt,"Continuous ancient rootwood",rootPath,rootRadii,dark,24,.22f,3);
      // Five veins start 72 degrees apart and twist 0.47 radians per path point. Offset by 0.86 of
      // the core radius while being 0.006 thick, they sit partly sunk into the core. Their radii
      // array needs one entry per rootPath point, which is ten.
      for(int vein=0;vein<5;vein++){Vector3[] veinPath=new Vector3[rootPath.Length];for(int piece=0;piece<rootPath.Length;piece++){float a=vein*2f*Mathf.PI/5f+piece*.47f;float delta=rootRadii[piece].x*.86f;
        veinPath[piece]=rootPath[piece]+new Vector3(Mathf.Cos(a)*delta,0,Mathf.Sin(a)*delta);}
        Loft(staffArt,"Twisted bark vein",veinPath,new[]{new Vector2(.006f,.005f),new Vector2(.006f,.005f),new Vector2(.006f,.005f),new Vector2(.006f,.005f),new Vector2(.006f,.005f),new Vector2(.006f,.005f),new Vector2(.006f,.005f),new Vector2(.006f,.005f),new Vector2(.006f,.005f),new Vector2(.006f,.005f)},bark,8,.12f,vein);}
      // Seven bindings from y 1.14 in 0.037 steps, the last at 1.362, around the glove height of
      // 1.30.
      for(int band=0;band<7;band++)Shape(staffArt,"Bronze grip binding",PrimitiveType.Cylinder,new Vector3(0,1.14f+band*.037f,0),new Vector3(.077f,.012f,.077f),metal);
      // Carved carnivore skull: rounded braincase, tapered snout, recessed orbital
      // shadows, true orbital/cheek/mandible arches, an open lower jaw, upturned
      // teeth with visible gaps, recurved canines and cranial sutures.
      Transform skullArt=Group(staffArt,"Carved serpent skull",new Vector3(.010f,2.11f,-.045f));
      // The 1.25 scale applies to every skull part, so all skull coordinates below are 1.25 times
      // larger in staff space. The lacing rings are on staffArt and are not scaled.
      skullArt.localScale=Vector3.one*1.25f;
      // The cranium runs along z from 0.085 at the back to -0.295 at the snout tip and is widest,
      // 0.079 by 0.061, at its third ring. Its 40 sides keep the large bone smooth.
      Loft(skullArt,"Cranium and tapered rostrum",
        new[]{new Vector3(0,.015f,.085f),new Vector3(0,.037f,.045f),new Vector3(0,.038f,-.02f),
          new Vector3(0,.025f,-.075f),new Vector3(0,.006f,-.13f),new Vector3(0,-.006f,-.21f),
          new Vector3(0,-.014f,-.28f),new Vector3(0,-.022f,-.295f)},
        new[]{new Vector2(.038f,.035f),new Vector2(.074f,.065f),new Vector2(.079f,.061f),
          new Vector2(.068f,.045f),new Vector2(.054f,.032f),new Vector2(.047f,.025f),
          new Vector2(.035f,.017f),new Vector2(.020f,.010f)},bone,40,.09f,1f);
      // One pass per side: s is -1 or 1 and mirrors x, so left and right share one set of numbers.
      for(int side=-1;side<=1;side+=2){float s=side;
        // Independent eye sockets and a supraorbital browridge overhang the skull.
        Shape(skullArt,"Recessed orbital shadow",PrimitiveType.Sphere,new Vector3(s*.071f,.035f,-.047f),new Vector3(.020f,.054f,.078f),void0,new Vector3(0,s*12,0));
        BoneCurve(skullArt,"Heavy supraorbital crest",bone,new Vector3(s*.060f,.069f,.009f),new Vector3(s*.082f,.069f,-.048f),
          new Vector3(s*.048f,.032f,-.13f),.021f,.005f);
        BoneCurve(skullArt,"Orbital cheek arch",bone,new Vector3(s*.065f,.014f,.025f),new Vector3(s*.083f,.004f,-.052f),
          new Vector3(s*.049f,-.018f,-.13f),.013f,.005f);
        // A carnivore jaw rotates downward instead of sitting as a closed wedge.
        BoneCurve(skullArt,"Mandible hinge",bone,new Vector3(s*.068f,0,.035f),new Vector3(s*.073f,-.064f,-.015f),
          new Vector3(s*.052f,-.087f,-.075f),.017f,.009f);
        // The ramus starts exactly where the mandible hinge ends, (s*0.052, -0.087, -0.075), so
        // the two lofts join without a gap.
        Loft(skullArt,"Open mandible ramus",new[]{new Vector3(s*.052f,-.087f,-.075f),new Vector3(s*.055f,-.092f,-.13f),
          new Vector3(s*.045f,-.088f,-.205f),new Vector3(s*.026f,-.070f,-.265f),new Vector3(s*.006f,-.067f,-.280f)},
          new[]{new Vector2(.013f,.013f),new Vector2(.012f,.012f),new Vector2(.010f,.009f),new Vector2(.010f,.008f),new Vector2(.006f,.006f)},bone,20,.1f,3);
        Shape(skullArt,"Nasal cavity",PrimitiveType.Sphere,new Vector3(s*.035f,-.006f,-.263f),new Vector3(.015f,.016f,.032f),void0,new Vector3(0,s*10,0));
        BoneCurve(skullArt,"Nasal crest",bone,new Vector3(s*.039f,.022f,-.12f),new Vector3(s*.043f,.012f,-.21f),
          new Vector3(s*.025f,-.008f,-.283f),.01f,.003f);
        // Separated teeth step inward so the bite line is grooved rather than flat.
        for(int tooth=0;tooth<7;tooth++){float z=-.090f-tooth*.026f,offset=s*(.053f-tooth*.0024f);
          // Seven upper teeth step 0.026 back along z, from -0.090 to -0.246, and 0.0024 inward
          // per tooth. lift ranges from 0.010 to 0.028. Only six lower teeth are built, so the
          // last upper tooth has no partner.
          float lift=.019f+.009f*Mathf.Sin(tooth*1.9f+1);
          BoneCurve(skullArt,"Recurved upper tooth",bone,new Vector3(offset,-.018f,z),new Vector3(offset*.98f,-.018f-lift*.65f,z-.004f),
            new Vector3(offset*.9f,-.018f-lift,z+.007f),.008f,.001f);
          if(tooth<6)BoneCurve(skullArt,"Lower tooth",bone,new Vector3(offset*.94f,-.084f,z),
            new Vector3(offset*.9f,-.071f,z-.003f),new Vector3(offset*.87f,-.060f,z+.006f),.005f,.001f);
        }
        // The fang drops to y -0.102, below the lower teeth at -0.084, with a 0.016 base radius,
        // double that of the upper teeth.
        BoneCurve(skullArt,"Long curved venom fang",bone,new Vector3(s*.041f,-.017f,-.23f),new Vector3(s*.048f,-.060f,-.248f),
          new Vector3(s*.033f,-.102f,-.218f),.016f,.0015f);
        BoneCurve(skullArt,"Cranial suture",boneSeam,new Vector3(s*.015f,.095f,.018f),new Vector3(s*.027f,.088f,-.038f),
          new Vector3(s*.008f,.058f,-.107f),.0035f,.001f);
      }
      // Small blackened lacing rings on the carved head echo the staff grip bindings.
      for(int lacing=0;lacing<3;lacing++)Shape(staffArt,"Weathered skull fastening",PrimitiveType.Cylinder,new Vector3(0,2.012f+lacing*.022f,-.018f),new Vector3(.080f-lacing*.006f,.010f,.080f-lacing*.006f),metal,new Vector3(0,0,9));
      // After Build only the shrine ground is visible; the figure is returned inactive.
      figure.gameObject.SetActive(false);
      // The source is fully 3D and neither plays on awake nor loops. Its distance range is set
      // after the TrackLegacy call, and its clip is synthesized by SummonSound.
      audio=ground.gameObject.AddComponent<AudioSource>(); audio.playOnAwake=false; audio.loop=false; audio.spatialBlend=1;
      JormungandrAudio.TrackLegacy(audio,.25f,false,false); audio.minDistance=1.5f; audio.maxDistance=12; audio.clip=SummonSound();
    }

    /// <summary>
    /// Builds a dish-shaped black surface inside the hood from 8 rings of 80. The factor depth
    /// falls from 1 at row 0 to 1/8 at row 7, shrinking each ring toward the axis and moving it
    /// from z -0.160 to about -0.037. The innermost ring is closed by a fan to a center at z
    /// -0.035. Every vertex is duplicated with reversed winding, so the curtain is opaque from both
    /// sides.
    /// </summary>
    static void BuildVoidCurtain(Transform hood, Material abyss, Material overlay) {
      // 640 ring vertices plus one center give length 641, so the back copy starts at index 641.
      // Indices: 7 * 80 * 12 = 6720 for both sides, plus 80 * 6 = 480 for the two center fans.
      const int sides=80,rows=8; int length=sides*rows+1,duplicate=length; Vector3[] vertices=new Vector3[duplicate*2]; Vector2[] uv=new Vector2[vertices.Length];
      int[] indices=new int[(rows-1)*sides*12+sides*6]; int index=0;
      for(int row=0;row<rows;row++)for(int column=0;column<sides;column++){
        float angle=column*2f*Mathf.PI/sides,x=Mathf.Cos(angle),front=Mathf.Sin(angle),depth=1f-row/(float)rows;
        // The ripple scales with depth squared: full at the rim, 1/64 at the innermost ring.
        float wave=1f+(.065f*Mathf.Sin(angle*11+1.14f)+.025f*Mathf.Cos(angle*19-1.5f))*depth*depth;
        int vertex=row*sides+column;vertices[vertex]=new Vector3(x*.251f*wave*depth,.090f+(front*.312f+.095f*Mathf.Max(0,front)+.008f*Mathf.Cos(angle*13-1.2f)*depth)*depth,
          -.160f+.125f*(1-depth*depth)-.052f*Mathf.Max(0,front)*depth);
        // UVs project each ring flat onto the texture, with the rim touching the texture edges and
        // the center at (0.5, 0.5).
        uv[vertex]=new Vector2(.5f+x*depth*.5f,.5f+front*depth*.5f);vertices[vertex+duplicate]=vertices[vertex];uv[vertex+duplicate]=uv[vertex];
      }
      for(int row=0;row<rows-1;row++)for(int column=0;column<sides;column++){int a=row*sides+column,b=row*sides+(column+1)%sides,c=a+sides,d=b+sides;
        indices[index++]=a;indices[index++]=c;indices[index++]=b;indices[index++]=b;indices[index++]=c;indices[index++]=d;
        indices[index++]=a+duplicate;indices[index++]=b+duplicate;indices[index++]=c+duplicate;indices[index++]=b+duplicate;indices[index++]=d+duplicate;indices[index++]=c+duplicate;}
      int center=length-1;vertices[center]=vertices[center+duplicate]=new Vector3(0,.090f,-.035f);uv[center]=uv[center+duplicate]=new Vector2(.5f,.5f);
      for(int column=0;column<sides;column++){int previous=(rows-1)*sides+column,next=(rows-1)*sides+(column+1)%sides;
        indices[index++]=previous;indices[index++]=center;indices[index++]=next;indices[index++]=previous+duplicate;indices[index++]=next+duplicate;indices[index++]=center+duplicate;}
      MeshPart(hood,"Lightless recessed hood curtain",vertices,indices,uv,abyss);
      // The overlay reuses the curtain's indices and UVs on a copy of its vertices moved 0.003
      // toward negative z, the same side as the hood's row 0 rim.
      if(overlay){Vector3[] frontVertices=(Vector3[])vertices.Clone();
        for(int vertex=0;vertex<frontVertices.Length;vertex++)frontVertices[vertex].z-=.003f;
        MeshPart(hood,"Unlit black shadow overlay",frontVertices,indices,uv,overlay);
        // MeshPart returns nothing, so the overlay child is looked up again by its name. It gets
        // opaque white vertex colors, and it neither casts nor receives shadows.
        Transform shadow=hood.Find("Unlit black shadow overlay");Mesh shadowMesh=shadow.GetComponent<MeshFilter>().sharedMesh;
        Color32[] black=new Color32[frontVertices.Length];for(int item=0;item<black.Length;item++)black[item]=new Color32(255,255,255,255);shadowMesh.colors32=black;
        Renderer shadowRenderer=shadow.GetComponent<Renderer>();shadowRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;shadowRenderer.receiveShadows=false;}
    }

    /// <summary>
    /// Replaces the look of an item's attach child. It reuses the shader of the first original
    /// renderer with a material, builds a heart from seven primitives, then forces off only the
    /// original MeshRenderers. The originals are collected before the heart exists, so the new
    /// parts stay visible. Without an attach child or a usable shader it returns with nothing
    /// changed.
    /// </summary>
    internal static void BuildHeartArt(ItemDrop item) {
      Transform attach=item.transform.Find("attach");if(!attach)return;
      Renderer[] originals=attach.GetComponentsInChildren<Renderer>(true);Shader shader=null;
      foreach(Renderer r in originals)if(r.sharedMaterial&&r.sharedMaterial.shader){shader=r.sharedMaterial.shader;break;}
      if(!shader)return;
      Material muscle=Make(shader,"Serpent heart crimson",new Color(.31f,.035f,.055f),0,.05f);
      Material vessel=Make(shader,"Serpent heart dark vessels",new Color(.10f,.014f,.035f),0,0);
      Material vein=Make(shader,"Serpent heart living veins",new Color(.74f,.17f,.09f),0,.15f);
      Transform heart=Group(attach,"Serpent heart",Vector3.zero);
      // The three muscle spheres overlap and are turned -24, 15 and 25 degrees about z, so
      // together they form one irregular mass.
      Shape(heart,"Main ventricle",PrimitiveType.Sphere,new Vector3(.012f,-.044f,0),new Vector3(.30f,.39f,.24f),muscle,new Vector3(0,0,-24));
      Shape(heart,"Upper chamber",PrimitiveType.Sphere,new Vector3(-.085f,.078f,.025f),new Vector3(.23f,.25f,.22f),muscle,new Vector3(0,0,15));
      Shape(heart,"Lower tip",PrimitiveType.Sphere,new Vector3(.07f,-.16f,0),new Vector3(.13f,.20f,.13f),muscle,new Vector3(0,0,25));
      Shape(heart,"Aorta",PrimitiveType.Capsule,new Vector3(.045f,.177f,0),new Vector3(.083f,.120f,.09f),vessel,new Vector3(12,0,-16));
      Shape(heart,"Second vessel",PrimitiveType.Capsule,new Vector3(-.07f,.17f,-.015f),new Vector3(.070f,.105f,.07f),vessel,new Vector3(-15,0,26));
      Shape(heart,"Glowing vein A",PrimitiveType.Capsule,new Vector3(-.035f,0,-.104f),new Vector3(.025f,.12f,.018f),vein,new Vector3(0,0,20));
      Shape(heart,"Glowing vein B",PrimitiveType.Capsule,new Vector3(.045f,-.085f,-.092f),new Vector3(.017f,.075f,.018f),vein,new Vector3(0,0,39));
      foreach(Renderer r in originals)if(r&&r is MeshRenderer)r.forceRenderingOff=true;
    }
    /// <summary>
    /// chapter turns the two glyphs by chapter*30 and chapter*-25 degrees and selects variants
    /// chapter and 2 + chapter. Unlike the heart and the relic, every original renderer is hidden,
    /// skinned ones included.
    /// </summary>
    internal static void BuildChronicleArt(ItemDrop item, int chapter = 0) {
      Transform attach=item.transform.Find("attach");if(!attach)return;
      Renderer[] originals=attach.GetComponentsInChildren<Renderer>(true);Shader shader=null;
      foreach(Renderer r in originals)if(r.sharedMaterial&&r.sharedMaterial.shader){shader=r.sharedMaterial.shader;break;}
      if(!shader)return;
      // A hand-made stone tablet: dark basalt body, broken top corner and raised
      // engraved inlays. It remains a one-off book-less sacred object.
      Material stone=Make(shader,"Chronicle weathered basalt",new Color(.18f,.16f,.14f),0,0);
      Material runeInlay=Make(shader,"Chronicle ancient inlay",new Color(.52f,.33f,.14f),0,.20f);
      Transform tablet=Group(attach,"Chronicle fragment stone",Vector3.zero);
      Shape(tablet,"Broken engraved tablet",PrimitiveType.Cube,Vector3.zero,new Vector3(.31f,.400f,.065f),stone,new Vector3(0,0,-8));
      Shape(tablet,"Broken corner",PrimitiveType.Cube,new Vector3(.09f,.15f,0),new Vector3(.120f,.140f,.063f),stone,new Vector3(0,0,36));
      // The tablet is 0.065 thick, so the inscription plane at z -0.036 sits 0.0035 in front of
      // its face. The -90-degree x turn stands the flat glyphs up on that face.
      Transform inscription=Group(tablet,"Weathered inscription",new Vector3(0,0,-.036f));
      inscription.localRotation=Quaternion.Euler(-90,0,0); Glyph(inscription,new Vector3(0,0,.08f),chapter*30f,.120f,runeInlay,chapter); Glyph(inscription,new Vector3(0,0,-.07f),chapter*-25f,.120f,runeInlay,2+chapter);
      // chapter > 0 adds chapter + 1 marks 0.038 apart; chapter 2 gives three, at x -0.105, -0.067
      // and -0.029.
      if(chapter>0)for(int mark=0;mark<=chapter;mark++)Shape(tablet,"Chapter mark",PrimitiveType.Cube,new Vector3(-.105f+mark*.038f,-.135f,-.038f),new Vector3(.014f,.025f,.012f),runeInlay);
      foreach(Renderer renderer in originals)if(renderer) renderer.forceRenderingOff=true;
    }
    /// <summary>
    /// Falls through to the abstract mesh only when JormungandrRelicArt.TryBuild returns false. The
    /// remaining steps match the heart: find attach, borrow the first usable shader, build, then
    /// hide the original MeshRenderers.
    /// </summary>
    internal static void BuildFunctionalRelicArt(ItemDrop item, int index) {
      // Prefer the dedicated relic art; otherwise build an abstract relic mesh.
      if(JormungandrRelicArt.TryBuild(item))return;
      Transform attach=item.transform.Find("attach");if(!attach)return;
      Renderer[] originals=attach.GetComponentsInChildren<Renderer>(true);Shader shader=null;
      foreach(Renderer r in originals)if(r.sharedMaterial&&r.sharedMaterial.shader){shader=r.sharedMaterial.shader;break;}
      if(!shader)return;
      // The hue steps 0.137 per index and wraps at 1: index 0 gives 0.49 and index 1 gives 0.627.
      // Saturation and value stay fixed.
      Color accent=UnityEngine.Color.HSVToRGB((index*.137f+.49f)%1,.65f,.85f);
      Material metal=Make(shader,"Relic dark metal",new Color(.25f,.19f,.12f),.65f);
      Material core=Make(shader,"Relic luminous core",accent,.25f,.35f);
      Transform relic=Group(attach,"Relic "+index,Vector3.zero);
      // index parity picks sphere or cube, and index % 3 picks tall, near-square or wide
      // proportions, so nearby indices differ in shape.
      Shape(relic,"Ancient core",index%2==0?PrimitiveType.Sphere:PrimitiveType.Cube,Vector3.zero,
        index%3==0?new Vector3(.14f,.29f,.12f):index%3==1?new Vector3(.20f,.22f,.13f):new Vector3(.26f,.13f,.13f),core,new Vector3(0,0,45));
      // 3 + index % 5 gives 3 to 7 bands for a non-negative index. For index 2, five bands sit 72
      // degrees apart on a 0.145 circle in the x-y plane, each turned 90 - angle degrees about z.
      int bands=3+index%5;
      for(int i=0;i<bands;i++){float angle=i*360f/bands;float radians=angle*Mathf.Deg2Rad;Shape(relic,"Binding",PrimitiveType.Cube,new Vector3(Mathf.Sin(radians)*.145f,Mathf.Cos(radians)*.145f,0),new Vector3(.037f,.13f,.060f),metal,new Vector3(0,0,-angle+90));}
      foreach(Renderer renderer in originals)if(renderer&&renderer is MeshRenderer) renderer.forceRenderingOff=true;
    }
    /// <summary>
    /// Material items are handled entirely by JormungandrWandererMaterialArt.Build.
    /// </summary>
    internal static void BuildMaterialArt(ItemDrop item, bool ore) {
      JormungandrWandererMaterialArt.Build(item, ore);
    }
    /// <summary>
    /// Point light in deep red with no shadows, on its own child node at position.
    /// </summary>
    static Light EmberLight(Transform parent, string name, Vector3 position, float range, float intensity) {
      Light light=Group(parent,name,position).gameObject.AddComponent<Light>();
      light.type=LightType.Point;light.color=new Color(1,.075f,.022f);light.range=range;light.intensity=intensity;light.shadows=LightShadows.None;
      return light;
    }
    /// <summary>
    /// Drives ember color and emission through a shared property block, so no material is copied or
    /// changed. ritual raises brightness, and an attentionLevel above 0 switches the hue toward
    /// amber-gold. phase offsets the timing, so separate calls need not pulse in step. An empty or
    /// null array does nothing.
    /// </summary>
    internal static void UpdateEmbers(Renderer[] renderers, float time, float ritual, float phase, int attentionLevel=0) {
      if(renderers==null||renderers.Length==0)return;
      if(emberBlock==null)emberBlock=new MaterialPropertyBlock();
      // slow cycles about every 4.65 seconds (2π / 1.35) and flicker about every 1.53 seconds (2π
      // / 4.1).
      float slow=.5f+.5f*Mathf.Sin(time*1.35f+phase);
      float flicker=.5f+.5f*Mathf.Sin(time*4.1f+phase*2);
      // With ritual 0, intensity moves between 0.12 and 0.315; with ritual 1, between 0.80 and
      // 0.995. The clamp keeps it within 0..1 for larger ritual values.
      float intensity=Mathf.Clamp01(.12f+.16f*slow+.035f*flicker+.68f*ritual);
      Color emberColor=Color.Lerp(new Color(.68f,.075f,.015f,1f),new Color(1f,.24f,.045f,1f),intensity);
      if(attentionLevel>0)
      {
        // attentionLevel 3 and above pulses faster, at 1.9 instead of 1.35.
        float awake=.5f+.5f*Mathf.Sin(time*(attentionLevel>=3 ? 1.9f : 1.35f)+phase);
        // This replaces the red color entirely. The blend weight is 0.38 + 0.42 * awake + 0.05 *
        // attentionLevel, and Color.Lerp clamps it, so from level 4 the brightest pulses reach the
        // pale end.
        emberColor=Color.Lerp(new Color(.82f,.47f,.075f,1f),new Color(1f,.88f,.39f,1f),.38f+.42f*awake+.05f*attentionLevel);
      }
      emberBlock.Clear();
      // Both color names are set, so shaders reading either _Color or _BaseColor pick up the ember
      // color.
      emberBlock.SetColor("_Color",emberColor);
      emberBlock.SetColor("_BaseColor",emberColor);
      // The emission multiplier is 1.15 with no ritual and no attention. With ritual 1 and
      // attention 2 it is 1.15 + 0.65 + 0.30 + 0.30 = 2.40.
      emberBlock.SetColor("_EmissionColor",emberColor*(1.15f+.65f*ritual+(attentionLevel>0?.30f+.15f*attentionLevel:0f)));
      foreach(Renderer renderer in renderers) if(renderer) renderer.SetPropertyBlock(emberBlock);
    }

    // Shows the face smoke only while the main camera is near the hood, with a
    // wider range to stay visible once active.
    internal static void UpdateFaceMist(Transform mist, Transform hood) {
      if(!mist||!hood)return;
      // Hysteresis: the mist appears within 17 units and, once visible, stays until 19. A camera
      // at 18 units keeps whatever state the mist already has, and without a main camera the mist
      // is hidden.
      Camera preview=Camera.main;float range=mist.gameObject.activeSelf?19:17;
      // Comparing squared distances avoids a square root.
      bool visible=preview&&(preview.transform.position-hood.position).sqrMagnitude<range*range;
      if(mist.gameObject.activeSelf!=visible)mist.gameObject.SetActive(visible);
    }

    // A few tiny camera-facing soft quads, activated only during the summon.
    static Transform BuildMist(Transform shrine) {
      // Without Sprites/Default it returns null and no veil is built.
      Shader shader=Shader.Find("Sprites/Default"); if(!shader||!shader.isSupported)return null;
      Texture2D texture=new Texture2D(64,64,TextureFormat.RGBA32,true){name="Wanderer soft veil",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
      Color32[] pixels=new Color32[64*64];
      for(int y=0;y<64;y++)for(int x=0;x<64;x++){
        // nx and ny run from -1 to 1 across the texture, and radius is their squared distance from
        // the center.
        float nx=(x-31.5f)/31.5f, ny=(y-31.5f)/31.5f, radius=nx*nx+ny*ny;
        // Three low frequencies are volumetric anisotropic softness, not visible
        // drawn strokes; the empty rim is exactly transparent.
        float coverage=.72f+.13f*Mathf.Sin(nx*9f+ny*5f)+.10f*Mathf.Cos(ny*13f-nx*4f)+.05f*Mathf.Sin(nx*23f-ny*17f);
        // Alpha falls off as (1 - radius)^1.8 and is zero wherever radius is 1 or more, so the
        // corners are fully transparent. Example at radius 0.5 with coverage 0.72: 0.287 * 0.72 *
        // 225 ≈ 46. coverage stays between 0.44 and 1.0, so the center alpha peaks at 225.
        byte alpha=(byte)Mathf.Clamp(Mathf.Pow(Mathf.Clamp01(1-radius),1.8f)*coverage*225f,0,255);
        // A true dark-smoke mixture: extremely transparent black-violet wisps.
        pixels[y*64+x]=new Color32(12,11,17,alpha);}
      texture.SetPixels32(pixels);texture.Apply(true,true);
      Material veilMaterial=new Material(shader){name="Wanderer veil transparency",mainTexture=texture};
      Transform root=Group(shrine,"Summoning veil",new Vector3(0,.35f,.36f));
      // 22 quads start at the group origin with unit scale. UpdateMist positions and sizes them
      // every frame, and the group starts inactive.
      for(int index=0;index<22;index++) {
        // The veil quads neither cast nor receive shadows.
        Renderer particle=Shape(root,"Soft rising mist",PrimitiveType.Quad,Vector3.zero,Vector3.one,veilMaterial).GetComponent<Renderer>();
        particle.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; particle.receiveShadows=false;}
      root.gameObject.SetActive(false);return root;
    }
    /// <summary>
    /// elapsed is a progress value: the veil is active only between 0.04 and 0.995. The envelope
    /// sin(π * elapsed) peaks at 0.5, and each quad loops 1.3 times per unit of elapsed on its own
    /// offset.
    /// </summary>
    internal static void UpdateMist(Transform mist, float elapsed) {
      if(!mist)return;
      bool active=elapsed>.04f&&elapsed<.995f;
      if(mist.gameObject.activeSelf!=active)mist.gameObject.SetActive(active);
      if(!active)return;
      Camera preview=Camera.main;if(!preview)return;
      float envelope=Mathf.Sin(elapsed*Mathf.PI);
      for(int index=0;index<mist.childCount;index++) {
        Transform particle=mist.GetChild(index);
        // index * 0.173 staggers the life cycles, and the 2.39996-radian step spreads the quads
        // around the circle without lining them up.
        float life=Mathf.Repeat(elapsed*1.3f+index*.173f,1f),angle=index*2.39996f+elapsed*1.8f;
        // Each quad spirals outward from radius 0.14 to 0.62 while rising from 0.06 to 1.34.
        // Example: index 0 at elapsed 0.5 has life 0.65, radius 0.452 and height 0.892.
        float radius=.14f+.48f*life;particle.localPosition=new Vector3(Mathf.Cos(angle)*radius,.06f+life*1.28f,Mathf.Sin(angle)*radius);
        // sin(life * π) shrinks every quad to zero at both ends of its life, and the 0.05 floor
        // keeps the envelope from collapsing near the active edges. For the same example the size
        // is 1.3325 * 1 * 0.891 ≈ 1.19.
        float size=(.65f+life*1.05f)*Mathf.Max(.05f,envelope)*Mathf.Sin(life*Mathf.PI);particle.localScale=new Vector3(size,size*.85f,1);
        // Copying the camera rotation makes every quad face the camera.
        particle.rotation=preview.transform.rotation;
      }
    }
    static AudioClip SummonSound() {
      // Ten seconds of synthesized veil ambience: pulsing filtered noise over a
      // low wavering tone and a faint high hum, swelling and fading out.
      float[] data=new float[22050*10]; System.Random random=new System.Random(216); float white=0,dark=0;
      for(int i=0;i<data.Length;i++){float t=i/22050f,a=Mathf.Sin(Mathf.PI*t/10f);
        // white is a one-pole low-pass of random noise and dark a much slower low-pass of white,
        // so white - dark keeps a middle band of the noise.
        white=.94f*white+.06f*((float)random.NextDouble()*2-1);dark=.994f*dark+.006f*white;
        // strain is zero for the negative half of each sin(2.4t) cycle and cubed on the positive
        // half, so the noise comes in pulses about 2.6 seconds apart.
        float strain=Mathf.Pow(Mathf.Max(0,Mathf.Sin(t*2.4f)),3);
        // The envelope sin(π t / 10) is zero at the first and last sample. Under it sit a 43 Hz
        // tone wavering by phase modulation and a faint 71 Hz hum.
        data[i]=a*(.19f*(white-dark)*strain+.075f*Mathf.Sin(2*Mathf.PI*(43*t+.4f*Mathf.Sin(t)))+.032f*Mathf.Sin(2*Mathf.PI*71*t));}
      // With stream false, the clip keeps all its samples in memory, filled by SetData from offset
      // 0.
      AudioClip clip=AudioClip.Create("Wanderer veil – original synthesized ambience",data.Length,1,22050,false);
      clip.SetData(data,0);return clip;
    }
  }
}
