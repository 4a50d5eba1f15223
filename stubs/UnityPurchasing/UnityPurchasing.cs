// Stand-in for Unity IAP (UnityEngine.Purchasing): billing; the store initialises, a purchase fails unpaid unless a test approved it.
using System;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// No values in this stub, and Initialize never reports a failure; Unity IAP's reasons include
    /// PurchasingUnavailable and NoProductsAvailable.
    /// </summary>
    public enum InitializationFailureReason { }
    public enum PurchaseFailureReason { ProductUnavailable, PaymentDeclined, UserCancelled }
    public enum PurchaseProcessingResult { Complete, Pending }

    public interface IExtensionProvider { }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
    }

    public static class UnityPurchasing
    {
        // The listener hears of the store on the next frame, as from a real store.
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var store = new TestStore(listener, new ProductCollection(builder.products));
            Engine.Post(() => listener.OnInitialized(store, store));
        }
    }

    // The store behind the stand-in. Only a test's own call to ApproveNextPurchase makes a purchase succeed.
    public class TestStore : IStoreController, IExtensionProvider
    {
        static bool _approveNextPurchase;

        readonly IStoreListener _listener;

        public ProductCollection products { get; private set; }

        internal TestStore(IStoreListener listener, ProductCollection products)
        {
            _listener = listener;
            this.products = products;
        }

        public static void ApproveNextPurchase()
        {
            _approveNextPurchase = true;
        }

        internal static void Reset() { _approveNextPurchase = false; }

        /// <summary>
        /// Unlike a real store, no payment is asked: success needs ApproveNextPurchase first, whose
        /// approval is used up here unless the id is unknown.
        /// </summary>
        public void InitiatePurchase(string productId)
        {
            var product = products.WithID(productId);
            var approved = _approveNextPurchase && product != null;
            if (approved) _approveNextPurchase = false;
            Engine.Post(() =>
            {
                if (product == null)
                {
                    _listener.OnPurchaseFailed(null, PurchaseFailureReason.ProductUnavailable);
                }
                else if (!approved)
                {
                    Debug.Log("[Unity IAP stand-in] purchase of " + productId + " declined: nothing is paid here");
                    _listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                }
                else
                {
                    var transactionID = "TEST." + Guid.NewGuid().ToString("N");
                    var receipt = "{\"Store\":\"" + GooglePlay.Name + "\",\"TransactionID\":\"" + transactionID + "\",\"Payload\":\"test\"}";
                    Debug.Log("[Unity IAP stand-in] purchase of " + productId + " approved by the test: " + transactionID);
                    _listener.ProcessPurchase(new PurchaseEventArgs(new Product(product.definition, product.metadata, transactionID, receipt)));
                }
            });
        }

        /// <summary>
        /// Only logs here; Unity IAP finishes the pending transaction with the store.
        /// </summary>
        public void ConfirmPendingPurchase(Product product)
        {
            Debug.Log("[Unity IAP stand-in] purchase confirmed: " + (product != null ? product.transactionID : "null"));
        }
    }
}
