using QFramework;
using QFramework.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests.Pet
{
    /// <summary>The main window and pet menu, window controls, quitting, hints, debug keys.</summary>
    public class WindowTests
    {
        // A left click on a widget, as the EventSystem delivers it (a handler's exception is logged).
        static void Click(Component widget) =>
            ExecuteEvents.Execute(widget.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
                ExecuteEvents.pointerClickHandler);

        [Fact]
        public void ThePetMenuOpensTheMainWindowOnEachTabAndTheSettings()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800005301");
            Assert.True(run.RunUntil(() => PetUIMenuController.Default != null && UIKit.GetPanel<UIMainNew>() != null), run.Log);
            var main = UIKit.GetPanel<UIMainNew>();
            // Hidden first, so the menu button's effect shows as the panel appearing again.
            main.Hide();
            Click(PetUIMenuController.Default.BtnMainPanel);
            Assert.True(run.RunUntil(() => main.gameObject.activeSelf), run.Log);
            // Tab buttons are found by the name "ItemLeftTab_" plus the tab. If an object is
            // renamed, Find returns null and the test fails.
            foreach (var (tab, page) in new (string, Component)[] { ("Travel", main.TravelPanel), ("Collection", main.CollectionPanel),
                     ("Games", main.GetComponentInChildren<MiniGameLibraryPage>(true)), ("Recharge", main.GetComponentInChildren<UIMainNew_RechargePanel>(true)),
                     ("Chat", main.ChatPanel) })
            {
                Click(main.TransTabVer.Find("ItemLeftTab_" + tab).GetComponent<UIMainNew_ItemLeftTab>().BtnTab);
                // The tab name goes in the message, so a failure names the page that did not open.
                Assert.True(run.RunUntil(() => page.gameObject.activeSelf), tab + "\n" + run.Log);
            }
            Click(PetUIMenuController.Default.BtnSetting);
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPanelSetting>() != null), run.Log);
        }

        [Fact]
        public void WindowControlsMaximiseRestoreMinimiseAndCloseTheMainWindow()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800005401");
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIMainNew>() != null), run.Log);
            var main = UIKit.GetPanel<UIMainNew>();
            var controls = main.TopRightWidget;
            Click(controls.BtnMax);
            // Maximising also enlarges the panel itself.
            Assert.True(controls.IsMaximized && main.IsPanelEnlarged);
            Click(controls.BtnWindow);
            Assert.False(controls.IsMaximized);
            Click(controls.BtnMini);
            // Minimising only deactivates the panel; it stays registered so it can be restored.
            Assert.True(run.RunUntil(() => !main.gameObject.activeSelf), run.Log);
            main.RestoreWindow(); // what a click on the taskbar button does
            Assert.True(main.gameObject.activeSelf);
            Click(controls.BtnClose);
            // Close removes the panel entirely, not just hides it.
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIMainNew>() == null), run.Log);
        }

        [Fact]
        public void ThePetMenusExitQuitsThroughTheFrameLoop()
        {
            using var run = ProgramRun.Start();
            // Before login the menu has started with its account entries hidden; Exit stays.
            Assert.True(run.RunUntil(() => PetUIMenuController.Default?.BtnMainPanel.gameObject.activeSelf == false), run.Log);
            Click(PetUIMenuController.Default.BtnExit);
            Assert.False(Application.HasQuit); // the request is only recorded; the next frame quits
            Assert.True(run.RunUntil(() => Application.HasQuit), run.Log);
            // The quit goes through the program's application-quit handling, which logs this name.
            Assert.Contains("game_entry_on_application_quit", run.Log);
        }

        [Fact]
        public void TopToastShowsItsMessageAndATooltipShowsAfterItsDelayOnHover()
        {
            using var run = ProgramRun.Start();
            Assert.True(run.RunUntil(() => LaunchLoginEntry.ActivePanel != null), run.Log);
            // The toast is shown for 0.2 s; the bay window then hides itself.
            ProgramRun.App.GetSystem<HintTopToastSystem>().Show("Saved", 0.2f);
            var toasts = UIKit.GetPanel<UITipsBayWindow>();
            Assert.Contains(toasts.GetComponentsInChildren<UITipsBayWindow_Item>(), item => item.TmpTips.text == "Saved");
            Assert.True(run.RunUntil(() => !toasts.gameObject.activeSelf), run.Log);

            var hint = new GameObject("Hint").AddComponent<TooltipTrigger>();
            // Parented without keeping its world position, so it takes the panel's space.
            hint.transform.SetParent(LaunchLoginEntry.ActivePanel.transform, false);
            ((RectTransform)hint.transform).sizeDelta = new Vector2(100f, 100f);
            hint.SetBodyText("Pet size");
            Input.SetMousePosition(hint.transform.position);
            ExecuteEvents.Execute(hint.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
            var tooltip = ProgramRun.App.GetModel<TooltipModel>();
            // Not at once: the tooltip shows only after its delay.
            Assert.False(tooltip.IsVisible);
            Assert.True(run.RunUntil(() => tooltip.IsVisible), run.Log);
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIHintTooltip>().View.GetComponentInChildren<TextMeshProUGUI>()?.text == "Pet size"), run.Log);
            Input.SetMousePosition(hint.transform.position + new Vector3(500f, 0f));
            Assert.True(run.RunUntil(() => !tooltip.IsVisible), run.Log);
        }

        [Fact]
        public void DebugKeysAndConsoleCommandsReachTheirTools()
        {
            using var run = ProgramRun.Start();
            Assert.True(run.RunUntil(() => LaunchLoginEntry.ActivePanel != null), run.Log);
            Input.PressKey(KeyCode.F4);
            Assert.True(run.RunUntil(() => Object.FindObjectOfType<Miss.RuntimeUICommandBar>() != null), run.Log);
            // Submits a console line through the bar's input field as if it were typed and
            // entered.
            Object.FindObjectOfType<Miss.RuntimeUICommandBar>().GetComponentInChildren<TMP_InputField>().onSubmit.Invoke("ui.popup \"hello\"");
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPopUpSingleBtn>()?.TmpTips.text == "hello"), run.Log);
            Input.PressKey(KeyCode.F5);
            Assert.True(run.RunUntil(() => run.Log.Contains("[FontResources] F5")), run.Log);
            Input.PressKey(KeyCode.F9);
            Assert.True(run.RunUntil(() => run.Log.Contains("[小游戏]")), run.Log); // the farm game is not installed here
            IngameDebugConsole.DebugLogConsole.ExecuteCommand("ui.login.steam");
            // ExecuteCommand acts at once; the panel is there without running a frame.
            Assert.NotNull(UIKit.GetPanel<UIPanelLaunchSteam>());
        }
    }
}
