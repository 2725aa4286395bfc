/*
 * A ScriptableObject holding UIAudioEntry items, looked up by UIAudioEvent through a dictionary
 * that is built lazily. The serialized list is the data itself, and the dictionary is only a cache
 * of it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// UI 音效配置资源。外层只提供语义入口，底层仍通过 AudioKit 按资源名播放。
/// </summary>
[CreateAssetMenu(fileName = "UIAudioConfig", menuName = "ObviTro/UI/UI Audio Config")]
public class UIAudioConfig : ScriptableObject
{
    [SerializeField]
    [Tooltip("UI 音效配置列表。当前只需要配置 Click。")]
    private List<UIAudioEntry> entries = new List<UIAudioEntry>();

    /// <summary>
    /// Built on the first TryGetEntry and not rebuilt when the list changes, so RebuildCache must
    /// be called after any edit.
    /// </summary>
    private Dictionary<UIAudioEvent, UIAudioEntry> mEntryMap;

    /// <summary>
    /// UI 音效配置列表
    /// </summary>
    public IReadOnlyList<UIAudioEntry> Entries => entries;

    /// <summary>
    /// 尝试获取某个语义事件对应的音效配置
    /// </summary>
    public bool TryGetEntry(UIAudioEvent audioEvent, out UIAudioEntry entry)
    {
        EnsureEntryMap();
        return mEntryMap.TryGetValue(audioEvent, out entry);
    }

    /// <summary>
    /// 编辑器兜底：如果还没有 Click 配置，自动补一条默认配置。
    /// </summary>
    public void EnsureDefaultClickEntry(string soundName)
    {
        if (entries == null)
        {
            entries = new List<UIAudioEntry>();
        }

        for (int i = 0; i < entries.Count; i++)
        {
            UIAudioEntry entry = entries[i];
            // An existing Click entry is kept; its sound name is filled in only when it is empty
            // or whitespace.
            if (entry != null && entry.Event == UIAudioEvent.Click)
            {
                if (string.IsNullOrWhiteSpace(entry.SoundName))
                {
                    entry.SoundName = soundName;
                }

                RebuildCache();
                return;
            }
        }

        entries.Add(new UIAudioEntry
        {
            Event = UIAudioEvent.Click,
            SoundName = soundName,
            Volume = 1.0f
        });
        RebuildCache();
    }

    /// <summary>
    /// 重建运行时缓存。Editor 改列表后调用，避免字典继续命中旧事件类型。
    /// </summary>
    public void RebuildCache()
    {
        mEntryMap = null;
        EnsureEntryMap();
    }

    private void EnsureEntryMap()
    {
        if (mEntryMap != null)
        {
            return;
        }

        mEntryMap = new Dictionary<UIAudioEvent, UIAudioEntry>();
        if (entries == null)
        {
            return;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            UIAudioEntry entry = entries[i];
            // Null entries and those with event None are skipped; if two entries share an event,
            // the later one wins.
            if (entry == null || entry.Event == UIAudioEvent.None)
            {
                continue;
            }

            mEntryMap[entry.Event] = entry;
        }
    }
}
