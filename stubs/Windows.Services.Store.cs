// Stand-in for the Windows Store API (Windows.Services.Store), which needs Windows and the
// store's billing service. One store for the process: its callers stock Catalog, and every
// answer is worked out from that catalogue. It answers unpaid: a purchase succeeds only after a
// test's own call to SucceedNextPurchase.
using System;
using System.Collections.Generic;
using System.Linq;
using ClassLibrary1;
using Windows.Foundation;

namespace Windows.Services.Store
{
    public sealed class StoreContext : IInitializeWithWindow
    {
        public static readonly List<StoreProduct> Catalog = new List<StoreProduct>();

        private static bool nextPurchasePaid;

        public static StoreContext GetDefault()
        {
            return new StoreContext();
        }

        public static void SucceedNextPurchase()
        {
            nextPurchasePaid = true;
        }

        public IntPtr WindowHandle { get; private set; }

        /// <summary>
        /// This stub only stores the handle; the real store parents its purchase and review dialogs
        /// to that window.
        /// </summary>
        public void Initialize(IntPtr hwnd)
        {
            WindowHandle = hwnd;
        }

        public IAsyncOperation<StoreProductResult> GetStoreProductForCurrentAppAsync()
        {
            return new AsyncOperation<StoreProductResult>(() =>
                new StoreProductResult(Catalog.FirstOrDefault(p => p.ProductKind == "Application")));
        }

        public IAsyncOperation<StoreAppLicense> GetAppLicenseAsync()
        {
            return new AsyncOperation<StoreAppLicense>(() => new StoreAppLicense(Catalog
                .Where(p => p.ProductKind != "Application" && p.IsInUserCollection)
                .ToDictionary(p => p.StoreId, p => new StoreLicense(p.StoreId, true))));
        }

        public IAsyncOperation<StoreProductQueryResult> GetStoreProductsAsync(IEnumerable<string> productKinds, IEnumerable<string> storeIds)
        {
            return new AsyncOperation<StoreProductQueryResult>(() => new StoreProductQueryResult(Catalog
                .Where(p => productKinds.Contains(p.ProductKind) && storeIds.Contains(p.StoreId))
                .ToDictionary(p => p.StoreId)));
        }

        public IAsyncOperation<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            // The real store shows a purchase dialog to the user. This stub reads and clears the
            // paid flag when the request is made, so one SucceedNextPurchase pays for just the
            // next request.
            bool paid = nextPurchasePaid;
            nextPurchasePaid = false;
            return new AsyncOperation<StorePurchaseResult>(() =>
            {
                StoreProduct product = Catalog.FirstOrDefault(p => p.StoreId == storeId);
                if (product == null)
                {
                    return new StorePurchaseResult(StorePurchaseStatus.ServerError,
                        new KeyNotFoundException("No product " + storeId + " in the store's catalogue"));
                }
                if (product.IsInUserCollection)
                {
                    return new StorePurchaseResult(StorePurchaseStatus.AlreadyPurchased, null);
                }
                if (!paid)
                {
                    return new StorePurchaseResult(StorePurchaseStatus.NotPurchased, null);
                }
                product.IsInUserCollection = true;
                return new StorePurchaseResult(StorePurchaseStatus.Succeeded, null);
            });
        }

        public IAsyncOperation<StoreRateAndReviewResult> RequestRateAndReviewAppAsync()
        {
            // No rating dialog can open here, so the user never rates.
            return new AsyncOperation<StoreRateAndReviewResult>(() => new StoreRateAndReviewResult(false));
        }
    }

    public sealed class StoreProduct
    {
        public StoreProduct(string storeId, string productKind, string title, bool isInUserCollection)
        {
            StoreId = storeId;
            ProductKind = productKind;
            Title = title;
            IsInUserCollection = isInUserCollection;
        }

        public string StoreId { get; }
        public string ProductKind { get; }
        public string Title { get; }
        public bool IsInUserCollection { get; internal set; }

        public string ExtendedJsonData
        {
            get
            {
                // The real store fills ExtendedJsonData with its own full product JSON, while this
                // stub builds four fields from the constructor's values.
                return "{\"StoreId\":" + Quote(StoreId) + ",\"ProductKind\":" + Quote(ProductKind) +
                    ",\"Title\":" + Quote(Title) + ",\"IsInUserCollection\":" + IsInUserCollection.ToString().ToLowerInvariant() + "}";
            }
        }

        internal static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }

    public sealed class StoreProductResult
    {
        internal StoreProductResult(StoreProduct product)
        {
            Product = product;
        }

        public StoreProduct Product { get; }
    }

    public sealed class StoreProductQueryResult
    {
        internal StoreProductQueryResult(IReadOnlyDictionary<string, StoreProduct> products)
        {
            Products = products;
        }

        public IReadOnlyDictionary<string, StoreProduct> Products { get; }
    }

    public sealed class StoreAppLicense
    {
        internal StoreAppLicense(IReadOnlyDictionary<string, StoreLicense> addOnLicenses)
        {
            AddOnLicenses = addOnLicenses;
        }

        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; }

        // The stand-in's app licence is always a trial, and the trial sets no end.
        public bool IsTrial
        {
            get { return true; }
        }

        public DateTimeOffset ExpirationDate
        {
            get { return DateTimeOffset.MaxValue; }
        }

        public string ExtendedJsonData
        {
            get
            {
                return "{\"IsTrial\":" + IsTrial.ToString().ToLowerInvariant() + ",\"ExpirationDate\":\"" + ExpirationDate.ToString("o") +
                    "\",\"AddOnLicenses\":[" + string.Join(",", AddOnLicenses.Keys.Select(StoreProduct.Quote)) + "]}";
            }
        }
    }

    public sealed class StoreLicense
    {
        internal StoreLicense(string skuStoreId, bool isActive)
        {
            SkuStoreId = skuStoreId;
            IsActive = isActive;
        }

        public string SkuStoreId { get; }
        public bool IsActive { get; }
    }

    public enum StorePurchaseStatus
    {
        Succeeded,
        AlreadyPurchased,
        NotPurchased,
        NetworkError,
        ServerError
    }

    public sealed class StorePurchaseResult
    {
        internal StorePurchaseResult(StorePurchaseStatus status, Exception extendedError)
        {
            Status = status;
            ExtendedError = extendedError;
        }

        public StorePurchaseStatus Status { get; }
        public Exception ExtendedError { get; }
    }

    public sealed class StoreRateAndReviewResult
    {
        private readonly bool rated;

        internal StoreRateAndReviewResult(bool rated)
        {
            this.rated = rated;
        }

        public string ExtendedJsonData
        {
            get { return "{\"Rated\":" + rated.ToString().ToLowerInvariant() + "}"; }
        }
    }
}
