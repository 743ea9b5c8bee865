// Stand-in for the Godot engine's C# API: resources. Image works on real RGBA8 bytes (PNG decoded
// with StbImageSharp); textures, fonts, styleboxes, themes, shaders, materials, meshes, audio
// streams, animations and environments are plain objects holding what is set on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StbImageSharp;

namespace Godot
{
    public class Image : Resource
    {
        public enum Format { Rgba8 = 5 }
        public enum Interpolation { Nearest, Bilinear, Cubic, Trilinear, Lanczos }

        private int _w, _h;
        private byte[] _data = Array.Empty<byte>();
        private bool _mipmaps;

        public static Image LoadFromFile(string path)
        {
            try
            {
                var r = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
                return new Image { _w = r.Width, _h = r.Height, _data = r.Data, ResourcePath = path };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[godot] Image.LoadFromFile failed for {path}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The format argument is ignored, and pixels are always RGBA8 at four bytes each, whereas
        /// Godot allocates the requested format.
        /// </summary>
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
            => new Image { _w = width, _h = height, _data = new byte[width * height * 4], _mipmaps = useMipmaps };

        public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
        {
            if (data == null || data.Length != width * height * 4)
                throw new ArgumentException($"Expected {width * height * 4} bytes of RGBA8 data, got {data?.Length ?? 0}.");
            return new Image { _w = width, _h = height, _data = (byte[])data.Clone(), _mipmaps = useMipmaps };
        }

        private protected override void CopyInner() => _data = (byte[])_data.Clone();

        public int GetWidth() => _w;
        public int GetHeight() => _h;
        public Format GetFormat() => Format.Rgba8;
        public byte[] GetData() => (byte[])_data.Clone();
        public bool HasMipmaps() => _mipmaps;
        /// <summary>Pixels are always kept as RGBA8, so conversion to it changes nothing.</summary>
        public void Convert(Format format) { }
        public bool IsCompressed() => false;
        public Error Decompress() => Error.Ok;
        /// <summary>
        /// Only the flag is set: no smaller levels are built and GetData returns just the full-size
        /// pixels, whereas Godot's data then includes the mipmap chain.
        /// </summary>
        public Error GenerateMipmaps(bool renormalize = false) { _mipmaps = true; return Error.Ok; }

        public Color GetPixel(int x, int y)
        {
            // Coordinates are not range-checked: an x past the width reads from the next row, and
            // anything outside the buffer throws. Godot instead reports an error and returns a
            // default color.
            int i = (y * _w + x) * 4;
            return new Color(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, _data[i + 3] / 255f);
        }

        public void SetPixel(int x, int y, Color color)
        {
            // As in GetPixel, there is no range check, so a bad coordinate writes into another row
            // or throws, whereas Godot reports an error and leaves the image unchanged.
            int i = (y * _w + x) * 4;
            _data[i] = B(color.R); _data[i + 1] = B(color.G); _data[i + 2] = B(color.B); _data[i + 3] = B(color.A);
        }
        private static byte B(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

        public void Fill(Color color)
        {
            for (int y = 0; y < _h; y++) for (int x = 0; x < _w; x++) SetPixel(x, y, color);
        }

        public Image GetRegion(Rect2I region)
        {
            var img = CreateEmpty(Math.Max(0, region.Size.X), Math.Max(0, region.Size.Y), false, Format.Rgba8);
            for (int y = 0; y < img._h; y++)
                for (int x = 0; x < img._w; x++)
                {
                    int sx = region.Position.X + x, sy = region.Position.Y + y;
                    if (sx >= 0 && sy >= 0 && sx < _w && sy < _h) Array.Copy(_data, (sy * _w + sx) * 4, img._data, (y * img._w + x) * 4, 4);
                }
            return img;
        }

        /// <summary>Draws src's rect over this image at dst, mixing by alpha ("over").</summary>
        public void BlendRect(Image src, Rect2I srcRect, Vector2I dst)
        {
            for (int y = 0; y < srcRect.Size.Y; y++)
                for (int x = 0; x < srcRect.Size.X; x++)
                {
                    int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y, dx = dst.X + x, dy = dst.Y + y;
                    if (sx < 0 || sy < 0 || sx >= src._w || sy >= src._h || dx < 0 || dy < 0 || dx >= _w || dy >= _h) continue;
                    Color o = src.GetPixel(sx, sy), d = GetPixel(dx, dy);
                    float sa = 1f - o.A, a = d.A * sa + o.A;
                    SetPixel(dx, dy, a == 0 ? new Color(0, 0, 0, 0)
                        : new Color((d.R * d.A * sa + o.R * o.A) / a, (d.G * d.A * sa + o.G * o.A) / a, (d.B * d.A * sa + o.B * o.A) / a, a));
                }
        }

        /// <summary>Resamples with a separable filter: nearest, triangle (bilinear), Catmull-Rom
        /// (cubic) or Lanczos-3, widened when shrinking.</summary>
        public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
        {
            if (width <= 0 || height <= 0 || (width == _w && height == _h)) return;
            var f = new float[_data.Length];
            for (int i = 0; i < f.Length; i++) f[i] = _data[i];
            f = Transpose(Pass(f, _w, _h, width, interpolation), width, _h);
            f = Transpose(Pass(f, _h, width, height, interpolation), height, width);
            _w = width; _h = height;
            _data = f.Select(v => (byte)Math.Clamp((int)MathF.Round(v), 0, 255)).ToArray();
        }

        private static float Kernel(Interpolation it, float x)
        {
            x = MathF.Abs(x);
            switch (it)
            {
                case Interpolation.Cubic:
                    return x < 1 ? 1.5f * x * x * x - 2.5f * x * x + 1 : x < 2 ? -0.5f * x * x * x + 2.5f * x * x - 4 * x + 2 : 0;
                case Interpolation.Lanczos:
                    if (x < 1e-6f) return 1;
                    if (x >= 3) return 0;
                    float px = MathF.PI * x;
                    return 3 * MathF.Sin(px) * MathF.Sin(px / 3) / (px * px);
                default: return Math.Max(0, 1 - x);
            }
        }

        // Resamples each row of a (w x h, RGBA) float image to nw columns.
        private static float[] Pass(float[] src, int w, int h, int nw, Interpolation it)
        {
            var dst = new float[nw * h * 4];
            float scale = (float)w / nw, widen = Math.Max(1f, scale);
            float radius = (it == Interpolation.Lanczos ? 3 : it == Interpolation.Cubic ? 2 : 1) * widen;
            for (int x = 0; x < nw; x++)
            {
                float center = (x + 0.5f) * scale;
                if (it == Interpolation.Nearest)
                {
                    int sx = Math.Min(w - 1, (int)center);
                    for (int y = 0; y < h; y++) Array.Copy(src, (y * w + sx) * 4, dst, (y * nw + x) * 4, 4);
                    continue;
                }
                int lo = (int)MathF.Floor(center - radius), hi = (int)MathF.Ceiling(center + radius);
                var taps = new List<(int, float)>(); float sum = 0;
                for (int i = lo; i <= hi; i++)
                {
                    float wgt = Kernel(it, (i + 0.5f - center) / widen);
                    if (wgt == 0) continue;
                    taps.Add((Math.Clamp(i, 0, w - 1), wgt)); sum += wgt;
                }
                for (int y = 0; y < h; y++)
                    for (int c = 0; c < 4; c++)
                    {
                        float acc = 0;
                        foreach (var (sx, wgt) in taps) acc += src[(y * w + sx) * 4 + c] * wgt;
                        dst[(y * nw + x) * 4 + c] = sum == 0 ? 0 : acc / sum;
                    }
            }
            return dst;
        }

        private static float[] Transpose(float[] src, int w, int h)
        {
            var dst = new float[src.Length];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) Array.Copy(src, (y * w + x) * 4, dst, (x * h + y) * 4, 4);
            return dst;
        }
    }

    public class Texture : Resource { }

    public class Texture2D : Texture
    {
        public virtual int GetWidth() => 0;
        public virtual int GetHeight() => 0;
        public virtual Image GetImage() => null;
    }

    public class ImageTexture : Texture2D
    {
        private Image _image;
        public static ImageTexture CreateFromImage(Image image) => image == null ? null : new ImageTexture { _image = (Image)image.Duplicate() };
        public override int GetWidth() => _image?.GetWidth() ?? 0;
        public override int GetHeight() => _image?.GetHeight() ?? 0;
        public override Image GetImage() => (Image)_image?.Duplicate();
    }

    public class Gradient : Resource
    {
        private readonly List<(float offset, Color color)> _points = new() { (0f, new Color(0, 0, 0)), (1f, new Color(1, 1, 1)) };
        public void SetColor(int point, Color color) => _points[point] = (_points[point].offset, color);
        public Color Sample(float t)
        {
            var p = _points.OrderBy(x => x.offset).ToList();
            if (t <= p[0].offset) return p[0].color;
            for (int i = 1; i < p.Count; i++)
                if (t <= p[i].offset) return p[i - 1].color.Lerp(p[i].color, (t - p[i - 1].offset) / Math.Max(1e-6f, p[i].offset - p[i - 1].offset));
            return p[^1].color;
        }
    }

    /// <summary>A linear gradient from FillFrom to FillTo (in 0..1 UV), rendered on GetImage.</summary>
    public class GradientTexture2D : Texture2D
    {
        public Gradient Gradient { get; set; }
        public int Width { get; set; } = 64;
        public int Height { get; set; } = 64;
        public Vector2 FillFrom { get; set; }
        public Vector2 FillTo { get; set; } = new Vector2(1, 0);
        public override int GetWidth() => Width;
        public override int GetHeight() => Height;
        public override Image GetImage()
        {
            var img = Image.CreateEmpty(Width, Height, false, Image.Format.Rgba8);
            var d = FillTo - FillFrom; float len2 = d.X * d.X + d.Y * d.Y;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    var uv = new Vector2((x + 0.5f) / Width, (y + 0.5f) / Height) - FillFrom;
                    float t = len2 == 0 ? 0 : Math.Clamp((uv.X * d.X + uv.Y * d.Y) / len2, 0, 1);
                    img.SetPixel(x, y, Gradient?.Sample(t) ?? new Color(t, t, t));
                }
            return img;
        }
    }

