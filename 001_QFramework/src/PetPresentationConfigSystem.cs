/*
 * Builds the presentation catalog from text assets loaded by name and counts each successful
 * rebuild in Revision.
 */
using System;
using Miss;
using Newtonsoft.Json;
using QFramework;
using Spine;
using Spine.Unity;
using UnityEngine;

public class PetPresentationConfigSystem : AbstractSystem, ILoadCfg
{
    public PetPresentationCatalog Catalog { get; private set; }
    /// <summary>
    /// Increases once per successful LoadTab, so readers can detect a rebuilt catalog.
    /// </summary>
    public int Revision { get; private set; }
    public bool IsLoadFinish => Catalog != null;

    protected override void OnInit()
    {
    }

    public void LoadTab()
    {
        var loader = ResLoader.Allocate();
        try
        {
            // A missing asset throws out of the constructor, leaving the previous Catalog and
            // Revision as they were; the loader is recycled either way.
            Catalog = new PetPresentationCatalog(name =>
            {
                var asset = loader.LoadSync<TextAsset>(name);
                if (asset == null)
                    throw new InvalidOperationException(
                        "Missing config " + name);
                return asset.text;
            });
            Revision++;
        }
        finally
        {
            loader.Recycle2Cache();
        }
    }

}
