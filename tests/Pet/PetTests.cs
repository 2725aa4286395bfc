using QFramework.Example;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests.Pet
{
    /// <summary>The pet after login, dragging it, its size and always-on-top.</summary>
    public class PetTests
    {
        static PetAssetModel Asset => ProgramRun.App.GetModel<PetAssetModel>();
        static PetRuntimeModel Runtime => ProgramRun.App.GetModel<PetRuntimeModel>();

        [Fact]
        public void PetShownAfterLoginPlaysTheTravelClipThenIdleWhenTheServerSaysSo()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800004101");
            // A new account's pet is travelling (bootstrap petBehavior.state): the catalog's traveling row plays.
            Assert.True(run.RunUntil(() => Asset.CurrentPetView?.CurrentAnimationName == "travel"), run.Log);
            // Until dragged, the pet sits under the scene's initial position node.
            Assert.Equal(SceneController.Default.PetPos_Init, Asset.CurrentPetInstance.transform.parent);
            run.Server("POST", "/__test/push?account=13800004101", new { type = "pet.behavior_state", data = new { state = "idle", seq = 1 } });
            Assert.True(run.RunUntil(() => Asset.CurrentPetView.CurrentAnimationName == "idle"), run.Log);
        }

        [Fact]
        public void DraggingThePetMovesItsNodeAndReleasingNearTheRightEdgeSnapsToIt()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800004301");
            Assert.True(run.RunUntil(() => Asset.IsLoaded), run.Log);
            var pet = Asset.CurrentPetInstance;
            var node = SceneController.Default.PetNode;
            var window = Object.FindObjectOfType<Kirurobo.UniWindowController>();
            float start = node.position.x;
            var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            Input.SetMousePosition(new Vector3(960f, 540f));
            Input.SetMouseButton(0, true);
            // Waits until the frame loop reports the button held.
            Assert.True(run.RunUntil(() => Input.GetMouseButton(0)));
            ExecuteEvents.Execute(pet, pointer, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(pet, pointer, ExecuteEvents.beginDragHandler);
            // 108 screen pixels are one world unit of the pet camera (orthographic size 5 over 1080 pixels).
            Input.SetMousePosition(new Vector3(1068f, 540f));
            ExecuteEvents.Execute(pet, pointer, ExecuteEvents.dragHandler);
            // Window hit testing is off while dragging and comes back on release.
            Assert.True(Runtime.IsDragging && !window.isHitTestEnabled);
            // 1068 − 960 = 108 pixels to the right, so the node moves exactly one unit (checked to
            // 2 decimals).
            Assert.Equal(start + 1f, node.position.x, 2);
            Input.SetMousePosition(new Vector3(1910f, 540f));
            ExecuteEvents.Execute(pet, pointer, ExecuteEvents.dragHandler);
            Input.SetMouseButton(0, false);
            ExecuteEvents.Execute(pet, pointer, ExecuteEvents.pointerUpHandler);
            Assert.False(Runtime.IsDragging);
            Assert.True(window.isHitTestEnabled);
            Assert.Equal(ScreenEdge.Right, Runtime.CurrentEdge);
            // Released 10 pixels from the right edge, the node snaps to it: half height 5 × aspect
            // 1920/1080 ≈ 8.89 units.
            Assert.Equal(5f * 1920f / 1080f, node.position.x, 2);
        }

        [Fact]
        public void ThePetMenuSizeSliderScalesThePetWithinItsModelRange()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800004401");
            Assert.True(run.RunUntil(() => Asset.IsLoaded && PetUIMenuController.Default != null), run.Log);
            PetUIMenuController.Default.SliderScale.value = 0f;
            // A slider value of 0 gives the smallest scale, 0.3; z stays at 1.
            Assert.Equal(new Vector3(0.3f, 0.3f, 1f), Asset.CurrentPetInstance.transform.localScale);
            PetUIMenuController.Default.SliderScale.value = 0.5f;
            // At the slider's midpoint the scale is 0.4, checked to 3 decimals.
            Assert.Equal(0.4f, Asset.CurrentPetInstance.transform.localScale.x, 3);
        }

        [Fact]
        public void ThePinEntryTogglesAlwaysOnTopOnTheWindow()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800004501");
            var window = Object.FindObjectOfType<Kirurobo.UniWindowController>();
            // After login the window starts always-on-top, and each pin click toggles it.
            Assert.True(run.RunUntil(() => PetUIMenuController.Default != null && window.isTopmost), run.Log);
            PetUIMenuController.Default.BtnSetPin.onClick.Invoke();
            Assert.False(Runtime.IsTopmost.Value);
            Assert.False(window.isTopmost);
            PetUIMenuController.Default.BtnSetPin.onClick.Invoke();
            Assert.True(window.isTopmost);
        }
    }
}
