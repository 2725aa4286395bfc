/*
 * Wraps a request to cancel the credits order with the given id as a command. Running it hands the
 * id and both callbacks unchanged to CreditsSystem.CancelOrder.
 */
using System;
using QFramework;

public sealed class CancelCreditsOrderCommand : AbstractCommand
{
    private readonly string id;
    private readonly System.Action<CreditsOrder> success;
    private readonly System.Action<CreditsError> failure;

    public CancelCreditsOrderCommand(
        string id,
        System.Action<CreditsOrder> success,
        System.Action<CreditsError> failure)
    {
        this.id = id;
        this.success = success;
        this.failure = failure;
    }

    protected override void OnExecute()
    {
        this.GetSystem<CreditsSystem>().CancelOrder(id, success, failure);
    }
}
