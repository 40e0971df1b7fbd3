namespace App.Resources
{
	/// <summary>
	/// The second name under which the files reach the hidden strings.
	/// </summary>
	public class Localization
	{
		public class StringTable : App.Resources.StringTable
		{
		}
	}
}
