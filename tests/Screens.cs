// Test helpers for the screens: the main window's left tabs, and a view's serialized field (a widget or list that
// its placeholder holds) read as the inspector shows it.
using System.Linq;
using System.Reflection;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests
{
    static class Screens
    {
        /// <summary>Clicks the main window's left tab and runs frames until its page is the current one.</summary>
        public static UIMainNew Tab(this ProgramRun run, UIMainNewPanelType tab)
        {
            var main = UIKit.GetPanel<UIMainNew>();
            ProgramRun.Click(main.GetComponentsInChildren<UIMainNew_ItemLeftTab>().Single(item => item.PanelType == tab).BtnTab);
            Assert.True(run.RunUntil(() => main.CurrentPanel == tab), run.Log);
            return main;
        }

        public static T Field<T>(this object view, string name)
            => (T)view.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(view);
    }
}
