/*
 * Lets a user drag the control points of a CustomModel in the editor. Beginning an edit copies the
 * model's points, places one picking sphere per point in the physics world and adds this node to
 * the scene, where it draws the points as a line strip over a translucent triangle strip. Picking
 * a sphere attaches the axis manipulator to that point, and moving the manipulator updates the
 * local copy, the GPU buffer and the sphere. On mouse-up the copy is written back to the model,
 * which is removed, rebuilt and re-added; ending the edit removes the spheres and the buffer
 * again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using BasicEffect = Microsoft.Xna.Framework.Graphics.BasicEffect;
using Effect = Microsoft.Xna.Framework.Graphics.Effect;
using BPEffect = Interfaces.ICoreResourceEffect;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BulletPhysics;
using BulletXNA.BulletCollision;
using BulletXNA.BulletDynamics;
using BulletXNA.LinearMath;
using Editor.Controls3D;
using EngineCore;
using EngineCoreData;
using EngineCoreData.Resource;
using Interfaces;
using EngineCoreData.GameObject;
using PinballShared;

namespace Drawables
{
    public class ModelSubEdit : DrawableNode, IEdit
    {
        CustomModel theModel;
        ISpecEditor theSpecEditor;
        protected Effect outlineEffect;
        protected int vertIndex;
        BulletCollideInfo pickInfo = null;
        private VertexBuffer verticesBuffer;
        ModelPartsMaterialData modelPartsMatData;
        List<RigidBody> spherePickList = new List<RigidBody>();
        List<Vector3> Vertices;
        BasicEffect basicEffect;
        
        MouseButtons buttonState;
        bool pointsMoved;

        /// <summary>
        /// The getters return constants and the setters discard the value, so this helper node
        /// never reports itself as spawned or shown in the editor tree.
        /// </summary>
        public override bool IsSpawned
        {
            get { return false; }
            set { ; }
        }
        public override bool HideFromEditorTree
        {
            get { return true; }
            set { ; }
        }
        
        
        /// <summary>
        /// Subscribes to the model's selection event; Dispose removes the subscription again.
        /// </summary>
        public ModelSubEdit(CustomModel theModel)
        {
            this.theModel = theModel;
            theModel.ObjectSelected += new ObjectSelectedDelegate(PickObject);
        }
        
        /// <summary>
        /// Reacts only to picks whose collide info carries an int user data, which
        /// GeneratePickingSpheres sets to the point index, and only when the pick differs from the
        /// last one, so picking the same sphere again keeps the current manipulator. A fresh
        /// Transform is placed at the point and its change event is hooked to the handler below.
        /// </summary>
        void PickObject(object sender)
        {
            base.OnSelect(sender);

            BulletCollideInfo bInfo = sender as BulletCollideInfo;
            if (bInfo != null && bInfo.userData is int && bInfo != pickInfo)
            {
                this.pickInfo = bInfo;
                vertIndex = (int)bInfo.userData;
                theSpecEditor.ModelViewerControl.AxisManipulator.Transform = new Editor.Controls3D.Transform();
                theSpecEditor.ModelViewerControl.AxisManipulator.Transform.Translation = this.Vertices[vertIndex];
                theSpecEditor.ModelViewerControl.AxisManipulator.Transform.TransformChanged += new TranformChangedDelegate(theSpecEditor_TransformHandler);
            }            
        }
        /// <summary>
        /// Writes the manipulator's position into the local copy only; the model is not touched
        /// until OnMouseUp. The whole point array is uploaded again, the picking sphere follows the
        /// point, and pointsMoved marks the drag for commit.
        /// </summary>
        void theSpecEditor_TransformHandler(object caller)
        {
            this.Vertices[vertIndex] = theSpecEditor.ModelViewerControl.AxisManipulator.Transform.Translation;
            verticesBuffer.SetData(Vertices.ToArray());
            spherePickList[vertIndex].Translation = theSpecEditor.ModelViewerControl.AxisManipulator.Transform.Translation;
            pointsMoved = true;

        }
        
        /// <summary>
        /// theSpecEditor must already be set by BeginEdit, because picks later use it. The basic
        /// effect is recreated only when it is missing or disposed, which is the state Dispose
        /// leaves it in.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            ICoreResourceEffect effectResource = GameCore.LoadEffect("EdgeAddEffect.fx");
            outlineEffect = effectResource.Effect;
            if (basicEffect == null || basicEffect.IsDisposed)
            {
                basicEffect = new BasicEffect(GameCore.Game.GraphicsDevice);
            }
            
            RefreshModelDData();
            
        }
        /// <summary>
        /// ToList makes a separate list, so dragging changes this copy and not the model's points.
        /// The spheres are destroyed before being regenerated so no bodies from an earlier session
        /// remain.
        /// </summary>
        public void RefreshModelDData()
        {
            this.Vertices = theModel.Vertices.ToList();
            DestroyPickingSpheres();
            GeneratePickingSpheres();
            GenerateModelPartsMatData();
        }
        
        /// <summary>
        /// Each point gets a body with a 0.5-radius sphere at its position, and its collide info
        /// stores the point's index; for example the third point carries userData 2, which
        /// PickObject reads back as vertIndex. No contact response keeps the spheres from pushing
        /// other bodies, and disabled deactivation keeps them active for picking.
        /// </summary>
        void GeneratePickingSpheres()
        {
            spherePickList.Clear();
            int index = 0;
            VTLock._mutexBulletThread.WaitOne();
            VTLock._mutexUpdateThread.WaitOne();
            foreach (var vertex in Vertices)
            {
                CollisionFilterGroups pickGroup = (CollisionFilterGroups)DefaultProperties.BasicPickGroup;
                var sphere = new SphereShape(0.5f);
                var bulletInfo = new BulletCollideInfo(theModel, DefaultProperties.PickPriority, DefaultProperties.PickCost, DefaultProperties.PickCaps) {userData = index};
                sphere.SetUserPointer(bulletInfo);
                var sphereWorld = Matrix.CreateTranslation(vertex);
                var body = BasicSimulation.LocalCreateRigidBody(10f, ref sphereWorld, sphere, false, pickGroup, pickGroup);
                body.ForceActivationState(ActivationState.DISABLE_DEACTIVATION);
                body.SetWorldTransform((IndexedMatrix)sphereWorld);
                
                body.SetCollisionFlags(CollisionFlags.CF_NO_CONTACT_RESPONSE);
                // The bullet mutex is already held from above; a Mutex owned by the current thread
                // can be acquired again and must be released once per acquire, which the matching
                // release does.
                VTLock._mutexBulletThread.WaitOne();
                BasicSimulation.DynamicsWorld.AddRigidBody(body);
                VTLock._mutexBulletThread.ReleaseMutex();
                spherePickList.Add(body);
                body.SetUserPointer(bulletInfo);
                index++;
            }
            VTLock._mutexBulletThread.ReleaseMutex();
            VTLock._mutexUpdateThread.ReleaseMutex();
        }

        /// <summary>
        /// Removes each body through the simulation and clears the list; with an empty list it does
        /// nothing.
        /// </summary>
        void DestroyPickingSpheres()
        {
            foreach (var body in spherePickList)
            {
                BasicSimulation.RemoveRigidBody(body);
            }
            spherePickList.Clear();

        }
        /// <summary>
        /// Disposes any previous buffer before building a new one; the material data is rebuilt on
        /// each refresh and its draw callback is hooked to the method below.
        /// </summary>
        void GenerateModelPartsMatData()
        {
            if (verticesBuffer != null)
            {
                verticesBuffer.Dispose();
            }
            // Position-only buffer sized to the point count; with zero points there is nothing to
            // draw and no buffer is made.
            if (Vertices.Count > 0)
            {
                verticesBuffer = new VertexBuffer(GameCore.Game.GraphicsDevice, VertexPosition.VertexDeclaration, Vertices.Count, BufferUsage.None);
                verticesBuffer.SetData(Vertices.ToArray());
            }

            modelPartsMatData = new EngineCoreData.Resource.ModelPartsMaterialData(this);
            modelPartsMatData.IsBasicEffect = false;
            modelPartsMatData.NoDeferred = true;

            modelPartsMatData.BasicEffectDraw += new BasicEffectDrawCallback(theModelPartsMatData_BasicEffectDraw);
        }

        /// <summary>
        /// Draws from the position buffer built in GenerateModelPartsMatData: first the outline
        /// effect over all points, then, from three points up, a red triangle strip at 25% alpha
        /// over the same points with lighting and textures off.
        /// </summary>
        void theModelPartsMatData_BasicEffectDraw(IRenderTracer renderTracer, IModelPartsMaterialData modelPartsData)
        {
            GameCore.RenderContext.GraphicsDevice.SetVertexBuffer(verticesBuffer);
            outlineEffect.Parameters["World"].SetValue(WorldTransform);
            // theCameraPosition gets the inverse of the view matrix, which is the camera's world
            // matrix and not a position vector.
            outlineEffect.Parameters["theCameraPosition"].SetValue(Matrix.Invert(renderTracer.View));
            outlineEffect.Parameters["View"].SetValue(renderTracer.View);
            outlineEffect.Parameters["Projection"].SetValue(renderTracer.Projection);
            // Height over width; for example a 1280x720 viewport gives 720 / 1280 = 0.5625.
            outlineEffect.Parameters["NormalMatrixX"].SetValue((float)renderTracer.Viewport.Height / (float)renderTracer.Viewport.Width);
            outlineEffect.CurrentTechnique.Passes[0].Apply();
            // A line strip of n points has n - 1 segments.
            GameCore.RenderContext.RenderTracer.Device.DrawPrimitives(PrimitiveType.LineStrip, 0, Vertices.Count - 1);

            // A triangle strip of n points makes n - 2 triangles, so three points give one
            // triangle and five give three.
            if (Vertices.Count > 2)
            {
                basicEffect.LightingEnabled = false;
                basicEffect.TextureEnabled = false;
                basicEffect.Alpha = 0.25f;
                basicEffect.DiffuseColor = Color.Red.ToVector3();
                basicEffect.VertexColorEnabled = false;
                basicEffect.World = WorldTransform;
                basicEffect.View = renderTracer.View;
                basicEffect.Projection = renderTracer.Projection;
                basicEffect.CurrentTechnique.Passes[0].Apply();
                GameCore.RenderContext.RenderTracer.Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, Vertices.Count - 2);
            }
        }

        protected override void OnDraw(ref IRenderTracer renderTracer)
        {
            base.OnDraw(ref renderTracer);
            // Queued only in the diffuse or G-buffer passes, so the outline is added once per
            // camera pass, and only when it has at least one segment.
            if ((GameCore.RenderContext.IsDiffusePass || GameCore.RenderContext.IsGBufferPass) && Vertices.Count > 1)
            {

                GameCore.BatchRenderBag[renderTracer.Camera].Add(this.modelPartsMatData);
            }
        }

        
        
        /// <summary>
        /// Unhooks the selection event first so the model stops calling into this editor, then
        /// removes the spheres; each graphics resource is disposed only if it is still live, and is
        /// then set to null.
        /// </summary>
        public override void Dispose()
        {
            theModel.ObjectSelected -= PickObject;
            DestroyPickingSpheres();
            base.Dispose();
            if (basicEffect != null)
            {
                if (!basicEffect.IsDisposed)
                {
                    basicEffect.Dispose();
                    basicEffect = null;
                }
            }
            if (verticesBuffer != null)
                if (!verticesBuffer.IsDisposed)
                {
                    verticesBuffer.Dispose();
                    verticesBuffer = null;
                }
        }

        #region IEdit Members

        /// <summary>
        /// The spec editor is stored before Initialize so later picks can reach the axis
        /// manipulator, and the node is then added to the scene root so it is drawn.
        /// </summary>
        public void BeginEdit(ISpecEditor specEditor)
        {
            theSpecEditor = specEditor;
            Initialize();
            TalonGame.Game.CurrentGameLevel.SceneWorldRoot.AddChild(this);
        }

        /// <summary>
        /// Holds the bullet, update and page-flip mutexes for the whole teardown and releases them
        /// in reverse order, so the node, the spheres and the buffer are removed while no other
        /// holder of these mutexes can run. The manipulator is then handed back to the editor's
        /// selected model.
        /// </summary>
        public void EndEdit(ISpecEditor specEditor)
        {
            VTLock._mutexBulletThread.WaitOne();
            VTLock._mutexUpdateThread.WaitOne();
            VTLock._mutexPageFlip.WaitOne();
            TalonGame.Game.CurrentGameLevel.SceneWorldRoot.RemoveChild(this);
            DestroyPickingSpheres();
            if (verticesBuffer != null)
            {
                if (!verticesBuffer.IsDisposed)
                {
                    verticesBuffer.Dispose();
                    verticesBuffer = null;
                }
            }
            if (theSpecEditor != null)
            {
                if (theSpecEditor.ModelViewerControl.AxisManipulator != null)
                {
                    theSpecEditor.ModelViewerControl.AxisManipulator.Transform = theSpecEditor.CurSelectedModel;
                }
            }
            VTLock._mutexPageFlip.ReleaseMutex();
            VTLock._mutexUpdateThread.ReleaseMutex();
            VTLock._mutexBulletThread.ReleaseMutex();
        }
        /// <summary>
        /// Only records the button state.
        /// </summary>
        public void OnMouseClick(MouseButtons buttonState, Vector2 mousePos)
        {
            this.buttonState = buttonState;
        }

        /// <summary>
        /// Commits a drag: the model is queued for removal, its points are replaced by the edited
        /// copy, it is flagged for rebuild and reinitialized, and then it is queued for re-adding
        /// to the scene root. Nothing happens if no point moved, and pointsMoved is cleared either
        /// way, so a later release without a drag does nothing.
        /// </summary>
        public void OnMouseUp(MouseButtons buttonState, Vector2 mousePos)
        {
            if (pointsMoved)
            {

                VTLock._mutexBulletThread.WaitOne();
                VTLock._mutexUpdateThread.WaitOne();
                VTLock._mutexPageFlip.WaitOne();
                try
                {
                    RemovalItem.AddRemovalItem(theModel, false);

                    theModel.Vertices.Clear();
                    theModel.Vertices.AddRange(Vertices);
                    theModel.Rebuild = true;
                    theModel.Initialize();

                    AdditionItem.AddAditionItem(TalonGame.Game.CurrentGameLevel.SceneWorldRoot, theModel);
                    // This reinitializes the editor node itself, not the model.
                    base.Initialize();
                }
                finally
                {
                    // Released also when the rebuild throws, so the other threads are not blocked.
                    VTLock._mutexPageFlip.ReleaseMutex();
                    VTLock._mutexBulletThread.ReleaseMutex();
                    VTLock._mutexUpdateThread.ReleaseMutex();
                }

            }
            pointsMoved = false;
        }

        public void OnMouseMove(MouseButtons buttonState, Vector2 mousePos)
        {

        }

        #endregion

        #region IEdit Members


        /// <summary>
        /// Returns the editor itself as its interface object.
        /// </summary>
        public object GetInterface()
        {
            return this;
        }

        #endregion
    }
}
