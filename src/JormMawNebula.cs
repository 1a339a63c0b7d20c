/*
 * Supplies 512 by 256 RGBA nebula images in three variants. PixelsFor loads each variant from an
 * embedded resource and caches it. Sample and Build compute an image of the same size
 * procedurally: hashed value noise is layered into clouds, domain-warped, tinted per variant and
 * then sprinkled with soft stars. Uv maps quad coordinates into a slightly inset, slowly drifting
 * texture window.
 */
namespace JormungandrWorldSerpent {
  using System;

  internal static class JormMawNebula {
    internal const int Width = 512, Height = 256, RenderQueue = 3090, RimQueue = 3091, Stars = 48;
    internal static byte[] Pixels => PixelsFor(0);
    private static readonly byte[][] pixels = new byte[3][];
    internal static byte[] PixelsFor(int variant) {
      variant = Math.Max(0, Math.Min(2, variant));
      // Variants outside 0..2 are clamped. A loaded array is cached in its slot and reused on
      // later calls.
      return pixels[variant] ?? (pixels[variant] = Load(variant == 1 ? "Ragnarok" : (variant == 0 ? "Schlund" : "HassRagnarok")));
    }
    static byte[] Load(string name) {
      System.Reflection.Assembly assembly = typeof(JormMawNebula).Assembly;
      using (System.IO.Stream stream = assembly.GetManifestResourceStream("Jormungandr." + name + "Nebel")) {
        // The expected size, 262144 × 2 = 524288 bytes, is exactly 512 × 256 × 4, one RGBA image;
        // any other length throws.
        if (stream == null || stream.Length != 262144L * 2L) throw new System.IO.InvalidDataException("Schlund nebula resource is missing or invalid");
        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream)) return reader.ReadBytes(262144 * 2);
      }
    }
    static double Clamp(double n) => Math.Max(0, Math.Min(1, n));
    static double Smooth(double n) { n = Clamp(n); return n * n * (3 - 2 * n); }
    /// <summary>
    /// Integer hash of the lattice point, scaled to the range 0..1.
    /// </summary>
    static double Hash(int x, int y) { int n = x * 374761393 + y * 668265263 + -2048144777; n = (n ^ (int)((uint)n >> 13)) * 1274126177; return (uint)(n ^ (int)((uint)n >> 16)) / 4294967295.0; }
    static double Noise(double x, double y) {
      int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y); double sx = Smooth(x - ix), sy = Smooth(y - iy);
      double top = Hash(ix, iy) * (1 - sx) + Hash(ix + 1, iy) * sx, bottom = Hash(ix, iy + 1) * (1 - sx) + Hash(ix + 1, iy + 1) * sx; return top * (1 - sy) + bottom * sy;
    }
    /// <summary>
    /// Five octaves of value noise, each at roughly double the frequency with a shifted origin and
    /// 0.48 of the previous weight. The weights sum to about 0.993, so the result stays under 1.
    /// </summary>
    static double Cloud(double x, double y) { double total = 0, weight = 0.53; for (int i = 0; i < 5; i++) { total += Noise(x, y) * weight; x = x * 2.03 + 11.7; y = y * 2.01 - 8.3; weight *= 0.48; } return total; }

    internal static void Sample(double u, double v, out double r, out double g, out double b, int variant = 0) {
      const double span = 7.2, height = 3.1;
      double sx = (u - 0.5) * span, x = (v - 0.5) * height;
      double drift = Cloud(sx * .72 + 7, x * .72 + 13);
      double tear = Cloud(sx * .81 - 19, x * .81 + 3);
      double wx = sx + (drift - .5) * 1.8, wy = x + (tear - .5) * 1.4;
      // voidMass keeps only dense cloud, band confines it near a sine-bent line, and calm
      // suppresses the busiest regions by up to 84 percent.
      double voidMass = Math.Pow(Clamp((Cloud(wx * 1.9 + 11, wy * 1.9 + 5) - .22) * 2.1), 1.35), band = Math.Exp(-Math.Pow(wy - .18 * Math.Sin(wx * 1.7), 2) * 1.15), calm = 1 - .84 * Smooth((Cloud(wx * 3.1 + 41, wy * 3.1 + 29) - .42) * 4);
      double intensity = voidMass * band * calm * (variant == 0 ? 2.6 : (variant == 1 ? 4.8 : 5.8)), wisp = Smooth((Cloud(wx * .65 - 4, wy * .65 + 22) - .3) * 2.2);
      double accent = Math.Exp(-Math.Pow((wx - .27) * 1.65, 2) - Math.Pow((wy + .08) * 2.1, 2)) * (variant == 0 ? .6 : (variant == 1 ? .8 : 1.05)) * calm;
      for (int star = 0; star < 3; star++) accent += Math.Exp(-Math.Pow((wx - (star - 1) * .54) * 9, 2) - Math.Pow((wy - (star - 1) * .1) * 12, 2)) * (variant == 0 ? .08 : .17);
      // Channels can exceed 1 here; Byte clamps them when packing.
      if (variant == 0) { r = .005 + intensity * (.075 + .23 * wisp) + accent * .42; g = .006 + intensity * (.1 - .065 * wisp) + accent * .52; b = .012 + intensity * (.23 - .12 * wisp) + accent * .65; }
      else if (variant == 1) { r = .007 + intensity * (.17 + .27 * wisp) + accent * .66; g = .004 + intensity * (.07 + .035 * wisp) + accent * .31; b = .009 + intensity * (.065 + .075 * (1 - wisp)) + accent * .25; }
      else { r = .006 + intensity * (.23 + .29 * wisp) + accent * .59; g = .002 + intensity * (.026 + .045 * wisp) + accent * .16; b = .008 + intensity * (.075 + .075 * (1 - wisp)) + accent * .37; }
    }
    static byte Byte(double n) => (byte)Math.Round(Clamp(n) * 255);

    internal static byte[] Build(int variant = 0) {
      var p = new byte[Width * Height * 4];
      for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) { Sample(x / 511.0, y / 255.0, out double r, out double g, out double b, variant); int index = (y * Width + x) * 4; p[index] = Byte(r); p[index + 1] = Byte(g); p[index + 2] = Byte(b); p[index + 3] = 255; }
      // Variant v adds 48 × (v + 1) stars. Centres fall within 8..504 by 8..248, so the 7 by 7
      // kernel reaches at most column 507 and row 251, inside the image. Stars add light weighted
      // towards blue.
      for (int n = 0; n < Stars * (variant + 1); n++) {
        int x = 8 + (int)(Hash(n, 81) * 496), y = 8 + (int)(Hash(n, 92) * 240); double radius = 0.45 + Hash(n, 44) * 0.65, strength = (0.18 + Hash(n, 28) * 0.24) * (1 + variant * .25);
        for (int dy = -3; dy <= 3; dy++) for (int dx = -3; dx <= 3; dx++) { double value = Math.Exp(-(dx * dx + dy * dy) / (2 * radius * radius)) * strength; int index = ((y + dy) * Width + x + dx) * 4; p[index] = Byte(p[index] / 255d + value * 0.72); p[index + 1] = Byte(p[index + 1] / 255d + value * 0.83); p[index + 2] = Byte(p[index + 2] / 255d + value); }
      }
      return p;
    }

    /// <summary>
    /// Horizontal samples stay within about 0.005..0.995 and vertical samples within 0.01..0.99,
    /// which keeps the drift clear of the texture edges.
    /// </summary>
    internal static void Uv(float u, float v, double age, out float x, out float y) {
      x = 0.012f + u * 0.976f + (float)Math.Sin(age * 0.075) * 0.007f;
      y = 0.025f + v * 0.95f + (float)Math.Sin(age * 0.053 + 1.7) * 0.015f;
    }
  }
}
