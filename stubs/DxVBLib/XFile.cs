// Part of the stand-in for DirectX 7's DxVBLib: one description of a .x file object, written in the
// text, binary or MSZIP-compressed form of the DirectX .x format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace DxVBLib
{
	/// <summary>
	/// An object: its name, its data and its child objects. A datum is an int, a float, a string,
	/// a struct (object[], each member ends with ';' in text) or an array (List&lt;object&gt;, elements
	/// joined by ','); each datum ends with ';' in text.
	/// </summary>
	internal class XObject
	{
		internal string Name;
		internal object[] Data;
		internal List<XObject> Children = new List<XObject>();

		internal XObject(string name, params object[] data)
		{
			Name = name;
			Data = data;
		}

		internal static object[] Struct(params float[] v)
		{
			return v.Cast<object>().ToArray();
		}

		internal static List<object> List(IEnumerable<float[]> vectors)
		{
			return vectors.Select(v => (object)Struct(v)).ToList();
		}

		internal static object Face(List<int> indices)
		{
			return new object[]{ indices.Count, indices.Cast<object>().ToList() };
		}

		/// <summary>The whole .x file, this object its only top-level object.</summary>
		internal byte[] Save(CONST_D3DRMXOFFORMAT format)
		{
			if( format == CONST_D3DRMXOFFORMAT.D3DRMXOF_TEXT ){
				return Encoding.UTF8.GetBytes("xof 0302txt 0032\n" + Text(""));
			}
			MemoryStream tokens = new MemoryStream();
			Binary(new BinaryWriter(tokens));
			byte[] stream = tokens.ToArray();

			MemoryStream file = new MemoryStream();
			BinaryWriter w = new BinaryWriter(file);
			if( format == CONST_D3DRMXOFFORMAT.D3DRMXOF_BINARY ){
				w.Write(Encoding.ASCII.GetBytes("xof 0302bin 0032"));
				w.Write(stream);
				return file.ToArray();
			}
			// MSZIP: the token stream in blocks of at most 32768 bytes, each a finished raw deflate stream.
			w.Write(Encoding.ASCII.GetBytes("xof 0302bzip0032"));
			w.Write(16 + stream.Length);
			for(int at = 0; at < stream.Length; at += 32768){
				int length = Math.Min(32768, stream.Length - at);
				MemoryStream packed = new MemoryStream();
				using(DeflateStream deflate = new DeflateStream(packed, CompressionMode.Compress)){
					deflate.Write(stream, at, length);
				}
				byte[] block = packed.ToArray();
				w.Write((ushort)length);
				w.Write((ushort)(block.Length + 2));
				w.Write(Encoding.ASCII.GetBytes("CK"));
				w.Write(block);
			}
			return file.ToArray();
		}

		private string Text(string indent)
		{
			StringBuilder s = new StringBuilder(indent + Name + " {\n");
			foreach(object datum in Data){
				// A top-level array puts one element on a line.
				List<object> array = datum as List<object>;
				s.Append(indent + " " + (array != null ? string.Join(",\n" + indent + " ", array.Select(Text)) : Text(datum)) + ";\n");
			}
			foreach(XObject child in Children) s.Append(child.Text(indent + " "));
			return s.Append(indent + "}\n").ToString();
		}

		private static string Text(object datum)
		{
			if( datum is object[] ) return string.Concat(((object[])datum).Select(m => Text(m) + ";"));
			if( datum is List<object> ) return string.Join(",", ((List<object>)datum).Select(Text));
			if( datum is string ) return "\"" + datum + "\"";
			if( datum is float ) return ((float)datum).ToString("F6", CultureInfo.InvariantCulture);
			return ((int)datum).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Name token, '{', the data as integer and float lists in text order (a string as its own token), children, '}'.</summary>
		private void Binary(BinaryWriter w)
		{
			byte[] name = Encoding.ASCII.GetBytes(Name);
			w.Write((short)1);
			w.Write(name.Length);
			w.Write(name);
			w.Write((short)10);
			List<object> run = new List<object>();
			foreach(object datum in Data) Flatten(datum, run, w);
			Flush(run, w);
			foreach(XObject child in Children) child.Binary(w);
			w.Write((short)11);
		}

		private static void Flatten(object datum, List<object> run, BinaryWriter w)
		{
			if( datum is IEnumerable<object> ){
				foreach(object item in (IEnumerable<object>)datum) Flatten(item, run, w);
			}else if( datum is string ){
				Flush(run, w);
				byte[] text = Encoding.UTF8.GetBytes((string)datum);
				w.Write((short)2);
				w.Write(text.Length);
				w.Write(text);
				w.Write((short)20);
			}else{
				if( run.Count > 0 && run[0].GetType() != datum.GetType() ) Flush(run, w);
				run.Add(datum);
			}
		}

		/// <summary>Writes the run of numbers as one integer list (6) or float list (7).</summary>
		private static void Flush(List<object> run, BinaryWriter w)
		{
			if( run.Count == 0 ) return;
			bool floats = run[0] is float;
			w.Write((short)(floats ? 7 : 6));
			w.Write(run.Count);
			foreach(object v in run){
				if( floats ) w.Write((float)v); else w.Write((int)v);
			}
			run.Clear();
		}
	}
}
