namespace QFramework.Example
{
    using System;
    using UnityEngine;

    /// <summary>
    ///     Short-lived unscaled timer for repeated authentication-code requests.
    /// </summary>
    public sealed class AuthCaptchaCooldown
    {
        /// <summary>
        ///     Default repeated-send interval in seconds.
        /// </summary>
        public const float DefaultDurationSeconds = 60f;

        /// <summary>
        ///     Supplies elapsed time; production uses Unity's unscaled clock.
        /// </summary>
        private readonly Func<float> mNowProvider;

        /// <summary>
        ///     Creates a cooldown reading <see cref="Time.unscaledTime" />.
        /// </summary>
        public AuthCaptchaCooldown() : this(() => Time.unscaledTime)
        {
        }

        /// <summary>
        ///     End time; negative values are inactive.
        /// </summary>
        private float mCooldownEndTime = -1f;

        /// <summary>
        ///     Creates a cooldown with an injectable elapsed-time source.
        /// </summary>
        /// <param name="nowProvider">Elapsed-time source in seconds; null uses the unscaled clock.</param>
        public AuthCaptchaCooldown(Func<float> nowProvider)
        {
            // A null provider falls back to the unscaled clock, so pausing via Time.timeScale
            // never freezes or speeds up the resend wait.
            mNowProvider = nowProvider ?? (() => Time.unscaledTime);
        }

        /// <summary>
        ///     Whether another submission must wait before sending another code.
        /// </summary>
        public bool IsCoolingDown => GetSecondsLeft() > 0;

        /// <summary>
        ///     Starts the cooldown after a fresh code has been accepted.
        /// </summary>
        /// <param name="durationSeconds">Non-negative wait in seconds.</param>
        public void Start(float durationSeconds = DefaultDurationSeconds)
        {
            // A negative duration is clamped to zero, which ends the cooldown immediately instead
            // of leaving an end time in the past that reads as odd.
            mCooldownEndTime = mNowProvider() + Mathf.Max(0f, durationSeconds);
        }

        /// <summary>
        ///     Remaining whole seconds, rounded up; zero when inactive or expired.
        /// </summary>
        public int GetSecondsLeft()
        {
            // Before any Start the end time is -1, so remaining is negative and the result is 0.
            var remaining = mCooldownEndTime - mNowProvider();
            // Rounds up so the label never shows 0 while still cooling down: 59.2 s left reads as
            // 60, 0.1 s reads as 1.
            return remaining > 0f ? Mathf.CeilToInt(remaining) : 0;
        }
    }
}
