/*
 * Command that carries a memo id, the version the caller expects and two callbacks. On execution
 * it hands them unchanged to MemoSystem.DeleteRemoteMemo, so success or failure reaches the caller
 * only through those callbacks, never as a return value.
 */
using System;
using QFramework;

namespace QFramework.Example
{
    public sealed class DeleteMemoCommand : AbstractCommand
    {
        private readonly string mMemoId;
        private readonly int mExpectedVersion;
        private readonly Action mOnSuccess;
        private readonly Action<MemoApiError> mOnError;

        public DeleteMemoCommand(
            string memoId,
            int expectedVersion,
            Action onSuccess,
            Action<MemoApiError> onError)
        {
            mMemoId = memoId;
            mExpectedVersion = expectedVersion;
            mOnSuccess = onSuccess;
            mOnError = onError;
        }

        protected override void OnExecute()
        {
            this.GetSystem<MemoSystem>().DeleteRemoteMemo(
                mMemoId,
                mExpectedVersion,
                mOnSuccess,
                mOnError);
        }
    }
}
