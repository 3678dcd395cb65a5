/*
 * Supplies a fixed two-string skin description through a read-only property.
 */
namespace DevExpress.UserSkins
{
	public class HighContrast
	{
		public HighContrast()
		{
		}
		public string[] SkinInfo
		{
			get
			{
				// Every read builds a new array, so changing it affects no other caller.
				return new string[] { "High Contrast", "high contrast."};
			}
		}
	}
}
