/*
 * Keeps PetRuntimeModel.State in step with drag, edge and click events and with policy state
 * names. Edge clinging means a left or right screen edge.
 */
using QFramework;

public class PetStateSystem : AbstractSystem
{
	private PetRuntimeModel mRuntime;

	protected override void OnInit()
	{
		mRuntime = this.GetModel<PetRuntimeModel>();
	}

	public void StartDrag()
	{
		mRuntime.IsDragging = true;
		mRuntime.State = PetState.Dragging;
	}

	public void EndDrag()
	{
		mRuntime.IsDragging = false;
		// Releasing a drag away from an edge leaves DragEnd, which RefreshStateByEnvironment then
		// leaves untouched.
		mRuntime.State = IsEdgeCling() ? PetState.EdgeCling : PetState.DragEnd;
	}

	public bool ApplyPolicyState(string stateKey)
	{
		if (string.IsNullOrWhiteSpace(stateKey))
		{
			return false;
		}

		// Names are matched to PetState without regard to case; unknown names leave the state
		// unchanged.
		if (!System.Enum.TryParse(stateKey, true, out PetState state))
		{
			return false;
		}

		mRuntime.State = state;
		return true;
	}

	public void ApplyDraggingFlag(bool isDragging)
	{
		mRuntime.IsDragging = isDragging;
	}

	public bool IsEdgeClingState()
	{
		return IsEdgeCling();
	}

	/// <summary>
	/// Clicks are refused while dragging or clinging.
	/// </summary>
	public bool PlayInteraction()
	{
		if (mRuntime.IsDragging)
		{
			return false;
		}

		if (mRuntime.State == PetState.EdgeCling)
		{
			return false;
		}

		mRuntime.State = PetState.Click;
		return true;
	}

	public void ExitInteraction()
	{
		RefreshStateByEnvironment();
	}

	/// <summary>
	/// Priority order: DragEnd is kept, then dragging, then edge clinging, else Idle.
	/// </summary>
	public void RefreshStateByEnvironment()
	{
		if (mRuntime.State == PetState.DragEnd)
		{
			return;
		}

		if (mRuntime.IsDragging)
		{
			mRuntime.State = PetState.Dragging;
			return;
		}

		if (IsEdgeCling())
		{
			mRuntime.State = PetState.EdgeCling;
			return;
		}

		mRuntime.State = PetState.Idle;
	}

	private bool IsEdgeCling()
	{
		return mRuntime.CurrentEdge == ScreenEdge.Left || mRuntime.CurrentEdge == ScreenEdge.Right;
	}
}
