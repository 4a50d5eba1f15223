// Stand-in for Unity IAP (UnityEngine.Purchasing): the products of the store.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Only Consumable exists in this stub; Unity IAP also has NonConsumable and Subscription.
    /// </summary>
    public enum ProductType { Consumable }

    public class ProductDefinition
    {
        public string id { get; private set; }
        public string storeSpecificId { get; private set; }
        public ProductType type { get; private set; }

        public ProductDefinition(string id, string storeSpecificId, ProductType type)
        {
            this.id = id;
            this.storeSpecificId = storeSpecificId;
            this.type = type;
        }
    }

    public class ProductMetadata
    {
        public string localizedPriceString { get; private set; }
        public string localizedTitle { get; private set; }
        public string isoCurrencyCode { get; private set; }
        public decimal localizedPrice { get; private set; }

        public ProductMetadata(string priceString, string title, string currencyCode, decimal price)
        {
            localizedPriceString = priceString;
            localizedTitle = title;
            isoCurrencyCode = currencyCode;
            localizedPrice = price;
        }
    }

    public class Product
    {
        public ProductDefinition definition { get; private set; }
        public ProductMetadata metadata { get; private set; }
        public string transactionID { get; private set; }
        public string receipt { get; private set; }

        internal Product(ProductDefinition definition, ProductMetadata metadata, string transactionID = null, string receipt = null)
        {
            this.definition = definition;
            this.metadata = metadata;
            this.transactionID = transactionID;
            this.receipt = receipt;
        }
    }

    public class ProductCollection
    {
        readonly List<Product> _products = new List<Product>();

        internal ProductCollection(IEnumerable<ProductDefinition> definitions)
        {
            // Every product gets the same plain price: the store has no catalogue of its own.
            foreach (var definition in definitions)
                _products.Add(new Product(definition, new ProductMetadata("$0.99", definition.id, "USD", 0.99m)));
        }

        public Product WithID(string id)
        {
            return _products.Find(p => p.definition.id == id);
        }

        public Product WithStoreSpecificID(string id)
        {
            return _products.Find(p => p.definition.storeSpecificId == id);
        }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; private set; }

        internal PurchaseEventArgs(Product purchasedProduct)
        {
            this.purchasedProduct = purchasedProduct;
        }
    }
}
