/*
 * Switches the game language behind a loading popup and reports the outcome once through a
 * callback. A static busy flag and a check for an already open loading panel turn away overlapping
 * requests with a localized message. Otherwise it opens the popup, sends the language command,
 * awaits the command's completion callback through a task source, then waits for visible texts and
 * released fonts before closing the popup.
 */
using System.Threading.Tasks;
using UnityEngine;
using QFramework;

namespace QFramework.Example
{
    internal static class LanguageSwitchUI
    {
        /// <summary>
        /// Set only inside Run, true from the start of a switch until its finally block.
        /// </summary>
        public static bool IsBusy { get; private set; }

        public static async void Run(LanguageType language, System.Action<bool, string> completed)
        {
            if (IsBusy)
            {
                completed?.Invoke(false, LanKit.GetLan("settings.switchingLanguage"));
                return;
            }
            if (UIKit.GetPanel<UIPopUpLoading>() != null)
            {
                completed?.Invoke(false, LanKit.GetLan("settings.operationBusy"));
                return;
            }

            IsBusy = true;
            UIPopUpLoading loading = null;
            bool success;
            string error;
            try
            {
                loading = UIPopUpLoading.Open(false);
                Canvas.ForceUpdateCanvases();
                // Give the newly opened loading panel one frame before
                // the language changes.
                await Task.Yield();

                // Turns the command's callback into an awaitable task; TrySetResult ignores any
                // second call.
                var result = new TaskCompletionSource<(bool ok, string message)>();
                Architecture<GameApp>.Interface.SendCommand(new SettingCommandSetCurrentLanguage
                {
                    Value = language,
                    Completed = (ok, message) => result.TrySetResult((ok, message))
                });
                (success, error) = await result.Task;

                // The model has committed its language; wait until the visible texts are ready.
                await LanguageFontBinding.WaitForVisibleAsync(20000);
                await Architecture<GameApp>.Interface.GetSystem<LanguageFontSystem>().FlushReleasedAsync();
                Canvas.ForceUpdateCanvases();
                await Task.Yield();
                Architecture<GameApp>.Interface.GetSystem<LanguageFontSystem>().LogSnapshot("Switch settled");
            }
            catch (System.Exception e)
            {
                success = false;
                error = e.Message;
            }
            finally
            {
                // Closes the popup only if it is still the one opened here, leaving a panel opened
                // by other code alone.
                if (loading != null && UIKit.GetPanel<UIPopUpLoading>() == loading)
                {
                    UIKit.ClosePanel<UIPopUpLoading>();
                }
                IsBusy = false;
            }
            // Runs after finally, so the busy flag is already cleared when the caller is notified.
            completed?.Invoke(success, error);
        }
    }
}
