/*
 * Collects async waiters and runs all of them twice, yielding before each pass. Both passes share
 * one 20-second deadline, and a localized TimeoutException is thrown when that deadline finishes
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QFramework;

public sealed class LanguageDisplayPreparation
{
    readonly List<Func<Task>> waiters = new List<Func<Task>>();
    public void Add(Func<Task> waiter) => waiters.Add(waiter);
    public async Task WaitAsync()
    {
        var timeout = Task.Delay(20000);
        // Each pass invokes every waiter again, so the second pass also awaits work the first pass
        // caused. The timeout task is created once, so it bounds the total time, not each pass.
        for (var pass = 0; pass < 2; pass++)
        {
            await Task.Yield();
            var work = Task.WhenAll(waiters.Select(x => x()));
            if (await Task.WhenAny(work, timeout) == timeout) throw new TimeoutException(LanKit.GetLan("locale.fontTimeout", "界面字体准备超时。"));
            await work;
        }
    }
}
