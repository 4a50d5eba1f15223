// Stand-in for Unity IAP (UnityEngine.Purchasing): the configuration of the products to sell.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public class StandardPurchasingModule
    {
        static readonly StandardPurchasingModule _instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance()
        {
            return _instance;
        }
    }

    public static class GooglePlay
    {
        public const string Name = "GooglePlay";
    }

    // The store-specific ids of a product: id -> stores.
    public class IDs : IEnumerable<KeyValuePair<string, string>>
    {
        readonly Dictionary<string, string> _storeToId = new Dictionary<string, string>();

        public void Add(string id, params string[] stores)
        {
            foreach (var store in stores)
                _storeToId[store] = id;
        }

        internal string SpecificIDForStore(string store, string defaultValue)
        {
            string id;
            return _storeToId.TryGetValue(store, out id) ? id : defaultValue;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return _storeToId.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ConfigurationBuilder
    {
        public HashSet<ProductDefinition> products { get; } = new HashSet<ProductDefinition>();

        ConfigurationBuilder() { }

        public static ConfigurationBuilder Instance(StandardPurchasingModule module)
        {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type, IDs storeIDs)
        {
            // The module is ignored and the Google Play id (else the product id) is always taken;
            // Unity IAP picks the id of the store in use.
            var storeSpecificId = storeIDs != null ? storeIDs.SpecificIDForStore(GooglePlay.Name, id) : id;
            products.Add(new ProductDefinition(id, storeSpecificId, type));
            return this;
        }
    }
}
