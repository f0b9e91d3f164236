using System.Collections.Generic;
using System.IO;
using EngineCoreData.Resource;
using Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace EngineCoreData
{
    /// <summary>
    /// Static access to the running game and the engine's shared services.
    /// </summary>
    public static class GameCore
    {
        private static readonly Dictionary<string, ICoreResourceEffect> Effects = new Dictionary<string, ICoreResourceEffect>();

        public static Game Game { get; internal set; }

        public static IResourceManager ResourceManager { get; internal set; }

        public static RenderContext RenderContext { get; } = new RenderContext();

        /// <summary>
        /// Per camera, the material parts queued for the frame being drawn.
        /// </summary>
        public static Dictionary<object, List<ModelPartsMaterialData>> BatchRenderBag { get; } = new Dictionary<object, List<ModelPartsMaterialData>>();

        /// <summary>
        /// Loads a compiled effect from the content folder once; the ".fx" source name maps to its
        /// compiled ".mgfxo" file.
        /// </summary>
        public static ICoreResourceEffect LoadEffect(string name)
        {
            lock (Effects)
            {
                if (!Effects.TryGetValue(name, out var effect))
                {
                    var path = Path.Combine(Game.Content.RootDirectory, Path.ChangeExtension(name, ".mgfxo"));
                    effect = new CoreResourceEffect(new Effect(Game.GraphicsDevice, File.ReadAllBytes(path)));
                    Effects.Add(name, effect);
                }
                return effect;
            }
        }

        private class CoreResourceEffect : ICoreResourceEffect
        {
            public CoreResourceEffect(Effect effect)
            {
                Effect = effect;
            }

            public Effect Effect { get; private set; }
        }
    }

    /// <summary>
    /// What the pass being drawn is.
    /// </summary>
    public class RenderContext
    {
        public GraphicsDevice GraphicsDevice { get; set; }
        public bool IsDiffusePass { get; set; }
        public bool IsGBufferPass { get; set; }
        public IRenderTracer RenderTracer { get; set; }
    }
}

namespace EngineCoreData.Tools
{
    public static class PolyHelper
    {
        /// <summary>
        /// The tangent frame of the triangle p0 p1 p2: tangent and binormal follow the texture's
        /// U and V directions across the face; normal is the unit face normal, (p1 - p0) x (p2 - p0).
        /// </summary>
        public static void ComputeFaceTBN(Vector3 p0, Vector3 p1, Vector3 p2, Vector2 uv0, Vector2 uv1, Vector2 uv2, ref Vector3 tangent, ref Vector3 binormal, ref Vector3 normal)
        {
            var e1 = p1 - p0;
            var e2 = p2 - p0;
            normal = Vector3.Cross(e1, e2);
            if (normal != Vector3.Zero)
                normal.Normalize();

            var d1 = uv1 - uv0;
            var d2 = uv2 - uv0;
            float det = d1.X * d2.Y - d2.X * d1.Y;
            if (det == 0)
            {
                tangent = Vector3.Zero;
                binormal = Vector3.Zero;
                return;
            }
            float r = 1.0f / det;
            tangent = (e1 * d2.Y - e2 * d1.Y) * r;
            binormal = (e2 * d1.X - e1 * d2.X) * r;
            if (tangent != Vector3.Zero)
                tangent.Normalize();
            if (binormal != Vector3.Zero)
                binormal.Normalize();
        }
    }
}
