// Stand-in for the Unity engine (not the engine): renderers as holders of materials and settings.
// Bounds come from the mesh (or line points) and the transform; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = Array.Empty<Material>();
        bool[] own = Array.Empty<bool>();
        PropertyBag block;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Here isVisible only means enabled and active in the hierarchy. In Unity it is true only
        /// while some camera sees the renderer, so code that relies on it runs here even for
        /// renderers that are off screen.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

        internal override void AfterClone()
        {
            mats = (Material[])mats.Clone();
            own = new bool[mats.Length];
            block = block?.Copy();
        }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) { mats = new Material[1]; own = new bool[1]; }
                mats[0] = value; own[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); own = new bool[mats.Length]; }
        }

        /// <summary>The renderer's own copy of the first material, made on first use as the engine does.</summary>
        public Material material
        {
            get => Own(0);
            set
            {
                if (mats.Length == 0) { mats = new Material[1]; own = new bool[1]; }
                mats[0] = value; own[0] = true;
            }
        }

        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
            set { mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); own = Enumerable.Repeat(true, mats.Length).ToArray(); }
        }

        Material Own(int i)
        {
            if (i >= mats.Length) return null;
            if (!own[i] && mats[i] != null)
            {
                var m = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
                mats[i] = m;
            }
            own[i] = true;
            return mats[i];
        }

        /// <summary>World-space box of what the renderer shows.</summary>
        public Bounds bounds
        {
            get
            {
                if (!LocalBox(out Bounds local, out bool world)) return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                if (world || transform == null) return local;
                Vector3 c = local.center, e = local.extents;
                Bounds b = default;
                bool first = true;
                for (int i = 0; i < 8; i++)
                {
                    var p = transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                    else b.Encapsulate(p);
                }
                return b;
            }
        }

        public Bounds localBounds => LocalBox(out Bounds b, out bool world) && !world ? b : default;

        // The box in local space (or in world space when world is set); false when there is nothing.
        internal virtual bool LocalBox(out Bounds box, out bool world)
        {
            world = false;
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            box = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }

    public class MeshRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[2];

        internal override void AfterClone() { base.AfterClone(); pts = (Vector3[])pts.Clone(); }

        public int positionCount
        {
            get => pts.Length;
            set => Array.Resize(ref pts, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= pts.Length) throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index out of bounds");
            pts[index] = position;
        }

        /// <summary>Sets the first positionCount points (the count itself is not changed).</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, pts, Math.Min(positions.Length, pts.Length));
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        internal override bool LocalBox(out Bounds box, out bool world)
        {
            world = useWorldSpace;
            box = default;
            if (pts.Length == 0) return false;
            box = new Bounds(pts[0], Vector3.zero);
            foreach (var p in pts) box.Encapsulate(p);
            return true;
        }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Mesh mesh { get; set; }

        internal override bool LocalBox(out Bounds box, out bool world)
        {
            world = false;
            // A particle renderer always reports a unit box around its transform here; Unity's
            // particle renderer bounds follow the live particles.
            box = new Bounds(Vector3.zero, Vector3.one);
            return true;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers ?? Array.Empty<Renderer>();
        }
    }

    public class LODGroup : Component
    {
        /// <summary>
        /// Nothing in this stub fills lods, so lodCount is 0 and GetLODs returns no levels; Unity's
        /// LODGroup returns the levels set on it.
        /// </summary>
        LOD[] lods = Array.Empty<LOD>();

        public bool enabled { get; set; } = true;
        public int lodCount => lods.Length;
        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers.Clone())).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
