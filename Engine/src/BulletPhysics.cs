using System.Collections.Generic;
using BulletXNA.BulletCollision;
using BulletXNA.BulletDynamics;
using Interfaces;
using Microsoft.Xna.Framework;

namespace BulletPhysics
{
    /// <summary>
    /// What a collision shape reports when the editor picks it.
    /// </summary>
    public class BulletCollideInfo
    {
        public object userData;

        /// <summary>
        /// Priority, cost and caps order the editor's picks; the editor keeps that order itself.
        /// </summary>
        public BulletCollideInfo(IDrawableNode owner, int priority, int cost, int caps)
        {
            Owner = owner;
        }

        public IDrawableNode Owner { get; private set; }
    }

    public static class DefaultProperties
    {
        public const int BasicPickGroup = 64;
        public const int PickPriority = 1;
        public const int PickCost = 1;
        public const int PickCaps = 0;
    }

    /// <summary>
    /// The physics world bodies are kept in. The physics engine is a stand-in, so nothing moves.
    /// </summary>
    public static class BasicSimulation
    {
        public static DynamicsWorld DynamicsWorld { get; } = new DynamicsWorld();

        public static RigidBody LocalCreateRigidBody(float mass, ref Matrix startTransform, CollisionShape shape, bool isKinematic, CollisionFilterGroups group, CollisionFilterGroups mask)
        {
            return new RigidBody(mass, startTransform, shape);
        }

        public static void RemoveRigidBody(RigidBody body)
        {
            DynamicsWorld.RemoveRigidBody(body);
        }
    }

    public class DynamicsWorld
    {
        private readonly List<RigidBody> _bodies = new List<RigidBody>();

        public RigidBody[] Bodies
        {
            get { lock (_bodies) return _bodies.ToArray(); }
        }

        public void AddRigidBody(RigidBody body)
        {
            lock (_bodies) _bodies.Add(body);
        }

        public void RemoveRigidBody(RigidBody body)
        {
            lock (_bodies) _bodies.Remove(body);
        }
    }
}
