using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Utils
{
	/// <summary>
	/// Which files a plan takes, by name masks.
	/// </summary>
	public class FilterSettings
	{
		public FilterSettings()
		{
			Filters = new List<string>();
		}

		public FilterTypes FilterType { get; set; }

		/// <summary>
		/// File name masks, e.g. *.doc.
		/// </summary>
		public List<string> Filters { get; set; }

		public bool IncludeSystemAndHidden { get; set; }
	}

	public enum FilterTypes
	{
		None,
		Include,
		Exclude,
		Nothing = None,
		IncludeFilter = Include,
		ExlcusiveFilter = Exclude
	}
}
