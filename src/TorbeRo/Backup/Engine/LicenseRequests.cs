namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// An online request for a trial of the edition in use.
	/// </summary>
	public class ActivationRequest
	{
		public string Email { get; private set; }

		public string TrialCode { get; private set; }

		public string ProductCode { get; private set; }

		public bool Trial { get; private set; }

		public bool ProductTrial { get; private set; }

		/// <summary>
		/// The licence server's answer, or the error.
		/// </summary>
		public string Result { get; set; }

		/// <summary>
		/// Sets the e-mail address.
		/// </summary>
		public void A( string email ) { Email = email; }

		/// <summary>
		/// Sets the trial code.
		/// </summary>
		public void C( string trialCode ) { TrialCode = trialCode; }

		/// <summary>
		/// Sets the edition's code.
		/// </summary>
		public void a( string productCode ) { ProductCode = productCode; }

		/// <summary>
		/// Sets whether a trial is asked for.
		/// </summary>
		public void a( bool trial ) { Trial = trial; }

		/// <summary>
		/// Sets whether the trial is of the edition in use.
		/// </summary>
		public void A( bool productTrial ) { ProductTrial = productTrial; }

		/// <summary>
		/// The licence server's answer, or the error.
		/// </summary>
		public string C() { return Result; }
	}

	/// <summary>
	/// What an offline activation request carries.
	/// </summary>
	public class OfflineRequest
	{
		public string Email { get; private set; }

		public string ProductCode { get; private set; }

		public string Key { get; private set; }

		public bool ProductTrial { get; private set; }

		public string TrialCode { get; private set; }

		/// <summary>
		/// Sets the e-mail address.
		/// </summary>
		public void A( string email ) { Email = email; }

		/// <summary>
		/// Sets the edition's code.
		/// </summary>
		public void B( string productCode ) { ProductCode = productCode; }

		/// <summary>
		/// Sets the licence key.
		/// </summary>
		public void a( string key ) { Key = key; }

		/// <summary>
		/// Sets whether the trial is of the edition in use.
		/// </summary>
		public void A( bool productTrial ) { ProductTrial = productTrial; }

		/// <summary>
		/// Sets the trial code.
		/// </summary>
		public void b( string trialCode ) { TrialCode = trialCode; }
	}
}
