/*
 * Loads the PetBubbleLineCfg table through ConfigSystem and keeps an index of usable bubble lines
 * keyed by line id. LoadTab depends on OnInit having fetched ConfigSystem first. It rebuilds the
 * index even when the load reports failure. IsLoadFinish takes the load result only after the
 * index has been rebuilt.
 */
using System;
using System.Collections.Generic;
using QFramework;

public class PetBubbleLineCfgSystem : AbstractSystem, ILoadCfg
{
    /// <summary>
    /// Holds only rows that are non-null, enabled, and have both an id and bubble text. When two
    /// rows share an id, the later one replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, PetBubbleLineCfgRow> mRowsById = new Dictionary<string, PetBubbleLineCfgRow>();

    private ConfigSystem mConfig;

    public bool IsLoadFinish { get; private set; }

    protected override void OnInit()
    {
        mConfig = this.GetSystem<ConfigSystem>();
    }

    public void LoadTab()
    {
        // Cleared first so that readers see the table as unfinished while the reload and rebuild
        // run.
        IsLoadFinish = false;
        bool ok = mConfig.LoadTab<PetBubbleLineCfgRow>("PetBubbleLineCfg");
        RebuildIndex();
        IsLoadFinish = ok;
    }

    public PetBubbleLineCfgRow GetLine(string lineId)
    {
        // A null or blank id returns null here instead of reaching the dictionary, which throws on
        // a null key.
        if (string.IsNullOrWhiteSpace(lineId))
        {
            return null;
        }
        PetBubbleLineCfgRow row;
        return mRowsById.TryGetValue(lineId, out row) ? row : null;
    }

    public bool ContainsLine(string lineId)
    {
        return !string.IsNullOrWhiteSpace(lineId) && mRowsById.ContainsKey(lineId);
    }

    private void RebuildIndex()
    {
        mRowsById.Clear();
        var rows = mConfig.GetDataById<PetBubbleLineCfgRow>("PetBubbleLineCfg");
        foreach (PetBubbleLineCfgRow row in rows)
        {
            if (row == null || !row.enabled)
            {
                continue;
            }
            if (string.IsNullOrWhiteSpace(row.id) || string.IsNullOrWhiteSpace(row.bubbleText))
            {
                continue;
            }
            mRowsById[row.id] = row;
        }
    }
}

[Serializable]
public class PetBubbleLineCfgRow : IConfigRow
{
    public string id;
    public string source;
    public string sourceSub;
    public string bubbleText;
    public string voiceKey;
    public string characterCode;
    public int minLevel;
    public int maxLevel;
    public string scene;
    public int weight;
    public string remark;

    [Newtonsoft.Json.JsonIgnore]
    public string Id => id;

    public bool enabled = true;
}
