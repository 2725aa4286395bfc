/*
 * Holds the single latest affinity snapshot and decides whether each incoming server snapshot or
 * pushed change replaces it. Both apply methods first reject incomplete data through
 * IsValidSnapshot. They then use seq to drop stale or repeated updates, store a private copy and
 * record the caller's source label. They differ on a character mismatch: a full snapshot for
 * another character replaces the current one, while a pushed change for another character is
 * ignored.
 */
using QFramework;

public class AffinityModel : AbstractModel
{
    private AffinitySnapshot mCurrent;
    private string mLastSource = string.Empty;

    public AffinitySnapshot Current => mCurrent;
    public bool HasSnapshot => mCurrent != null &&
                               !string.IsNullOrWhiteSpace(mCurrent.characterCode);
    public string LastSource => mLastSource;

    protected override void OnInit()
    {
    }

    public bool ApplyServerSnapshot(AffinitySnapshot snapshot, string source)
    {
        if (!IsValidSnapshot(snapshot))
            return false;

        // Example: with current seq 5, an incoming seq of 5 or 4 for the same character is
        // rejected, while any seq for a different character is accepted.
        if (mCurrent != null &&
            string.Equals(mCurrent.characterCode, snapshot.characterCode,
                System.StringComparison.Ordinal) &&
            snapshot.seq <= mCurrent.seq)
            return false;

        mCurrent = snapshot.Clone();
        mLastSource = source ?? string.Empty;
        return true;
    }

    public bool ApplyAffinityChanged(AffinityChangedData data, string source)
    {
        if (!IsValidSnapshot(data))
            return false;

        if (mCurrent != null)
        {
            if (!string.Equals(data.characterCode, mCurrent.characterCode,
                    System.StringComparison.Ordinal))
                return false;
            if (data.seq <= mCurrent.seq)
                return false;
        }

        // A plain AffinitySnapshot is built so deltaExp and levelChanged are not kept in the
        // model.
        mCurrent = new AffinitySnapshot
        {
            characterCode = data.characterCode,
            level = data.level,
            exp = data.exp,
            nextLevelExp = data.nextLevelExp,
            seq = data.seq
        };
        mLastSource = source ?? string.Empty;
        return true;
    }

    public void Clear()
    {
        mCurrent = null;
        mLastSource = string.Empty;
    }

    private static bool IsValidSnapshot(AffinitySnapshot snapshot)
    {
        // Level must be at least 1, while exp and nextLevelExp may be zero.
        return snapshot != null &&
               !string.IsNullOrWhiteSpace(snapshot.characterCode) &&
               snapshot.level > 0 &&
               snapshot.exp >= 0 &&
               snapshot.nextLevelExp >= 0;
    }
}
