// Stand-in for the Godot engine's C# API: 3-D nodes (transforms, a camera with a plain perspective
// projection, skeleton bones, mesh and label instances, lights, 3-D audio players, environment).
// Nothing is rendered; the nodes hold what is set on them.
using System;
using System.Collections.Generic;

namespace Godot
{
    public class Node3D : Node
    {
        private Vector3 _rotationDegrees;
        public Transform3D Transform { get; set; } = Transform3D.Identity;
        public Vector3 Position { get => Transform.Origin; set => Transform = new Transform3D(Transform.Basis, value); }
        /// <summary>Euler angles in degrees (Y, then X, then Z); setting them replaces the basis.</summary>
        public Vector3 RotationDegrees
        {
            get => _rotationDegrees;
            set
            {
                _rotationDegrees = value;
                Transform = new Transform3D(Basis.FromEuler(value * (Mathf.Pi / 180f)), Transform.Origin);
            }
        }
        private Transform3D ParentGlobal()
        {
            // The walk skips ancestors that are not Node3D and uses the nearest Node3D above them.
            // In Godot, a Node3D whose direct parent is not a Node3D inherits no transform.
            for (Node n = GetParent(); n != null; n = n.GetParent()) if (n is Node3D p) return p.GlobalTransform;
            return Transform3D.Identity;
        }
        public Transform3D GlobalTransform
        {
            get => ParentGlobal() * Transform;
            set => Transform = ParentGlobal().AffineInverse() * value;
        }
        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set => Position = ParentGlobal().AffineInverse() * value;
        }

        /// <summary>Moves to position and turns so that -Z faces target.</summary>
        public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            Vector3 z = (position - target).Normalized(); if (useModelFront) z = -z;
            Vector3 upv = up ?? new Vector3(0, 1, 0);
            Vector3 x = upv.Cross(z).Normalized();
            if (x.LengthSquared() == 0) x = new Vector3(1, 0, 0);
            Vector3 y = z.Cross(x);
            var basis = new Basis(new Vector3(x.X, y.X, z.X), new Vector3(x.Y, y.Y, z.Y), new Vector3(x.Z, y.Z, z.Z));
            GlobalTransform = new Transform3D(basis, position);
        }
    }

    /// <summary>A perspective camera looking down its -Z axis; Fov is the vertical angle in degrees.</summary>
    public class Camera3D : Node3D
    {
        public bool Current { get; set; }
        public float Fov { get; set; } = 75f;
        public float Near { get; set; } = 0.05f;

        private Vector3 ToCamera(Vector3 p) => GlobalTransform.AffineInverse() * p;
        public bool IsPositionBehind(Vector3 worldPoint) => -ToCamera(worldPoint).Z < Near;
        public Vector2 UnprojectPosition(Vector3 worldPoint)
        {
            Vector3 c = ToCamera(worldPoint);
            Vector2 size = GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080);
            float depth = -c.Z;
            if (Math.Abs(depth) < 1e-6f) depth = 1e-6f;
            float f = size.Y / 2f / MathF.Tan(Fov * Mathf.Pi / 360f);
            return new Vector2(size.X / 2f + f * c.X / depth, size.Y / 2f - f * c.Y / depth);
        }
    }

    public class Skeleton3D : Node3D
    {
        private readonly List<(string name, Transform3D pose)> _bones = new();
        public int AddBone(string name) { _bones.Add((name, Transform3D.Identity)); return _bones.Count - 1; }
        public int FindBone(string name) => _bones.FindIndex(b => b.name == name);
        public int GetBoneCount() => _bones.Count;
        /// <summary>A bone's pose relative to the skeleton.</summary>
        public Transform3D GetBoneGlobalPose(int boneIdx) => _bones[boneIdx].pose;
        /// <summary>
        /// Poses are stored as given, with no bone parents, rest poses or local poses, so setting
        /// one bone's pose moves no other bone. In Godot, global poses are derived along the bone
        /// chain.
        /// </summary>
        public void SetBoneGlobalPose(int boneIdx, Transform3D pose) => _bones[boneIdx] = (_bones[boneIdx].name, pose);
    }

    public class VisualInstance3D : Node3D { public uint Layers { get; set; } = 1; }

    public class GeometryInstance3D : VisualInstance3D
    {
        public enum ShadowCastingSetting { Off, On, DoubleSided, ShadowsOnly }
        public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
        public Material MaterialOverride { get; set; }
    }

    public class MeshInstance3D : GeometryInstance3D
    {
        private readonly Dictionary<int, Material> _overrides = new();
        public Mesh Mesh { get; set; }
        public Material GetSurfaceOverrideMaterial(int surface) => _overrides.GetValueOrDefault(surface);
        public void SetSurfaceOverrideMaterial(int surface, Material material) => _overrides[surface] = material;
    }

    public class Label3D : GeometryInstance3D
    {
        public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
        public int FontSize { get; set; } = 32;
        public Color Modulate { get; set; } = new Color(1, 1, 1);
        public bool NoDepthTest { get; set; }
        public Color OutlineModulate { get; set; } = new Color(0, 0, 0);
        public int OutlineSize { get; set; } = 12;
        public int RenderPriority { get; set; }
        public string Text { get; set; } = "";
    }

    public class Light3D : VisualInstance3D { public float LightEnergy { get; set; } = 1f; }
    public class DirectionalLight3D : Light3D { }

    /// <summary>Plays nothing audible: a started stream runs for its length in frame time, then Finished is raised.</summary>
    public class AudioStreamPlayer3D : Node3D
    {
        private double _left = -1;
        public StringName Bus { get; set; } = "Master";
        public float MaxDistance { get; set; }
        public AudioStream Stream { get; set; }
        public float UnitSize { get; set; } = 10f;
        public float VolumeDb { get; set; }
        public bool Playing => _left >= 0;
        public event Action Finished;
        public void Play(float fromPosition = 0) { if (Stream != null) _left = Math.Max(0, Stream.GetLength() - fromPosition); }
        internal override void InternalProcess(double delta)
        {
            if (_left < 0) return;
            _left -= delta;
            if (_left > 0) return;
            _left = -1;
            Finished?.Invoke();
        }
    }

    public class WorldEnvironment : Node { public Environment Environment { get; set; } }
}

namespace Godot
{
    /// <summary>Base of the host's animation trees; it holds the libraries added to it.</summary>
    public class AnimationTree : Node
    {
        private readonly System.Collections.Generic.Dictionary<string, AnimationLibrary> _libs = new();
        /// <summary>
        /// An existing name is silently replaced in this stub, whereas Godot refuses it with an
        /// already-exists error.
        /// </summary>
        public Error AddAnimationLibrary(StringName name, AnimationLibrary library) { _libs[name] = library; return Error.Ok; }
        public AnimationLibrary GetAnimationLibrary(StringName name) => _libs.GetValueOrDefault(name);
        public bool HasAnimationLibrary(StringName name) => _libs.ContainsKey(name);
    }
}
