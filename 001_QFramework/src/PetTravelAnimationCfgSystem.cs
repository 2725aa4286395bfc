/*
 * Loads the PetTravelAnimationCfg table and keeps, in table order, the enabled rows that have an
 * id and a loop clip, for use by the travel carousel. GetAvailableRows returns a fresh copy, so
 * callers can remove entries without touching the stored list. SelectWeighted draws one row in
 * proportion to its weight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QFramework;

public class PetTravelAnimationCfgSystem : AbstractSystem, ILoadCfg
{
    private readonly List<PetTravelAnimationCfgRow> mAvailableRows = new List<PetTravelAnimationCfgRow>();

    private ConfigSystem mConfig;

    public bool IsLoadFinish { get; private set; }

    protected override void OnInit()
    {
        mConfig = this.GetSystem<ConfigSystem>();
    }

    public void LoadTab()
    {
        IsLoadFinish = false;
        bool ok = mConfig.LoadTab<PetTravelAnimationCfgRow>("PetTravelAnimationCfg");
        RebuildAvailableRows();
        IsLoadFinish = ok;
    }

    public List<PetTravelAnimationCfgRow> GetAvailableRows()
    {
        return new List<PetTravelAnimationCfgRow>(mAvailableRows);
    }

    /// <summary>
    /// Each row counts with a weight of at least 1. Example: weights 3, 0 and 2 become 3, 1 and 2,
    /// for a total of 6. Random.Range with an int upper bound excludes that bound, so rolls 0–2
    /// pick the first row, 3 picks the second, and 4–5 pick the third.
    /// </summary>
    public PetTravelAnimationCfgRow SelectWeighted(List<PetTravelAnimationCfgRow> candidates)
    {
        if (candidates == null || candidates.Count == 0)
        {
            return null;
        }

        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        int totalWeight = 0;
        foreach (PetTravelAnimationCfgRow row in candidates)
        {
            totalWeight += Mathf.Max(1, row != null ? row.weight : 0);
        }

        int roll = UnityEngine.Random.Range(0, totalWeight);
        int cursor = 0;
        foreach (PetTravelAnimationCfgRow row in candidates)
        {
            cursor += Mathf.Max(1, row != null ? row.weight : 0);
            if (roll < cursor)
            {
                return row;
            }
        }

        return candidates[candidates.Count - 1];
    }

    private void RebuildAvailableRows()
    {
        // Cleared before refilling, so rows removed from the table disappear on reload.
        mAvailableRows.Clear();
        foreach (PetTravelAnimationCfgRow row in mConfig.GetDataById<PetTravelAnimationCfgRow>("PetTravelAnimationCfg"))
        {
            if (row == null || !row.enabled || string.IsNullOrWhiteSpace(row.id) || string.IsNullOrWhiteSpace(row.loopAnim))
            {
                continue;
            }

            mAvailableRows.Add(row);
        }
    }
}
