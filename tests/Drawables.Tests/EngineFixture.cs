using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Drawables;
using EngineCore;
using Interfaces;
using Microsoft.Xna.Framework;
using Xunit;

// All tests share one graphics device: the engine is started once, through its own start-up.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Drawables.Tests
{
    public class EngineFixture
    {
        public EngineFixture()
        {
            TalonGame.Start();
        }
    }

    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture> { }

    internal static class Build
    {
        /// <summary>
        /// A shaft of the given shape whose curves hold one key per point, built.
        /// </summary>
        public static Shaft Shaft(Shaft.ShapeType shape, params Vector3[] points)
        {
            var shaft = new Shaft(shape);
            for (int i = 0; i < points.Length; i++)
            {
                shaft.CurveX.Keys.Add(new CurveKey(i, points[i].X));
                shaft.CurveY.Keys.Add(new CurveKey(i, points[i].Y));
                shaft.CurveZ.Keys.Add(new CurveKey(i, points[i].Z));
            }
            shaft.Initialize();
            return shaft;
        }

        public static readonly Vector3[] FourPoints = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(2, 0.5f, 0), new Vector3(3, 0, 0) };

        /// <summary>
        /// Setting a property to its own value leaves the model as it is; a new value rebuilds it
        /// and turns BVH collision off.
        /// </summary>
        public static void AssertRebuildsOnlyOnChange(CustomModel model, string name, object value)
        {
            var property = model.GetType().GetProperty(name);
            var useBvh = model.GetType().GetProperty("UseBvhCollision");
            var buffer = Parts(model)[0].VertexBuffer;

            property.SetValue(model, property.GetValue(model));
            Assert.Same(buffer, Parts(model)[0].VertexBuffer);
            Assert.True((bool)useBvh.GetValue(model));

            property.SetValue(model, value);
            Assert.Equal(value, property.GetValue(model));
            Assert.NotSame(buffer, Parts(model)[0].VertexBuffer);
            Assert.False((bool)useBvh.GetValue(model));
        }

        public static void AssertSpawnedIsNotSaved(CustomModel model)
        {
            model.IsSpawned = true;

            Assert.False(model.SerializeOjects(out var bag, out var types));
            Assert.Null(bag);
            Assert.Null(types);
        }

        /// <summary>
        /// Holds the page-flip lock on another thread: the edit must wait for it, then finish.
        /// </summary>
        public static void AssertWaitsForPageFlip(Action edit)
        {
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                var holder = new Thread(() =>
                {
                    VTLock._mutexPageFlip.WaitOne();
                    held.Set();
                    release.Wait();
                    VTLock._mutexPageFlip.ReleaseMutex();
                });
                holder.Start();
                held.Wait();

                var task = Task.Run(edit);
                Assert.False(task.Wait(300));
                release.Set();
                Assert.True(task.Wait(30000));
                holder.Join();
            }
        }

        /// <summary>
        /// The edit's rebuild throws; another thread can then take each lock at once.
        /// </summary>
        public static void AssertFailedRebuildFreesTheLocks(Action edit)
        {
            Assert.ThrowsAny<ArgumentOutOfRangeException>(edit);
            foreach (var mutex in new[] { VTLock._mutexBulletThread, VTLock._mutexUpdateThread, VTLock._mutexPageFlip })
            {
                bool free = false;
                var other = new Thread(() =>
                {
                    free = mutex.WaitOne(0);
                    if (free)
                        mutex.ReleaseMutex();
                });
                other.Start();
                other.Join();
                Assert.True(free);
            }
        }

        public static Microsoft.Xna.Framework.Graphics.ModelMeshPartCollection Parts(CustomModel model)
        {
            return model.ModelData.Model.Meshes.Single().MeshParts;
        }
    }
}