    public class Font : Resource { }

    public class FontFile : Font
    {
        public byte[] Data { get; private set; } = Array.Empty<byte>();
        /// <summary>Reads a TrueType/OpenType (or WOFF) file; no glyphs are rasterised.</summary>
        public Error LoadDynamicFont(string path)
        {
            if (!File.Exists(path)) return Error.FileNotFound;
            var b = File.ReadAllBytes(path);
            string tag = b.Length >= 4 ? System.Text.Encoding.ASCII.GetString(b, 0, 4) : "";
            bool sfnt = b.Length >= 4 && b[0] == 0 && b[1] == 1 && b[2] == 0 && b[3] == 0;
            if (!sfnt && tag != "OTTO" && tag != "true" && tag != "ttcf" && tag != "wOFF" && tag != "wOF2") return Error.FileCorrupt;
            Data = b; ResourcePath = path;
            return Error.Ok;
        }
    }

    public class FontVariation : Font
    {
        public Font BaseFont { get; set; }
        public int SpacingGlyph { get; set; }
    }

    public class StyleBox : Resource
    {
        // -1 means "not set": the stylebox's own default margin is used.
        public float ContentMarginLeft { get; set; } = -1;
        public float ContentMarginTop { get; set; } = -1;
        public float ContentMarginRight { get; set; } = -1;
        public float ContentMarginBottom { get; set; } = -1;
        public void SetContentMarginAll(float offset) => ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
        private protected virtual float DefaultMargin(Side side) => 0;
        public float GetMargin(Side margin)
        {
            float v = margin switch { Side.Left => ContentMarginLeft, Side.Top => ContentMarginTop, Side.Right => ContentMarginRight, _ => ContentMarginBottom };
            return v >= 0 ? v : DefaultMargin(margin);
        }
    }

