namespace TorbeRo.Backup.Engine.PlanHistory
{
	public static class HistoryPathHelper
	{
		/// <summary>
		/// Starts a plan item that stands for the profile folder of whoever runs the plan.
		/// </summary>
		public const string UserProfileVariable = "%USERPROFILE%";
	}
}
