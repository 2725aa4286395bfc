/*
 * Loads TextMesh Pro font assets from AssetBundles through a lazily loaded catalog and shares each
 * loaded font among leases. PrepareUI and Acquire create a lease and register resolved resources
 * through Add, which keeps one entry per resource id, counts references and owners, and starts
 * each load once. Release undoes those counts. ScheduleCollect defers Collect by two yields, which
 * rebuilds fallback tables from the active leases and unloads finished entries that no lease
 * references. OnDeinit marks the system disposed, cancels pending loads and recycles every loader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QFramework;
using TMPro;
using UnityEngine;

public class LanguageFontSystem : AbstractSystem
{
    /// <summary>
    /// One entry per catalog resource id, shared by all leases. Only Collect and OnDeinit remove
    /// entries.
    /// </summary>
    readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
    /// <summary>
    /// Only leases returned by Acquire are tracked here, and only these drive fallback wiring in
    /// Collect. PrepareUI leases are never added.
    /// </summary>
    readonly HashSet<FontLease> activeLeases = new HashSet<FontLease>();
    /// <summary>
    /// Starts completed so the first ScheduleCollect call creates a collection.
    /// </summary>
    Task collection = Task.CompletedTask;
    FontLease uiLease;
    LanguageFontConfig editorConfig;

    public FontRuntimeCatalog Catalog
    {
        get { EnsureCatalog(); return catalog; }
    }

    protected override void OnInit()
    {
    }

    FontRuntimeCatalog catalog;
    ResLoader catalogLoader;
    bool disposed;

    /// <summary>
    /// Loads the catalog synchronously on first use. The loader is kept, so after a failed load the
    /// next call retries with the same loader.
    /// </summary>
    void EnsureCatalog()
    {
        if (disposed) throw new ObjectDisposedException("LanguageFontSystem");
        if (catalog != null) return;
        if (catalogLoader == null) catalogLoader = ResLoader.Allocate();
        catalog = catalogLoader.LoadSync<FontRuntimeCatalog>("fontruntimecatalog_asset", "FontRuntimeCatalog");
        if (catalog == null) throw new InvalidOperationException("Font catalog missing from AssetBundle: fontruntimecatalog_asset");
    }

    /// <summary>
    /// Loads the UI resource for every weight value into one lease, one after another. On any
    /// failure the partial lease is disposed before the exception is rethrown.
    /// </summary>
    public async Task<FontLease> PrepareUI(LanguageType language)
    {
        EnsureCatalog();
        var lease = NewLease("UI:" + language);
        try
        {
            foreach (LanguageFontWeight w in Enum.GetValues(typeof(LanguageFontWeight))) await Add(lease, catalog.Resolve(language, FontUsage.UI, w));
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The new lease is installed before the previous one is disposed. Fonts the two leases share
    /// stay counted by the new lease. After deinit the prepared lease is discarded.
    /// </summary>
    public void CommitUI(FontLease prepared)
    {
        if (disposed) { prepared.Dispose(); return; }
        var previous = uiLease;
        uiLease = prepared;
        previous?.Dispose();
        LogSnapshot("UI committed");
    }

    /// <summary>
    /// Beyond the primary font, this adds one font for each codepoint the primary lacks. It picks
    /// the first catalog entry of the same weight that covers the codepoint. For example, with text
    /// "A中" and a Latin primary, only '中' triggers a search. The covering resource is added once,
    /// however often '中' appears.
    /// </summary>
    public async Task<FontLease> Acquire(LanguageType language, FontUsage usage, LanguageFontWeight weight, string text, string owner)
    {
        EnsureCatalog();
        var lease = NewLease(owner);
        try
        {
            var primary = catalog.Resolve(language, usage, weight);
            lease.PrimaryId = primary.Id;
            lease.Primary = await Add(lease, primary);
            var required = new HashSet<string> { primary.Id };
            foreach (var cp in Codepoints(text))
            {
                // Codepoints below 32 are control characters and never need a font.
                if (cp < 32 || FontRuntimeCatalog.Covers(primary, cp)) continue;
                FontResourceAddress match = null;
                foreach (var entry in catalog.Entries)
                {
                    if (entry.Weight != weight) continue;
                    var candidate = catalog.Find(entry.ResourceId);
                    if (!FontRuntimeCatalog.Covers(candidate, cp)) continue;
                    match = candidate;
                    break;
                }
                // A codepoint that no entry covers is skipped. The `required` set makes each extra
                // resource load once per call.
                if (match != null && required.Add(match.Id)) await Add(lease, match);
            }
            activeLeases.Add(lease);
            // Every id in Keys has finished loading because Add awaited it, so Font is set. The
            // fallbacks are attached right away rather than waiting for Collect.
            foreach (var id in lease.Keys)
            {
                if (id == primary.Id) continue;
                var fallback = entries[id].Font;
                if (!lease.Primary.fallbackFontAssetTable.Contains(fallback)) lease.Primary.fallbackFontAssetTable.Add(fallback);
            }
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Repeats Acquire's resolution without loading anything. It returns true only if the text
    /// needs exactly the lease's resource set. For example, a lease holding primary plus CJK fails
    /// for ASCII-only text because required has 1 id and Keys has 2. lease.Required is reused as a
    /// scratch set.
    /// </summary>
    internal bool CanReuse(FontLease lease, LanguageType language, FontUsage usage, LanguageFontWeight weight, string text)
    {
        if (disposed || lease == null || lease.System != this || lease.Primary == null) return false;
        var primary = catalog.Resolve(language, usage, weight);
        if (lease.PrimaryId != primary.Id) return false;
        var required = lease.Required;
        required.Clear();
        required.Add(primary.Id);
        foreach (var cp in Codepoints(text))
        {
            if (cp < 32 || FontRuntimeCatalog.Covers(primary, cp)) continue;
            FontResourceAddress match = null;
            foreach (var entry in catalog.Entries)
            {
                if (entry.Weight != weight) continue;
                var candidate = catalog.Find(entry.ResourceId);
                if (!FontRuntimeCatalog.Covers(candidate, cp)) continue;
                match = candidate;
                break;
            }
            if (match == null) continue;
            if (!lease.Keys.Contains(match.Id)) return false;
            required.Add(match.Id);
        }
        return required.Count == lease.Keys.Count;
    }

    FontLease NewLease(string owner)
    {
        if (disposed) throw new ObjectDisposedException("LanguageFontSystem");
        return new FontLease { System = this, Owner = owner };
    }

    /// <summary>
    /// If the lease already holds the id, Add only awaits the existing load and does not count it
    /// again. Loading is set once per entry, so a failed load stays failed for later callers until
    /// Collect drops the entry. The 20-second timeout only ends this wait; the reference is already
    /// counted and the load keeps running.
    /// </summary>
    async Task<TMP_FontAsset> Add(FontLease lease, FontResourceAddress address)
    {
        if (disposed) throw new ObjectDisposedException("LanguageFontSystem");
        if (lease.Keys.Contains(address.Id)) return await entries[address.Id].Loading;
        if (!entries.TryGetValue(address.Id, out var entry))
        {
            entry = new Entry { Address = address, Loader = ResLoader.Allocate() };
            entries.Add(address.Id, entry);
        }
        lease.Keys.Add(address.Id);
        entry.References++;
        entry.Owners.TryGetValue(lease.Owner, out var count);
        entry.Owners[lease.Owner] = count + 1;
        if (entry.Loading == null)
        {
            entry.Completion = new TaskCompletionSource<TMP_FontAsset>(TaskCreationOptions.RunContinuationsAsynchronously);
            entry.Loading = entry.Completion.Task;
            Load(entry);
        }
        if (!entry.Loading.IsCompleted && await Task.WhenAny(entry.Loading, Task.Delay(20000)) != entry.Loading) throw new TimeoutException("Font load timed out: " + address.File);
        var loaded = await entry.Loading;
        // OnDeinit may run while this awaits.
        if (disposed) throw new ObjectDisposedException("LanguageFontSystem");
        return loaded;
    }

    /// <summary>
    /// Registers one request with the entry's own loader. The request callback completes or faults
    /// the shared completion. The LoadAsync callback faults it only if nothing completed it first.
    /// Search keys are recycled once the request is registered.
    /// </summary>
    void Load(Entry entry)
    {
        var result = entry.Completion;
        var search = ResSearchKeys.Allocate(entry.Address.Asset, entry.Address.Bundle, typeof(TMP_FontAsset));
        try
        {
            entry.Loader.Add2Load(search, (ok, resource) =>
            {
                if (disposed || result.Task.IsCompleted) return;
                var font = ok ? resource.Asset as TMP_FontAsset : null;
                if (font == null)
                {
                    result.TrySetException(new InvalidOperationException("Font load failed: " + entry.Address.File));
                    ScheduleCollect();
                }
                else CompleteFontLoad(entry, font);
            }, true);
            entry.Loader.LoadAsync(() =>
            {
                if (!result.Task.IsCompleted) result.TrySetException(new InvalidOperationException("Font missing from AB index: " + entry.Address.File));
            });
        }
        catch (Exception e)
        {
            result.TrySetException(e);
        }
        finally
        {
            search.Recycle2Cache();
        }
    }

    /// <summary>
    /// The table is made non-null because Acquire and Collect add to it directly. Collecting
    /// afterwards applies fallbacks for leases waiting on this font.
    /// </summary>
    void CompleteFontLoad(Entry entry, TMP_FontAsset font)
    {
        if (disposed || entry.Completion.Task.IsCompleted) return;
        entry.Font = font;
        if (font.fallbackFontAssetTable == null) font.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>();
        Debug.Log("[FontResources] Loaded file=" + entry.Address.File + " asset=" + entry.Address.Asset + " ab=" + entry.Address.Bundle);
        entry.Completion.TrySetResult(font);
        ScheduleCollect();
    }

    /// <summary>
    /// Entries already collected are skipped. An owner's count is removed when it would reach zero.
    /// After deinit this does nothing.
    /// </summary>
    internal void Release(FontLease lease)
    {
        if (disposed) return;
        activeLeases.Remove(lease);
        foreach (var id in lease.Keys)
        {
            if (!entries.TryGetValue(id, out var entry)) continue;
            entry.References--;
            if (!entry.Owners.TryGetValue(lease.Owner, out var count)) continue;
            if (count <= 1) entry.Owners.Remove(lease.Owner);
            else entry.Owners[lease.Owner] = count - 1;
        }
        ScheduleCollect();
    }

    internal bool Contains(FontLease lease, TMP_FontAsset font)
    {
        return lease.Keys.Any(id => entries.TryGetValue(id, out var entry) && entry.Font == font);
    }

    /// <summary>
    /// Awaits the pending collection if there is one, or else a new one.
    /// </summary>
    public async Task FlushReleasedAsync()
    {
        ScheduleCollect();
        await collection;
    }

    /// <summary>
    /// At most one collection is pending; calls made while it waits share it.
    /// </summary>
    void ScheduleCollect()
    {
        if (disposed || !collection.IsCompleted) return;
        collection = CollectAfterRenderAsync();
    }

    /// <summary>
    /// Yielding twice lets continuations queued by the triggering call run before collecting.
    /// </summary>
    async Task CollectAfterRenderAsync()
    {
        await Task.Yield();
        await Task.Yield();
        if (!disposed) Collect();
    }

    /// <summary>
    /// For each loaded font, `wanted` gathers the distinct non-primary fonts of every active lease
    /// whose primary is that font, in lease order. For example, leases {P,C} and {P,C,E} give P the
    /// list [C,E]. A table is rewritten only when it differs, and any change makes every loaded
    /// font re-read its definition. Active leases hold references, so their ids are never victims.
    /// Victims are unreferenced entries whose load has finished, whether it succeeded, failed or
    /// was canceled. Their tables are cleared before any loader is recycled.
    /// </summary>
    void Collect()
    {
        var changed = false;
        foreach (var pair in entries)
        {
            var font = pair.Value.Font;
            if (font == null) continue;
            var wanted = activeLeases.Where(x => x.PrimaryId == pair.Key).SelectMany(x => x.Keys).Distinct().Where(id => id != pair.Key).Select(id => entries[id].Font).Where(x => x != null).ToList();
            if (font.fallbackFontAssetTable.SequenceEqual(wanted)) continue;
            font.fallbackFontAssetTable.Clear();
            font.fallbackFontAssetTable.AddRange(wanted);
            changed = true;
        }
        if (changed) foreach (var entry in entries.Values) if (entry.Font != null) entry.Font.ReadFontAssetDefinition();

        var retained = new HashSet<string>(entries.Where(x => x.Value.References > 0 || x.Value.Loading == null || !x.Value.Loading.IsCompleted).Select(x => x.Key));
        var victims = entries.Keys.Where(x => !retained.Contains(x)).ToArray();
        foreach (var key in victims)
        {
            if (entries[key].Font != null) entries[key].Font.fallbackFontAssetTable.Clear();
        }
        foreach (var key in victims)
        {
            var entry = entries[key];
            entries.Remove(key);
            entry.Loader.Recycle2Cache();
            Debug.Log("[FontResources] Released file=" + entry.Address.File + " ab=" + entry.Address.Bundle);
        }
    }

    /// <summary>
    /// A valid surrogate pair becomes one codepoint; for example, "a😀" yields 0x61 and 0x1F600.
    /// Lone surrogates are dropped, and null or empty text yields nothing.
    /// </summary>
    public static IEnumerable<uint> Codepoints(string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) yield return (uint)char.ConvertToUtf32(c, text[++i]);
            else if (!char.IsSurrogate(c)) yield return c;
        }
    }

    sealed class Entry
    {
        public FontResourceAddress Address;
        public ResLoader Loader;
        public TMP_FontAsset Font;
        public Task<TMP_FontAsset> Loading;
        public TaskCompletionSource<TMP_FontAsset> Completion;
        /// <summary>
        /// Count of lease registrations; Owners keeps the same counts per owner name for snapshots.
        /// </summary>
        public int References;
        public readonly Dictionary<string, int> Owners = new Dictionary<string, int>();
    }

    /// <summary>
    /// Never starts a load. Without editorConfig it returns the cached UI font only once its load
    /// has succeeded; otherwise it returns fallback. This includes before the catalog is loaded.
    /// </summary>
    public TMP_FontAsset GetFont(LanguageType language, LanguageFontWeight weight, TMP_FontAsset fallback, TMP_FontAsset chinese = null)
    {
        // With an editor config, a non-null `chinese` font takes precedence for Chinese.
        if (editorConfig != null) return language == LanguageType.Chinese && chinese != null ? chinese : editorConfig.ResolveFont(language, weight, fallback);
        if (catalog == null) return fallback;
        var address = catalog.Resolve(language, FontUsage.UI, weight);
        if (!entries.TryGetValue(address.Id, out var entry) || entry.Font == null) return fallback;
        return entry.Font;
    }

    public void LogSnapshot(string reason = "F5")
    {
        var setting = this.GetModel<SettingModel>();
        var content = this.GetModel<ContentLocaleModel>();
        var SnapshotSb = new StringBuilder("[FontResources] " + reason);
        SnapshotSb.Append(" UI=").Append(setting.CurrentLanguage.Value).Append(" Chat=").Append(setting.PetLanguage.Value).Append(" Server=").Append(content.Confirmed?.ContentLocale ?? "not confirmed");
        foreach (var entry in entries.Values)
        {
            SnapshotSb.Append("\n").Append(entry.Font != null ? "Ready" : "Loading/Failed")
                .Append(" file=").Append(entry.Address.File)
                .Append(" asset=").Append(entry.Address.Asset)
                .Append(" ab=").Append(entry.Address.Bundle)
                .Append(" bundleFile=").Append(AssetBundleSettings.AssetBundleConfigFile.GetABFileName(entry.Address.Bundle))
                .Append(" users=").Append(string.Join(", ", entry.Owners.Select(x => x.Key + "(" + x.Value + ")")))
                .Append(entry.References == 0 ? " [pending load completion / deferred release]" : "");
        }
        SnapshotSb.Append("\nActual loaded ABs: ").Append(string.Join(", ", AssetBundle.GetAllLoadedAssetBundles().Select(x => x.name)));
        Debug.Log(SnapshotSb.ToString());
    }

    /// <summary>
    /// Setting disposed first makes load callbacks and pending Add continuations stop. Canceling
    /// completions makes current awaiters throw.
    /// </summary>
    protected override void OnDeinit()
    {
        disposed = true;
        foreach (var entry in entries.Values)
        {
            entry.Completion?.TrySetCanceled();
            if (entry.Font != null) entry.Font.fallbackFontAssetTable.Clear();
            entry.Loader.Recycle2Cache();
        }
        entries.Clear();
        activeLeases.Clear();
        uiLease = null;
        catalog = null;
        catalogLoader?.Recycle2Cache();
        catalogLoader = null;
    }
}
