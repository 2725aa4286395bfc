namespace ObviTro.HotUpdate.Bootstrap
{
    public enum ClawDeploymentPhase
    {
        /// <summary>
        /// Nothing left to install; the package is starting.
        /// </summary>
        Idle = 0,
        Installing = 1,
        Updating = 2,
        /// <summary>
        /// Removing partly installed files after a cancel; cannot be cancelled.
        /// </summary>
        CancellationCleanup = 3
    }

    /// <summary>
    /// One progress report of ClawPackageDeployment. A new object is made for every report.
    /// </summary>
    public sealed class ClawDeploymentProgress
    {
        public ClawDeploymentProgress(string message, bool canCancel, int percent = -1,
            ClawDeploymentPhase phase = ClawDeploymentPhase.Idle)
        {
            Message = message;
            CanCancel = canCancel;
            Percent = percent;
            Phase = phase;
        }

        public string Message { get; }
        public bool CanCancel { get; }
        /// <summary>
        /// 0 to 100; negative when the progress is unknown.
        /// </summary>
        public int Percent { get; }
        public ClawDeploymentPhase Phase { get; }
    }

    /// <summary>
    /// Outcome of ClawPackageDeployment.PrepareAsync. A non-empty Error means it failed; Warning is
    /// passed on with a successful result.
    /// </summary>
    public sealed class ClawDeploymentResult
    {
        public bool Cancelled { get; set; }
        public string Error { get; set; }
        public string PackageRoot { get; set; }
        public string Warning { get; set; }
    }
}
