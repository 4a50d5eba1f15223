// Stand-in for Stan's Assets Ultimate Mobile (UM_): billing where nothing is paid, and shares that are cancelled.
using System;
using UnityEngine;

/// <summary>
/// No store is reached: purchases and subscriptions finish failed at once, inside the call, no
/// product ever counts as purchased, and TwitterShare only logs where the plugin would open a
/// share.
/// </summary>
public class UM_InAppProduct
{
    public string id { get; private set; }

    public UM_InAppProduct(string id)
    {
        this.id = id;
    }
}

public class UM_BaseResult
{
    public bool isSuccess { get; protected set; }
}

public class UM_PurchaseResult : UM_BaseResult
{
    public UM_InAppProduct product { get; private set; }

    public UM_PurchaseResult(UM_InAppProduct product, bool isSuccess)
    {
        this.product = product;
        this.isSuccess = isSuccess;
    }
}

public interface UM_InAppClient
{
    event Action<UM_BillingConnectionResult> OnServiceConnected;
    event Action<UM_PurchaseResult> OnPurchaseFinished;
    event Action<UM_BaseResult> OnRestoreFinished;

    bool IsConnected { get; }
    void Purchase(string productId);
    void Subscribe(string productId);
    bool IsProductPurchased(string productId);
}

public abstract class UM_BaseInAppClient
{
    public event Action<UM_BillingConnectionResult> OnServiceConnected = delegate { };
    public event Action<UM_PurchaseResult> OnPurchaseFinished = delegate { };
    public event Action<UM_BaseResult> OnRestoreFinished = delegate { };

    public bool IsConnected { get; protected set; }

    public void Purchase(string productId)
    {
        Purchase(new UM_InAppProduct(productId));
    }

    public void Subscribe(string productId)
    {
        Subscribe(new UM_InAppProduct(productId));
    }

    // Nothing is ever paid: every purchase finishes failed.
    public virtual void Purchase(UM_InAppProduct product)
    {
        OnPurchaseFinished(new UM_PurchaseResult(product, false));
    }

    public virtual void Subscribe(UM_InAppProduct product)
    {
        OnPurchaseFinished(new UM_PurchaseResult(product, false));
    }

    public bool IsProductPurchased(string productId)
    {
        return false;
    }
}

public static class UM_ShareUtility
{
    public static void TwitterShare(string status, Texture2D texture)
    {
        UnityEngine.Debug.Log("[Ultimate Mobile stand-in] Twitter share cancelled: " + status);
    }
}
