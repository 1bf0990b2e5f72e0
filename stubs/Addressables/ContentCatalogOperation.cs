// Stands in for Unity Addressables' loading of a remote content catalog.
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace UnityEngine.AddressableAssets {
    internal sealed class ContentCatalogOperation : AddressablesOperation {
        readonly string _url;
        readonly Task<byte[]> _fetch;
        public ContentCatalogOperation(string url) {
            _url = url;
            _fetch = FetchAsync(url, null);
        }
        protected override void Poll() {
            if (!_fetch.IsCompleted) return;
            if (!_fetch.IsCompletedSuccessfully) {
                Fail(Unwrap(_fetch));
                return;
            }
            ContentCatalog catalog;
            try {
                catalog = ContentCatalog.Parse(Encoding.UTF8.GetString(_fetch.Result), _url);
            } catch (Exception e) {
                Fail(new FormatException("The content catalog at " + _url + " is malformed: " + e.Message, e));
                return;
            }
            // The new catalog replaces the previous one outright, while Unity's
            // LoadContentCatalogAsync adds its locator beside those already loaded.
            Addressables.Catalog = catalog;
            Succeed(catalog);
        }
    }
}
