using UnityEngine;
using UnityEngine.Purchasing;
using System.Collections.Generic;

/// <summary>
/// Class for handling In-App Purchases using Unity Integration
/// </summary>
public class UnityInAppProxy : IStoreListener
{
	// Flag that identifies if we're ready to purchase
	private bool _iapReady;

	// Unity IAP objects 
	private ConfigurationBuilder _builder;
	private IStoreController _controller;
	private IExtensionProvider _extensions;

	public CallbackInvoker.EventCallback StoreInitialized;
	public CallbackInvoker.EventCallback ProductPurchaseComplete;
	public CallbackInvoker.EventCallback ProductPurchaseFailed;

	List<Product> _purchasedProductsToValidate;

	UnityInAppProxy() {
		_iapReady = false;
		_builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
	}

	static UnityInAppProxy _instance = new UnityInAppProxy();
	public static UnityInAppProxy Instance
	{	
		get	{	
			return _instance;
		}
	}

	/// <summary>
	/// cleans all the previous prders
	/// </summary>
	public void PreInitialize()
	{
		_iapReady = false;
		// Products registered before this call are dropped, so RegisterSKU must come after
		// PreInitialize and before Initialize.
		_builder.products.Clear();
		_builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
		// Any purchases still waiting for validation are forgotten here.
		_purchasedProductsToValidate = new List<Product>();
	}

	/// <summary>
	/// Register SKU.
	/// </summary>
	/// <param name="sku">Stock Keeping unit generated in google play</param>
	public void RegisterSKU(string sku)
	{
		// Every SKU is a consumable whose store id is the SKU itself, so the same string later
		// finds it by store-specific id.
		_builder.AddProduct(sku, ProductType.Consumable, new IDs(){
			{sku, GooglePlay.Name}
		});
	}

	/// <summary>
	/// The method to initialize the store handler
	/// </summary>
	public void Initialize() {
		UnityPurchasing.Initialize (this, _builder);
	}

	// Unity IAP callback
	public void OnInitialized(IStoreController controller, IExtensionProvider extensions) {		
		_iapReady = true;
		_controller = controller;
		_extensions = extensions;

		// Notify of the initialisation
		StoreInitialized (true);
	}

	// Unity IAP callback
	public void OnInitializeFailed(InitializationFailureReason error) {
		Debug.LogError ("Error loading inapp store : " + error.ToString()); 
		_iapReady = false;
		_controller = null;
		_extensions = null;

		// Notift of the failure to initialise
		StoreInitialized (false);
	}

	public void OnPurchaseFailed( Product i,  PurchaseFailureReason p) {
		ProductPurchaseFailed(p);
	}

	public PurchaseProcessingResult ProcessPurchase( PurchaseEventArgs e) 
	{
		// A purchase with no receipt or transaction id is neither tracked nor reported.
		if(e!=null && e.purchasedProduct != null && e.purchasedProduct.receipt != null && e.purchasedProduct.transactionID != null )
		{
			// The store can deliver the same transaction more than once, so it is kept only once;
			// the listener still fires on every delivery.
			if(_purchasedProductsToValidate.Find(O => O.transactionID == e.purchasedProduct.transactionID) == null )
			{
				_purchasedProductsToValidate.Add(e.purchasedProduct);
			}
			ProductPurchaseComplete(e.purchasedProduct);
		}else
		{
			Debug.LogError("Purchase data unconsistant");
		}
		// Always Pending, so the store keeps the purchase open until ValidatePurchaseAndClean
		// confirms it; a purchase the game never confirms is delivered again on a later start.
		return PurchaseProcessingResult.Pending;
	}

	public string GetInAppPrice(string sku)
	{
		if(_controller != null)
		{
			Product product = _controller.products.WithStoreSpecificID(sku);
			if(product != null && product.metadata != null)
			{
				return product.metadata.localizedPriceString;
			}
		}
		// Returns null when the store is not initialised or the SKU is unknown.
		Debug.LogError("Failed getiing price of :: " + sku);
		return null;
	}

	/// <summary>
	/// Purchases a in app product
	/// </summary>
	/// <param name="skuOfInApp">sku of wanted product</param>
	public void PurchaseProduct(string skuOfInApp)
	{
		// Requires a completed OnInitialized; before that the controller is null.
		_controller.InitiatePurchase(skuOfInApp);
	}

	public Product GetPurchaseByOffer(Offer offer)
	{
		Product to = null;

		// Returns the first pending purchase of this offer's Google Play SKU, or null.
		to = _purchasedProductsToValidate.Find(O=>(O.definition.storeSpecificId == offer.InAppIdGooglePlay ));

		return to;
	}

	public Product GetPurchaseByTransactionID(string transactionID)
	{
		Product product = null;

		// Transaction ids are unique in the list, so at most one match is found.
		foreach(Product p in _purchasedProductsToValidate)
		{
			if(p.transactionID == transactionID)
			{
				product = p;
			}
		}
		return product;
	}

	public string GetPurchaseSKUFromTransactionID(string tID)
	{
		foreach(Product p in _purchasedProductsToValidate)
		{
			if(p.transactionID == tID)
			{
				return p.definition.storeSpecificId;
			}
		}
		return null;
	}

	public void ValidatePurchaseAndClean(string transactionID)
	{
		Debug.Log ("Validating purchase in proxy of transaction : " + transactionID);
		Product productToRemove = null;
		foreach(Product p in _purchasedProductsToValidate)
		{
			if(p.transactionID == transactionID)
			{
				productToRemove = p;
			}
		}

		if(productToRemove != null )
		{
			// Confirming lets the store finish the transaction; removal keeps it out of
			// WaitingValidationPurchase.
			_controller.ConfirmPendingPurchase(productToRemove);
			_purchasedProductsToValidate.Remove(productToRemove);
		}else
		{
			Debug.LogError("Product to validate not found :: " + transactionID );
		}		
	}
	
	/// <summary>
	/// The next transaction product waiting for validation
	/// </summary>
	/// <value>The waiting validation purchase.</value>
	public Product WaitingValidationPurchase
	{
		get
		{
			if(_purchasedProductsToValidate != null && _purchasedProductsToValidate.Count > 0)
			{
				// The oldest pending purchase comes first, since purchases are appended.
				return _purchasedProductsToValidate[0];
			}
			return null;
		}
	}
}
