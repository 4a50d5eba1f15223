/*
 * Shows a small shop pop-up in one of two modes: a list of offers in a category, or a panel to
 * spend an owned valuable. Each configure method shows one zone and hides the other. Both paths
 * end in SpendValuable, which is reached from the shop widget's OnOfferProceeded or from the use
 * button. If a valuable is needed, it is debited when owned, and otherwise the pop-up is declined.
 * Opening, with its source, is sent to analytics; closing through QuitAction is sent only when a
 * source is set.
 */
using UnityEngine;
using UnityEngine.UI;

public class MiniShopPopUp : PopUpGeneric
{
	[SerializeField] private LocalizedTextField _title;
	[SerializeField] private LocalizedTextField _description;
	[SerializeField] private Button _closingCross;
	
	private Valuable _toDebit;

	[SerializeField] private Transform _shopZone;
	private ShopWidget _shopWidget;
	
	[SerializeField] private Transform _spendValuableZone;
	[SerializeField] private Button _useButton;
	[SerializeField] private LocalizedTextField _inStock;
	[SerializeField] private OfferDisplay _valuableDisplay;

	private bool _destroyed;

	private string _source;
	private string _category;

	public MiniShopPopUp()
	{
		_isReady = false;
	}

	/// <summary>
	/// False only for the "DiamondMiniShop" category; true when the category is unset or any other
	/// value.
	/// </summary>
	public override bool NeedCurrencyDisplayed
	{
		get
		{
			if (! string.IsNullOrEmpty(_category) && _category == "DiamondMiniShop")
				return false;
			else
				return true;
		}
	}

	private void Start()
	{
		ResolveObjects();

		_closingCross.onClick.AddListener(QuitAction);
		_useButton.onClick.AddListener( ()=>{
			SpendValuable(null);
		});
		// The use button starts disabled and is turned on 0.5 seconds later, so it cannot be
		// pressed right after opening.
		_useButton.enabled = false;

		CallbackInvoker.Instance.InvokeCallback(EnableUseButton, null, 0.5f);
	}

	/// <summary>
	/// The _destroyed flag, set in OnDestroy, stops the delayed call from touching a destroyed
	/// pop-up. The button is enabled only if it is active in the hierarchy, that is, in spend mode.
	/// </summary>
	void EnableUseButton(object context)
	{
		if (_destroyed) return;
		if (!_useButton.gameObject) return;
		
		if (_useButton.gameObject.activeInHierarchy)
			_useButton.enabled = true;
	}

	void OnDestroy()
	{
		_destroyed = true;
	}
	
	/// <summary>
	/// All children are looked up together only when _title is null, so assigning _title in the
	/// inspector needs the rest assigned too. Both zones start hidden until a configure mode picks
	/// one. The shop widget is made once, hooked to SpendValuable and moved into the shop zone at
	/// its current size.
	/// </summary>
	private void ResolveObjects()
	{
		if (_title == null)
		{
			_title = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Title/Text");
			_description = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Description");
			_closingCross = Utils.FindComponent<Button>(gameObject, "PopUp/ExitCross");
			
			_shopZone = transform.FindChild("PopUp/ShopZone");
			_shopZone.gameObject.SetActive(false);
			_spendValuableZone = transform.FindChild("PopUp/SpendValuableZone");
			_spendValuableZone.gameObject.SetActive(false);
			_useButton = Utils.FindComponent<Button>(_spendValuableZone.gameObject, "UseButton");
			_inStock = Utils.FindComponent<LocalizedTextField>(_spendValuableZone.gameObject, "InStockCounter");
			_valuableDisplay = Utils.FindComponent<OfferDisplay>(_spendValuableZone.gameObject, "OfferDisplay");
			
		}
		if (_shopWidget == null)
		{
			_shopWidget = ShopWidget.Instantiate(null);
			_shopWidget.OnOfferProceeded += SpendValuable;
			Utils.KeepSizeButChangeParent(_shopWidget.transform, _shopZone, new Vector3(0, 0));
		}
	}
	
	/// <summary>
	/// The use button passes null, which is logged as "unkown offer". With nothing to debit, the
	/// pop-up is validated. With a valuable that is owned, it is tracked, debited, then validated.
	/// With a valuable that is not owned, the pop-up is declined. Every path closes.
	/// </summary>
	private void SpendValuable(Offer purchasedOffer)
	{
		if (_toDebit != null)
		{
			if (OfferManager.Instance.HasValuable(_toDebit))
			{
				AnalyticsManager.Instance.TrackResource(TransactionType.Debit, _toDebit.ItemString, _toDebit.Amount, "MiniShop", purchasedOffer == null ?  "unkown offer" : (string)purchasedOffer.Id );
				OfferManager.Instance.DebitValuable(_toDebit, "MiniShopAutoDebit");
			}
			else
			{
				OnPopUpDeclined();
				OnPopUpClosed();
				return;
			}
		}
		OnPopUpValidated();
		OnPopUpClosed();
	}
	
	/// <summary>
	/// Category and source are set before the lookup so NeedCurrencyDisplayed and analytics see
	/// them.
	/// </summary>
	public MiniShopPopUp ConfigureShopMode(string title, string description, string category, string source, Valuable neededValuable = null)
	{
		_category = category;
		_source = source;
		ResolveObjects();
		_toDebit = neededValuable;
		_title.LocalizedText = title;
		_description.LocalizedText = description;
		
		_shopWidget.SetOffersByCategory(category);
		_shopZone.gameObject.SetActive(true);
		_spendValuableZone.gameObject.SetActive(false);

		// "BoxSlotMiniShop" sets the pop-up height to 1130. "DiamondMiniShop" hides two buttons on
		// the shared currency display.
		if (category == "BoxSlotMiniShop")
		{
			RectTransform rectTransf = transform.Find("PopUp").transform as RectTransform;
			rectTransf.sizeDelta = new Vector2(rectTransf.sizeDelta.x, 1130);
		}

		if (category == "DiamondMiniShop")
		{
			UIComponentManager.Instance.OwnedCurrency.transform.FindChild("ButtonMoreDiamonds").gameObject.SetActive(false);
			UIComponentManager.Instance.OwnedCurrency.transform.FindChild("PlusButton").gameObject.SetActive(false);
		}

		AnalyticsManager.Instance.TrackDesign("OpenMinishop", new string[]{"Source", _source});
		
		updateReadystate(true);
		
		return this;
	}
	
	public MiniShopPopUp ConfigureSpendValuableMode(string title, string description, Valuable neededValuable, string source)
	{
		ResolveObjects();
		_source = source;
		_toDebit = neededValuable;
		_title.LocalizedText = title;
		_description.LocalizedText = description;
		
		_shopZone.gameObject.SetActive(false);
		
		_valuableDisplay.InitWithValuable(neededValuable);
		
		// The localized stock format gets the owned count of the needed valuable.
		_inStock.text = string.Format( LocalizationManager.Instance.Localize("offer_instockindicator"), OfferManager.Instance.CountValuable(neededValuable));
		_spendValuableZone.gameObject.SetActive(true);
		
		updateReadystate(true);		
		
		return this;
	}
	
	public void QuitAction()
	{
		if( string.IsNullOrEmpty(_source))
			Debug.LogWarning("source of minishop is null or empty");
		else
			AnalyticsManager.Instance.TrackDesign("CloseMiniShop", new string[]{"Source", _source});
		OnPopUpDeclined();
		OnPopUpClosed();
	}
}
