// Stand-in for BulletXNA, the physics engine (not served by any registry). It holds only the
// members this project calls; it stores what it is given (shapes, triangle arrays, bodies,
// flags) and simulates nothing.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using BulletXNA.BulletCollision;
using BulletXNA.LinearMath;

namespace BulletXNA.LinearMath
{
    public struct IndexedMatrix
    {
        public Matrix Matrix;

        public static explicit operator IndexedMatrix(Matrix matrix)
        {
            return new IndexedMatrix { Matrix = matrix };
        }
    }
}

namespace BulletXNA.BulletCollision
{
    public enum CollisionFilterGroups { StaticFilter = 2, AllFilter = -1 }

    public enum ActivationState { DISABLE_DEACTIVATION = 4 }

    public enum CollisionFlags { CF_NO_CONTACT_RESPONSE = 4 }

    public abstract class CollisionShape
    {
        public object UserPointer { get; private set; }

        public void SetUserPointer(object userPointer)
        {
            UserPointer = userPointer;
        }
    }

    public class BoxShape : CollisionShape { }

    public class SphereShape : CollisionShape
    {
        public SphereShape(float radius)
        {
            Radius = radius;
        }

        public float Radius { get; private set; }
    }

    public class QuantizedBvh
    {
        // No tree is built, so the node lists stay empty.
        public readonly List<object> MLeafNodes = new List<object>();
        public readonly List<object> MQuantizedLeafNodes = new List<object>();
        public readonly List<object> MContiguousNodes = new List<object>();
    }

    public class OptimizedBvh : QuantizedBvh { }

    public class TriangleIndexVertexArray
    {
        /// <summary>
        /// The strides and the vertex count are dropped in this stub, whereas Bullet's array keeps
        /// them to read the index and vertex data.
        /// </summary>
        public TriangleIndexVertexArray(int numTriangles, List<int> indices, int indexStride, int numVertices, List<Vector3> vertices, int vertexStride)
        {
            NumTriangles = numTriangles;
            Indices = indices;
            Vertices = vertices;
        }

        public int NumTriangles { get; private set; }
        public List<int> Indices { get; private set; }
        public List<Vector3> Vertices { get; private set; }
    }

    public class BvhTriangleMeshShape : CollisionShape
    {
        private readonly OptimizedBvh _bvh = new OptimizedBvh();

        /// <summary>
        /// Both flags are ignored here, while Bullet builds the tree over the triangles when
        /// buildBvh is true.
        /// </summary>
        public BvhTriangleMeshShape(TriangleIndexVertexArray meshInterface, bool useQuantizedAabbCompression, bool buildBvh)
        {
            MeshInterface = meshInterface;
        }

        public TriangleIndexVertexArray MeshInterface { get; private set; }

        public OptimizedBvh GetOptimizedBvh()
        {
            return _bvh;
        }
    }
}

namespace BulletXNA.BulletDynamics
{
    public class RigidBody
    {
        public RigidBody(float mass, Matrix worldTransform, CollisionShape shape)
        {
            Mass = mass;
            WorldTransform = worldTransform;
            Shape = shape;
        }

        public float Mass { get; private set; }
        public CollisionShape Shape { get; private set; }
        public Matrix WorldTransform { get; private set; }
        public ActivationState ActivationState { get; private set; }
        public CollisionFlags CollisionFlags { get; private set; }
        public object UserPointer { get; private set; }
        public float Restitution { get; private set; }

        public Vector3 Translation
        {
            get { return WorldTransform.Translation; }
            set
            {
                var world = WorldTransform;
                world.Translation = value;
                WorldTransform = world;
            }
        }

        public void ForceActivationState(ActivationState state) { ActivationState = state; }
        public void SetWorldTransform(IndexedMatrix worldTransform) { WorldTransform = worldTransform.Matrix; }
        public void SetCollisionFlags(CollisionFlags flags) { CollisionFlags = flags; }
        public void SetUserPointer(object userPointer) { UserPointer = userPointer; }
        public void SetRestitution(float restitution) { Restitution = restitution; }
    }
}
