/*
 * Connects an unmanaged caller to Microsoft Store services through static methods. It can query
 * products and the license, start a purchase, restore the license, ask for a rating and open the
 * app's store page. Each store operation creates the default StoreContext and ties it to the
 * process main window through IInitializeWithWindow before calling the Windows Runtime API.
 * Progress goes to the caller's stdcall callback with false and the final result with true. Final
 * results are also kept in static strings that the matching status methods return, so a caller can
 * poll instead of waiting for the callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Services.Store;

namespace ClassLibrary1
{
    /// <summary>
    /// COM interface that lets a desktop process give a StoreContext an owner window, so the store
    /// dialogs it opens have a parent; the GUID must match the Windows-defined interface identifier
    /// for the cast on the context to succeed.
    /// </summary>
    [ComImport]
    [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithWindow
    {
        /// <summary>
        /// Receives the owner window handle; here it is always the current process main window
        /// handle, which .NET reports as IntPtr.Zero when the process has no main window.
        /// </summary>
        void Initialize(IntPtr hwnd);
    }

    /// <summary>
    /// Holds only static members, so every caller in the process shares the same context, tasks and
    /// stored results.
    /// </summary>
    public class RequestReview
    {

        /// <summary>
        /// Replaced by getStoreProducts, purchaseProduct and restoreLicense, and read by
        /// requestReviewMethod; it stays null until one of those three has run.
        /// </summary>
        public static StoreContext globalStoreContext;
        /// <summary>
        /// The last purchase request; purchaseProduct disposes it before starting the next one.
        /// </summary>
        public static Task<StorePurchaseResult> purchaseTask;

        /// <summary>
        /// The last license request; disposed at the start of both purchaseProduct and
        /// restoreLicense.
        /// </summary>
        public static Task<StoreAppLicense> licenseTask;

        /// <summary>
        /// Races the store product fetch against a fixed delay and reports the outcome through the
        /// callback. If the fetch wins, its result is returned. If the fetch faults, the message is
        /// reported and null returned. If the delay wins, null is returned and the fetch keeps
        /// running, because nothing cancels it.
        /// </summary>
        public static async Task<StoreProductResult> getAppStoreProduct(StoreContext storeContext, MyCallbackDelegate callback)
        {

            // Milliseconds, so the fetch gets 5 seconds.
            int timeout = 5000;
            // AsTask turns the Windows Runtime operation into a Task so it can take part in
            // Task.WhenAny.
            var task = storeContext.GetStoreProductForCurrentAppAsync().AsTask();
            try
            {
                // Race: will the task complete or will timeout happen in 5 seconds?
                if (await Task.WhenAny(task, Task.Delay(timeout)) == task)
                {
                    // Task completed or has thrown an exception
                    await task; // this will rethrow the exception (if any) thrown by task
                    // After the await above, the task has finished without throwing, so reading
                    // Result does not block; Product can be null, and then only the message prefix
                    // is sent.
                    if (task.IsCompleted)
                    {
                        callback("C# app product request completed: " + task.Result.Product?.ToString(), false);
                        return task.Result;
                    }
                    else
                    {
                        callback("C# app product was not fetched while timeout!", false);
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown by the awaited fetch land here and then fall through to the
                // generic message below, so the caller gets two progress messages.
                callback("C# app product request exception: " + e.Message, false);
            }
            // Reached when the delay finished first, or after an exception.
            callback("C# app product error while getting, returning null!", false);
            return null;
        }

        /// <summary>
        /// Last final purchase result; an empty string means none yet or cleared.
        /// </summary>
        public static string oldPurchaseResult = "";
        /// <summary>
        /// Last final license result, with the same empty-string meaning.
        /// </summary>
        public static string oldLicenseResult = "";

        /// <summary>
        /// Last final products result, set by getStoreProducts.
        /// </summary>
        public static string oldProductsResult = "";

        /// <summary>
        /// Passing true clears the stored value before returning it, so productsStatus(true)
        /// returns an empty string and only productsStatus(false) reads a pending result.
        /// </summary>
        public static string productsStatus(bool reset)
        {
            if (reset)
            {
                oldProductsResult = "";
            }
            return oldProductsResult;
        }

        /// <summary>
        /// Being async void, the caller regains control at the first await and learns the outcome
        /// only through the callback or productsStatus. The response is sections each ended by the
        /// outer delimiter: the license object, the products section, then an empty object. For two
        /// products A and B it reads: license object, outer, A, inner, B, inner, outer, {}, outer.
        /// </summary>
        public static async void getStoreProducts(string splittedProductsIds, string idsDelimiter, MyCallbackDelegate callback)
        {
            // Cleared first so a poll during the query sees an empty string until a final result
            // is stored.
            oldProductsResult = "";
            try
            {

                // Store queries need package identity; without it, the message is stored as the
                // final result but sent with hasData false.
                if (Package.Current != null)
                {
                    callback("Package has Identity: " + Package.Current.DisplayName, false);
                }
                else
                {
                    oldProductsResult = "Package has not Identity. Terminating store query...";
                    callback(oldProductsResult, false);
                    return;
                }

                // Checked before splitting, because splitting an empty string yields one empty id
                // rather than none.
                if(splittedProductsIds.Length == 0)
                 {
                    oldProductsResult = "ERROR: product_ids_was_empty";
                    callback(oldProductsResult, true);
                    return;
                 }
                // StringSplitOptions.None keeps empty entries, so "a,,b" split on "," gives three
                // ids, the middle one empty, and all are passed to the store query.
                var splittedProductsIdsList = splittedProductsIds.Split(new string[] { idsDelimiter }, StringSplitOptions.None).ToList();

                if (splittedProductsIdsList.Count == 0)
                 {
                    oldProductsResult = "ERROR: cannot_split_product_ids";
                    callback(oldProductsResult, true);
                    return;
                 }
               

                // A fresh default context replaces the shared one each time this runs.
                globalStoreContext = StoreContext.GetDefault();

                // If your app is a desktop app that uses the Desktop Bridge, you
                // may need additional code to configure the StoreContext object.
                // For more info, see https://aka.ms/storecontext-for-desktop.
                IInitializeWithWindow initWindow = (IInitializeWithWindow)(object)globalStoreContext;
                // The window must be set before any store call that can show UI.
                initWindow.Initialize(Process.GetCurrentProcess().MainWindowHandle);
                callback("C# storecontext init done...", false);
                // The outer delimiter ends each section of the response; the inner delimiter ends
                // each product entry within the products section.
                string outerDelimiter = "_SEPARATOR_SH3D_";
                string innerDelimiter = "_SEPARATOR_SH3DITEM_";

                string jsonresponse = "";

                StoreProductResult product = null;
                

                if (product == null || product.Product == null)
                {
                    callback("C# app product == null or linked == null", false);
                }


                var appLicense = await globalStoreContext.GetAppLicenseAsync();
                callback("C# app license AddOns for store -> " + appLicense.AddOnLicenses.Count.ToString(), false);
                if (appLicense != null)
                {

                    callback("C# app license != null " + appLicense.ExtendedJsonData, false);

                    // Becomes true when any add-on license is active; the app license itself does
                    // not decide license_active.
                    bool storeHasLicensedAddOn = false;
                    foreach (var addOnLicense in appLicense.AddOnLicenses.Values)
                    {
                        callback("C# app ADD-ON -> " + addOnLicense.IsActive.ToString() + " storeId: " + addOnLicense.SkuStoreId, false);
                        if (addOnLicense.IsActive)
                        {
                            storeHasLicensedAddOn = true;
                        }
                    }

                    string acquisitionDate = "";
                    string dateColumn = "AcquiredDate";
                    if (product != null && product.Product != null && product.Product.ExtendedJsonData != null)
                    {
                        callback("C# app product != null " + product.Product.ExtendedJsonData, false);
                        if (product.Product.ExtendedJsonData.Contains(dateColumn))
                        {
                            callback("C# app product found acquistion date " + acquisitionDate, false);
                            // As the JSON is "loosely structured" , this for handle formatting issues like spaces and similar
                            string pattern = "\"" + Regex.Escape(dateColumn) + "\"\\s*:\\s*(\"(?<value>.*?)\"|(?<value>[^,}\\s]+))";
                            // The pattern matches the quoted AcquiredDate key, optional spaces, a
                            // colon, then either a quoted string (taken lazily up to the next
                            // quote) or a bare token up to a comma, brace or whitespace; for
                            // "AcquiredDate": 5, it captures 5.
                            Match match = Regex.Match(product.Product.ExtendedJsonData, pattern);

                            if (match.Success)
                            {
                                // Both alternatives capture into the same named group, so value
                                // holds whichever form matched.
                                acquisitionDate = match.Groups["value"].Value;
                            }
                        }
                    }
                    
                    // Values are written with ToString, so booleans appear as the strings "True"
                    // or "False" and the expiration uses the current culture's DateTimeOffset
                    // format, e.g. {"license_active":"False", "license_is_trial":"True",
                    // "license_exp_date":"…"} followed by the outer delimiter.
                    jsonresponse += "{" +
                        "\"license_active\":\"" + storeHasLicensedAddOn.ToString() + "\", " +
                        "\"license_is_trial\":\"" + appLicense.IsTrial.ToString() + "\", " +
                        "\"license_exp_date\":\"" + appLicense.ExpirationDate.ToString() +
                        (acquisitionDate != "" ? ", \"license_acq_date\":\"" + acquisitionDate + "\"" : "") +
                        "\"" + "}" + outerDelimiter;

                }
                else
                {
                    callback("C# not found app license! " , false);
                    jsonresponse += appLicense.ExtendedJsonData + outerDelimiter;
                }

                callback("C# fetching store products " , false);
                // Only durable and consumable add-ons are returned; other product kinds are
                // filtered out by the store query.
                var productKinds = new List<string> { "Durable", "Consumable" };

                callback("C# store products kinds -> " + productKinds, false);
                // Products is keyed by store id; ids the store does not recognise simply have no
                // entry.
                var fetchAppProducts = await globalStoreContext.GetStoreProductsAsync(
                    productKinds,
                    splittedProductsIdsList);
                
                callback("C# app store products -> " + fetchAppProducts.Products.Count.ToString(), false);
                // Entries follow the dictionary's enumeration order, which need not match the
                // order of the requested ids.
                foreach (var item in fetchAppProducts.Products.Values)
                {
                    callback("C# available product title -> " + item.Title, false);
                    callback("C# available product is in user collection -> " + item.IsInUserCollection.ToString(), false);
                    callback("C# available product json -> " + item.ExtendedJsonData, false);
                    jsonresponse += item.ExtendedJsonData + innerDelimiter;
                }
                // Ends the products section; with no products it is empty, and the outer delimiter
                // follows the license section directly.
                jsonresponse += outerDelimiter;
                jsonresponse += "{}" + outerDelimiter;

                // Stored before the final callback, so a poll made from inside the callback
                // already sees it.
                oldProductsResult = jsonresponse;

                callback(jsonresponse, true);

            }
            catch (Exception e)
            {
                // Any exception from the steps above becomes the final result, prefixed with
                // "ERROR: ".
                oldProductsResult = "ERROR: " + e.Message;
                callback(oldProductsResult, true);
            }
        }

        /// <summary>
        /// As with productsStatus, passing true clears the value and returns an empty string.
        /// </summary>
        public static string purchaseStatus(bool reset)
        {
            if (reset )
            {
                oldPurchaseResult = "";
            }
            return oldPurchaseResult;
        }

        /// <summary>
        /// Returns once the purchase request has started; a continuation later sets
        /// oldPurchaseResult and sends the final callback. Every final value is a JSON object with
        /// a status field and "HAS_DATA" : true, plus an error field when status is "error".
        /// </summary>
        public static void purchaseProduct(String id, MyCallbackDelegate callback)
        {

            // Cleared so polls show an empty string until the continuation writes a value.
            oldPurchaseResult = "";
            callback("C# purchasingProduct...", false);

            try
            {
                
                // Task.Dispose throws when the task has not finished, so starting a purchase while
                // the previous one or a license request is still running ends in the catch below.
                if (purchaseTask != null)
                {
                    purchaseTask.Dispose();
                }

                if (licenseTask != null)
                {
                    licenseTask.Dispose();
                }

                globalStoreContext = StoreContext.GetDefault();

                // If your app is a desktop app that uses the Desktop Bridge, you
                // may need additional code to configure the StoreContext object.
                // For more info, see https://aka.ms/storecontext-for-desktop.
                IInitializeWithWindow initWindow = (IInitializeWithWindow)(object)globalStoreContext;
                initWindow.Initialize(Process.GetCurrentProcess().MainWindowHandle);

                // id is the store id of the add-on to buy; the purchase dialog is owned by the
                // window set above.
                purchaseTask = globalStoreContext.RequestPurchaseAsync(id).AsTask();
                // ContinueWith runs whether the request succeeded, faulted or was canceled, so
                // each case is handled here.
                purchaseTask.ContinueWith((task) =>
                {
                    // An intermediate value that a poll may see briefly before one of the branches
                    // below overwrites it.
                    oldPurchaseResult = "task terminated";
                    
                    if (task.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException to its innermost
                        // exception; the message is inserted into the JSON without escaping.
                        oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"task_fail_" + task.Exception?.GetBaseException().Message +"\",\"HAS_DATA\" : true }";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    // Check if the asynchronous operation was canceled
                    if (task.IsCanceled)
                    {
                        oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"task_purchase_canceled\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    // If the task terminated with an error we'll handle it here
                    // https://learn.microsoft.com/en-us/uwp/api/microsoft.services.store.storepurchaseresult
                    var installResultStatus = task.Result;

                    if (installResultStatus == null)
                    {
                        oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"dialog_canceled\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    // Progress only; the final status follows from the checks below.
                    callback("C# requestPurchase completed: " + installResultStatus?.ToString() + " status: " + installResultStatus.Status.ToString(), false);

                    // AlreadyPurchased, Succeeded, NotPurchased and NetworkError each map to a
                    // fixed JSON string; any other status, such as ServerError, falls through to
                    // the ExtendedError check or the generic error.
                    if(installResultStatus.Status == StorePurchaseStatus.AlreadyPurchased)
                    {
                        oldPurchaseResult = "{ \"status\" : \"alreadypurchased\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    if (installResultStatus.Status == StorePurchaseStatus.Succeeded)
                    {
                        oldPurchaseResult = "{ \"status\" : \"success\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    if (installResultStatus.Status == StorePurchaseStatus.NotPurchased)
                    {
                        oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"not_purchased\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    if (installResultStatus.Status == StorePurchaseStatus.NetworkError)
                    {
                        oldPurchaseResult = "{ \"status\" : \"error\", \"error\" : \"network_error\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    if (installResultStatus.ExtendedError != null)
                    {
                        // Exception.ToString includes the type, message and stack trace, all
                        // inserted unescaped into the error field.
                        oldPurchaseResult = "{ \"status\": \"error\", \"error\":\"" + installResultStatus.ExtendedError?.ToString() + "\" , \"HAS_DATA\" : true }";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"generic_error\" , \"HAS_DATA\" : true}";
                    callback(oldPurchaseResult, true);
                    return;

                });
            }
            catch (Exception e)
            {
                // Covers failures before the continuation exists: context setup, disposing a
                // running task, or starting the request.
                oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"" + e.Message + "\" , \"HAS_DATA\" : true}";
                callback(oldPurchaseResult, true);
            }
            
        }

        /// <summary>
        /// Passing true clears the stored license result and returns an empty string.
        /// </summary>
        public static string licenseStatus(bool reset)
        {
            if (reset )
            {
                oldLicenseResult = "";
            }

            return oldLicenseResult;
        }

        /// <summary>
        /// Like purchaseProduct, starts the request and returns, leaving a continuation to write
        /// the result. The callback receives error JSON without the HAS_DATA field, while
        /// oldLicenseResult keeps the same error with HAS_DATA; on success both receive the same
        /// string.
        /// </summary>
        public static void restoreLicense(MyCallbackDelegate callback)
        {

            oldLicenseResult = "";

            callback("C# restoring License...", false);

            try
            {
                // Dispose throws if the previous license request is still running, which ends in
                // the generic error below.
                if (licenseTask != null)
                {
                    licenseTask.Dispose();
                }

                globalStoreContext = StoreContext.GetDefault();

                // If your app is a desktop app that uses the Desktop Bridge, you
                // may need additional code to configure the StoreContext object.
                // For more info, see https://aka.ms/storecontext-for-desktop.
                IInitializeWithWindow initWindow = (IInitializeWithWindow)(object)globalStoreContext;
                initWindow.Initialize(Process.GetCurrentProcess().MainWindowHandle);


                licenseTask = globalStoreContext.GetAppLicenseAsync().AsTask();

                licenseTask.ContinueWith((task) =>
                {
                    // If the task terminated with an error we'll handle it here

                    if (task.IsFaulted)
                    {
                        // task.Exception is an AggregateException, so this uses its own summary
                        // message rather than the inner exception's message as purchaseProduct
                        // does.
                        oldLicenseResult = "{ \"status\" : \"error\" , \"error\":\"" + task.Exception.Message + "\", \"HAS_DATA\" : true}";
                        callback("{ \"status\" : \"error\" , \"error\":\"" + task.Exception.Message + "\"}", true);
                        return;
                    }

                    if (task.IsCanceled)
                    {
                        oldLicenseResult = "{ \"status\" : \"error\" , \"error\":\"canceled\", \"HAS_DATA\" : true}";
                        callback("{ \"status\" : \"error\" , \"error\":\"canceled\"}", true);
                        return;
                    }

                    

                    var licenseStatus = task.Result;

                    callback("C# app license for store -> " + licenseStatus.AddOnLicenses.Count.ToString(), false);
                    if (licenseStatus != null)
                    {
                        // As in getStoreProducts, true when any add-on license is active.
                        bool storeHasLicensedAddOn = false;
                        foreach (var addOnLicense in licenseStatus.AddOnLicenses.Values)
                        {
                            callback("C# app ADD-ON -> " + addOnLicense.IsActive.ToString() + " storeId: " + addOnLicense.SkuStoreId, false);
                            if (addOnLicense.IsActive)
                            {
                                storeHasLicensedAddOn = true;
                            }
                        }


                        StoreProductResult product = null;

                        string acquisitionDate = "";
                        string dateColumn = "AcquiredDate";

                        if (product != null && product.Product != null && product.Product.ExtendedJsonData != null)
                        {
                            callback("C# app product != null " + product.Product.ExtendedJsonData, false);
                            if (product.Product.ExtendedJsonData.Contains(dateColumn))
                            {
                                callback("C# app product found acquistion date " + acquisitionDate, false);
                                // As the JSON is "loosely structured" , this for handle formatting issues like spaces and similar
                                string pattern = "\"" + Regex.Escape(dateColumn) + "\"\\s*:\\s*(\"(?<value>.*?)\"|(?<value>[^,}\\s]+))";
                                Match match = Regex.Match(product.Product.ExtendedJsonData, pattern);

                                if (match.Success)
                                {
                                    acquisitionDate = match.Groups["value"].Value;
                                }
                            }
                        }
                        callback("C# app license != null ", false);
                        // Example result: {"license_active":"True", "license_is_trial":"False",
                        // "license_exp_date":"…", "HAS_DATA" : true}, with booleans as
                        // culture-independent "True"/"False" strings.
                        string returnedJson = "{\"license_active\":\"" + storeHasLicensedAddOn.ToString() + "\", \"license_is_trial\":\"" + licenseStatus.IsTrial.ToString() + "\", \"license_exp_date\":\"" + licenseStatus.ExpirationDate.ToString() + (acquisitionDate != "" ? ", \"license_acq_date\":\"" + acquisitionDate + "\"" : "") + "\", \"HAS_DATA\" : true}";
                        oldLicenseResult = returnedJson;
                        callback(returnedJson, true);
                    }
                    return;

                });
            }
            catch (Exception)
            {
                // The exception's message is discarded; the caller only sees generic_error.
                oldLicenseResult = "{ \"status\" : \"error\" , \"error\":\"generic_error\", \"HAS_DATA\" : true}";
                callback("{ \"status\" : \"error\" , \"error\":\"generic_error\"}", true);
            }
        }

        /// <summary>
        /// Request an in-app review for the app
        /// </summary>
        /// <param name="useApi">
        /// Determines whether to use the Rating API or the URL one
        /// </param>
        public static async void requestReviewMethod(bool useApi, MyCallbackDelegate callback)
        {
            // Being async void, the caller regains control at the await; neither path calls the
            // callback with true, so no final result is ever reported.
            try
            {
                if (useApi)
                {
                    // Uses the shared context from the most recent store operation; if none has
                    // run, the null context throws and the catch reports it. The result is passed
                    // on only as a progress message.
                    StoreRateAndReviewResult result = await globalStoreContext.RequestRateAndReviewAppAsync();
                    callback("Rating result: " + result.ExtendedJsonData, false);
                }
                else
                {
                    //This is the store product ID of the app
                    string productId = "YOUR_STORE_PRODUCT_ID";
                    // Builds the store's review protocol URI for the given product id.
                    string uri = "ms-windows-store://review/?ProductId=" + productId;
                    Console.WriteLine("Review launched for URI " + uri);
                    // UseShellExecute must be true so Windows hands the URI to the registered
                    // protocol handler instead of trying to run it as a program.
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                }
            }catch (Exception e)
            {
                // Errors are sent as progress messages, with hasData false.
                callback("ERROR: " + e.Message, false);
            }
        }

        /// <summary>
        /// Opens the app's store page through the protocol handler; it takes no callback, so
        /// failures are only written to the console.
        /// </summary>
        public static void openAppDetailsMethod()
        {
            string productId = "YOUR_STORE_PRODUCT_ID";
            string uri = $"ms-windows-store://pdp/?ProductId={productId}";

            try
            {
                // UseShellExecute is needed for the same reason as in requestReviewMethod.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to launch URI: " + ex.Message);
            }
        }
        /// <summary>
        /// Defines the callback delegate through which results and progress
        /// messages are passed to the unmanaged caller
        /// </summary>
        /// <param name="value">Data passed to the caller</param>
        /// <param name="hasData">True if this is the final result, false for a progress message</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void MyCallbackDelegate(
            [MarshalAs(UnmanagedType.LPWStr)] string value,
            [MarshalAs(UnmanagedType.Bool)] bool hasData);
    }
}
