/*
 * Builds a fixed table of detail parts, each an axis-aligned box mesh of 8 corners and 12
 * triangles attached to a bone index. The static Parts initializer calls Spike once per row, and
 * each call passes the shared BoxTriangles index list. The position of each box comes from its
 * height and its offset along the spine.
 */
namespace JormungandrWorldSerpent
{
internal static partial class JormungandrSurfaceDetails
{
    // The table's geometry comes from the boss art, which is missing. Blank placeholder rows stand for the dorsal spikes
    // only: one 0.1 m box per spike island of the placeholder bundle's BODY_Dorsal_Spikes_NN renderers, on the bone the
    // island binds to, at its height and its offset along the spine; the other detail parts are left out.
    static readonly int[] BoxTriangles = { 0, 6, 2, 0, 4, 6, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 7, 3, 2, 6, 7, 0, 3, 1, 0, 2, 3, 4, 5, 7, 4, 7, 6 };

    /// <summary>
    /// The 51 rows are not in bone order, for example rows 07_0 and 07_1 use bones 46 and 43.
    /// Offsets along the spine are only -3, 0 or 3. Static fields initialise in textual order, so
    /// BoxTriangles must stay above this array, or Spike would receive a null index list.
    /// </summary>
    internal static readonly Part[] Parts =
    {
        Spike("BODY_Dorsal_Spikes_01_0", 8, 11.02f, 0f),
        Spike("BODY_Dorsal_Spikes_01_1", 8, 11.71f, 3f),
        Spike("BODY_Dorsal_Spikes_01_2", 8, 11f, -3f),
        Spike("BODY_Dorsal_Spikes_01_3", 10, 11.63f, 0f),
        Spike("BODY_Dorsal_Spikes_02_0", 13, 12f, 0f),
        Spike("BODY_Dorsal_Spikes_02_1", 13, 12.08f, 3f),
        Spike("BODY_Dorsal_Spikes_02_2", 13, 12.23f, -3f),
        Spike("BODY_Dorsal_Spikes_02_3", 16, 12.43f, 0f),
        Spike("BODY_Dorsal_Spikes_03_0", 19, 12.89f, 0f),
        Spike("BODY_Dorsal_Spikes_03_1", 19, 13.3f, 3f),
        Spike("BODY_Dorsal_Spikes_03_2", 19, 13.22f, -3f),
        Spike("BODY_Dorsal_Spikes_03_3", 21, 13.24f, 0f),
        Spike("BODY_Dorsal_Spikes_04_0", 24, 13.62f, 0f),
        Spike("BODY_Dorsal_Spikes_04_1", 24, 13.94f, 3f),
        Spike("BODY_Dorsal_Spikes_04_2", 24, 14.19f, -3f),
        Spike("BODY_Dorsal_Spikes_04_3", 26, 14.25f, 0f),
        Spike("BODY_Dorsal_Spikes_04_4", 29, 14.98f, 0f),
        Spike("BODY_Dorsal_Spikes_04_5", 30, 14.33f, 0f),
        Spike("BODY_Dorsal_Spikes_04_6", 29, 14.16f, -3f),
        Spike("BODY_Dorsal_Spikes_05_0", 32, 14.91f, 0f),
        Spike("BODY_Dorsal_Spikes_06_0", 35, 15.45f, 0f),
        Spike("BODY_Dorsal_Spikes_06_1", 36, 14.69f, 0f),
        Spike("BODY_Dorsal_Spikes_06_2", 36, 14.93f, 3f),
        Spike("BODY_Dorsal_Spikes_06_3", 38, 14.86f, 0f),
        Spike("BODY_Dorsal_Spikes_06_4", 41, 14.88f, 0f),
        Spike("BODY_Dorsal_Spikes_06_5", 41, 15.12f, 3f),
        Spike("BODY_Dorsal_Spikes_06_6", 41, 15.64f, -3f),
        Spike("BODY_Dorsal_Spikes_07_0", 46, 14.87f, 0f),
        Spike("BODY_Dorsal_Spikes_07_1", 43, 15.23f, 0f),
        Spike("BODY_Dorsal_Spikes_07_2", 47, 14.39f, 0f),
        Spike("BODY_Dorsal_Spikes_07_3", 46, 14.96f, -3f),
        Spike("BODY_Dorsal_Spikes_08_0", 49, 14.74f, 0f),
        Spike("BODY_Dorsal_Spikes_08_1", 52, 14.25f, 0f),
        Spike("BODY_Dorsal_Spikes_08_2", 53, 13.58f, 0f),
        Spike("BODY_Dorsal_Spikes_08_3", 53, 13.49f, 3f),
        Spike("BODY_Dorsal_Spikes_09_0", 58, 12.67f, 0f),
        Spike("BODY_Dorsal_Spikes_09_1", 55, 13.71f, 0f),
        Spike("BODY_Dorsal_Spikes_09_2", 59, 13.05f, 0f),
        Spike("BODY_Dorsal_Spikes_09_3", 58, 13.49f, -3f),
        Spike("BODY_Dorsal_Spikes_10_0", 60, 12.5f, 0f),
        Spike("BODY_Dorsal_Spikes_10_1", 63, 11.22f, 0f),
        Spike("BODY_Dorsal_Spikes_10_2", 63, 11.06f, 3f),
        Spike("BODY_Dorsal_Spikes_10_3", 63, 12.26f, -3f),
        Spike("BODY_Dorsal_Spikes_10_4", 65, 10.92f, 0f),
        Spike("BODY_Dorsal_Spikes_11_0", 69, 8.51f, 0f),
        Spike("BODY_Dorsal_Spikes_11_1", 68, 9.24f, 0f),
        Spike("BODY_Dorsal_Spikes_11_2", 68, 9.79f, -3f),
        Spike("BODY_Dorsal_Spikes_11_3", 71, 7.45f, 0f),
        Spike("BODY_Dorsal_Spikes_12_0", 74, 6.23f, 0f),
        Spike("BODY_Dorsal_Spikes_12_1", 74, 5.95f, 3f),
        Spike("BODY_Dorsal_Spikes_12_2", 74, 6.4f, -3f)
    };

    // Corner i of the box sits at -0.05 or +0.05 on x, y and z by the bits 1, 2 and 4 of i.
    static Part Spike(string name, int bone, float height, float along)
    {
        // Corner i takes slots i*3 to i*3+2, so 8 corners need 24 floats, and BoxTriangles refers
        // to them by index 0 to 7.
        var coordinates = new float[24];
        // For example, corner 5 (binary 101) of the first row comes out as x 0.05, y 10.97 and z
        // 0.05.
        for (var i = 0; i < 8; i++)
        {
            // x is always centred on 0, so every box sits on the bone's own centre line.
            coordinates[i * 3] = (i & 1) == 0 ? -.05f : .05f;
            // The box is centred vertically on height, so it spans height ± 0.05.
            coordinates[i * 3 + 1] = height + ((i & 2) == 0 ? -.05f : .05f);
            // along shifts the box's centre on z, so a row with along 3 spans 2.95 to 3.05.
            coordinates[i * 3 + 2] = along + ((i & 4) == 0 ? -.05f : .05f);
        }
        // Every part receives the same BoxTriangles array, so its 36 indices (12 triangles) must
        // match this corner numbering.
        return new Part(name, bone, false, coordinates, BoxTriangles);
    }
}
}
