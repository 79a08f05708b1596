// Stand-in for Plugin.InAppBilling (its 1.x API) and Plugin.CurrentActivity: a store on the phone whose purchase
// screen answers unpaid (Canceled); only a test's own call sets PurchaseScreenAnswer to pay.
using Android.App;
using Android.Content;
using Plugin.CurrentActivity;
using Plugin.InAppBilling.Abstractions;

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity { public static CurrentActivityImplementation Current { get; } = new(); }
    public class CurrentActivityImplementation { public Activity Activity { get; set; } }
}

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType { InAppPurchase }
    public enum ConsumptionState { NoYetConsumed, Consumed }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public ConsumptionState ConsumptionState { get; set; }
    }
}

namespace Plugin.InAppBilling
{
    public static class CrossInAppBilling { public static InAppBillingImplementation Current { get; } = new(); }

    public class InAppBillingImplementation
    {
        const int PurchaseRequestCode = 1001;
        public static Result PurchaseScreenAnswer = Result.Canceled;
        static readonly List<InAppBillingPurchase> owned = new();
        static TaskCompletionSource<InAppBillingPurchase> pending;
        static string pendingProductId;
        bool connected;

        List<InAppBillingPurchase> Owned => connected ? owned : throw new InvalidOperationException("The store is not connected");

        public Task<bool> ConnectAsync() => Task.FromResult(connected = true);

        public Task DisconnectAsync()
        {
            connected = false;
            return Task.CompletedTask;
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) => Task.FromResult(Owned.ToList().AsEnumerable());

        // Opens the store's purchase screen on the current activity; its answer comes back through OnActivityResult.
        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload)
        {
            _ = Owned;
            var activity = CrossCurrentActivity.Current.Activity ?? throw new InvalidOperationException("No current activity");
            var screen = pending = new();
            pendingProductId = productId;
            // The screen answers at once with PurchaseScreenAnswer, before the task is returned;
            // the real store shows its screen and waits for the user.
            activity.OnActivityResult(PurchaseRequestCode, PurchaseScreenAnswer, new Intent());
            return screen.Task;
        }

        public static void HandleActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode != PurchaseRequestCode || pending == null) return;
            InAppBillingPurchase purchase = null;
            if (resultCode == Result.Ok)
            {
                purchase = new InAppBillingPurchase { Id = Guid.NewGuid().ToString("N"), ProductId = pendingProductId, PurchaseToken = Guid.NewGuid().ToString("N") };
                owned.Add(purchase);
            }
            var done = pending;
            pending = null;
            done.SetResult(purchase);
        }

        public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken)
        {
            var purchase = Owned.Single(p => p.ProductId == productId && p.PurchaseToken == purchaseToken);
            owned.Remove(purchase);
            purchase.ConsumptionState = ConsumptionState.Consumed;
            return Task.FromResult(purchase);
        }
    }
}
