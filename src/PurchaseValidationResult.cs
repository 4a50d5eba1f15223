/// <summary>
/// The server's answer to "InAppValidation". The receipt and signature come back for the analytics
/// business event.
/// </summary>
public class PurchaseValidationResult
{
	/// <summary>
	/// Defaults to true, so an answer that leaves it out reads as authenticated.
	/// </summary>
	public bool authFlag = true;

	public bool purchaseIsValid;

	/// <summary>
	/// The store transaction id of the validated purchase.
	/// </summary>
	public string purchaseID;

	public string receipt;

	public string signature;
}
