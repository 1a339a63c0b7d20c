/*
 * Draws a foaming water front as a 65-column, 4-row mesh strip plus three line renderers that
 * trace its crest, spray and glowing vein. The constructor builds the fixed triangle layout and
 * leaves everything hidden. Each Draw call rebuilds vertices, colours and line points, either
 * along a bowed straight front or around center as a ring or arc. The object is shown only after
 * every value checks finite. Dispose destroys the objects and material it created.
 */
namespace JormungandrWorldSerpent {
  using UnityEngine;

  internal sealed class JormWaterFront : System.IDisposable {
    const int Columns = 65;
    const int Rows = 4;
    readonly GameObject root;
    readonly Mesh mesh;
    readonly Material material;
    readonly Vector3[] vertices = new Vector3[Columns * Rows];
    readonly Color[] colors = new Color[Columns * Rows];
    readonly LineRenderer crest, spray, vein;
    readonly Vector3[] crestPoints = new Vector3[Columns];
    readonly Vector3[] sprayPoints = new Vector3[Columns];
    readonly Vector3[] veinPoints = new Vector3[Columns];

    internal JormWaterFront(Transform parent, string name) {
      root = new GameObject(name);
      if (parent != null) root.transform.SetParent(parent, false);
      Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Unlit/Color");
      // Without a usable shader, mesh stays null, so Ready is false and Draw only hides.
      if (shader == null) { root.SetActive(false); return; }
      material = new Material(shader);
      material.color = Color.white;
      material.renderQueue = 3010;
      // Culling is turned off where supported, so both sides of the strip render.
      if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
      var renderer = root.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = material;
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      mesh = new Mesh { name = name };
      mesh.MarkDynamic();
      root.AddComponent<MeshFilter>().sharedMesh = mesh;
      var triangles = new int[(Columns - 1) * (Rows - 1) * 6];
      int cursor = 0;
      for (int column = 0; column < Columns - 1; column++) {
        for (int row = 0; row < Rows - 1; row++) {
          // Vertices are stored column by column, four per column. Each cell between adjacent
          // columns gets two triangles, giving 64 × 3 × 6 = 1152 indices in all.
          int lower = column * Rows + row, upper = lower + Rows;
          triangles[cursor++] = lower; triangles[cursor++] = upper; triangles[cursor++] = lower + 1;
          triangles[cursor++] = lower + 1; triangles[cursor++] = upper; triangles[cursor++] = upper + 1;
        }
      }
      // Vertices are assigned before triangles so that every index refers to an existing vertex;
      // they stay all zero until the first Draw.
      mesh.vertices = vertices; mesh.triangles = triangles;
      crest = Line("Schaumkrone", 1.1f); spray = Line("Gischtfahnen", 0.65f); vein = Line("Glutadern", 0.35f);
      root.SetActive(false);
    }

    LineRenderer Line(string name, float width) {
      var item = new GameObject(name); item.transform.SetParent(root.transform, false);
      var line = item.AddComponent<LineRenderer>(); line.sharedMaterial = material; line.useWorldSpace = true;
      line.positionCount = Columns; line.widthMultiplier = width; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
      return line;
    }

