/*
 * Wraps a quote and its result callbacks as a command. Executing it passes them to
 * CreditsSystem.CreateOrder, which decides when success or failure is invoked.
 */
using System;
using QFramework;

public sealed class CreateCreditsOrderCommand : AbstractCommand
{
    private readonly CreditsQuote quote;
    private readonly System.Action<CreditsOrder> success;
    private readonly System.Action<CreditsError> failure;

    public CreateCreditsOrderCommand(CreditsQuote quote,
        System.Action<CreditsOrder> success,
        System.Action<CreditsError> failure)
    {
        this.quote = quote;
        this.success = success;
        this.failure = failure;
    }

    protected override void OnExecute()
    {
        this.GetSystem<CreditsSystem>().CreateOrder(quote, success, failure);
    }
}
