using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace csv2x
{
	/// <summary>
	/// BrowseFolder の概要の説明です。
	/// </summary>
	public class BrowseFolder : FolderNameEditor
	{
		/// <summary>
		/// フォルダブラウザ
		/// </summary>
		private FolderBrowserDialog fb = new FolderBrowserDialog();

		/// <summary>
		/// フォルダブラウザ
		/// </summary>
		/// <param name="description">説明</param>
		/// <param name="owner">親フォーム</param>
		/// <returns>選択したパス</returns>
		public string BrowseDialog(string description, Form owner)
		{
			fb.Description = description;
			// Any result other than OK returns an empty string, which the caller treats as cancel.
			if( fb.ShowDialog(owner) == DialogResult.OK ){
				return fb.SelectedPath;
			}
			return string.Empty;
		}
	}
}
