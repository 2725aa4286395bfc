/*
 * Loads JSON config tables from resource assets into an in-memory cache keyed by asset name. Each
 * table is stored as a dictionary of rows keyed by row Id. Lookups fetch one row or a whole table,
 * but only after LoadTab has run, and only with the same row type the table was loaded with.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using QFramework;
using UnityEngine;

/// <summary>
/// ConfigSystem
/// </summary>
public class ConfigSystem : AbstractSystem
{
    /// <summary>
    /// Each value is a Dictionary&lt;string, T&gt; whose T is the row type that was given to
    /// LoadTab.
    /// </summary>
    private Dictionary<string, object> mTableCache = new Dictionary<string, object>();

    ResLoader mResLoader = ResLoader.Allocate();

    protected override void OnInit()
    {
    }

    //============================================
    // 加载一张表
    //============================================
    public bool LoadTab<T>(string abName)
        where T : IConfigRow
    {
        var textAsset = mResLoader.LoadSync<TextAsset>(abName);
        var list = JsonConvert.DeserializeObject<List<T>>(textAsset.text);

        if (list == null)
        {
            Miss.LogUtilits.LogError($"配置数据转换失败：{typeof(T)}");
            return false;
        }

        var dict = new Dictionary<string, T>();

        // Rows with an empty Id are dropped, and when two rows share an Id the later row wins.
        foreach (var row in list)
        {
            if (!string.IsNullOrEmpty(row.Id))
                dict[row.Id] = row;
        }

        // Loading the same asset name again replaces the earlier table.
        mTableCache[abName] = dict;

        return true;
    }

    //============================================
    // 表按主键查询
    //============================================
    public T GetById<T>(string tableKey, string id)
        where T : class, IConfigRow
    {
        if (!mTableCache.TryGetValue(tableKey, out var tableObj))
            return null;
        // Asking for a different row type than the one loaded returns null without logging; only a
        // missing id is logged.
        if (tableObj is not Dictionary<string, T> dict)
            return null;

        if (dict.TryGetValue(id, out var data))
            return data;

        Miss.LogUtilits.LogError("配置表没有找到id:"+id);
        return null;
    }
    
    //============================================
    // 查询整张表，返回List
    //============================================
    public List<T> GetDataById<T>(string tableKey)
    where T : new()
    {
        // Builds a new list on each call, taken from the dictionary's values. An unknown table or
        // a row-type mismatch gives an empty list.
        if (!mTableCache.TryGetValue(tableKey, out var tableObj))
            return new List<T>();

        if (tableObj is not Dictionary<string, T> dict)
            return new List<T>();

        var list = new List<T>();

        foreach (var row in dict.Values)
        {
            list.Add(row);
        }

        return list;
    }

}
