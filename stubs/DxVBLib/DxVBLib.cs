// Stand-in for DirectX 7's DxVBLib (DirectX 7 for Visual Basic), a COM library that can't be had here.
// It holds only the members csv2x calls. The mesh builder does the real geometry work and saves real
// DirectX .x files (see XFile.cs); settings that only affect rendering do nothing, and say so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DxVBLib
{
	public enum CONST_D3DRMXOFFORMAT { D3DRMXOF_BINARY = 0, D3DRMXOF_COMPRESSED = 1, D3DRMXOF_TEXT = 2 }

	public enum CONST_D3DRMSAVEFLAGS { D3DRMXOFSAVE_NORMALS = 1, D3DRMXOFSAVE_TEXTURECOORDS = 2, D3DRMXOFSAVE_MATERIALS = 4, D3DRMXOFSAVE_TEXTURENAMES = 8 }

	public enum CONST_DBOOLFLAGS { D_TRUE = 1 }

	public enum CONST_D3DRMCOMBINETYPE { D3DRMCOMBINE_REPLACE = 0 }

	public interface DirectX7
	{
		int CreateColorRGB(float r, float g, float b);
		int CreateColorRGBA(float r, float g, float b, float a);
	}

	public interface IDirectX7
	{
		Direct3DRM3 Direct3DRMCreate();
	}

	public interface Direct3DRMVisual
	{
	}

	public class DirectX7Class : DirectX7, IDirectX7
	{
		/// <summary>A packed ARGB colour, alpha 255.</summary>
		public int CreateColorRGB(float r, float g, float b)
		{
			return CreateColorRGBA(r, g, b, 1);
		}

		/// <summary>A packed ARGB colour: each 0-1 channel times 255, rounded, alpha in the top byte.</summary>
		public int CreateColorRGBA(float r, float g, float b, float a)
		{
			return Channel(a) << 24 | Channel(r) << 16 | Channel(g) << 8 | Channel(b);
		}

		private static int Channel(float c)
		{
			return (int)Math.Round(c * 255);
		}

		public Direct3DRM3 Direct3DRMCreate()
		{
			return new Direct3DRM3();
		}
	}

	public class Direct3DRM3
	{
		public Direct3DRMMeshBuilder3 CreateMeshBuilder()
		{
			return new Direct3DRMMeshBuilder3();
		}

		/// <summary>A new frame, a child of parent when one is given.</summary>
		public Direct3DRMFrame3 CreateFrame(Direct3DRMFrame3 parent)
		{
			Direct3DRMFrame3 frame = new Direct3DRMFrame3();
			if( parent != null ) parent.Children.Add(frame);
			return frame;
		}

		/// <summary>A texture that knows its file; the .x file names it and does not embed it.</summary>
		public Direct3DRMTexture3 LoadTexture(string path)
		{
			return new Direct3DRMTexture3 { Path = path };
		}
	}

	public class Direct3DRMTexture3
	{
		internal string Path;

		/// <summary>Only affects rendering, which the .x file does not record: does nothing.</summary>
		public void SetDecalTransparency(CONST_DBOOLFLAGS flag)
		{
		}

		/// <summary>Only affects rendering, which the .x file does not record: does nothing.</summary>
		public void SetDecalTransparentColor(int color)
		{
		}
	}

	public class Direct3DRMFrame3
	{
		internal List<Direct3DRMVisual> Visuals = new List<Direct3DRMVisual>();
		internal List<Direct3DRMFrame3> Children = new List<Direct3DRMFrame3>();
		private float[] axis = { 0, 1, 0 };
		private float theta = 0;

		public void AddVisual(Direct3DRMVisual visual)
		{
			Visuals.Add(visual);
		}

		/// <summary>The frame now turns its content theta radians about (x, y, z); REPLACE is the only combine type.</summary>
		public void AddRotation(CONST_D3DRMCOMBINETYPE type, float x, float y, float z, float theta)
		{
			axis = Direct3DRMMeshBuilder3.Normalise(new float[]{ x, y, z });
			this.theta = theta;
		}

		/// <summary>v cos + (axis x v) sin + axis (axis.v)(1 - cos): DirectX's left-handed sense, (1,0,0) about Y by 90 degrees gives (0,0,-1).</summary>
		internal float[] Turn(float[] v)
		{
			float cs = (float)Math.Cos(theta), sn = (float)Math.Sin(theta);
			float[] k = axis, c = Direct3DRMMeshBuilder3.Cross(k, v);
			float d = (k[0] * v[0] + k[1] * v[1] + k[2] * v[2]) * (1 - cs);
			return new float[]{ v[0] * cs + c[0] * sn + k[0] * d, v[1] * cs + c[1] * sn + k[1] * d, v[2] * cs + c[2] * sn + k[2] * d };
		}
	}

	public class Direct3DRMFace2
	{
		internal List<int> Vertices = new List<int>();
		internal List<int> Normals = new List<int>();
		internal int Color = -1;	// white, 0xFFFFFFFF
		internal Direct3DRMTexture3 Texture;

		public void AddVertexAndNormalIndexed(int vertex, int normal)
		{
			Vertices.Add(vertex);
			Normals.Add(normal);
		}
	}

	/// <summary>Vertices, their texture coordinates, normals and faces. A vector is a float[] that is never changed once stored.</summary>
	public class Direct3DRMMeshBuilder3 : Direct3DRMVisual
	{
		private List<float[]> vertices = new List<float[]>();
		private List<float[]> coords = new List<float[]>();
		private List<float[]> normals = new List<float[]>();
		private List<Direct3DRMFace2> faces = new List<Direct3DRMFace2>();

		public int AddVertex(float x, float y, float z)
		{
			vertices.Add(new float[]{ x, y, z });
			coords.Add(new float[2]);
			return vertices.Count - 1;
		}

		public int AddNormal(float x, float y, float z)
		{
			normals.Add(new float[]{ x, y, z });
			return normals.Count - 1;
		}

		public Direct3DRMFace2 CreateFace()
		{
			Direct3DRMFace2 face = new Direct3DRMFace2();
			faces.Add(face);
			return face;
		}

		public int GetFaceCount()
		{
			return faces.Count;
		}

		public int GetVertexCount()
		{
			return vertices.Count;
		}

		public void Empty()
		{
			vertices.Clear();
			coords.Clear();
			normals.Clear();
			faces.Clear();
		}

		public void Translate(float x, float y, float z)
		{
			vertices = vertices.Select(v => new float[]{ v[0] + x, v[1] + y, v[2] + z }).ToList();
		}

		/// <summary>Colours every face the builder holds now.</summary>
		public void SetColor(int color)
		{
			foreach(Direct3DRMFace2 face in faces) face.Color = color;
		}

		/// <summary>Every face the builder holds now uses the texture.</summary>
		public void SetTexture(Direct3DRMTexture3 texture)
		{
			foreach(Direct3DRMFace2 face in faces) face.Texture = texture;
		}

		public void SetTextureCoordinates(int index, float u, float v)
		{
			coords[index] = new float[]{ u, v };
		}

		/// <summary>Perspective-correct texturing only affects rendering: does nothing.</summary>
		public void SetPerspective(CONST_DBOOLFLAGS flag)
		{
		}

		/// <summary>One normal per vertex, the normalised sum of the normals of the faces that use it; crease and flags change nothing.</summary>
		public void GenerateNormals(float crease, int flags)
		{
			float[][] sums = vertices.Select(v => new float[3]).ToArray();
			foreach(Direct3DRMFace2 face in faces){
				if( face.Vertices.Count < 3 ) continue;
				float[] v0 = vertices[face.Vertices[0]], v1 = vertices[face.Vertices[1]], v2 = vertices[face.Vertices[2]];
				float[] n = Cross(new float[]{ v1[0] - v0[0], v1[1] - v0[1], v1[2] - v0[2] }, new float[]{ v2[0] - v0[0], v2[1] - v0[1], v2[2] - v0[2] });
				foreach(int i in face.Vertices){
					for(int k = 0; k < 3; k++) sums[i][k] += n[k];
				}
			}
			normals = sums.Select(Normalise).ToList();
			foreach(Direct3DRMFace2 face in faces){
				face.Normals = new List<int>(face.Vertices);
			}
		}

		public void AddMeshBuilder(Direct3DRMMeshBuilder3 mb, int flags)
		{
			Add(mb, v => v);
		}

		public Direct3DRMMeshBuilder3 CloneObject()
		{
			Direct3DRMMeshBuilder3 clone = new Direct3DRMMeshBuilder3();
			clone.Add(this, v => v);
			return clone;
		}

		/// <summary>Appends the frame's visuals and its children's, each child's content turned by that child's rotation.</summary>
		public void AddFrame(Direct3DRMFrame3 frame)
		{
			AddFrame(frame, v => v);
		}

		private void AddFrame(Direct3DRMFrame3 frame, Func<float[], float[]> turn)
		{
			foreach(Direct3DRMVisual visual in frame.Visuals) Add((Direct3DRMMeshBuilder3)visual, turn);
			foreach(Direct3DRMFrame3 child in frame.Children) AddFrame(child, v => turn(child.Turn(v)));
		}

		/// <summary>Appends mb's content, turned, with its indices shifted; each face keeps its colour and texture.</summary>
		private void Add(Direct3DRMMeshBuilder3 mb, Func<float[], float[]> turn)
		{
			int vertexBase = vertices.Count, normalBase = normals.Count;
			vertices.AddRange(mb.vertices.Select(turn));
			coords.AddRange(mb.coords);
			normals.AddRange(mb.normals.Select(turn));
			foreach(Direct3DRMFace2 face in mb.faces){
				Direct3DRMFace2 copy = CreateFace();
				copy.Color = face.Color;
				copy.Texture = face.Texture;
				for(int i = 0; i < face.Vertices.Count; i++){
					copy.AddVertexAndNormalIndexed(face.Vertices[i] + vertexBase, face.Normals[i] + normalBase);
				}
			}
		}

		/// <summary>Writes the builder as one Mesh of a .x file, in the given form, with the objects the flags ask for.</summary>
		public void Save(string path, CONST_D3DRMXOFFORMAT format, CONST_D3DRMSAVEFLAGS flags)
		{
			XObject mesh = new XObject("Mesh", vertices.Count, XObject.List(vertices), faces.Count, faces.Select(f => XObject.Face(f.Vertices)).ToList());
			if( (flags & CONST_D3DRMSAVEFLAGS.D3DRMXOFSAVE_MATERIALS) != 0 ){
				// One material per distinct colour and texture name, in order of first use.
				bool named = (flags & CONST_D3DRMSAVEFLAGS.D3DRMXOFSAVE_TEXTURENAMES) != 0;
				List<Tuple<int, string>> keys = faces.Select(f => Tuple.Create(f.Color, named && f.Texture != null ? System.IO.Path.GetFileName(f.Texture.Path) : null)).ToList();
				List<Tuple<int, string>> materials = keys.Distinct().ToList();
				XObject list = new XObject("MeshMaterialList", materials.Count, faces.Count, keys.Select(k => (object)materials.IndexOf(k)).ToList());
				foreach(Tuple<int, string> m in materials){
					int c = m.Item1;
					XObject material = new XObject("Material", XObject.Struct((c >> 16 & 255) / 255f, (c >> 8 & 255) / 255f, (c & 255) / 255f, (c >> 24 & 255) / 255f),
						0f, XObject.Struct(0, 0, 0), XObject.Struct(0, 0, 0));
					if( m.Item2 != null ) material.Children.Add(new XObject("TextureFilename", m.Item2));
					list.Children.Add(material);
				}
				mesh.Children.Add(list);
			}
			if( (flags & CONST_D3DRMSAVEFLAGS.D3DRMXOFSAVE_NORMALS) != 0 ){
				mesh.Children.Add(new XObject("MeshNormals", normals.Count, XObject.List(normals), faces.Count, faces.Select(f => XObject.Face(f.Normals)).ToList()));
			}
			if( (flags & CONST_D3DRMSAVEFLAGS.D3DRMXOFSAVE_TEXTURECOORDS) != 0 ){
				mesh.Children.Add(new XObject("MeshTextureCoords", coords.Count, XObject.List(coords)));
			}
			File.WriteAllBytes(path, mesh.Save(format));
		}

		internal static float[] Cross(float[] a, float[] b)
		{
			return new float[]{ a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
		}

		/// <summary>The vector scaled to length 1; length 0 stays (0,0,0).</summary>
		internal static float[] Normalise(float[] v)
		{
			float length = (float)Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
			return length == 0 ? v : new float[]{ v[0] / length, v[1] / length, v[2] / length };
		}
	}
}
