using System;
using System.Threading.Tasks;
using Windows.Services.Store;
using Xunit;

namespace ClassLibrary1.Tests
{
    // RequestReview and the stand-in store keep static state, so all tests stay in this one
    // class, which xunit runs one test at a time.
    public class RequestReviewTests
    {
        /// <summary>
        /// Markers expected in the products reply: Outer closes each block, and Inner follows each
        /// add-on's JSON.
        /// </summary>
        private const string Outer = "_SEPARATOR_SH3D_";
        private const string Inner = "_SEPARATOR_SH3DITEM_";

        private static void Stock(params StoreProduct[] products)
        {
            // Catalog is static and outlives each test, so it is cleared before restocking; the
            // stub's next-purchase flag is not reset here.
            StoreContext.Catalog.Clear();
            StoreContext.Catalog.AddRange(products);
        }

        // Starts a job and returns the first callback value that `until` accepts.
        private static string Run(Action<RequestReview.MyCallbackDelegate> job, Func<string, bool, bool> until)
        {
            var reply = new TaskCompletionSource<string>();
            job((value, hasData) =>
            {
                if (until(value, hasData))
                {
                    // TrySetResult ignores any later accepted callback, where SetResult would
                    // throw on the second.
                    reply.TrySetResult(value);
                }
            });
            // A job that never sends an accepted callback fails after 10 seconds with "no reply"
            // instead of hanging the run.
            Assert.True(reply.Task.Wait(10000), "no reply");
            return reply.Task.Result;
        }

        private static string RunToFinal(Action<RequestReview.MyCallbackDelegate> job)
        {
            return Run(job, (value, hasData) => hasData);
        }

        private static string LicenceBlock(bool active)
        {
            // The bool and DateTimeOffset.MaxValue go through ToString, so LicenceBlock(false)
            // gives "license_active":"False" and a date in the current culture's format.
            return "{\"license_active\":\"" + active + "\", \"license_is_trial\":\"True\", \"license_exp_date\":\"" +
                DateTimeOffset.MaxValue.ToString() + "\"}" + Outer;
        }

        [Fact]
        public async Task AppProductIsTheApplicationInTheCatalogue()
        {
            // The application product is stocked second, so finding it shows the lookup goes by
            // ProductKind and not by order.
            Stock(new StoreProduct("ADDON", "Durable", "Add-on", false), new StoreProduct("APP", "Application", "The app", true));

            StoreProductResult result = await RequestReview.getAppStoreProduct(StoreContext.GetDefault(), (value, hasData) => { });

            Assert.Equal("The app", result.Product.Title);
        }

        [Fact]
        public void ProductsReplyJoinsLicenceAndAskedAddOnsWithTheMarkers()
        {
            var durable = new StoreProduct("D1", "Durable", "Durable one", false);
            var consumable = new StoreProduct("C1", "Consumable", "Consumable one", false);
            Stock(durable, new StoreProduct("U1", "UnmanagedConsumable", "Other kind", false), consumable,
                new StoreProduct("D2", "Durable", "Not asked", false));

            // D1, U1 and C1 are asked for and D2 is not; only D1 and C1 appear in the expected
            // reply, in catalogue order.
            string reply = RunToFinal(callback => RequestReview.getStoreProducts("D1;U1;C1", ";", callback));

            Assert.Equal(LicenceBlock(false) + durable.ExtendedJsonData + Inner + consumable.ExtendedJsonData + Inner +
                Outer + "{}" + Outer, reply);
            Assert.Equal(reply, RequestReview.productsStatus(false));
            // Calling productsStatus with true makes the next read return an empty string.
            RequestReview.productsStatus(true);
            Assert.Equal("", RequestReview.productsStatus(false));

            Assert.Equal("ERROR: product_ids_was_empty", RunToFinal(callback => RequestReview.getStoreProducts("", ";", callback)));
        }

        [Fact]
        public void PurchaseReportsEachStoreAnswer()
        {
            Stock(new StoreProduct("OWNED", "Durable", "Owned", true), new StoreProduct("NEW", "Durable", "New", false));

            // NEW is not owned and SucceedNextPurchase has not been called, so the stub answers
            // NotPurchased.
            Assert.Equal("{ \"status\" : \"error\" , \"error\":\"not_purchased\" , \"HAS_DATA\" : true}",
                RunToFinal(callback => RequestReview.purchaseProduct("NEW", callback)));
            Assert.Equal("{ \"status\" : \"alreadypurchased\" , \"HAS_DATA\" : true}",
                RunToFinal(callback => RequestReview.purchaseProduct("OWNED", callback)));

            string unknown = RunToFinal(callback => RequestReview.purchaseProduct("MISSING", callback));
            // The stub answers ServerError with a KeyNotFoundException, and the reply starts with
            // that exception's text.
            Assert.StartsWith("{ \"status\": \"error\", \"error\":\"System.Collections.Generic.KeyNotFoundException: No product MISSING", unknown);
            Assert.Equal(unknown, RequestReview.purchaseStatus(false));

            // After this success NEW is owned, so the products reply that follows opens with an
            // active licence block.
            StoreContext.SucceedNextPurchase();
            Assert.Equal("{ \"status\" : \"success\" , \"HAS_DATA\" : true}",
                RunToFinal(callback => RequestReview.purchaseProduct("NEW", callback)));
            Assert.StartsWith(LicenceBlock(true), RunToFinal(callback => RequestReview.getStoreProducts("NEW", ";", callback)));
        }

        [Fact]
        public void RestoreReportsTheLicence()
        {
            Stock(new StoreProduct("APP", "Application", "The app", true), new StoreProduct("OWNED", "Durable", "Owned", true));

            string reply = RunToFinal(RequestReview.restoreLicense);

            Assert.Equal("{\"license_active\":\"True\", \"license_is_trial\":\"True\", \"license_exp_date\":\"" +
                DateTimeOffset.MaxValue.ToString() + "\", \"HAS_DATA\" : true}", reply);
            Assert.Equal(reply, RequestReview.licenseStatus(false));
        }

        [Fact]
        public void ReviewThroughTheApiReportsTheStoreAnswer()
        {
            Stock();
            RunToFinal(RequestReview.restoreLicense);

            // A custom predicate skips every callback except the rating result or an error; the
            // stub always answers Rated false.
            string reply = Run(callback => RequestReview.requestReviewMethod(true, callback),
                (value, hasData) => value.StartsWith("Rating result:") || value.StartsWith("ERROR"));

            Assert.Equal("Rating result: {\"Rated\":false}", reply);
        }
    }
}
