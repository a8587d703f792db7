using System;
using DxVBLib;

namespace csv2x
{
	/// <summary>
	/// Direct3D Retained Mode Class
	/// </summary>
	public class McD3dLib
	{
		/// <summary>
		/// Direct3Dコンテナ
		/// </summary>
		public static DirectX7 Dx;


		/// <summary>
		/// ポリゴン作りなおす（時計回り）
		/// </summary>
		/// <param name="mb">Mesh Builder</param>
		/// <param name="vt">Face Index</param>
		/// <returns>Face Index</returns>
		public static int AddFace(ref Direct3DRMMeshBuilder3 mb, params int[] vt)
		{
			// Every corner of the face shares one placeholder normal; real normals come only from
			// a later GenerateNormals call.
			int Normal = mb.AddNormal(0, 0, 0);
			Direct3DRMFace2 Face = mb.CreateFace();
			for(int i = 0; i < vt.Length; i++){
				Face.AddVertexAndNormalIndexed(vt[i], Normal);
			}
			// Returns the index of the face just created, since faces are appended.
			return mb.GetFaceCount() - 1;
		}


		/// <summary>
		/// ポリゴン作りなおす（時計回り + 反時計回り）
		/// </summary>
		/// <param name="mb">Mesh Builder</param>
		/// <param name="vt">Face Index</param>
		/// <returns>Face Index</returns>
		public static int AddFace2(ref Direct3DRMMeshBuilder3 mb, params int[] vt)
		{
			int Normal = mb.AddNormal(0, 0, 0);
			Direct3DRMFace2 Face = mb.CreateFace();
			for(int i = 0; i < vt.Length; i++){
				Face.AddVertexAndNormalIndexed(vt[i], Normal);
			}

			// The second face lists the same vertices in reverse order so that the polygon is
			// visible from both sides. The return value is that back face's index.
			Normal = mb.AddNormal(0, 0, 0);
			Face = mb.CreateFace();
			for(int i = vt.Length - 1; i >= 0; i--){
				Face.AddVertexAndNormalIndexed(vt[i], Normal);
			}

			return mb.GetFaceCount() - 1;
		}


		/// <summary>
		/// 直方体
		/// </summary>
		/// <param name="mb">Mesh Builder</param>
		/// <param name="r1">Width</param>
		/// <param name="r2">Height</param>
		/// <param name="r3">Depth</param>
		public static void Cube(ref Direct3DRMMeshBuilder3 mb, float r1, float r2, float r3)
		{
			// Clears the builder first, so a cube replaces everything added to it before.
			mb.Empty();

			// A zero height or depth falls back to the width, so "cube,1" gives a cube spanning -1
			// to 1 on every axis.
			if( r2 == 0 ) r2 = r1;
			if( r3 == 0 ) r3 = r1;

			mb.AddVertex(r1,  r2, -r3);
			mb.AddVertex(r1, -r2, -r3);
			mb.AddVertex(-r1, -r2, -r3);
			mb.AddVertex(-r1,  r2, -r3);
			mb.AddVertex(r1,  r2,  r3);
			mb.AddVertex(r1, -r2,  r3);
			mb.AddVertex(-r1, -r2,  r3);
			mb.AddVertex(-r1,  r2,  r3);

			AddFace(ref mb, new int[]{0, 1, 2, 3});
			AddFace(ref mb, new int[]{3, 2, 6, 7});
			AddFace(ref mb, new int[]{7, 6, 5, 4});
			AddFace(ref mb, new int[]{4, 5, 1, 0});
			AddFace(ref mb, new int[]{0, 3, 7, 4});
			AddFace(ref mb, new int[]{1, 5, 6, 2});

			mb.GenerateNormals(0, 0);
		}