    public class StyleBoxEmpty : StyleBox { }

    public class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f);
        public Color BorderColor { get; set; } = new Color(0.8f, 0.8f, 0.8f);
        public int BorderWidthLeft { get; set; }
        public int BorderWidthTop { get; set; }
        public int BorderWidthRight { get; set; }
        public int BorderWidthBottom { get; set; }
        public int CornerRadiusTopLeft { get; set; }
        public int CornerRadiusTopRight { get; set; }
        public int CornerRadiusBottomLeft { get; set; }
        public int CornerRadiusBottomRight { get; set; }
        public Color ShadowColor { get; set; } = new Color(0, 0, 0, 0.6f);
        public int ShadowSize { get; set; }
        public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
        public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomLeft = CornerRadiusBottomRight = radius;
        private protected override float DefaultMargin(Side side) => side switch
        {
            Side.Left => BorderWidthLeft, Side.Top => BorderWidthTop, Side.Right => BorderWidthRight, _ => BorderWidthBottom,
        };
    }

    public class StyleBoxTexture : StyleBox
    {
        public Texture2D Texture { get; set; }
        public float TextureMarginLeft { get; set; }
        public float TextureMarginTop { get; set; }
        public float TextureMarginRight { get; set; }
        public float TextureMarginBottom { get; set; }
        private protected override float DefaultMargin(Side side) => side switch
        {
            Side.Left => TextureMarginLeft, Side.Top => TextureMarginTop, Side.Right => TextureMarginRight, _ => TextureMarginBottom,
        };
    }

    /// <summary>Theme items keyed by (item name, theme type).</summary>
    public class Theme : Resource
    {
        internal readonly Dictionary<(string, string), Color> Colors = new();
        internal readonly Dictionary<(string, string), int> Constants = new();
        internal readonly Dictionary<(string, string), Font> Fonts = new();
        internal readonly Dictionary<(string, string), int> FontSizes = new();
        internal readonly Dictionary<(string, string), StyleBox> Styleboxes = new();
        internal readonly Dictionary<(string, string), Texture2D> Icons = new();

        public int DefaultFontSize { get; set; } = -1;

        public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => Styleboxes[(name, themeType)] = texture;
        public void SetIcon(StringName name, StringName themeType, Texture2D texture) => Icons[(name, themeType)] = texture;
        public Color GetColor(StringName name, StringName themeType) => Colors.GetValueOrDefault((name, themeType));
        public int GetConstant(StringName name, StringName themeType) => Constants.GetValueOrDefault((name, themeType));
        public Font GetFont(StringName name, StringName themeType) => Fonts.GetValueOrDefault((name, themeType));
        public int GetFontSize(StringName name, StringName themeType) => FontSizes.GetValueOrDefault((name, themeType), -1);
        public StyleBox GetStylebox(StringName name, StringName themeType) => Styleboxes.GetValueOrDefault((name, themeType));

        private static string[] Names<T>(Dictionary<(string, string), T> d, string type) => d.Keys.Where(k => k.Item2 == type).Select(k => k.Item1).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        public string[] GetColorList(string themeType) => Names(Colors, themeType);
        public string[] GetConstantList(string themeType) => Names(Constants, themeType);
        public string[] GetFontList(string themeType) => Names(Fonts, themeType);
        public string[] GetFontSizeList(string themeType) => Names(FontSizes, themeType);
        public string[] GetStyleboxList(string themeType) => Names(Styleboxes, themeType);
        public string[] GetTypeList() => Colors.Keys.Concat(Constants.Keys).Concat(Fonts.Keys).Concat(FontSizes.Keys).Concat(Styleboxes.Keys).Concat(Icons.Keys)
            .Select(k => k.Item2).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    public class ThemeDBInstance : GodotObject
    {
        private readonly Theme _default = new() { DefaultFontSize = 16 };
        public Theme GetDefaultTheme() => _default;
        /// <summary>No project theme is set outside the engine.</summary>
        public Theme GetProjectTheme() => null;
    }

    public static class ThemeDB
    {
        public static ThemeDBInstance Singleton { get; } = new();
    }

    public class Shader : Resource
    {
        public string Code { get; set; } = "";
        /// <summary>The uniforms declared in Code, each as a dictionary with "name" and "type".</summary>
        public Collections.Array GetShaderUniformList(bool getGroups = false)
        {
            var a = new Collections.Array();
            // Each entry has only name and type, and type is the shader's type word as text. In
            // Godot, type is a Variant type number and comes with hint and usage fields; getGroups
            // is ignored here.
            foreach (Match m in Regex.Matches(Code ?? "", @"\buniform\s+(?:(?:lowp|mediump|highp)\s+)?(\w+)\s+(\w+)"))
            {
                var d = new Collections.Dictionary();
                d["name"] = m.Groups[2].Value;
                d["type"] = m.Groups[1].Value;
                a.Add(d);
            }
            return a;
        }
    }

    public class Material : Resource
    {
        public Material NextPass { get; set; }
    }

    public class BaseMaterial3D : Material
    {
        public enum BillboardModeEnum { Disabled, Enabled, FixedY, Particles }
        public enum CullModeEnum { Back, Front, Disabled }
        public enum ShadingModeEnum { Unshaded, PerPixel, PerVertex }
        public enum SpecularModeEnum { SchlickGgx, Toon, Disabled }
        public Color AlbedoColor { get; set; } = new Color(1, 1, 1);
        public Texture2D AlbedoTexture { get; set; }
        public CullModeEnum CullMode { get; set; }
        public Color Emission { get; set; } = new Color(0, 0, 0);
        public bool EmissionEnabled { get; set; }
        public float EmissionEnergyMultiplier { get; set; } = 1f;
        public Texture2D EmissionTexture { get; set; }
        public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
        public SpecularModeEnum SpecularMode { get; set; }
    }

    public class StandardMaterial3D : BaseMaterial3D { }

    public class ShaderMaterial : Material
    {
        private Dictionary<string, Variant> _params = new();
        public Shader Shader { get; set; }
        public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
        public Variant GetShaderParameter(StringName param) => _params.GetValueOrDefault(param);
        private protected override void CopyInner() => _params = new Dictionary<string, Variant>(_params);
    }

    public class Mesh : Resource
    {
        private List<Material> _surfaces = new();
        public int GetSurfaceCount() => _surfaces.Count;
        public Material SurfaceGetMaterial(int surfIdx) => surfIdx >= 0 && surfIdx < _surfaces.Count ? _surfaces[surfIdx] : null;
        /// <summary>Sets a surface's material, adding surfaces up to that index.</summary>
        public void SurfaceSetMaterial(int surfIdx, Material material)
        {
            while (_surfaces.Count <= surfIdx) _surfaces.Add(null);
            _surfaces[surfIdx] = material;
        }
        private protected override void CopyInner() => _surfaces = new List<Material>(_surfaces);
    }

    public class PrimitiveMesh : Mesh { public PrimitiveMesh() { SurfaceSetMaterial(0, null); } }
    public class PlaneMesh : PrimitiveMesh { public Vector2 Size { get; set; } = new Vector2(2, 2); }
    public class QuadMesh : PlaneMesh { public QuadMesh() { Size = new Vector2(1, 1); } }

    public class AudioStream : Resource
    {
        public virtual double GetLength() => 0;
    }

    public class AudioStreamOggVorbis : AudioStream
    {
        private double _length;
        public bool Loop { get; set; }
        public override double GetLength() => _length;

        /// <summary>Reads an Ogg Vorbis file; its length comes from the sample rate in the
        /// identification header and the last page's granule position. Null if not Ogg.</summary>
        public static AudioStreamOggVorbis LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Console.Error.WriteLine($"[godot] AudioStreamOggVorbis: no file {path}"); return null; }
            var b = File.ReadAllBytes(path);
            if (b.Length < 28 || b[0] != 'O' || b[1] != 'g' || b[2] != 'g' || b[3] != 'S')
            {
                Console.Error.WriteLine($"[godot] AudioStreamOggVorbis: not an Ogg file: {path}");
                return null;
            }
            var s = new AudioStreamOggVorbis { ResourcePath = path };
            int segs = b[26], head = 27 + segs;
            if (b.Length >= head + 16 && b[head] == 1)
            {
                uint rate = BitConverter.ToUInt32(b, head + 12);
                for (int i = b.Length - 27; i >= 0; i--)
                    if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S')
                    {
                        long granule = BitConverter.ToInt64(b, i + 6);
                        if (rate > 0 && granule > 0) s._length = (double)granule / rate;
                        break;
                    }
            }
            return s;
        }
    }

    public class Animation : Resource
    {
        public enum TrackType { Value, Position3D, Rotation3D, Scale3D, BlendShape, Method, Bezier, Audio, Animation }
        private sealed class Track { public TrackType Type; public string Path = ""; public readonly List<(double time, object value)> Keys = new(); }
        private readonly List<Track> _tracks = new();
        public float Length { get; set; } = 1f;
        public float Step { get; set; } = 1f / 30f;

        public int AddTrack(TrackType type, int atPosition = -1)
        {
            var t = new Track { Type = type };
            if (atPosition < 0 || atPosition > _tracks.Count) { _tracks.Add(t); return _tracks.Count - 1; }
            _tracks.Insert(atPosition, t);
            return atPosition;
        }
        public void TrackSetPath(int trackIdx, NodePath path) => _tracks[trackIdx].Path = path.ToString();
        public int GetTrackCount() => _tracks.Count;
        public NodePath TrackGetPath(int trackIdx) => _tracks[trackIdx].Path;
        public int TrackGetKeyCount(int trackIdx) => _tracks[trackIdx].Keys.Count;
        public int PositionTrackInsertKey(int trackIdx, double time, Vector3 position) => Insert(trackIdx, time, position);
        public int RotationTrackInsertKey(int trackIdx, double time, Quaternion rotation) => Insert(trackIdx, time, rotation);
        private int Insert(int trackIdx, double time, object value)
        {
            var keys = _tracks[trackIdx].Keys;
            int i = keys.FindIndex(k => k.time >= time);
            if (i >= 0 && keys[i].time == time) { keys[i] = (time, value); return i; }
            if (i < 0) i = keys.Count;
            keys.Insert(i, (time, value));
            return i;
        }
    }

    public class AnimationLibrary : Resource
    {
        private readonly Dictionary<string, Animation> _anims = new();
        public bool HasAnimation(StringName name) => _anims.ContainsKey(name);
        public Animation GetAnimation(StringName name) => _anims.GetValueOrDefault(name);
        public void RemoveAnimation(StringName name) => _anims.Remove(name);
        public Error AddAnimation(StringName name, Animation animation)
        {
            if (animation == null) return Error.Failed;
            _anims[name] = animation;
            return Error.Ok;
        }
    }

    public class Environment : Resource
    {
        public enum AmbientSource { Bg, Disabled, Color, Sky }
        public enum BGMode { ClearColor, Color, Sky, Canvas, Keep, CameraFeed }
        public Color AmbientLightColor { get; set; }
        public float AmbientLightEnergy { get; set; } = 1f;
        public AmbientSource AmbientLightSource { get; set; }
        public Color BackgroundColor { get; set; }
        public BGMode BackgroundMode { get; set; }
    }
}
