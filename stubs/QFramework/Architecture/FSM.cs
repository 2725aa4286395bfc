// Stand-in for QFramework's FSM<T> and AbstractState<TStateId, TTarget>: states by id, one current
// state, Exit/Enter on change.
using System.Collections.Generic;

namespace QFramework
{
    public interface IState
    {
        void Enter();
        void Exit();
    }

    public class FSM<T>
    {
        private readonly Dictionary<T, IState> mStates = new Dictionary<T, IState>();
        private IState mCurrentState;

        private T mCurrentStateId;

        public void AddState(T id, IState state) => mStates[id] = state;

        // Enters the given state directly, without exiting the current one (QFramework's rule).
        public void StartState(T id)
        {
            if (!mStates.TryGetValue(id, out var state)) return;
            mCurrentStateId = id;
            mCurrentState = state;
            state.Enter();
        }

        // Ignored when the target is the current state, is unknown, or no state was started.
        public void ChangeState(T id)
        {
            if (mCurrentState == null || EqualityComparer<T>.Default.Equals(id, mCurrentStateId)) return;
            if (!mStates.TryGetValue(id, out var state)) return;
            mCurrentState.Exit();
            mCurrentStateId = id;
            mCurrentState = state;
            state.Enter();
        }
    }

    public abstract class AbstractState<TStateId, TTarget> : IState
    {
        protected FSM<TStateId> mFSM;
        protected TTarget mOwner;

        protected AbstractState(FSM<TStateId> fsm, TTarget target)
        {
            mFSM = fsm;
            mOwner = target;
        }

        void IState.Enter() => OnEnter();
        void IState.Exit() => OnExit();

        protected virtual void OnEnter()
        {
        }

        protected virtual void OnExit()
        {
        }
    }
}