		/// <summary>
		/// シリンダー
		/// </summary>
		/// <param name="mb">Mesh builder</param>
		/// <param name="n">側面数</param>
		/// <param name="r1">上面径</param>
		/// <param name="r2">下面径</param>
		/// <param name="h">高さ</param>
		public static void Cylinder(ref Direct3DRMMeshBuilder3 mb, int n, float r1, float r2, float h)
		{
			mb.Empty();

			// With both radii 0 there is no shape, and the builder is left empty.
			if( (r1 == 0) && (r2 == 0) ) return;


			float a1 = Math.Abs(r1);
			float a2 = Math.Abs(r2);
			// A zero radius is nudged to a tiny value so the side quads do not collapse to points.
			// A sign below zero means no cap on that end.
			if( a1 == 0 ) a1 = 0.00001f;
			if( a2 == 0 ) a2 = 0.00001f;
			float cs = 0;
			float sn = 0;

			for(int i = 0; i < n; ++i){
				cs = (float)Math.Cos((float)i / n * 2f * System.Math.PI);
				sn = (float)Math.Sin((float)i / n * 2f * System.Math.PI);

				// Vertices alternate top and bottom: top ring i is 2*i and bottom ring i is 2*i+1.
				// Each vertex gets one normal at the same index, which the side faces rely on.
				mb.AddVertex(a1 * cs, h / 2, a1 * sn);
				mb.AddNormal(0, 0, 0);

				mb.AddVertex(a2 * cs, -h / 2, a2 * sn);
				mb.AddNormal(0, 0, 0);
			} /* for */

			for(int i = 0; i < n; ++i){
				// Wraps the last side back to vertex pair 0; for example, with n=6 side 5 joins
				// pairs 5 and 0.
				int a = (i + 1) % n;
				int[] vt = new int[]{2 * i + 1, 2 * i, 2 * a, 2 * a + 1};
				Direct3DRMFace2 face = mb.CreateFace();
				for(int j = 0; j < 4; j++){
					face.AddVertexAndNormalIndexed(vt[j], vt[j]);
				}
			}

			if( r1 > 0 ){
				int normal = mb.AddNormal(0, 0, 0);
				Direct3DRMFace2 face = mb.CreateFace();
				// The top cap is walked in reverse order while the bottom cap goes forward, so the
				// two caps face opposite ways.
				for(int i = n - 1; i >= 0; i--){
					face.AddVertexAndNormalIndexed(2 * i, normal);
				}
			}
	
			if( r2 > 0 ){
				int normal = mb.AddNormal(0, 0, 0);
				Direct3DRMFace2 face = mb.CreateFace();
				for(int i = 0; i < n; i++){
					face.AddVertexAndNormalIndexed(2 * i + 1, normal);
				}
			}

			mb.GenerateNormals(0, 0);
		}


		/// <summary>
		/// 軸を中心にする
		/// </summary>
		/// <param name="rm">Direct3D Retained Mode</param>
		/// <param name="mb">Mesh builder</param>
		/// <param name="ax">X-Axis</param>
		/// <param name="ay">Y-Axis</param>
		/// <param name="az">Z-Axis</param>
		/// <param name="theta">角度</param>
		public static void Rotate(Direct3DRM3 rm, ref Direct3DRMMeshBuilder3 mb, float ax, float ay, float az, float theta)
		{
			if( theta != 0 ){
				Direct3DRMFrame3 fr1, fr2;
				fr1 = rm.CreateFrame(null);
				fr2 = rm.CreateFrame(fr1);
				// A clone is rotated inside a child frame, then the result is folded into a fresh
				// builder through the parent frame, which keeps the rotation. A theta of 0 leaves
				// mb untouched.
				fr2.AddVisual((Direct3DRMVisual)mb.CloneObject());
				fr2.AddRotation(CONST_D3DRMCOMBINETYPE.D3DRMCOMBINE_REPLACE, ax, ay, az, theta);
				mb = rm.CreateMeshBuilder();
				mb.AddFrame(fr1);
			}
		}

	
		/// <summary>
		/// 色作成
		/// </summary>
		/// <param name="red">R</param>
		/// <param name="green">G</param>
		/// <param name="blue">B</param>
		/// <returns>色</returns>
		public static int CreateColorArgb(int red, int green, int blue)
		{
			// Channels are given as 0-255 and scaled to 0-1; for example 255 becomes 1.0 and 128
			// becomes about 0.502.
			return Dx.CreateColorRGB((float)red / 255, (float)green / 255, (float)blue / 255);
		}


		/// <summary>
		/// 色作成
		/// </summary>
		/// <param name="alpha">A</param>
		/// <param name="red">R</param>
		/// <param name="green">G</param>
		/// <param name="blue">B</param>
		/// <returns>色</returns>
		public static int CreateColorArgb(int alpha, int red, int green, int blue)
		{
			return Dx.CreateColorRGBA((float)red / 255, (float)green / 255, (float)blue / 255, (float)alpha / 255);
		}
	}
}
