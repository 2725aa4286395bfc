/*
 * Builds the tooltip view for the pet UI by loading the TooltipView prefab through a ResLoader and
 * instantiating it under the given parent. One host is kept in a static slot. A repeat call with
 * the same parent reuses that view. The loader lives as long as the spawned object and is recycled
 * in OnDestroy.
 */
using System;
using QFramework;
using UnityEngine;
using TDPet.Client;

/// <summary>宠物态 Tooltip 宿主：Tooltip 叠在宠物 UIRoot 上，不切 UIKit。</summary>
public sealed class PetTooltipHost : MonoBehaviour
{
    private static PetTooltipHost sCurrent;

    private ResLoader mLoader;
    private TooltipView mView;

    public static TooltipView GetOrCreate(Transform parent)
    {
        // A different parent does not destroy the previous instance; the slot just moves to the
        // new host.
        if (sCurrent != null && sCurrent.transform.parent == parent)
        {
            return sCurrent.mView;
        }

        ResLoader loader = ResLoader.Allocate();
        GameObject go = null;
        try
        {
            GameObject prefab = loader.LoadSync<GameObject>("TooltipView");
            if (prefab == null)
            {
                throw new InvalidOperationException("[Tooltip] Missing TooltipView prefab.");
            }

            go = UnityEngine.Object.Instantiate(prefab, parent, false);
            // Every child, inactive ones included, takes the parent's layer, so the tooltip falls
            // under the same layer-based camera culling as the parent.
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                all[i].gameObject.layer = parent.gameObject.layer;
            }

            PetTooltipHost host = go.AddComponent<PetTooltipHost>();
            host.mLoader = loader;
            host.mView = go.GetComponent<TooltipView>();
            sCurrent = host;
            go.SetActive(true);
            return host.mView;
        }
        catch
        {
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
            loader.Recycle2Cache();
            throw;
        }
    }

    private void OnDestroy()
    {
        // Clears the slot only if it still points here, so destroying an older host keeps a newer
        // one.
        if (sCurrent == this)
        {
            sCurrent = null;
        }
        mLoader?.Recycle2Cache();
        mLoader = null;
    }
}
