/*
 * Builds indexed triangle geometry for simple solid parts and appends it to buffers and counters
 * the caller owns. Nuts, spacers and pegs get a profile from Shapes, and LatheShape spins it
 * around the Y axis. ExtrudeShapeAlongCurve sweeps a profile along a curve made of three component
 * curves, and ImportNativeMesh copies mesh parts out of a loaded model. The lathe and sweep
 * builders lay vertices out as rings of profile points and let BuildGeometry write texture
 * coordinates, face frames and triangles. Each builder then appends its vertices, its indices and
 * a SubObjectInfo, and advances the running primitive, vertex and index counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EngineCoreData.GameObject;
using Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PinballShared;

namespace Drawables {
	/// <summary>
	/// Holds only static helpers, so all state lives in the lists and counters that callers pass by
	/// ref.
	/// </summary>
	public class ObjectHelper {

		/// <summary>
		/// Spins the nut profile through a full turn in 24 rings; LatheShape shows how the ring
		/// count maps to an angle.
		/// </summary>
		public static void CreateNut(ShapeOrientation orientation, ref List<ShaftVertexFormat> currentVertices, ref List<int> currentIndices, ref int numPrimitives, ref int numVertices, ref int numIndices, ref List<SubObjectInfo> subParts,Matrix transform, float heightScale, float widthScale) {

			Shape objShape = Shapes.CreateNutShape(transform, widthScale, heightScale, orientation);

			LatheShape(objShape, 360, 24, ref numPrimitives, ref numVertices, ref numIndices, ref currentVertices, ref currentIndices, ref subParts);

		}

		/// <summary>
		/// Uses the same 24-ring lathe as CreateNut, with the spacer profile.
		/// </summary>
		public static void CreateSpacer(ShapeOrientation orientation, ref List<ShaftVertexFormat> currentVertices, ref List<int> currentIndices, ref int numPrimitives, ref int numVertices, ref int numIndices, ref List<SubObjectInfo> subParts, Matrix transform, float heightScale, float widthScale) {

			Shape objShape = Shapes.CreateSpacerShape(transform, widthScale, heightScale, orientation);

			LatheShape(objShape, 360, 24, ref numPrimitives, ref numVertices, ref numIndices, ref currentVertices, ref currentIndices, ref subParts);

		}

		public static void CreatePeg(
			int segments,
			bool topBevel,
			float topBevelOffset,
			float topBevelInset,
			bool splitPerVertexNormal,

				ShapeOrientation shapeOrientation,
			ref List<ShaftVertexFormat> currentVertices,
			ref List<int> currentIndices,
			ref int numPrimitives,
			ref int numVertices,
			ref int numIndices,
			ref List<SubObjectInfo> subParts,
			Matrix transform,
			float radiusScale, float heightScale, bool hasWedge = false, float wedgeRadius = 0.8f, float wedgeHeightScale = 0.2f, float wedgeOffset = 0.9f) {

			Shape objShape = Shapes.CreatePegShape(transform, radiusScale, heightScale, topBevel, topBevelOffset, topBevelInset,hasWedge,wedgeRadius,wedgeHeightScale,wedgeOffset, shapeOrientation);

			// The ring count comes from segments here, and splitPerVertexNormal can give every
			// triangle its own three vertices with a flat face frame.
			LatheShape(objShape, 360, segments, ref numPrimitives, ref numVertices, ref numIndices, ref currentVertices, ref currentIndices, ref subParts, true, Vector3.Zero, 0, 1, true, splitPerVertexNormal);

		}
		/// <summary>
		/// Scales each point component by component first and then applies tx, replacing the list
		/// entries in place; for example, point (1, 0, 2) with radius (2, 1, 0.5) becomes (2, 0, 1)
		/// before the transform.
		/// </summary>
		public static void Transformpoints(ref List<Vector3> list, Matrix tx, Vector3 radius) {


			for (int i = 0; i < list.Count; i += 1) {

				list[i] = Vector3.Transform(list[i] * radius, tx);
			}

		}

	
		/// <summary>
		/// extrudes transformed vertices along a set of discrete points along a curve
		/// to create a solid object
		/// </summary>
		public static Dictionary<int, List<Vector3>> ExtrudePointsAlongCurve(List<Vector3> pointList, ICurve curveX, ICurve curveY, ICurve curveZ, int steps, Matrix startRotation, bool optimize = true, Vector3 shapeoffset = default(Vector3), float curveStart = 0, float curveEnd = 1, bool transformpoints = true) {

			// Passes Vector3.Up and unit start and end radii, so every ring keeps the profile's
			// own size.
			return ExtrudePointsAlongCurve(Vector3.Up, pointList, curveX, curveY, curveZ, steps, startRotation, Vector3.One, Vector3.One, optimize, shapeoffset, curveStart, curveEnd, transformpoints);
		}

		/// <summary>
		/// extrudes transformed vertices along a curve
		/// to create a solid object
		/// </summary>
		protected static void ExtrudeShapePointsAlongCurve(List<Vector3> pointList, ref int numPrimitives, ref int numVertices, ref int totalIndices, ref List<ShaftVertexFormat> currentVertices, ref List<int> indexBufList, ref List<SubObjectInfo> subParts, ICurve curveX, ICurve curveY, ICurve curveZ, int steps, Matrix startRotation, bool optimize = true, Vector3 shapeoffset = default(Vector3), float curveStart = 0, float curveEnd = 1, bool transformpoints = true) {
			// Turns the swept rings into a vertex grid and triangles in the same way as
			// LatheShape, but without the per-face split option.
			var res = ExtrudePointsAlongCurve(Vector3.Up, pointList, curveX, curveY, curveZ, steps, startRotation, Vector3.One, Vector3.One, optimize, shapeoffset, curveStart, curveEnd, transformpoints);
			// Vertices are stored ring by ring, so point p of ring r sits at r * pointList.Count +
			// p.
			var extruded = new ShaftVertexFormat[res.Count * pointList.Count];

			foreach (var i in res.Keys) {
				var pos = i * pointList.Count;
				var offset = 0;
				foreach (var v in res[i]) {

					extruded[pos + offset] = new ShaftVertexFormat(v, Vector3.One, Vector2.Zero);
					offset += 1;
				}
			}



			// res keys run 0..Count-1 over the rings actually kept, also when optimize drops steps.
			var totalnewPrims = (pointList.Count - 1) * (res.Keys.Count - 1) * 2;
			// For example, a 4-point profile over 3 kept rings gives 3 * 2 * 2 = 12 triangles and
			// 36 indices.
			numPrimitives += totalnewPrims;
			var totalnewIndices = totalnewPrims * 3;

			totalIndices += totalnewIndices;
			var indexbuf = new int[totalnewIndices];
			// This must run before currentVertices grows, because BuildGeometry adds
			// currentVertices.Count to every index so that it points at where these vertices will
			// land.
			BuildGeometry(res, extruded, indexbuf, currentVertices);
			numVertices += (pointList.Count * res.Keys.Count);
			indexBufList.AddRange(indexbuf);

			currentVertices.AddRange(extruded);

			// The indices were appended just above, so Count - totalnewIndices is the position
			// where this part's indices begin.
			subParts.Add(new SubObjectInfo(0, indexBufList.Count - totalnewIndices, totalnewIndices, extruded.Length, totalnewPrims, extruded.Select(x => x.Position).ToList(), indexbuf.ToList(), extruded.Select(x => x.Position).ToList() ));


		}

		/// <summary>
		/// Rotates copies of the profile about the Y axis into steps rings, turning each ring by
		/// angleDeg / (steps - 1) from the one before. For 360 degrees and 24 steps, each ring
		/// turns 360/23, about 15.65 degrees, so ring 23 lands on ring 0. This closes the surface
		/// with a duplicated seam rather than with shared vertices.
		/// </summary>
		protected static void LatheShape(Shape shape, float angleDeg, float steps, ref int numPrimitives, ref int numVertices, ref int totalIndices, ref List<ShaftVertexFormat> currentVertices, ref List<int> indexBufList, ref List<SubObjectInfo> subParts,
						bool optimize=true, Vector3 shapeoffset = default(Vector3), float curveStart = 0, float curveEnd = 1, bool transformpoints = true, bool splitPerVertexNormal=false) {

			var res = new Dictionary<int, List<Vector3>>();
			var partAngle = MathHelper.ToRadians(angleDeg) / (steps - 1);

			// Each ring starts from a fresh copy of the profile points, so the rotations do not
			// accumulate.
			for (int i = 0; i < steps; i += 1) {
			
				var transformed = shape.Points.ToList();

				Transformpoints(ref transformed, Matrix.CreateRotationY(-i * partAngle), Vector3.One);
				res.Add(i, transformed);
			}

			//extract the positional information as our source temporary list to hold the extruded vertices created
			var extruded = new ShaftVertexFormat[res.Count * shape.Points.Count];


			foreach (var i in res.Keys) {
				var pos = i * shape.Points.Count;
				var offset = 0;
				foreach (var v in res[i]) {
					
					extruded[pos + offset] = new ShaftVertexFormat(v, Vector3.One, Vector2.Zero);
					offset += 1;
				}
			}
		
			// Without the split, neighbouring quads share vertices, and each shared vertex keeps
			// the face frame of the last quad that BuildGeometry wrote over it.
			if (!splitPerVertexNormal) {
				var totalnewPrims = (shape.Points.Count - 1) * (res.Keys.Count - 1) * 2;
				numPrimitives += totalnewPrims;
				var totalnewIndices = totalnewPrims * 3;
				
				totalIndices += totalnewIndices;
				var indexbuf = new int[totalnewIndices];
				
				// The indices are built before currentVertices grows, so they use the base offset
				// where these vertices will be appended.
				BuildGeometry(res, extruded, indexbuf, currentVertices);
				
				numVertices += (shape.Points.Count * res.Keys.Count);
				currentVertices.AddRange(extruded);
				
				// indexBufList.Count is read before this part's indices are appended, which is
				// where they will start.
				subParts.Add(new SubObjectInfo(0, indexBufList.Count, totalnewIndices, extruded.Length, totalnewPrims, extruded.Select(x => x.Position).ToList(), indexbuf.ToList(), currentVertices.Select(x=>x.Position).ToList()));

				indexBufList.AddRange(indexbuf);
			} else {
				// These counts only size the grid triangulation; the counters are advanced from
				// the split result, which has one vertex per index.
				var totalnewPrims = (shape.Points.Count - 1) * (res.Keys.Count - 1) * 2;
				var totalnewIndices = totalnewPrims * 3;

				var indexbuf = new int[totalnewIndices];
				BuildGeometry(res, extruded, indexbuf, currentVertices);
				var ibl = indexbuf.ToList();
				var ls = extruded.ToList();
				// Passing currentVertices.Count lets the split map BuildGeometry's absolute
				// indices back to positions in ls, and then issue new absolute indices from the
				// same base.
				SplitPerVertexNormal(ref ls, ref ibl, currentVertices.Count);
				numPrimitives += ibl.Count/3;
				totalIndices += ibl.Count;
				
				numVertices += ls.Count;
				currentVertices.AddRange(ls);

				subParts.Add(new SubObjectInfo(0, indexBufList.Count, ibl.Count, ls.Count, ibl.Count/3, ls.Select(x => x.Position).ToList(), ibl.ToList(), currentVertices.Select(x => x.Position).ToList()));

				indexBufList.AddRange(ibl);
			}
		}

		/// <summary>
		/// Loads the model at path and appends each mesh part whose vertex layout it can read.
		/// Positions are scaled by widthScale on X and Z and by heightScale on Y, then lifted by
		/// offset. New indices are based on numVertices rather than currentVertices.Count, so the
		/// caller's counter must equal the shared list's length on entry. A part that fails any
		/// check adds nothing, because all the appends come last inside the try.
		/// </summary>
		public static void ImportNativeMesh(string path, ref int numPrimitives, ref int numVertices, ref int totalIndices, ref List<ShaftVertexFormat> currentVertices, ref List<int> indexBufList, ref List<SubObjectInfo> subParts, float widthScale, float heightScale, float offset) {

			var description = new Interfaces.DataDescription();
			description.ModelFilePath = path;
			var model = new CoreAnimatedModel(path, description, EngineCoreData.GameCore.ResourceManager);
				model.Initialize();
			// These are running totals for the current mesh; they are added to the caller's
			// counters and reset after each mesh.
			var nprim = 0;
			var nvert = 0;
			var nind = 0;

			foreach (var m in model.ModelData.Model.Meshes) {
				foreach (var mp in m.MeshParts) {


					var indices = new short[mp.PrimitiveCount * 3];

					var pos = new Vector3[mp.NumVertices];
					var norm = new Vector3[mp.NumVertices];
					var bitan = new Vector3[mp.NumVertices];
					var tan = new Vector3[mp.NumVertices];
					var uv = new Vector2[mp.NumVertices];

					// Indices are read as 16-bit, so a part can address at most 32767 vertices
					// without going negative. Only this part's indices are read, from its start index.
					mp.IndexBuffer.GetData<short>(mp.StartIndex * sizeof(short), indices, 0, indices.Length);

					// Each part must carry position, normal, tangent, binormal and texture
					// coordinate elements. First throws when one of them is absent, the format
					// checks throw for any other format, and the catch then drops the whole part.
					try {
						VertexDeclaration verts = mp.VertexBuffer.VertexDeclaration;
						var velem = verts.GetVertexElements();
						
						
						var poselem = velem.First(x => x.VertexElementUsage == VertexElementUsage.Position);
						if (poselem.VertexElementFormat != VertexElementFormat.Vector3)
							throw new NotSupportedException();
						var normelem = velem.First(x => x.VertexElementUsage == VertexElementUsage.Normal);
						if (normelem.VertexElementFormat != VertexElementFormat.Vector3)
							throw new NotSupportedException();
						var tanelem = velem.First(x => x.VertexElementUsage == VertexElementUsage.Tangent);
						if (tanelem.VertexElementFormat != VertexElementFormat.Vector3)
							throw new NotSupportedException();
						var bitanelem = velem.First(x => x.VertexElementUsage == VertexElementUsage.Binormal);
						if (bitanelem.VertexElementFormat != VertexElementFormat.Vector3)
							throw new NotSupportedException();

						var uvelem = velem.First(x => x.VertexElementUsage == VertexElementUsage.TextureCoordinate);
						if (uvelem.VertexElementFormat != VertexElementFormat.Vector2)
							throw new NotSupportedException();

						// Each attribute is read by striding through the interleaved buffer. The
						// first byte is the part's first vertex times the stride plus the
						// element's offset: VertexOffset 10, stride 56 and normal offset 12 give
						// byte 572, then one element every 56 bytes.
						mp.VertexBuffer.GetData<Vector3>(mp.VertexOffset * verts.VertexStride + poselem.Offset, pos, 0, mp.NumVertices, verts.VertexStride);
						mp.VertexBuffer.GetData<Vector3>(mp.VertexOffset * verts.VertexStride + normelem.Offset, norm, 0, mp.NumVertices, verts.VertexStride);
						mp.VertexBuffer.GetData<Vector3>(mp.VertexOffset * verts.VertexStride + tanelem.Offset, tan, 0, mp.NumVertices, verts.VertexStride);
						mp.VertexBuffer.GetData<Vector3>(mp.VertexOffset * verts.VertexStride + bitanelem.Offset, bitan, 0, mp.NumVertices, verts.VertexStride);
						mp.VertexBuffer.GetData<Vector2>(mp.VertexOffset * verts.VertexStride + uvelem.Offset, uv, 0, mp.NumVertices, verts.VertexStride);

						
						// The indices count from the part's first vertex, which matches pos being
						// read from VertexOffset.
						var indlist = new List<int>();
						foreach (var i in indices) {
							// numVertices is only advanced after each whole mesh, so the parts
							// already read from this mesh (nvert) are added to the base offset.
							indlist.Add(i + numVertices + nvert);
					
						}
						var layerpoints = new ShaftVertexFormat[pos.Length];
						var worldTransform = m.ParentBone.Transform;

						// Scale and lift apply only to positions; normals, tangents and binormals
						// get the bone transform alone, without its translation.
						worldTransform *= Matrix.CreateScale( widthScale, heightScale, widthScale) * Matrix.CreateTranslation(Vector3.UnitY * offset);
						// With an identity bone, widthScale 2, heightScale 0.5 and offset 1,
						// position (1, 2, 3) is scaled to (2, 1, 6) and then lifted to (2, 2, 6).
						for (int i = 0; i < pos.Length; i += 1) {
							layerpoints[i].Position = Vector3.Transform(pos[i], worldTransform);
							layerpoints[i].Normal = Vector3.TransformNormal(norm[i], m.ParentBone.Transform);
							layerpoints[i].BiNormal = Vector3.TransformNormal(bitan[i], m.ParentBone.Transform);
							layerpoints[i].Tangent = Vector3.TransformNormal(tan[i], m.ParentBone.Transform);
							layerpoints[i].TextureCoordinate0 = uv[i];
						}
 
						
						
						// The totals grow only after the part has been read in full.
						nprim += mp.PrimitiveCount;
						nind += indlist.Count;
						nvert += layerpoints.Length;

						currentVertices.AddRange(layerpoints.ToList());

						// Vertices are appended before this record, so its last list holds the
						// positions of everything appended so far, including this part.
						subParts.Add(new SubObjectInfo(0, indexBufList.Count, indlist.Count, layerpoints.Length, mp.PrimitiveCount, layerpoints.Select(x => x .Position).ToList(), indlist, currentVertices.Select(x => x.Position).ToList()));

						indexBufList.AddRange(indlist);
					}
					catch (Exception) {
						
					}
					
				}	

				// Flushing after each mesh makes numVertices the base for the next mesh's indices.
				numVertices += nvert;
				numPrimitives += nprim;
				totalIndices += nind;
				nvert = 0;
				nprim = 0;
				nind = 0;
			}

			
		}


		/// <summary>
		/// Unwelds a triangle list so that each triangle gets three vertices of its own, all set to
		/// that triangle's single tangent, binormal and normal. indexOffset is subtracted to find
		/// source vertices and added to the new sequential indices, so both lists stay absolute.
		/// With offset 100, triangle (100, 101, 105) copies old vertices 0, 1 and 5 and becomes
		/// (100, 101, 102), and the next triangle gets 103 to 105.
		/// </summary>
		public static void SplitPerVertexNormal(ref List<ShaftVertexFormat> vtx, ref List<int> indexbuf, int indexOffset = 0) {

			// Copies are taken first because both lists are cleared and rebuilt in place.
			var oldvtx = vtx.ToList();
			var oldindex = indexbuf.ToList();

			vtx.Clear();
			indexbuf.Clear();

			for (int i = 0; i < oldindex.Count; i += 3) {
				vtx.Add(oldvtx[oldindex[i] - indexOffset]);	
				vtx.Add(oldvtx[oldindex[i + 1] - indexOffset]);
				vtx.Add(oldvtx[oldindex[i + 2] - indexOffset]);
				// Three vertices are added for every three indices, so vertex and index positions
				// stay equal and i plus the offset is the new index.
				indexbuf.Add(i + indexOffset);
				indexbuf.Add(i + 1 + indexOffset);
				indexbuf.Add(i + 2 + indexOffset);

				ShaftVertexFormat v0 = vtx[i];
				ShaftVertexFormat v1 = vtx[i + 1];
				ShaftVertexFormat v2 = vtx[i + 2];

				
				var tex0 = v0.TextureCoordinate0;
				var tex1 = v1.TextureCoordinate0;
				var tex2 = v2.TextureCoordinate0;

				Vector3 tang = Vector3.Zero;
				Vector3 bin = Vector3.Zero;
				Vector3 norm = Vector3.Zero;

				// The second vertex is passed first, the same argument order BuildGeometry uses
				// with its next corner first.
				EngineCoreData.Tools.PolyHelper.ComputeFaceTBN(v1.Position, v0.Position, v2.Position, tex1, tex0, tex2, ref tang, ref bin, ref norm);


				v0.Tangent = tang;
				v0.BiNormal = bin;
				v0.Normal = norm;


				v1.Tangent = tang;
				v1.BiNormal = bin;
				v1.Normal = norm;

				v2.Tangent = tang;
				v2.BiNormal = bin;
				v2.Normal = norm;

				// The frame was set on local copies, so they are written back into the list.
				vtx[i] = v0;
				vtx[i + 1] = v1;
				vtx[i + 2] = v2;
			}
		}

		/// <summary>
		/// Triangulates a grid of rings, where res[yy] is ring yy and the keys run from 0 to Count
		/// - 1. vtx holds the rings back to back, so vertex (yy, xx) sits at yy * ringSize + xx.
		/// For each quad it writes texture coordinates, one face frame for its four corners and two
		/// triangles. Every ring must match ring 0's size, and indexbuf needs (ringSize - 1) *
		/// (rings - 1) * 6 entries.
		/// </summary>
		public static void BuildGeometry(Dictionary<int, List<Vector3>> res, ShaftVertexFormat[] vtx, int[] indexbuf,List<ShaftVertexFormat> vertices) {

			var iblistpos = 0;


			for (int yy = 0; yy < res.Keys.Count - 1; yy += 1) {
				// The row start and the indices below are narrowed to short, so offsets address
				// correctly only while they stay below 32768.
				var yPos = (short)(yy * res[yy].Count);
				var xPos = (short)res[yy].Count;
				for (int xx = 0; xx < res[yy].Count - 1; xx += 1) {
					// These corners are read before the texture coordinates are written, and only
					// their positions are used.
					var corner = vtx[yPos + xx];
					var nextCorner = vtx[yPos + xx + 1];
					var oppositeCorner = vtx[yPos + xx + 1 + xPos];


					// u runs along the profile and v along the rings. With 5 points and 3 rings,
					// quad (yy 1, xx 2) gets (0.5, 0.5), (0.75, 0.5), (0.75, 1) and (0.5, 1).
					vtx[yPos + xx].TextureCoordinate0 = new Vector2((float)xx / (float)(res[yy].Count - 1), (float)yy / (float)(res.Keys.Count - 1));
					vtx[yPos + xx + 1].TextureCoordinate0 = new Vector2((float)(xx + 1) / (float)(res[yy].Count - 1), (float)yy / (float)(res.Keys.Count - 1));
					vtx[yPos + xx + xPos + 1].TextureCoordinate0 = new Vector2((float)(xx + 1) / (float)(res[yy].Count - 1), (float)(yy + 1) / (float)(res.Keys.Count - 1));
					vtx[yPos + xx + xPos].TextureCoordinate0 = new Vector2((float)xx / (float)(res[yy].Count - 1), (float)(yy + 1) / (float)(res.Keys.Count - 1));

					var tc1 = vtx[yPos + xx].TextureCoordinate0;
					var tc2 = vtx[yPos + xx + 1].TextureCoordinate0;
					var tc3 = vtx[yPos + xx + xPos + 1].TextureCoordinate0;
					
					Vector3 vtang = Vector3.Zero, vbin = Vector3.Zero, norm = Vector3.Zero;
				EngineCoreData.Tools.PolyHelper.ComputeFaceTBN(nextCorner.Position, corner.Position, oppositeCorner.Position,  tc2,tc1,tc3, ref vtang, ref vbin,ref norm);

				
					// Later quads overwrite the corners they share, so an inner vertex (yy, xx)
					// ends with quad (yy, xx)'s frame. Vertices on the last column or ring keep
					// the frame of an earlier quad.
					vtx[yPos + xx].Normal = norm;
					vtx[yPos + xx].Tangent = vtang;
					vtx[yPos + xx].BiNormal = vbin;


					vtx[yPos + xx + 1].Normal = norm;
					vtx[yPos + xx + 1].Tangent = vtang;
					vtx[yPos + xx + 1].BiNormal = vbin;

					vtx[yPos + xx + xPos + 1].Normal = norm;
					vtx[yPos + xx + xPos + 1].Tangent = vtang;
					vtx[yPos + xx + xPos + 1].BiNormal = vbin;

					vtx[yPos + xx + xPos].Normal = norm;
					vtx[yPos + xx + xPos].Tangent = vtang;
					vtx[yPos + xx + xPos].BiNormal = vbin;

					// Writes triangles (corner, next, corner on next ring) and (next, next on next
					// ring, corner on next ring), each offset by vertices.Count.
					indexbuf[iblistpos] =  (short)(yPos + xx + vertices.Count);
					indexbuf[iblistpos+1] =  (short)(yPos + xx + 1 + vertices.Count);
					indexbuf[iblistpos+2] =  (short)(yPos + xx + xPos + vertices.Count);
					
					indexbuf[iblistpos+3] =  (short)(yPos + xx + 1+vertices.Count);
					indexbuf[iblistpos+4] =  (short)(yPos + xx + 1 + xPos + vertices.Count);
					indexbuf[iblistpos + 5] = (short)(yPos + xx + xPos + vertices.Count);
					iblistpos += 6;
				}
			}

		}



		/// <summary>
		/// Sets each component curve's tangents from the shape's CurveTangent before any sweep
		/// evaluation, then builds geometry from the shape's points.
		/// </summary>
		public static void ExtrudeShapeAlongCurve(Shape shape, ref int numPrimitives, ref int numVertices, ref int totalIndices, ref List<ShaftVertexFormat> currentVertices, ref List<int> indexBufList, ref List<SubObjectInfo> subParts, Vector3 up, ICurve curveX, ICurve curveY, ICurve curveZ, int steps, 
			Matrix startRotation, Vector3 startRadius, Vector3 endRadius, bool optimize = true, Vector3 offset=default(Vector3), float curveStart = 0, float curveEnd = 1, bool transformpoints = true) {

			curveX.ComputeTangents(shape.CurveTangent, shape.CurveTangent);
			curveY.ComputeTangents(shape.CurveTangent, shape.CurveTangent);
			curveZ.ComputeTangents(shape.CurveTangent, shape.CurveTangent);
			ExtrudeShapePointsAlongCurve(shape.Points, ref numPrimitives, ref numVertices, ref totalIndices, ref currentVertices, ref indexBufList, ref subParts, curveX, curveY, curveZ, steps, startRotation, optimize, offset, curveStart, curveEnd, transformpoints);

		}

		/// <summary>
		/// Sweeps pointList along the curve given by the three component curves and returns one
		/// transformed ring per kept step, keyed 0..Count-1 in order. steps is clamped to 1..255, and at
		/// 1 the step size divides by zero. The curve parameter runs over key indices, so
		/// curveStart 0.5 on a 5-key curve starts at s = 2, and curveEnd 1 ends at the last key.
		/// </summary>
		public static Dictionary<int, List<Vector3>> ExtrudePointsAlongCurve(Vector3 up, List<Vector3> pointList, 
			ICurve curveX, ICurve curveY, ICurve curveZ, int steps, 
			Matrix startRotation, Vector3 startRadius, Vector3 endRadius,
			bool optimize = true, Vector3 offset=default(Vector3), float curveStart = 0, float curveEnd = 1, bool transformpoints = true) {


			steps = MathHelper.Clamp(steps,1,255);
			//raw positional information of the shape passed in
			var res = new Dictionary<int, List<Vector3>>();
			var extruded = pointList.ToList();

			var ckcount = curveX.Keys.Count - 1;
			var s = curveStart * ckcount;
			// sNext lies one full-curve step of ckcount / (steps - 1) keys past s; for example, 5
			// keys and 5 steps give sNext = s + 1.
			var sNext = s + ((1f / (steps - 1)) * (ckcount));

			var p1 = new Vector3(curveX.Evaluate(s), curveY.Evaluate(s), curveZ.Evaluate(s));
			var p2 = new Vector3(curveX.Evaluate(sNext), curveY.Evaluate(sNext), curveZ.Evaluate(sNext));

			var prevDiff = Vector3.Normalize(p2 - p1);

			// A direction straight up or down is nudged off the Y axis, because CreateWorld with
			// Vector3.Up as up needs a forward that is not parallel to it.
			if (Math.Abs(prevDiff.Y) == Vector3.Up.Y) {
				prevDiff += Vector3.One * .001f;

			}

			Matrix mn;

			if (transformpoints) {
				// This places the ring at p1, facing along the direction. offset.X shifts it along
				// the frame's Left and offset.Y along its Up. Without transformpoints only the
				// position is applied, and the profile keeps its orientation.
				mn = Matrix.CreateWorld(p1, prevDiff, Vector3.Up);
				mn.Translation += offset.X * mn.Left + offset.Y * mn.Up;
			}else {
				mn = Matrix.CreateTranslation(p1);
			}
			// startRotation comes first in the product, so with XNA's row vectors it turns the
			// profile in its own space before the frame places it.
			mn = startRotation * mn;

			var firstRing = extruded.ToList();
			Transformpoints(ref firstRing, mn, startRadius);




			res.Add(0, firstRing);

			for (int i = 1; i < steps; i += 1) {

				// With 5 keys, 5 steps, curveStart 0.5 and curveEnd 1, s is 2 and the steps land
				// at 2.5, 3, 3.5 and 4. The last step always reaches curveEnd * ckcount.
				var translationAmt = s + ((float)i / (steps - 1)) * (ckcount) * (curveEnd - curveStart);
				var p3 = new Vector3(curveX.Evaluate(translationAmt), curveY.Evaluate(translationAmt), curveZ.Evaluate(translationAmt));
				// The direction is the chord from the previous sample, not a derivative of the
				// curve.
				var newDiff = Vector3.Normalize(p3 - p1);

				if (Math.Abs(newDiff.Y) == Vector3.Up.Y) {
					newDiff += Vector3.One * .001f;

				}

				// With optimize on, a step whose direction matches the previous one is dropped; the
				// kept rings are keyed in order without gaps, and the last step is always kept.
				if ((!optimize || newDiff != prevDiff) || i == steps - 1) {
				
					Matrix m;

					if (transformpoints) {
						m = Matrix.CreateWorld(p3, newDiff, Vector3.Up);
						m.Translation += offset.X * m.Left + offset.Y * m.Up;
					}else {
						m = Matrix.CreateTranslation(p3);
					}

					m = startRotation * m;
					var transformed = extruded.ToList();

					// The weight is the position over the whole key range, not over curveStart to
					// curveEnd; with 5 keys, amt 3 gives 0.75. The first ring uses startRadius
					// directly.
					var stepRadius = Vector3.Lerp(startRadius, endRadius, translationAmt / (curveX.Keys.Count - 1));
				
					Transformpoints(ref transformed, m, stepRadius);

					res.Add(res.Count, transformed);

				}

				// p1 and prevDiff advance even when a step was dropped, so the next comparison is
				// made against the dropped step's direction.
				p1 = p3;
				prevDiff = newDiff;
			}


			return res;
		}

	}
}
