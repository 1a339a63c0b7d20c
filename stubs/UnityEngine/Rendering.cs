// Stand-in for UnityEngine.Rendering (Unity can't be had here): the enums and a CommandBuffer that keeps its draws; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    [System.Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public partial class CommandBuffer : System.IDisposable
    {
        public string name { get; set; }
        /// <summary>
        /// Each draw keeps only its mesh, matrix and material, or its renderer and material. The
        /// submesh index, shader pass and property block are dropped here, though Unity draws with
        /// them.
        /// </summary>
        internal readonly List<object> draws = new List<object>();
        public void Clear() => draws.Clear();
        /// <summary>
        /// Release and Dispose only empty the list here. In Unity they free the native command
        /// buffer.
        /// </summary>
        public void Release() => draws.Clear();
        public void Dispose() => draws.Clear();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => draws.Add((mesh, matrix, material));
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => draws.Add((mesh, matrix, material));
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => draws.Add((mesh, matrix, material));
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => draws.Add((mesh, matrix, material));
        public void DrawRenderer(Renderer renderer, Material material) => draws.Add((renderer, material));
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => draws.Add((renderer, material));
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => draws.Add((renderer, material));
    }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LineAlignment { View, Local, TransformZ = 1 }

    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
