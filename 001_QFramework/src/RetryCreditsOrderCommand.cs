/*
 * Carries only success and failure callbacks. Executing it asks CreditsSystem.RetryCreate to retry
 * order creation, with no order data passed from here.
 */
using System;
using QFramework;

public sealed class RetryCreditsOrderCommand : AbstractCommand
{
    private readonly System.Action<CreditsOrder> success;
    private readonly System.Action<CreditsError> failure;

    public RetryCreditsOrderCommand(
        System.Action<CreditsOrder> success,
        System.Action<CreditsError> failure)
    {
        this.success = success;
        this.failure = failure;
    }

    protected override void OnExecute()
    {
        this.GetSystem<CreditsSystem>().RetryCreate(success, failure);
    }
}
