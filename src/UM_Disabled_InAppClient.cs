/*
 * Provides an in-app client whose own connect, purchase, subscribe and restore methods do nothing,
 * while its interface members forward to the class's same-named members.
 */
using UnityEngine;

public class UM_Disabled_InAppClient : UM_BaseInAppClient, UM_InAppClient {

	public UM_Disabled_InAppClient() {}


	//--------------------------------------
	// Public Methods
	//--------------------------------------

	public void Connect() {}

	/// <summary>
	/// The empty override means a purchase by product does nothing here.
	/// </summary>
	public override void Purchase(UM_InAppProduct product) {}
	public override void Subscribe(UM_InAppProduct product) {}

	public void RestorePurchases() {}


	
	//--------------------------------------
	// UM_InAppClient
	//--------------------------------------

	void UM_InAppClient.Purchase(string productId) {
		// Inside an explicit interface member, this name binds to the class's string overload, not
		// back to this member, so it does not recurse.
		Purchase(productId);
	}

	void UM_InAppClient.Subscribe(string productId) {
		Subscribe(productId);
	}

	bool UM_InAppClient.IsProductPurchased(string productId) {
		return IsProductPurchased(productId);
	}


	bool UM_InAppClient.IsConnected {
		get {
			return IsConnected;
		}
	}

	
	/// <summary>
	/// Interface subscriptions go onto the class's own event, so handlers added either way share
	/// one list.
	/// </summary>
	event System.Action<UM_BillingConnectionResult> UM_InAppClient.OnServiceConnected {
		add {
			OnServiceConnected += value;
		}
		
		remove {
			OnServiceConnected -= value;
		}
	}


	event System.Action<UM_PurchaseResult> UM_InAppClient.OnPurchaseFinished {
		add {
			OnPurchaseFinished += value;
		}
		
		remove {
			OnPurchaseFinished -= value;
		}
	}

	event System.Action<UM_BaseResult> UM_InAppClient.OnRestoreFinished {
		add {
			OnRestoreFinished += value;
		}
		
		remove {
			OnRestoreFinished -= value;
		}
	}


}
