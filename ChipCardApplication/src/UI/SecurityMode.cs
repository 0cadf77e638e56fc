namespace ChipCardApplication.UI
{
	/// <summary>
	/// RemSig authentification options
	/// </summary>
	public enum SecurityMode
	{
		/// <summary>
		/// OpenId Connect
		/// </summary>
		Oidc,

		/// <summary>
		/// Token must be provided
		/// </summary>
		Token,
	}
}
