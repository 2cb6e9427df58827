using System;
using System.Collections.Concurrent;
using System.Threading;
using ClassLibrary1;
using Windows.Services.Store;

namespace Example
{
    /// <summary>
    /// Plays the native program that loads ClassLibrary1: stocks the stand-in store's catalogue,
    /// then runs the jobs named on the command line, in order, printing every callback.
    /// </summary>
    internal static class Program
    {
        // Kept in a field, as a native caller must keep its callback alive while the library uses it.
        private static readonly RequestReview.MyCallbackDelegate callback = Print;

        private static readonly BlockingCollection<bool> replies = new BlockingCollection<bool>();

        private static int Main(string[] args)
        {
            StoreContext.Catalog.AddRange(new[]
            {
                new StoreProduct("APP", "Application", "Example app", false),
                new StoreProduct("DURABLE1", "Durable", "Extra tools", false),
                new StoreProduct("DURABLE2", "Durable", "Texture pack", false),
                new StoreProduct("CONSUMABLE1", "Consumable", "100 credits", false),
                new StoreProduct("UNMANAGED1", "UnmanagedConsumable", "Day pass", false)
            });
            if (args.Length == 0)
            {
                return Usage();
            }
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "app":
                        StoreProductResult app = RequestReview.getAppStoreProduct(StoreContext.GetDefault(), callback).Result;
                        Console.WriteLine("app product title: " + app?.Product?.Title);
                        break;
                    case "products" when i + 2 < args.Length:
                        string ids = args[++i], delimiter = args[++i];
                        Run(() => RequestReview.getStoreProducts(ids, delimiter, callback), true);
                        Console.WriteLine("productsStatus: " + RequestReview.productsStatus(false));
                        break;
                    case "purchase" when i + 1 < args.Length:
                        string id = args[++i];
                        Run(() => RequestReview.purchaseProduct(id, callback), true);
                        Console.WriteLine("purchaseStatus: " + RequestReview.purchaseStatus(false));
                        break;
                    case "restore":
                        Run(() => RequestReview.restoreLicense(callback), true);
                        Console.WriteLine("licenseStatus: " + RequestReview.licenseStatus(false));
                        break;
                    case "review" when i + 1 < args.Length && args[i + 1] == "api":
                        i++;
                        Run(() => RequestReview.requestReviewMethod(true, callback), false);
                        break;
                    case "review" when i + 1 < args.Length && args[i + 1] == "uri":
                        i++;
                        RequestReview.requestReviewMethod(false, callback);
                        break;
                    case "details":
                        RequestReview.openAppDetailsMethod();
                        break;
                    default:
                        return Usage();
                }
            }
            return 0;
        }

        private static void Print(string value, bool hasData)
        {
            Console.WriteLine("callback (hasData " + hasData + "): " + value);
            replies.Add(hasData);
        }

        // Runs a job, then waits for its final callback, or for its first when it sends no final one,
        // and for an async job to return, so that Mono does not abort it inside the library at exit.
        private static void Run(Action job, bool untilFinal)
        {
            while (replies.TryTake(out _))
            {
            }
            var context = new JobContext();
            SynchronizationContext.SetSynchronizationContext(context);
            job();
            SynchronizationContext.SetSynchronizationContext(null);
            while (!replies.Take() && untilFinal)
            {
            }
            context.Returned.Wait();
        }

        // An async void method reports its start and its return to the context it was called in.
        private sealed class JobContext : SynchronizationContext
        {
            public readonly ManualResetEventSlim Returned = new ManualResetEventSlim(true);

            public override void OperationStarted() => Returned.Reset();

            public override void OperationCompleted() => Returned.Set();
        }

        private static int Usage()
        {
            Console.WriteLine("usage: Example.exe JOB...");
            Console.WriteLine("jobs: app | products IDS DELIMITER | purchase ID | restore | review api | review uri | details");
            Console.WriteLine("catalogue: APP (Application), DURABLE1, DURABLE2 (Durable), CONSUMABLE1 (Consumable), UNMANAGED1 (UnmanagedConsumable)");
            return 1;
        }
    }
}
