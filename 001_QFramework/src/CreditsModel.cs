/*
 * Holds the latest credits state the client knows: catalog, wallet, subscription and orders by id.
 * Each Apply keeps an incoming value only if nothing is stored yet or CreditsDisplay.IsNewer
 * accepts it, so stale or out-of-order responses cannot roll state back. Clear empties all four.
 */
using System;
using System.Collections.Generic;
using QFramework;

public sealed class CreditsModel : AbstractModel
{
    /// <summary>
    /// Keys are order ids, compared ordinally, so ids that differ only in case are separate
    /// entries.
    /// </summary>
    public readonly Dictionary<string, CreditsOrder> Orders = new Dictionary<string, CreditsOrder>(StringComparer.Ordinal);
    public CreditsCatalog Catalog { get; internal set; }
    public CreditsWallet Wallet { get; private set; }
    public CreditsSubscription Subscription { get; private set; }
    protected override void OnInit() { }
    public bool Apply(CreditsWallet value)
    {
        if (Wallet != null && !CreditsDisplay.IsNewer(value.version, value.serverTime, Wallet.version, Wallet.serverTime)) { return false; }
        Wallet = value; return true;
    }
    public bool Apply(CreditsSubscription value)
    {
        if (Subscription != null && !CreditsDisplay.IsNewer(value.version, value.serverTime, Subscription.version, Subscription.serverTime)) { return false; }
        Subscription = value; return true;
    }
    public bool Apply(CreditsOrder value)
    {
        CreditsOrder current;
        if (Orders.TryGetValue(value.orderId, out current) && !CreditsDisplay.IsNewer(value.version, value.serverTime, current.version, current.serverTime)) { return false; }
        // An order id seen for the first time is always stored.
        Orders[value.orderId] = value; return true;
    }
    public void Clear() { Catalog = null; Wallet = null; Subscription = null; Orders.Clear(); }
}
