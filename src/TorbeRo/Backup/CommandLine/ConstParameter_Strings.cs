namespace TorbeRo.Backup.CommandLine
{
	/// <summary>
	/// Names of options and notes that are not hidden strings.
	/// </summary>
	public static class ConstParameter_Strings
	{
		/// <summary>
		/// These values are the option names as typed. Renaming one changes the command line users
		/// must type.
		/// </summary>
		public const string strNameParameterName = "name";
		public const string strMBSEmailParameterName = "mbsemail";
		public const string strMBSPasswordParameterName = "mbspassword";
		public const string strBackupPrefixParameterName = "backupprefix";
		public const string strSslParameterName = "ssl";
		public const string strSetDefaultParameter = "setdefault";
		/// <summary>
		/// This is help text for the setdefault option, not an option name.
		/// </summary>
		public const string strSetDefaultParameterDescription = "Make this account the default account of all users of the machine";
		public const string strEncryptionFileparameterName = "encryptionfile";
		public const string strUseVssparameterName = "usevss";
		public const string strExcludedetachedparameterName = "excludedetached";
		public const string strDisableFullScheduleParameterName = "disablefullschedule";
	}
}
