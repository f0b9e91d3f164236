using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BulletPhysics;
using Editor.Controls3D;
using EngineCore;
using EngineCoreData;
using Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace Drawables.Tests
{
    [Collection("Engine")]
    public class ModelSubEditTests
    {
        /// <summary>
        /// The editor's part: its 3D view's axis handle and the selected model's transform.
        /// </summary>
        private class SpecEditor : ISpecEditor
        {
            /// <summary>
            /// Starts with a fresh axis manipulator; the tests read its Transform to see which
            /// handle the edit set, and expect it back at CurSelectedModel after EndEdit.
            /// </summary>
            public ModelViewerControl ModelViewerControl { get; } = new ModelViewerControl { AxisManipulator = new AxisManipulator() };
            public Transform CurSelectedModel { get; } = new Transform();
        }

        /// <summary>
        /// Saves a shaft to a property bag and loads it again through CreateObject, so the edits
        /// run on a restored model.
        /// </summary>
        private static Shaft RestoredShaft()
        {
            var saved = Build.Shaft(Shaft.ShapeType.Guide, Build.FourPoints);
            saved.SerializeOjects(out var bag, out _);
            return (Shaft)new Shaft().CreateObject(bag, GameCore.ResourceManager, new SceneRoots { WorldRoot = new SceneNode() });
        }

        private static BulletCollideInfo[] Spheres(CustomModel model)
        {
            // Collects only this model's spheres, ordered by the int in userData, so spheres[2]
            // belongs to the third point in these tests.
            return BasicSimulation.DynamicsWorld.Bodies.Select(b => b.UserPointer).OfType<BulletCollideInfo>().Where(i => i.Owner == model).OrderBy(i => (int)i.userData).ToArray();
        }

        private static SceneNode Root
        {
            get { return TalonGame.Game.CurrentGameLevel.SceneWorldRoot; }
        }

        /// <summary>
        /// Polls every 10 ms and fails after 10 s, for results such as the shaft rejoining the
        /// scene root.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void DraggedPointRebuildsTheModelOnRelease()
        {
            var shaft = RestoredShaft();
            var editor = new SpecEditor();
            var edit = shaft.GetEditModifier();
            // Each call returns the same modifier object.
            Assert.Same(edit, shaft.GetEditModifier());

            edit.BeginEdit(editor);
            var spheres = Spheres(shaft);
            Assert.Equal(4, spheres.Length);
            Assert.Contains((IDrawableNode)edit, Root.Children);

            shaft.OnSelect(spheres[2]);
            var handle = editor.ModelViewerControl.AxisManipulator.Transform;
            Assert.Equal(Build.FourPoints[2], handle.Translation);

            var buffer = Build.Parts(shaft)[0].VertexBuffer;
            var moved = new Vector3(2, 5, 0);
            // Moving the handle moves only the sphere; the mesh's vertex buffer stays the same
            // until release.
            handle.Translation = moved;
            var sphere = BasicSimulation.DynamicsWorld.Bodies.Single(b => b.UserPointer == spheres[2]);
            Assert.Equal(moved, sphere.Translation);
            Assert.Same(buffer, Build.Parts(shaft)[0].VertexBuffer);

            // A click followed by a release ends the drag, and the point, the Y curve key and the
            // bounding box then take the new position (2, 5, 0).
            edit.OnMouseClick(MouseButtons.Left, Vector2.Zero);
            edit.OnMouseUp(MouseButtons.Left, Vector2.Zero);
            Assert.Equal(moved, shaft.Vertices[2]);
            Assert.Equal(5, shaft.CurveY.Keys[2].Value);
            var box = shaft.ModelData.MeshBoundingBox;
            // The mesh box is local, so the shaft's translation is added before testing whether
            // the box contains the point.
            Assert.Equal(ContainmentType.Contains, new BoundingBox(box.Min + shaft.Translation, box.Max + shaft.Translation).Contains(moved));
            WaitFor(() => Root.Children.Contains(shaft));

            edit.EndEdit(editor);
            Assert.DoesNotContain((IDrawableNode)edit, Root.Children);
            Assert.Empty(Spheres(shaft));
            Assert.Same(editor.CurSelectedModel, editor.ModelViewerControl.AxisManipulator.Transform);
        }

        [Fact]
        public void OnlyANewSphereIsPickedAndOnlyADragRebuilds()
        {
            var shaft = RestoredShaft();
            var editor = new SpecEditor();
            var edit = shaft.GetEditModifier();
            edit.BeginEdit(editor);
            var spheres = Spheres(shaft);
            var buffer = Build.Parts(shaft)[0].VertexBuffer;
            try
            {
                // A collide info whose userData is not an index and an object that is no collide
                // info are both ignored, so no handle is set.
                shaft.OnSelect(new BulletCollideInfo(shaft, 1, 1, 0) { userData = "no index" });
                shaft.OnSelect("not a sphere");
                Assert.Null(editor.ModelViewerControl.AxisManipulator.Transform);

                shaft.OnSelect(spheres[1]);
                var handle = editor.ModelViewerControl.AxisManipulator.Transform;
                // Picking the same sphere again keeps the same handle transform.
                shaft.OnSelect(spheres[1]);
                Assert.Same(handle, editor.ModelViewerControl.AxisManipulator.Transform);

                // A release with no click before it leaves the vertex buffer as it was.
                edit.OnMouseUp(MouseButtons.Left, Vector2.Zero);
                Assert.Same(buffer, Build.Parts(shaft)[0].VertexBuffer);
            }
            finally
            {
                edit.EndEdit(editor);
            }
        }

        [Fact]
        public void AModelWithoutPointsIsEditedWithNothingToDraw()
        {
            var peg = new Peg();
            peg.Initialize();
            var editor = new SpecEditor();
            var edit = peg.GetEditModifier();

            edit.BeginEdit(editor);
            try
            {
                Assert.Empty(Spheres(peg));
                // Frames are drawn with the edit in the scene, and the game still answers.
                Thread.Sleep(100);
                // A device call from another thread must finish within 5 s, showing the game still
                // answers with an empty edit in the scene.
                var deviceCall = new Thread(() => new RenderTarget2D(GameCore.Game.GraphicsDevice, 4, 4).Dispose()) { IsBackground = true };
                deviceCall.Start();
                Assert.True(deviceCall.Join(5000));
            }
            finally
            {
                edit.EndEdit(editor);
                peg.Dispose();
            }
        }

        private static int YellowPixels(RenderTarget2D target)
        {
            var pixels = new Color[target.Width * target.Height];
            target.GetData(pixels);
            // Counts near-yellow pixels: red and green above 200, blue below 50.
            return pixels.Count(p => p.R > 200 && p.G > 200 && p.B < 50);
        }

        [Fact]
        public void OutlineIsDrawnWhileEditing()
        {
            var shaft = RestoredShaft();
            var editor = new SpecEditor();
            var edit = shaft.GetEditModifier();
            var camera = TalonGame.Game.Camera;
            // PreserveContents keeps the target's pixels from frame to frame for the polling reads
            // below.
            var target = new RenderTarget2D(GameCore.Game.GraphicsDevice, 160, 120, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            // Places the camera 6 units in front of the middle of the points, which span X 0..3,
            // so the outline falls in view.
            camera.View = Matrix.CreateLookAt(new Vector3(1.5f, 0, 6), new Vector3(1.5f, 0, 0), Vector3.Up);
            camera.RenderTarget = target;
            try
            {
                edit.BeginEdit(editor);
                // The test expects more than 50 yellow pixels while editing and none after
                // EndEdit, so the outline is drawn only in edit mode.
                WaitFor(() => YellowPixels(target) > 50);

                edit.EndEdit(editor);
                WaitFor(() => YellowPixels(target) == 0);
            }
            finally
            {
                // Cleared in finally so later tests no longer render into this target, even after
                // a failure.
                camera.RenderTarget = null;
            }
        }
    }
}
