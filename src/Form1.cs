/*
 * Converts every .csv file in a chosen folder into a DirectX .x mesh file saved beside it, in the
 * text, binary or compressed format picked by the radio buttons. Main sets the shared static
 * McD3dLib.Dx before the form is built, because the constructor and the colour helpers read it.
 * btnStart_Click lists the files and drives the loop. readCsvFile reads one file line by line as
 * mesh-building commands on Direct3D Retained Mode objects and returns one combined mesh builder.
 * The Browse button fills the directory text box through BrowseFolder.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;


using System.IO;

using DxVBLib;

namespace csv2x
{
	/// <summary>
	/// Form1 の概要の説明です。
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button btnStart;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Button btnBrouse;
		private System.Windows.Forms.RadioButton radBinary;
		private System.Windows.Forms.RadioButton radText;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.RadioButton radComp;
		private System.Windows.Forms.Label lblFilename;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Button btnClose;

		/// <summary>
		/// Created once in the constructor and used by readCsvFile for every mesh builder, texture
		/// and rotation frame.
		/// </summary>
		private Direct3DRM3 _rm;	// Direct3DRMオブジェクト


		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			// Depends on Main having assigned McD3dLib.Dx before the form is constructed.
			_rm = ((IDirectX7)McD3dLib.Dx).Direct3DRMCreate();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager	resources = new System.Resources.ResourceManager( typeof( Form1 ) );
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.btnStart = new System.Windows.Forms.Button();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.btnBrouse = new System.Windows.Forms.Button();
			this.radBinary = new System.Windows.Forms.RadioButton();
			this.radText = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.radComp = new System.Windows.Forms.RadioButton();
			this.lblFilename = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.btnClose = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(8, 24);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(352, 21);
			this.textBox1.TabIndex = 0;
			this.textBox1.Text = "";
			// 
			// btnStart
			// 
			this.btnStart.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnStart.Location = new System.Drawing.Point(288, 128);
			this.btnStart.Name = "btnStart";
			this.btnStart.Size = new System.Drawing.Size(88, 23);
			this.btnStart.TabIndex = 2;
			this.btnStart.Text = "Start";
			this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
			// 
			// progressBar1
			// 
			this.progressBar1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.progressBar1.Location = new System.Drawing.Point(0, 161);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(480, 23);
			this.progressBar1.TabIndex = 4;
			// 
			// btnBrouse
			// 
			this.btnBrouse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnBrouse.Location = new System.Drawing.Point(368, 24);
			this.btnBrouse.Name = "btnBrouse";
			this.btnBrouse.Size = new System.Drawing.Size(88, 23);
			this.btnBrouse.TabIndex = 1;
			this.btnBrouse.Text = "&Browse...";
			this.btnBrouse.Click += new System.EventHandler(this.btnBrouse_Click);
			// 
			// radBinary
			// 
			this.radBinary.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.radBinary.Location = new System.Drawing.Point(160, 16);
			this.radBinary.Name = "radBinary";
			this.radBinary.TabIndex = 1;
			this.radBinary.Text = "Binary";
			// 
			// radText
			// 
			this.radText.Checked = true;
			this.radText.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.radText.Location = new System.Drawing.Point(8, 16);
			this.radText.Name = "radText";
			this.radText.TabIndex = 0;
			this.radText.TabStop = true;
			this.radText.Text = "Text";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																				  this.radText,
																				  this.radBinary,
																				  this.radComp});
			this.groupBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupBox1.Location = new System.Drawing.Point(8, 72);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(464, 48);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Format";
			// 
			// radComp
			// 
			this.radComp.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.radComp.Location = new System.Drawing.Point(312, 16);
			this.radComp.Name = "radComp";
			this.radComp.TabIndex = 2;
			this.radComp.Text = "Compressed";
			// 
			// lblFilename
			// 
			this.lblFilename.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.lblFilename.AutoSize = true;
			this.lblFilename.Location = new System.Drawing.Point(8, 144);
			this.lblFilename.Name = "lblFilename";
			this.lblFilename.Size = new System.Drawing.Size(0, 14);
			this.lblFilename.TabIndex = 4;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
																				  this.textBox1,
																				  this.btnBrouse});
			this.groupBox2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupBox2.Location = new System.Drawing.Point(8, 8);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(464, 56);
			this.groupBox2.TabIndex = 0;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Directory";
			// 
			// btnClose
			// 
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnClose.Location = new System.Drawing.Point(384, 128);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(88, 23);
			this.btnClose.TabIndex = 3;
			this.btnClose.Text = "Close";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// Form1
			// 
			this.AcceptButton = this.btnStart;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(480, 184);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.groupBox1,
																		  this.progressBar1,
																		  this.btnStart,
																		  this.lblFilename,
																		  this.groupBox2,
																		  this.btnClose});
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject( "$this.Icon" ) ) );
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "CSV to X converter";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Must run before new Form1(), since the constructor and CreateColorArgb read this
			// static.
			McD3dLib.Dx = new DirectX7Class();

			System.Windows.Forms.Application.Run(new Form1());
		}


		/// <summary>
		/// CSVファイルの読み込み
		/// </summary>
		/// <param name="filename">読込ファイルパス</param>
		/// <returns>メッシュビルダー</returns>
		private Direct3DRMMeshBuilder3 readCsvFile(string filename)
		{
			StreamReader read;
			
			try{
				// If the file cannot be opened, a warning is shown and null is returned, and the
				// caller skips this file.
				read = new StreamReader(filename);
			}catch(Exception ex){
				MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return null;
			}

			// Texture names in loadtexture lines are resolved relative to the CSV file's own
			// folder.
			string	dirName = Path.GetDirectoryName(filename) + "\\";
			int i = 0;

			Direct3DRMMeshBuilder3	mbTemp = null;
			Direct3DRMMeshBuilder3	mb = null;
			Direct3DRMTexture3	texture = null;

			try{
			while( true ){
				i++;
				string line = read.ReadLine();
				if( line == null ) break;

				string[] items = line.Split(',');


				// The fields after the command name become up to four floats. Missing fields stay
				// 0 and unparsable ones become 0, so "addvertex,1,2" gives {1,2,0,0}.
				float[] vect = new float[4];
				for(int j = 0; j < 4; j++){
					if( j + 1 >= items.Length ) break;
					try{
						vect[j] = float.Parse(items[j+1].Trim());
					}catch(FormatException){
						vect[j] = 0.0f;
					}
				}


				// The command name is compared trimmed and lower-cased, so "AddVertex" also
				// matches. Unknown commands and blank lines fall through with no effect.
				switch( items[0].Trim().ToLower() ){
				case "createmeshbuilder":	// create_meshbuilder
					// Each new builder closes the previous one. The first builder is kept as
					// mbTemp and later ones are merged into it, so a file yields one combined
					// mesh.
					if( mb != null ){
						if( mbTemp == null )
							mbTemp = mb;
						else
							mbTemp.AddMeshBuilder(mb, 0);
					}

					mb = _rm.CreateMeshBuilder();
					break;
				case "addvertex":	// add_vertex
					mb.AddVertex(vect[0], vect[1], vect[2]);
					break;
				case "addface":	// add_face
					// The first three indices come from the float parse, truncated. Further
					// columns are appended one at a time until a blank field or the end of the
					// line, so "addface,0,1,2,3" gives {0,1,2,3}.
					int[] vt = new int[]{(int)vect[0], (int)vect[1], (int)vect[2]};
  
					for(int j = 3; j < items.Length - 1; j++){
						if( items[j+1].Trim() == "" ) break;
						int[] temp = new int[j + 1];
						vt.CopyTo(temp, 0);
						temp[j] = int.Parse(items[j+1].Trim());
						vt = temp;
					}
					McD3dLib.AddFace(ref mb, vt);
					break;
				case "addface2": // add_face2
					int[] vt2 = new int[]{(int)vect[0], (int)vect[1], (int)vect[2]};
  
					for(int j = 3; j < items.Length - 1; j++){
						if( items[j+1].Trim() == "" ) break;
						int[] temp = new int[j + 1];
						vt2.CopyTo(temp, 0);
						temp[j] = int.Parse(items[j+1].Trim());
						vt2 = temp;
					}

					McD3dLib.AddFace2(ref mb, vt2);
					break;
				case "setcolor": // set_color
					// A zero fourth value means an opaque RGB colour. Otherwise it is taken as
					// alpha, so "setcolor,255,0,0,128" gives red with alpha 128.
					if( vect[3] == 0 )
						mb.SetColor( McD3dLib.CreateColorArgb((int)vect[0], (int)vect[1], (int)vect[2]) );
					else
						mb.SetColor( McD3dLib.CreateColorArgb((int)vect[3], (int)vect[0], (int)vect[1], (int)vect[2]) );
					break;
				case "cube": // cube
					McD3dLib.Cube(ref mb, vect[0], vect[1], vect[2]);
					break;
				case "cylinder": // cylinder
					McD3dLib.Cylinder(ref mb, (int)vect[0], vect[1], vect[2], vect[3]);
					break;
				case "translate": // translate
					mb.Translate(vect[0], vect[1], vect[2]);
					break;
				case "rotate": // rotate
					// The angle is given in degrees and converted to radians. Rotate may replace
					// mb with a new builder, hence the ref.
					McD3dLib.Rotate(_rm, ref mb, vect[0], vect[1], vect[2], vect[3] * (float)Math.PI / 180f);
					break;
				case "generatenormals": // generate_normals
					mb.GenerateNormals(0, 0);
					break;
				case "loadtexture":	// load_texture
					string texturePath = dirName + items[1].Trim();
					if( !System.IO.File.Exists(texturePath) ) break;

					texture = (Direct3DRMTexture3)_rm.LoadTexture(texturePath);

					if( texture == null ) break;
					mb.SetTexture(texture);
					break;

				case "settexturecoordinates":	// set_texture_coordinates
					// Indices at or beyond the current vertex count are skipped, so coordinate
					// lines must come after their addvertex lines.
					if( (int)vect[0] >= mb.GetVertexCount() ) break;
					mb.SetTextureCoordinates((int)vect[0], vect[1], vect[2]);
					break;
				case "setdecaltransparentcolor":	// set_decal_transparent_color
					// Applies only to the most recently loaded texture.
					if( texture != null ){
						texture.SetDecalTransparency(CONST_DBOOLFLAGS.D_TRUE);
						texture.SetDecalTransparentColor(McD3dLib.CreateColorArgb((int)vect[0], (int)vect[1], (int)vect[2]));
					}
					break;
				}
			}
			}finally{
				read.Close();
			}

			// Merges the last open builder, as createmeshbuilder does for the earlier ones.
			if( mbTemp == null )
				mbTemp = mb;
			else
				mbTemp.AddMeshBuilder(mb, 0);
			mbTemp.SetPerspective(CONST_DBOOLFLAGS.D_TRUE);

			return mbTemp;
		}

		/// <summary>
		/// 変換開始
		/// </summary>
		private void btnStart_Click(object sender, System.EventArgs e)
		{
			string[] filelist;
			try{
				filelist = Directory.GetFiles(this.textBox1.Text, "*.csv");
			}catch(Exception ex){
				MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}


			// Value is set to i before each file, so the bar counts finished files and reaches
			// Maximum only after the loop.
			this.progressBar1.Maximum = filelist.Length;
			for(int i = 0; i < filelist.Length; i++){
				this.lblFilename.Text = filelist[i];
				this.progressBar1.Value = i;
				// Lets the label and bar repaint during this otherwise blocking loop.
				Application.DoEvents();

				Direct3DRMMeshBuilder3	mb = readCsvFile(filelist[i]);
				if( mb == null ) continue;
				
				string	saveDir = System.IO.Path.GetDirectoryName(filelist[i]);
				string	saveFile = System.IO.Path.GetFileNameWithoutExtension(filelist[i]);
				CONST_D3DRMXOFFORMAT	xformat;
				

				if( this.radBinary.Checked ){
					// Binary
					xformat = CONST_D3DRMXOFFORMAT.D3DRMXOF_BINARY;
				}else if( this.radComp.Checked ){
					// Compressed
					xformat = CONST_D3DRMXOFFORMAT.D3DRMXOF_COMPRESSED;
				}else{
					// Text
					xformat = CONST_D3DRMXOFFORMAT.D3DRMXOF_TEXT;
				}

				// Writes to the same folder under the same base name with a .x extension.
				mb.Save(saveDir + "\\" + saveFile + ".x", xformat, CONST_D3DRMSAVEFLAGS.D3DRMXOFSAVE_NORMALS
					| CONST_D3DRMSAVEFLAGS.D3DRMXOFSAVE_TEXTURECOORDS | CONST_D3DRMSAVEFLAGS.D3DRMXOFSAVE_TEXTURENAMES
					| CONST_D3DRMSAVEFLAGS.D3DRMXOFSAVE_MATERIALS);
			}

			this.lblFilename.Text = "Complete.";
			this.progressBar1.Value = this.progressBar1.Maximum;
		}



		// ブラウズボタン
		private void btnBrouse_Click(object sender, System.EventArgs e)
		{
			BrowseFolder	obj = new BrowseFolder();
			string path = obj.BrowseDialog("Please select a folder.", this);

			// A cancelled dialog returns an empty string, which leaves the text box unchanged.
			if( path != System.String.Empty ){
				this.textBox1.Text = path;
			}
		}

		// 閉じる
		private void btnClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
