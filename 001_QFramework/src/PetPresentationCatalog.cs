/*
 * Loads pet presentation tables through the supplied `read` function, which maps a table name to
 * JSON text. Each table is deserialized, filtered to enabled rows and indexed by ordinal string
 * keys. The constructor then cross-checks every reference and throws `InvalidOperationException`
 * with a "Pet config: " message on the first broken rule, so a constructed catalog has already
 * passed all of these checks. Afterwards, `ResolveModel` maps a character and state to a form and
 * model, `Resolve` picks the presentation row for a model, state and context, and `Choose` draws a
 * weighted action from a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// 已校验的宠物外观索引：角色/形态/状态表现/动作包/全部共享动作可组合，不按角色复制资源字段。
/// </summary>
public sealed class PetPresentationCatalog
{
    // 只读索引保持可观察契约；构造器一次性填充。
    public readonly Dictionary<string, PetCharacterRow> Characters;
    public readonly Dictionary<string, PetActionRow> Actions;
    public readonly Dictionary<string, PetActionSetRow> Sets;
    private readonly Dictionary<string, PetFormRow> forms;
    private readonly Dictionary<string, PetStateFormRow> overrides;
    private readonly Dictionary<string, PetPresentationRow> presentations;
    private readonly Dictionary<string, List<PetActionItemRow>> members;
    private readonly Dictionary<string, PetInteractionProfileRow> profiles;
    private readonly HashSet<string> models;
    /// <summary>
    /// Joins key parts with the unit-separator character, so ("ab","c") and ("a","bc") give
    /// different keys unless a part itself contains that character.
    /// </summary>
    private static string Key(params string[] parts) => string.Join("\x1f", parts);
    /// <summary>
    /// `ToDictionary` throws on a duplicate or null key, so two enabled rows sharing a key fail
    /// construction with `ArgumentException` rather than a `Check` message.
    /// </summary>
    private static Dictionary<string, T> Index<T>(IEnumerable<T> rows, Func<T, string> key) => rows.ToDictionary(key, StringComparer.Ordinal);
    private static void Check(bool ok, string message) { if (!ok) throw new InvalidOperationException("Pet config: " + message); }
    public PetPresentationCatalog(Func<string, string> read)
    {
        members = new Dictionary<string, List<PetActionItemRow>>();
        // A table whose JSON deserializes to null, such as the literal null, throws with the table
        // name as the message.
        List<T> read2<T>(string name) => JsonConvert.DeserializeObject<List<T>>(read(name)) ?? throw new InvalidOperationException(name);
        // Only enabled model ids are kept, so every later `models.Contains` check treats a
        // disabled model as unknown.
        models = new HashSet<string>(read2<PetModelConfigRow>("PetModelCfg").Where(x=>x.enabled).Select(x=>x.id));
        Characters = Index(read2<PetCharacterRow>("PetCharacterCfg").Where(x=>x.enabled), x=>x.id);
        forms = Index(read2<PetFormRow>("PetCharacterFormCfg").Where(x=>x.enabled), x=>Key(x.characterId,x.formKey));
        overrides = Index(read2<PetStateFormRow>("PetStatePresentationCfg").Where(x=>x.enabled), x=>Key(x.characterId,x.stateMode));
        presentations = Index(read2<PetPresentationRow>("PetAnimationPresentationCfg").Where(x=>x.enabled), x=>Key(x.modelId,x.stateMode,x.contextKey));
        Actions = Index(read2<PetActionRow>("PetActionCfg").Where(x=>x.enabled), x=>x.id);
        Sets = Index(read2<PetActionSetRow>("PetActionSetCfg").Where(x=>x.enabled), x=>x.id);
        profiles = Index(read2<PetInteractionProfileRow>("PetInteractionProfileCfg").Where(x=>x.enabled), x=>x.modelId);
        foreach (var c in Characters.Values) Check(forms.ContainsKey(Key(c.id,c.defaultFormKey)), "default form " + c.id);
        foreach (var f in forms.Values) Check(Characters.ContainsKey(f.characterId) && models.Contains(f.modelId), "form " + f.id);
        // Calls `ResolveModel` only for validation and discards the result, so an override whose
        // form key is missing for its character throws here. It needs `Characters` and `forms` to
        // be filled first.
        foreach (var o in overrides.Values) ResolveModel(o.characterId, o.stateMode, out _);
        foreach (var a in Actions.Values)
        {
            Check(models.Contains(a.modelId) && !string.IsNullOrWhiteSpace(a.clipName), "action " + a.id);
            // A click-feedback set must belong to the same model as the action and must use the
            // "Once" policy.
            if (!string.IsNullOrEmpty(a.clickFeedbackSetId)) Check(Sets.TryGetValue(a.clickFeedbackSetId, out var fs) && fs.modelId==a.modelId && fs.playbackPolicy=="Once", "feedback " + a.id);
        }
        var policies = new HashSet<string>{"BaseLoop","Once","IntervalOnce","TimedCarousel","WhileSpeakingCarousel"};
        foreach (var s in Sets.Values)
        {
            Check(models.Contains(s.modelId) && policies.Contains(s.playbackPolicy), "set " + s.id);
            // Ranges must be non-negative and ordered: min 2 with max 5 passes, while min 3 with
            // max 1 fails.
            Check(s.minIntervalSec>=0 && s.maxIntervalSec>=s.minIntervalSec && s.minHoldSec>=0 && s.maxHoldSec>=s.minHoldSec, "times " + s.id);
            // "IntervalOnce" sets need a positive minimum interval, and "TimedCarousel" sets need
            // a positive minimum hold.
            Check(s.playbackPolicy!="IntervalOnce" || s.minIntervalSec>0, "interval " + s.id); Check(s.playbackPolicy!="TimedCarousel" || s.minHoldSec>0, "hold " + s.id);
            members.Add(s.id,new List<PetActionItemRow>());
        }
        var seen = new HashSet<string>();
        foreach (var i in read2<PetActionItemRow>("PetActionSetItemCfg").Where(x=>x.enabled))
        {
            // Each action may appear only once per set. The duplicate check runs before the
            // existence check.
            Check(seen.Add(Key(i.setId,i.actionId)), "duplicate candidate " + i.id);
            Check(Sets.ContainsKey(i.setId) && Actions.ContainsKey(i.actionId) && i.weight>0, "candidate " + i.id);
            var a = Actions[i.actionId]; var s = Sets[i.setId];
            // A set with the "Once" or "IntervalOnce" policy may not contain looping actions.
            Check(a.modelId==s.modelId, "cross-model " + i.id); Check((s.playbackPolicy!="Once" && s.playbackPolicy!="IntervalOnce") || !a.loop, "looping one-shot " + i.id);
            members[i.setId].Add(i);
        }
        // Every enabled set needs at least one candidate. `Choose` can still end up with none
        // after filtering by clip availability.
        foreach (var s in Sets.Values) Check(members[s.id].Count>0, "empty set " + s.id);
        var contexts = new HashSet<string>{"free","dragging","struggling","edge_left","edge_right"};
        foreach (var p in presentations.Values)
        {
            Check(models.Contains(p.modelId) && contexts.Contains(p.contextKey), "presentation " + p.id);
            // The base set is required. The ambient and speaking sets are optional but must match
            // the presentation's model when given.
            CheckSet(p.baseSetId, p.modelId, true); CheckSet(p.ambientSetId, p.modelId, false); CheckSet(p.speakingSetId, p.modelId, false);
            // The `Sets` indexer cannot miss here, because `CheckSet` has just verified that the
            // id exists.
            if (!string.IsNullOrEmpty(p.ambientSetId)) Check(Sets[p.ambientSetId].playbackPolicy=="IntervalOnce", "ambient " + p.id);
            if (!string.IsNullOrEmpty(p.speakingSetId)) Check(Sets[p.speakingSetId].playbackPolicy=="WhileSpeakingCarousel", "speech " + p.id);
            if (p.contextKey=="dragging" || p.contextKey=="struggling") Check(string.IsNullOrEmpty(p.speakingSetId), "drag speech " + p.id);
            // Enter and exit transitions must be non-looping actions of the same model.
            foreach (var x in new[]{p.enterActionId,p.exitActionId}) if (!string.IsNullOrEmpty(x)) Check(Actions.TryGetValue(x,out var ta) && ta.modelId==p.modelId && !ta.loop, "transition " + p.id);
        }
        // Every enabled model needs an "idle"/"free" row, which `Resolve` uses as its last
        // fallback.
        foreach (var m in models) Check(presentations.ContainsKey(Key(m,"idle","free")), "missing idle " + m);
        foreach (var p in profiles.Values) Check(models.Contains(p.modelId) && p.dragStruggleDelaySec>0, "drag threshold " + p.modelId);
    }
    /// <summary>
    /// An empty id passes only when the reference is optional. A required empty id, an unknown id
    /// or a set of another model fails.
    /// </summary>
    private void CheckSet(string id,string model,bool required) { if (!required && string.IsNullOrEmpty(id)) return; Check(!string.IsNullOrEmpty(id) && Sets.TryGetValue(id,out var s) && s.modelId==model, "set reference " + id); }
    /// <summary>
    /// A null state is looked up as "". An override whose form key is "default" keeps the
    /// character's default form. For example, if character "c1" has default "base" and the
    /// ("c1","sleep") override says "night", the form becomes "night" and the model comes from the
    /// ("c1","night") form row.
    /// </summary>
    public string ResolveModel(string character,string state,out string form) { Check(Characters.TryGetValue(character,out var c),"unknown character " + character); form=c.defaultFormKey; if (overrides.TryGetValue(Key(character,state??""),out var o) && o.formKey!="default") form=o.formKey; Check(forms.TryGetValue(Key(character,form),out var f),"invalid override " + character); return f.modelId; }
    /// <summary>
    /// Lookup order is the exact (model, state, context) row, then the wildcard state "*", then the
    /// model's idle/free row. When context is not "free", a new row is built for each call, for
    /// example with id "p1_fallback_dragging". It copies only `baseSetId`, so it has no ambient,
    /// speaking or transition actions. The method returns null only for a model without an
    /// idle/free row.
    /// </summary>
    public PetPresentationRow Resolve(string model,string state,string context) { if (presentations.TryGetValue(Key(model,state,context),out var row) || presentations.TryGetValue(Key(model,"*",context),out row)) return row; if (!presentations.TryGetValue(Key(model,"idle","free"),out row)) return null; return context=="free" ? row : new PetPresentationRow{id=row.id+"_fallback_"+context,modelId=model,stateMode=state,contextKey=context,baseSetId=row.baseSetId,enabled=true}; }
    /// <summary>
    /// Falls back to 8 seconds when the model has no enabled interaction profile.
    /// </summary>
    public float DragDelay(string model) => profiles.TryGetValue(model,out var p) ? p.dragStruggleDelaySec : 8f;
    public PetActionRow Choose(string setId,string previous,Func<string,bool> hasClip,Func<int,int> random)
    {
        if (string.IsNullOrEmpty(setId) || !Sets.TryGetValue(setId,out var set)) return null;
        // Candidates whose clip the caller reports as unavailable are dropped.
        var items = members[setId].Where(x=>hasClip(Actions[x.actionId].clipName)).ToList();
        // Repeats are removed only when more than one candidate remains, so a single-candidate set
        // can replay the same action.
        if (set.avoidImmediateRepeat && items.Count>1) items.RemoveAll(x=>x.actionId==previous);
        if (items.Count==0) return null;
        // Weights are summed as `long` so the overflow check works. `random(n)` is expected to
        // return a value from 0 to n-1. With weights 3 and 1, a draw of 0–2 picks the first action
        // and a draw of 3 picks the second.
        long total=items.Sum(x=>(long)x.weight); Check(total<=int.MaxValue,"weight overflow " + setId); int draw=random((int)total);
        foreach (var item in items) { draw-=item.weight; if (draw<0) return Actions[item.actionId]; }
        // Reached only if `random` returns a value at or above the total, in which case the last
        // candidate is returned.
        return Actions[items[items.Count-1].actionId];
    }
}
