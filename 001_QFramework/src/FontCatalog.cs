/*
 * Describes a serialized font catalog. Entries map a language, usage and weight to a resource Id,
 * and Resources give each font's location plus a Coverage string. Resolve chains the two lookups
 * and throws when either is absent. Covers parses Coverage into a cached codepoint set the first
 * time it is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
/// <summary>运行时字体资源地址；不包含 HybridCLR 可能丢弃的程序集字段。</summary>
[Serializable]
public sealed class FontResourceAddress
{
    public string Id;
    public string Bundle;
    public string Asset;
    public string File;
    public string Coverage;
    /// <summary>
    /// Not serialized, so it is empty after load until Covers builds it.
    /// </summary>
    [NonSerialized]internal HashSet<uint> Codepoints;
}

[Serializable]
public sealed class FontLocaleEntry
{
    public LanguageType Language;
    public FontUsage Usage;
    public LanguageFontWeight Weight;
    public string ResourceId;
}

/// <summary>语言文本用途到图集资源的唯一映射。</summary>
public sealed class FontRuntimeCatalog : ScriptableObject
{
    public const string ResourceName="FontRuntimeCatalog";
    public const string BundleName="fontruntimecatalog_asset";
    public const string AssetPath="Assets/Res/Fonts/Runtime/FontRuntimeCatalog.asset";
    public List<FontResourceAddress> Resources=new List<FontResourceAddress>();
    public List<FontLocaleEntry> Entries=new List<FontLocaleEntry>();
    public FontResourceAddress Find(string id){return Resources.Find(x=>x.Id==id);}
    public FontResourceAddress Resolve(LanguageType language,FontUsage usage,LanguageFontWeight weight)
    {
        // If several entries match, the first one in the list wins.
        var entry=Entries.Find(x=>x.Language==language&&x.Usage==usage&&x.Weight==weight);
        if(entry==null)throw new InvalidOperationException("Missing font mapping: "+usage+"/"+language+"/"+weight);
        return Find(entry.ResourceId)??throw new InvalidOperationException("Missing font resource: "+entry.ResourceId);
    }
    public static bool Covers(FontResourceAddress resource,uint codepoint)
    {
        if(resource==null)return false;
        // Parsed once per resource; later calls reuse the cached set.
        resource.Codepoints??=new HashSet<uint>(LanguageFontSystem.Codepoints(resource.Coverage));
        return resource.Codepoints.Contains(codepoint);
    }
}
