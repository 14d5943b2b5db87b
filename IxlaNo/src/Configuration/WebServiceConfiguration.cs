/*
 * Describes web service endpoints by key, address, listen address and logical address, and gathers
 * them in a collection looked up by Key.
 */
namespace IxlaNo.Configuration
{
    using System.Collections.ObjectModel;

    public class WebServiceConfiguration
    {
        private string _key;
        private string _uri;
        private string _listenUri;
        private string _logicalUri;

        public string Key {
            get { return _key; }
            set { _key = value; }
        }

        public string Uri {
            get { return _uri; }
            set { _uri = value; }
        }

        public string LogicalUri {
            get { return _logicalUri; }
            set { _logicalUri = value; }
        }

        public string ListenUri {
            get { return _listenUri; }
            set { _listenUri = value; }
        }
    }

    /// <summary>
    /// KeyedCollection takes each item's key from GetKeyForItem, so adding two items with the same
    /// Key throws, and an item with a null Key is kept but cannot be found by key.
    /// </summary>
    public class WebServiceConfigurationCollection : KeyedCollection<string, WebServiceConfiguration>
    {
        protected override string GetKeyForItem(WebServiceConfiguration item)
        {
            return item.Key;
        }
    }
}
