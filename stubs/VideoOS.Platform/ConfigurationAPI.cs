// Stand-in for the host's configuration service (namespace VideoOS.ConfigurationAPI): one
// in-memory store of items by path, shared by every client. An item's children are the items
// whose path lies one level below its own.
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.ConfigurationAPI
{
    public class Property
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ConfigurationItem
    {
        public string Path { get; set; }
        public string DisplayName { get; set; }
        public string ItemType { get; set; }
        public Property[] Properties { get; set; } = new Property[0];
        public ConfigurationItem[] Children { get; set; }
        public bool ChildrenFilled { get; set; }
    }

    public class ErrorResult
    {
        public string ErrorText { get; set; }
    }

    public class ValidateResult
    {
        public bool ValidatedOk { get; set; }
        public List<ErrorResult> ErrorResults { get; set; } = new List<ErrorResult>();
    }

    public interface IConfigurationService
    {
        ConfigurationItem GetItem(string path);
        ConfigurationItem[] GetChildItems(string path);
        ValidateResult ValidateItem(ConfigurationItem item);
        void SetItem(ConfigurationItem item);
    }

    public static class ConfigurationApiClient
    {
        private static readonly Dictionary<string, ConfigurationItem> _store = new Dictionary<string, ConfigurationItem>();

        public static IConfigurationService CreateClient()
        {
            return new Client();
        }

        private class Client : IConfigurationService
        {
            /// <summary>
            /// Unlike the real configuration service, which sends items over the wire and returns
            /// copies, this store keeps and returns the caller's own instances. A change made to an
            /// item from GetItem or GetChildItems shows at once in the store, even without SetItem.
            /// </summary>
            public ConfigurationItem GetItem(string path)
            {
                lock (_store)
                {
                    ConfigurationItem item;
                    return _store.TryGetValue(path, out item) ? item : null;
                }
            }

            public ConfigurationItem[] GetChildItems(string path)
            {
                lock (_store)
                {
                    return _store.Values.Where(i => i.Path.Substring(0, System.Math.Max(i.Path.LastIndexOf('/'), 0)) == path).ToArray();
                }
            }

            /// <summary>
            /// An item is valid when it has a path and every property has a value.
            /// </summary>
            public ValidateResult ValidateItem(ConfigurationItem item)
            {
                var result = new ValidateResult();
                if (string.IsNullOrEmpty(item.Path))
                {
                    result.ErrorResults.Add(new ErrorResult { ErrorText = "The item has no path" });
                }
                result.ErrorResults.AddRange(item.Properties.Where(p => p.Value == null).Select(p => new ErrorResult { ErrorText = p.Key + " has no value" }));
                result.ValidatedOk = result.ErrorResults.Count == 0;
                return result;
            }

            public void SetItem(ConfigurationItem item)
            {
                lock (_store)
                {
                    _store[item.Path] = item;
                }
            }
        }
    }
}