    internal bool Ready => mesh != null;
    internal void Hide() { if (root != null && root.activeSelf) root.SetActive(false); }
    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
    internal void Draw(Vector3 center, Vector3 direction, float width, float height, float fade, double clock, bool circular = false, float arcDegrees = 360f, bool hatred = false, bool normalCombat = false) {
      // Non-finite input, negative sizes or a near-zero fade hide the front instead of drawing it.
      if (mesh == null || !Finite(center) || !Finite(direction) || !Finite(width) || !Finite(height) || !Finite(fade) || !Finite((float)clock) || width < 0f || height < 0f || fade < .005f) { Hide(); return; }
      direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized; if (direction.sqrMagnitude < .1f) direction = Vector3.forward;
      Vector3 side = Vector3.Cross(Vector3.up, direction);
      float t = (float)clock;
      for (int column = 0; column < Columns; column++) {
        // profile is the height taper. It is 1 everywhere on a full ring. Otherwise it is 0 at
        // both ends and rises as sin to the 0.45 power, about 0.86 at a quarter and 1 at the
        // middle.
        float p = column / (float)(Columns - 1), profile = circular && arcDegrees >= 359.9f ? 1f : (column == 0 || column == Columns - 1 ? 0f : Mathf.Pow(Mathf.Clamp01(Mathf.Sin(p * Mathf.PI)), .45f));
        // A full ring uses fixed world angles and ignores direction, and its first and last
        // columns meet. An arc rotates direction by up to half of arcDegrees either way, and a
        // straight front keeps direction unchanged.
        Vector3 sector = circular ? arcDegrees >= 359.9f ? new Vector3(Mathf.Cos(p * Mathf.PI * 2f), 0f, Mathf.Sin(p * Mathf.PI * 2f)) : Quaternion.AngleAxis((p - .5f) * arcDegrees, Vector3.up) * direction : direction;
        // On a ring, width is the radius. A straight front spans width on either side of center
        // and bows forward, 4 units at the middle and none at the ends.
        Vector3 spine = circular ? center + sector * width : center + side * ((p - .5f) * width * 2f) + direction * (Mathf.Cos((p - .5f) * Mathf.PI) * 4f);
        float ripple = Mathf.Sin(p * 42f - t * 3f) * .18f + Mathf.Sin(p * 91f + t * 2f) * .09f, local = height * (.85f + ripple) * profile;
        // Rows run from back to front: a sunken edge, a low shoulder, the crest and a forward lip.
        // These indices assume Rows is 4.
        vertices[column * 4] = spine - sector * 2f + Vector3.down * .8f;
        vertices[column * 4 + 1] = spine - sector * 1.1f + Vector3.up * (local * .42f);
        vertices[column * 4 + 2] = spine + sector * (height * .3f) + Vector3.up * local;
        vertices[column * 4 + 3] = spine + sector * (height * .65f) + Vector3.up * (local * .66f);
        colors[column * 4] = new Color(.025f, .06f, .065f, .02f * fade); colors[column * 4 + 1] = new Color(.07f, .17f, .16f, .72f * fade * profile); colors[column * 4 + 2] = hatred ? new Color(.4f, .11f, .15f, .75f * fade * profile) : new Color(.28f, .47f, .43f, .75f * fade * profile); colors[column * 4 + 3] = new Color(.56f, .69f, .63f, .12f * fade * profile);
        crestPoints[column] = vertices[column * 4 + 2] + Vector3.up * .12f;
        sprayPoints[column] = vertices[column * 4 + 3] + Vector3.up * (column % 3 == 0 ? height * .45f * profile : 0f);
        veinPoints[column] = vertices[column * 4 + 1] + Vector3.up * Mathf.Sin(p * 32f + t * 4f) * height * .12f;
      }
      // The object is activated only once every vertex and line point proves finite.
      for (int i = 0; i < vertices.Length; i++) if (!Finite(vertices[i])) { Hide(); return; }
      for (int column = 0; column < Columns; column++) if (!Finite(crestPoints[column]) || !Finite(sprayPoints[column]) || !Finite(veinPoints[column])) { Hide(); return; }
      mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds(); if (!root.activeSelf) root.SetActive(true);
      crest.startColor = crest.endColor = new Color(.88f, .98f, .87f, .88f * fade); spray.startColor = spray.endColor = new Color(.7f, .83f, .78f, .48f * fade); vein.startColor = vein.endColor = hatred ? new Color(.88f, .028f, .12f, .8f * fade) : normalCombat ? new Color(.25f, .76f, .69f, .8f * fade) : new Color(1f, .29f, .08f, .8f * fade);
      crest.SetPositions(crestPoints); spray.SetPositions(sprayPoints); vein.SetPositions(veinPoints);
    }

    public void Dispose() { if (root != null) Object.Destroy(root); if (mesh != null) Object.Destroy(mesh); if (material != null) Object.Destroy(material); }
  }
}
