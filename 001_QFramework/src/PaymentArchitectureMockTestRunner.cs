/*
 * Checks the mock payment path end to end. It initializes the GameApp architecture and subscribes
 * to five payment and recharge events, each of which sets a local flag. It then turns on the mock
 * provider with auto-grant and starts one recharge. The check passes only if the order-changed,
 * payment-succeeded, recharge-started and recharge-succeeded events all arrive, no failure is
 * reported, and an order id is seen. The flags are read as soon as StartRecharge returns, so the
 * mock flow has to raise its events during that call. The finally block turns off the mock and
 * removes every handler, whether the check passes, fails or throws.
 */
using QFramework;
using UnityEngine;

public class PaymentArchitectureMockTestRunner : MonoBehaviour
{
    /// <summary>
    /// The component's inspector context menu can run this. The bool result is thrown away, so a
    /// failure shows only through the errors that RunOnce logs.
    /// </summary>
    [ContextMenu("Run Payment Mock Test")]
    public void RunPaymentMockTest()
    {
        RunOnce();
    }

    public static bool RunOnce()
    {
        Architecture<GameApp>.InitArchitecture();
        IArchitecture architecture = Architecture<GameApp>.Interface;
        PaymentSystem paymentSystem = architecture.GetSystem<PaymentSystem>();
        RechargeSystem rechargeSystem = architecture.GetSystem<RechargeSystem>();

        bool paymentOrderChanged = false;
        bool paymentSucceeded = false;
        bool rechargeStarted = false;
        bool rechargeSucceeded = false;
        bool failed = false;
        string errorMessage = string.Empty;
        string orderId = string.Empty;

        IUnRegister orderChangedUnregister = architecture.RegisterEvent<PaymentOrderChangedEvent>(e =>
        {
            // Each order-changed event overwrites both values, so a later event with a null order
            // clears the flag and resets orderId to empty.
            paymentOrderChanged = e.Order != null;
            orderId = e.Order != null ? e.Order.orderId : string.Empty;
        });
        IUnRegister paymentSucceededUnregister = architecture.RegisterEvent<PaymentSucceededEvent>(e =>
        {
            paymentSucceeded = e.Order != null;
        });
        IUnRegister rechargeStartedUnregister = architecture.RegisterEvent<RechargeStartedEvent>(e =>
        {
            rechargeStarted = e.Order != null;
        });
        IUnRegister rechargeSucceededUnregister = architecture.RegisterEvent<RechargeSucceededEvent>(e =>
        {
            rechargeSucceeded = e.Order != null;
        });
        IUnRegister failedUnregister = architecture.RegisterEvent<PaymentFailedEvent>(e =>
        {
            failed = true;
            errorMessage = e.Error;
            Miss.LogUtilits.LogError($"[PaymentMockTest] PaymentFailed | error={e.Error}");
        });

        try
        {
            paymentSystem.EnableMockPaymentForDevelopment(true, autoGrant: true);
            // The success callback is empty because success is judged from the events above. The
            // error callback feeds the same failed flag and message that PaymentFailedEvent uses.
            rechargeSystem.StartRecharge("mock_gold_300", 1, _ =>
                {
                },
                error =>
                {
                    failed = true;
                    errorMessage = error;
                    Miss.LogUtilits.LogError($"[PaymentMockTest] StartRecharge error callback | error={error}");
                });

            // A blank orderId fails the check even when every event flag is set.
            bool passed = !failed &&
                          paymentOrderChanged &&
                          paymentSucceeded &&
                          rechargeStarted &&
                          rechargeSucceeded &&
                          !string.IsNullOrWhiteSpace(orderId);

            if (!passed)
            {
                Miss.LogUtilits.LogError($"[PaymentMockTest] FAIL | paymentOrderChanged={paymentOrderChanged} | paymentSucceeded={paymentSucceeded} | rechargeStarted={rechargeStarted} | rechargeSucceeded={rechargeSucceeded} | failed={failed} | error={errorMessage}");
            }

            return passed;
        }
        finally
        {
            // Passing autoGrant true here leaves the mock provider with the same auto-grant value
            // that EnableMockPaymentForDevelopment uses by default.
            paymentSystem.EnableMockPaymentForDevelopment(false, autoGrant: true);
            orderChangedUnregister?.UnRegister();
            paymentSucceededUnregister?.UnRegister();
            rechargeStartedUnregister?.UnRegister();
            rechargeSucceededUnregister?.UnRegister();
            failedUnregister?.UnRegister();
        }
    }
}
