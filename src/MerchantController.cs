/*
 * Relays purchase success, a failed purchase for lack of money, and departure to subscribers. Each
 * public method raises one event and does nothing when nothing is subscribed.
 */
using System;
using UnityEngine;

public class MerchantController : MonoBehaviour
{
    public event Action OnPurchaseSuccess;
    public event Action OnPurchaseFailNotEnoughMoney;
    public event Action OnMerchantDeparture;
    public void BuyOne()
    {
        OnPurchaseSuccess?.Invoke();
    }

    public void NoMoney()
    {
        OnPurchaseFailNotEnoughMoney?.Invoke();
    }
    
    public void Depart()
    {
        OnMerchantDeparture?.Invoke();
    }
}
