using System;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.UserSkins;

namespace HelperLib
{
	/// <summary>
	/// Picks the skin the program's windows use: the high contrast user skin while Windows is in
	/// high contrast, else the normal skin.
	/// </summary>
	public class DefaultLookAndFeel
	{
		public const string NormalSkinName = "DevExpress Style";

		public static readonly DefaultLookAndFeel Instance = new DefaultLookAndFeel();

		private string SkinName;

		public event EventHandler<StyleChangedArgs> StyleChanged;

		/// <summary>
		/// Sets the skin, and raises StyleChanged when it changes.
		/// </summary>
		public void SetDefaultLookAndFeel()
		{
			string skinName = SystemInformation.HighContrast ? new HighContrast().SkinInfo[0] : NormalSkinName;
			if (skinName == SkinName)
			{
				return;
			}

			SkinName = skinName;
			UserLookAndFeel.Default.SetSkinStyle(skinName);

			EventHandler<StyleChangedArgs> handler = StyleChanged;
			if (handler != null)
			{
				handler(this, new StyleChangedArgs(skinName));
			}
		}
	}
}
