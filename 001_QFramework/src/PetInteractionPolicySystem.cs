/*
 * Indexes the PetInteractionPolicyCfg table by event key and answers lookups for the most specific
 * enabled row. LoadTab loads the table through ConfigSystem and rebuilds the index. Resolve then
 * scores the rows for one event against a behavior state and screen edge. A row's blank
 * behaviorState or edge acts as a wildcard, edge matches outweigh state matches, and the first row
 * in table order wins ties.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 宠物交互策略配置索引。
///
/// 设计原则：
/// 1. 配置表只提供策略数据，不参与 Update/每帧轮询；
/// 2. 启动阶段通过 LoadTab 接入 ConfigSystem 的既有加载流程；
/// 3. Runtime 阶段只做已加载数据的事件索引查询。
/// </summary>
public class PetInteractionPolicySystem : AbstractSystem, ILoadCfg
{
    /// <summary>
    /// Both blank fields and a literal "*" mean that a field matches anything.
    /// </summary>
    private const string Wildcard = "*";
    /// <summary>
    /// A blank or missing behavior state is resolved as this state.
    /// </summary>
    private const string DefaultBehaviorState = "idle";

    /// <summary>
    /// Event keys are case-insensitive, so "Click" and "click" share one list.
    /// </summary>
    private readonly Dictionary<string, List<PetInteractionPolicyCfgRow>> mPoliciesByEvent =
        new Dictionary<string, List<PetInteractionPolicyCfgRow>>(StringComparer.OrdinalIgnoreCase);

    private ConfigSystem mConfig;
    private bool mIsLoadFinish;

    public bool IsLoadFinish => mIsLoadFinish;

    protected override void OnInit()
    {
        mConfig = this.GetSystem<ConfigSystem>();
    }

    public void LoadTab()
    {
        // IsLoadFinish stays false while loading and is set from the load result only after the
        // index is rebuilt.
        mIsLoadFinish = false;

        var loadSucceed = mConfig.LoadTab<PetInteractionPolicyCfgRow>("PetInteractionPolicyCfg");

        // The index is rebuilt even when the load reports failure, from whatever rows ConfigSystem
        // returns.
        RebuildIndex();

        mIsLoadFinish = loadSucceed;
    }

    /// <summary>
    /// Returns null for a blank key, for an unknown key, or when no enabled row in the list
    /// matches.
    /// </summary>
    public PetInteractionPolicyCfgRow Resolve(string eventKey, string behaviorState, ScreenEdge edge)
    {
        if (string.IsNullOrWhiteSpace(eventKey))
        {
            return null;
        }

        if (!mPoliciesByEvent.TryGetValue(eventKey, out var policies))
        {
            return null;
        }

        string normalizedBehaviorState = NormalizeBehaviorState(behaviorState);
        string normalizedEdge = NormalizeEdge(edge);

        PetInteractionPolicyCfgRow matched = null;
        // Starts at -1, so rows that score -1 (no match) are never chosen. Strict comparison keeps
        // the earliest row among equal scores.
        int matchScore = -1;

        // For example, click rows (*,*), (idle,*) and (*,left) queried with idle and no edge: the
        // scores are 0, 10 and -1, so the (idle,*) row wins.
        foreach (var policy in policies)
        {
            if (policy == null || !policy.enabled)
            {
                continue;
            }

            int currentScore = GetMatchScore(policy, normalizedBehaviorState, normalizedEdge);
            if (currentScore > matchScore)
            {
                matched = policy;
                matchScore = currentScore;
            }
        }

        return matched;
    }

    /// <summary>
    /// Trims the input and maps blank to "idle", so a query with no behavior state matches rows
    /// written for idle.
    /// </summary>
    public string NormalizeBehaviorState(string behaviorState)
    {
        return string.IsNullOrWhiteSpace(behaviorState)
            ? DefaultBehaviorState
            : behaviorState.Trim();
    }

    private void RebuildIndex()
    {
        mPoliciesByEvent.Clear();

        var rows = mConfig.GetDataById<PetInteractionPolicyCfgRow>("PetInteractionPolicyCfg");
        foreach (var row in rows)
        {
            // Disabled rows and rows without an event key never enter the index.
            if (row == null || !row.enabled || string.IsNullOrWhiteSpace(row.eventKey))
            {
                continue;
            }

            if (!mPoliciesByEvent.TryGetValue(row.eventKey, out var policies))
            {
                policies = new List<PetInteractionPolicyCfgRow>();
                mPoliciesByEvent[row.eventKey] = policies;
            }

            policies.Add(row);
        }
    }

    /// <summary>
    /// Returns -1 if either field fails to match. Otherwise it adds 100 for a specific edge and 10
    /// for a specific state, so a row with both scores 110.
    /// </summary>
    private int GetMatchScore(PetInteractionPolicyCfgRow row, string behaviorState, string edge)
    {
        string expectedBehaviorState = string.IsNullOrWhiteSpace(row.behaviorState)
            ? Wildcard
            : row.behaviorState.Trim();
        string expectedEdge = string.IsNullOrWhiteSpace(row.edge)
            ? Wildcard
            : row.edge.Trim();

        if (!IsMatch(expectedBehaviorState, behaviorState) || !IsMatch(expectedEdge, edge))
        {
            return -1;
        }

        int score = 0;
        if (!string.Equals(expectedEdge, Wildcard, StringComparison.Ordinal))
        {
            score += 100;
        }

        if (!string.Equals(expectedBehaviorState, Wildcard, StringComparison.Ordinal))
        {
            score += 10;
        }

        return score;
    }

    /// <summary>
    /// The wildcard is compared ordinally, while real values match without regard to case.
    /// </summary>
    private bool IsMatch(string pattern, string value)
    {
        return string.Equals(pattern, Wildcard, StringComparison.Ordinal) ||
               string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ScreenEdge.None becomes "none" and other edges become their lowercase enum name, such as
    /// "left".
    /// </summary>
    private string NormalizeEdge(ScreenEdge edge)
    {
        return edge == ScreenEdge.None
            ? "none"
            : edge.ToString().ToLowerInvariant();
    }
}
