/*
 * The tests run the converter end to end: each writes CSV text into a new temporary folder, opens
 * the form, sets the folder and a format radio button, presses Start and reads the .x files it
 * leaves. Most read the text form through Data, which pulls the numbers of one named object, and
 * compare them with values traced through the mesh builder. The last test reads the binary and
 * compressed forms token by token. Files can only be read after Start, since the conversion runs
 * inside the button's click.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using csv2x;
using DxVBLib;
using Xunit;

namespace csv2x.Tests
{
	/// <summary>
	/// Each test writes CSV files f0.csv, f1.csv, ... into a fresh folder, starts the form as Main does,
	/// types the folder, picks a format, presses Start and reads the .x files.
	/// </summary>
	public class ConvertTests
	{
		/// <summary>
		/// Four corners of a unit square in the z = 0 plane and one four-cornered face over them;
		/// tests append lines to it.
		/// </summary>
		const string Quad = "createmeshbuilder\naddvertex,0,0,0\naddvertex,1,0,0\naddvertex,1,1,0\naddvertex,0,1,0\naddface,0,1,2,3\n";

		static string Folder(params string[] csvs)
		{
			// A new Guid per call gives each test its own folder, so no test sees another's files.
			string dir = Path.Combine(Path.GetTempPath(), "csv2x-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			for(int i = 0; i < csvs.Length; i++) File.WriteAllText(Path.Combine(dir, "f" + i + ".csv"), csvs[i]);
			return dir;
		}

		static Form1 Start(string dir, string format = "radText")
		{
			McD3dLib.Dx = new DirectX7Class();
			Form1 form = new Form1();
			form.Show();
			// Find with true searches nested containers too; the [0] throws if no control has that
			// name.
			form.Controls.Find("textBox1", true)[0].Text = dir;
			((RadioButton)form.Controls.Find(format, true)[0]).Checked = true;
			((Button)form.Controls.Find("btnStart", true)[0]).PerformClick();
			return form;
		}

		/// <summary>The .x text of each CSV, converted in one folder.</summary>
		static string[] Convert(params string[] csvs)
		{
			string dir = Folder(csvs);
			// The files were written during PerformClick, so they can be read after the form is
			// disposed.
			Start(dir).Dispose();
			return csvs.Select((c, i) => File.ReadAllText(Path.Combine(dir, "f" + i + ".x"))).ToArray();
		}

		/// <summary>The numbers of the nth object with that name, up to its first child or its end.</summary>
		static float[] Data(string x, string name, int nth = 0)
		{
			int at = -1;
			// Each pass searches past the previous match, so nth = 1 skips the first object of
			// that name.
			for(int i = 0; i <= nth; i++) at = x.IndexOf(name + " {", at + 1);
			Assert.True(at >= 0, name + " missing");
			at += name.Length + 2;
			// Stopping at the first brace leaves out the numbers of child objects; the regex has
			// no exponent form, which F6 never writes.
			string data = x.Substring(at, x.IndexOfAny(new[]{ '{', '}' }, at) - at);
			return Regex.Matches(data, @"-?\d+(\.\d+)?").Cast<Match>().Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
		}

		static void Near(float[] expected, float[] actual)
		{
			Assert.Equal(expected.Length, actual.Length);
			// The last argument rounds both values to 5 decimal places before comparing.
			for(int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 5);
		}

		[Fact]
		public void EveryCsvInTheFolderIsConverted()
		{
			string dir = Folder("createmeshbuilder\ncube,1\n", Quad, "createmeshbuilder\ncylinder,5,1,1,1\n");
			using(Form1 form = Start(dir)){
				Assert.Equal("Complete.", form.Controls.Find("lblFilename", true)[0].Text);
				ProgressBar bar = (ProgressBar)form.Controls.Find("progressBar1", true)[0];
				// One step per CSV, three here.
				Assert.Equal(3, bar.Maximum);
				Assert.Equal(3, bar.Value);
			}
			for(int i = 0; i < 3; i++) Assert.StartsWith("xof 0302txt 0032", File.ReadAllText(Path.Combine(dir, "f" + i + ".x")));
			// A line that throws still lets go of its file.
			string bad = Folder("addvertex,0,0,0\n");
			Assert.Throws<NullReferenceException>(() => Start(bad));
			// FileShare.None opening succeeds only if no handle on the CSV was left open by the
			// failed conversion.
			File.Open(Path.Combine(bad, "f0.csv"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
		}

		[Fact]
		public void AddFaceKeepsItsCornersAndAddFace2AddsTheBackFace()
		{
			float[] mesh = Data(Convert(Quad + "addface2,0,1,2\n")[0], "Mesh");
			// 4 vertices, 12 coordinates, 3 faces; the second and third faces are the same three
			// corners, the third in reverse order.
			Assert.Equal(new float[]{ 4, 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 3, 4, 0, 1, 2, 3, 3, 0, 1, 2, 3, 2, 1, 0 }, mesh);
		}

		[Fact]
		public void CubeAndCylinderBuildTheirShapes()
		{
			string[] x = Convert("createmeshbuilder\naddvertex,5,5,5\ncube,1,0,2\n", "createmeshbuilder\ncylinder,4,1,-1,2\n");
			// cube: what came before is cleared, a zero height takes the width.
			float[] cube = Data(x[0], "Mesh");
			Assert.Equal(new float[]{ 8, 1, 1, -2, 1, -1, -2 }, cube.Take(7));
			// Index 25 is 1 + 8 × 3, the face count just after the eight vertices.
			Assert.Equal(6, cube[25]);
			// cylinder: 4 sides and the top cap; the negative bottom radius gives no cap.
			float[] cylinder = Data(x[1], "Mesh");
			Near(new float[]{ 8, 1, 1, 0, 1, -1, 0 }, cylinder.Take(7).ToArray());
			Assert.Equal(new float[]{ 5, 4, 1, 0, 2, 3 }, cylinder.Skip(25).Take(6));
			// The last face joins vertices 6, 4, 2 and 0.
			Assert.Equal(new float[]{ 4, 6, 4, 2, 0 }, cylinder.Skip(cylinder.Length - 5));
		}

		[Fact]
		public void TranslateMovesEveryVertex()
		{
			float[] mesh = Data(Convert("createmeshbuilder\ncube,1\ntranslate,1,2,3\n")[0], "Mesh");
			// The cube's first vertex (1,1,-1) plus (1,2,3); index 22 is the eighth vertex,
			// (-1,1,1) moved to (0,3,4).
			Assert.Equal(new float[]{ 2, 3, 2 }, mesh.Skip(1).Take(3));
			Assert.Equal(new float[]{ 0, 3, 4 }, mesh.Skip(22).Take(3));
		}

		[Fact]
		public void SetColorColoursTheFacesSoFarWithAndWithoutAlpha()
		{
			string[] x = Convert(Quad + "setcolor,255,0,0\naddface,0,1,2\n", "createmeshbuilder\ncube,1\nsetcolor,0,0,255,128\n");
			// Two materials for two faces: the quad is red and the later triangle keeps the
			// default white.
			Assert.Equal(new float[]{ 2, 2, 0, 1 }, Data(x[0], "MeshMaterialList"));
			Assert.Equal(new float[]{ 1, 0, 0, 1 }, Data(x[0], "Material").Take(4));
			Assert.Equal(new float[]{ 1, 1, 1, 1 }, Data(x[0], "Material", 1).Take(4));
			// Alpha 128 / 255 = 0.501961 in F6, then power 0 and two black colours: 11 numbers.
			Assert.Equal(new float[]{ 0, 0, 1, 0.501961f, 0, 0, 0, 0, 0, 0, 0 }, Data(x[1], "Material"));
		}

		[Fact]
		public void CreateMeshBuilderBlocksAreMergedIntoOneMesh()
		{
			// The Replace turns the quad's x values 0 and 1 into 90 and 91.
			string x = Convert("createmeshbuilder\ncube,1\ncreatemeshbuilder\ncube,1\ntranslate,3,0,0\nsetcolor,0,255,0\n" + Quad.Replace("addvertex,", "addvertex,9"))[0];
			float[] mesh = Data(x, "Mesh");
			Assert.Equal(20, mesh[0]);
			Assert.Equal(new float[]{ 4, 1, -1 }, mesh.Skip(25).Take(3));
			// 20 vertices are 8 + 8 + 4; 61 = 1 + 20 × 3, and 13 faces = 6 + 6 + 1.
			Assert.Equal(13, mesh[61]);
			// Faces begin at 62, six 5-number faces later the second cube's first face, its
			// indices shifted by 8.
			Assert.Equal(new float[]{ 4, 8, 9, 10, 11 }, mesh.Skip(92).Take(5));
			Assert.Equal(new float[]{ 4, 16, 17, 18, 19 }, mesh.Skip(mesh.Length - 5));
			// Only the second block's six faces are green; the first cube and the quad stay white.
			Assert.Equal(new float[]{ 2, 13, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1, 0 }, Data(x, "MeshMaterialList"));
			Assert.Equal(new float[]{ 0, 1, 0, 1 }, Data(x, "Material", 1).Take(4));
		}

		[Fact]
		public void GenerateNormalsGivesEachVertexTheSumOfItsFaceNormals()
		{
			string x = Convert(Quad + "addvertex,1,0,-1\naddvertex,7,7,7\naddface,1,2,4\ngeneratenormals\n")[0];
			float h = (float)Math.Sqrt(0.5);
			// Face 0 has normal (0,0,1) and face 1, over (1,0,0),(1,1,0),(1,0,-1), has (-1,0,0);
			// vertices 1 and 2 share both, giving (-h,0,h), and the unused vertex 5 stays (0,0,0).
			// Normal indices repeat vertex indices.
			Near(new float[]{ 6, 0, 0, 1, -h, 0, h, -h, 0, h, 0, 0, 1, -1, 0, 0, 0, 0, 0, 2, 4, 0, 1, 2, 3, 3, 1, 2, 4 }, Data(x, "MeshNormals"));
		}

		[Fact]
		public void RotateTurnsTheBuilderAboutTheAxis()
		{
			string x = Convert("createmeshbuilder\naddvertex,1,0,0\naddvertex,0,1,0\naddvertex,0,0,1\naddface,0,1,2\nsetcolor,255,0,0\nrotate,0,1,0,90\n")[0];
			// 90 degrees about Y takes (1,0,0) to (0,0,-1) and (0,0,1) to (1,0,0); the colour set
			// before the turn survives.
			Near(new float[]{ 3, 0, 0, -1, 0, 1, 0, 1, 0, 0, 1, 3, 0, 1, 2 }, Data(x, "Mesh"));
			Assert.Equal(new float[]{ 1, 0, 0, 1 }, Data(x, "Material").Take(4));
		}

		[Fact]
		public void LoadTextureNamesAnExistingFileAndSetTextureCoordinatesShows()
		{
			string dir = Folder(Quad + "loadtexture,tex.bmp\nsettexturecoordinates,2,1,0.5\nsettexturecoordinates,4,1,1\nsetdecaltransparentcolor,0,0,0\n", Quad + "loadtexture,missing.bmp\n");
			// Only tex.bmp exists, so only f0 gets a texture name; f1 names missing.bmp.
			File.WriteAllText(Path.Combine(dir, "tex.bmp"), "");
			Start(dir).Dispose();
			string x = File.ReadAllText(Path.Combine(dir, "f0.x"));
			// Four spaces: the datum sits one level below TextureFilename, which is nested three
			// deep.
			Assert.Contains("TextureFilename {\n    \"tex.bmp\";", x);
			Assert.Equal(new float[]{ 4, 0, 0, 0, 0, 1, 0.5f, 0, 0 }, Data(x, "MeshTextureCoords"));
			Assert.DoesNotContain("TextureFilename", File.ReadAllText(Path.Combine(dir, "f1.x")));
		}

		[Fact]
		public void BinaryAndCompressedHoldTheSameTokens()
		{
			// 3000 sides make a token stream of more than one 32768-byte block.
			string dir = Folder("createmeshbuilder\ncylinder,3000,1,1,2\n");
			string file = Path.Combine(dir, "f0.x");
			Start(dir, "radBinary").Dispose();
			byte[] binary = File.ReadAllBytes(file);
			BinaryReader r = new BinaryReader(new MemoryStream(binary));
			Assert.Equal("xof 0302bin 0032", Encoding.ASCII.GetString(r.ReadBytes(16)));
			Assert.Equal(new object[]{ (short)1, 4, "Mesh", (short)10, (short)6, 1, 6000, (short)7, 18000, 1f, 1f, 0f },
				new object[]{ r.ReadInt16(), r.ReadInt32(), Encoding.ASCII.GetString(r.ReadBytes(4)), r.ReadInt16(), r.ReadInt16(), r.ReadInt32(), r.ReadInt32(), r.ReadInt16(), r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle() });

			Start(dir, "radComp").Dispose();
			r = new BinaryReader(File.OpenRead(file));
			Assert.Equal("xof 0302bzip0032", Encoding.ASCII.GetString(r.ReadBytes(16)));
			// The stored size is 16 + token length, which is the binary file's whole length.
			Assert.Equal(binary.Length, r.ReadInt32());
			MemoryStream tokens = new MemoryStream();
			int blocks = 0;
			for(; r.BaseStream.Position < r.BaseStream.Length; blocks++){
				int length = r.ReadUInt16(), packed = r.ReadUInt16() - 2;
				Assert.Equal("CK", Encoding.ASCII.GetString(r.ReadBytes(2)));
				long before = tokens.Length;
				new DeflateStream(new MemoryStream(r.ReadBytes(packed)), CompressionMode.Decompress).CopyTo(tokens);
				Assert.Equal(length, tokens.Length - before);
			}
			Assert.True(blocks > 1);
			// The unpacked blocks joined equal the binary file after its 16-byte header.
			Assert.Equal(binary.Skip(16), tokens.ToArray());
		}
	}
}
