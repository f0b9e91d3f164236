using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EngineCoreData;
using EngineCoreData.Resource;
using Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace EngineCore
{
    /// <summary>
    /// The engine's game. Start runs it on a game thread of its own, as the editor's engine runs
    /// beside the editor's UI thread; other threads then use its graphics device, whose calls wait
    /// for the game loop. Its renderer is a plain stand-in: it draws the scene's nodes and hands
    /// each queued non-deferred material part to its own draw callback, nothing else.
    /// </summary>
    public class TalonGame : Game
    {
        private ManualResetEventSlim _initialized;

        private TalonGame()
        {
            new GraphicsDeviceManager(this) { GraphicsProfile = GraphicsProfile.HiDef };
            Content.RootDirectory = Path.Combine(AppContext.BaseDirectory, "Content");
            // Device calls from other threads wait for the loop's next tick, so it ticks often.
            TargetElapsedTime = TimeSpan.FromMilliseconds(4);
        }

        public static TalonGame Game { get; private set; }

        public GameLevel CurrentGameLevel { get; } = new GameLevel();

        /// <summary>
        /// The camera the scene is drawn with.
        /// </summary>
        public Camera Camera { get; } = new Camera();

        /// <summary>
        /// Starts the game on its own thread once per process and returns when its graphics device
        /// is ready.
        /// </summary>
        public static TalonGame Start()
        {
            lock (typeof(TalonGame))
            {
                if (Game != null)
                    return Game;
                var initialized = new ManualResetEventSlim();
                Exception failure = null;
                var thread = new Thread(() =>
                {
                    try
                    {
                        using (var game = new TalonGame { _initialized = initialized })
                            game.Run();
                    }
                    catch (Exception e)
                    {
                        failure = e;
                        initialized.Set();
                    }
                }) { IsBackground = true, Name = "Game" };
                thread.Start();
                initialized.Wait();
                if (Game == null)
                    throw new InvalidOperationException("The game did not start.", failure);
                return Game;
            }
        }

        protected override void Initialize()
        {
            base.Initialize();
            GameCore.Game = this;
            GameCore.ResourceManager = new ContentResourceManager(Content);
            GameCore.RenderContext.GraphicsDevice = GraphicsDevice;
            Camera.Device = GraphicsDevice;
            Game = this;
            _initialized.Set();
        }

        protected override void Update(GameTime gameTime)
        {
            RemovalItem.Apply(CurrentGameLevel.SceneWorldRoot);
            AdditionItem.Apply();
            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the scene in the diffuse pass into the camera's target. A frame in which another
        /// thread holds the page-flip lock (a model being rebuilt) only clears: the loop never
        /// waits on the locks, since that thread's own device calls wait for this loop.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.SetRenderTarget(Camera.RenderTarget);
            GraphicsDevice.Clear(Color.Black);
            if (VTLock._mutexPageFlip.WaitOne(0))
            {
                var context = GameCore.RenderContext;
                var bag = new List<ModelPartsMaterialData>();
                GameCore.BatchRenderBag[Camera] = bag;
                Camera.Viewport = GraphicsDevice.Viewport;
                context.RenderTracer = Camera;
                context.IsDiffusePass = true;
                CurrentGameLevel.SceneWorldRoot.Draw(Camera);
                // Non-deferred parts are drawn last, blended over what is there.
                GraphicsDevice.BlendState = BlendState.AlphaBlend;
                foreach (var part in bag)
                {
                    if (part.NoDeferred)
                        part.DrawBasicEffect(Camera);
                }
                context.IsDiffusePass = false;
                VTLock._mutexPageFlip.ReleaseMutex();
            }
            GraphicsDevice.SetRenderTarget(null);
            base.Draw(gameTime);
        }
    }

    public class GameLevel
    {
        public SceneNode SceneWorldRoot { get; } = new SceneNode();
    }

    /// <summary>
    /// The view a scene is drawn with, into RenderTarget or, without one, the back buffer.
    /// </summary>
    public class Camera : IRenderTracer
    {
        public Matrix View { get; set; } = Matrix.CreateLookAt(new Vector3(0, 0, 10), Vector3.Zero, Vector3.Up);
        public Matrix Projection { get; set; } = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 4f / 3f, 0.1f, 1000f);
        public RenderTarget2D RenderTarget { get; set; }
        public Viewport Viewport { get; internal set; }
        public GraphicsDevice Device { get; internal set; }

        object IRenderTracer.Camera
        {
            get { return this; }
        }
    }

    /// <summary>
    /// A node to take out of the scene at the game's next update, disposed if asked.
    /// </summary>
    public class RemovalItem
    {
        private static readonly ConcurrentQueue<Tuple<IDrawableNode, bool>> Queue = new ConcurrentQueue<Tuple<IDrawableNode, bool>>();

        public static void AddRemovalItem(IDrawableNode item, bool dispose)
        {
            Queue.Enqueue(Tuple.Create(item, dispose));
        }

        internal static void Apply(SceneNode root)
        {
            while (Queue.TryDequeue(out var removal))
            {
                root.RemoveChild(removal.Item1);
                if (removal.Item2)
                    removal.Item1.Dispose();
            }
        }
    }

    /// <summary>
    /// A node to add to a scene root at the game's next update, after that update's removals.
    /// </summary>
    public class AdditionItem
    {
        private static readonly ConcurrentQueue<Tuple<SceneNode, IDrawableNode>> Queue = new ConcurrentQueue<Tuple<SceneNode, IDrawableNode>>();

        public static void AddAditionItem(SceneNode root, IDrawableNode item)
        {
            Queue.Enqueue(Tuple.Create(root, item));
        }

        internal static void Apply()
        {
            while (Queue.TryDequeue(out var addition))
                addition.Item1.AddChild(addition.Item2);
        }
    }
}
