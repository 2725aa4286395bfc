/*
 * Loads the PetAnimationCfg table through the ConfigSystem obtained at init, then indexes its
 * enabled rows by id for GetRow.
 */
using System.Collections.Generic;
using QFramework;

public class PetAnimationCfgSystem : AbstractSystem, ILoadCfg
{
    private readonly Dictionary<string, PetAnimationConfigRow> mRowById = new Dictionary<string, PetAnimationConfigRow>();
    private ConfigSystem mConfig;
    private bool mIsLoadFinish;

    public bool IsLoadFinish => mIsLoadFinish;

    protected override void OnInit()
    {
        mConfig = this.GetSystem<ConfigSystem>();
    }

    public void LoadTab()
    {
        mIsLoadFinish = false;
        bool loaded = mConfig.LoadTab<PetAnimationConfigRow>("PetAnimationCfg");
        // The index is rebuilt even when loading failed. IsLoadFinish becomes true only after the
        // rebuild, so a reader that sees true also sees the new rows.
        RebuildIndex();
        mIsLoadFinish = loaded;
    }

    public PetAnimationConfigRow GetRow(string animationId)
    {
        // Blank or unknown ids, and ids of disabled rows, return null.
        if (string.IsNullOrWhiteSpace(animationId))
        {
            return null;
        }

        return mRowById.TryGetValue(animationId, out var row) ? row : null;
    }

    private void RebuildIndex()
    {
        mRowById.Clear();
        foreach (PetAnimationConfigRow row in mConfig.GetDataById<PetAnimationConfigRow>("PetAnimationCfg"))
        {
            if (row != null && row.enabled && !string.IsNullOrWhiteSpace(row.id))
            {
                // When two rows share an id, the later one wins.
                mRowById[row.id] = row;
            }
        }
    }
}
