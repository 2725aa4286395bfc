/*
 * Opens URLs for clicked TMP link tags. A click is hit-tested against the text's links, the hit
 * link's ID is looked up in an inspector list, and the matching URL goes to Application.OpenURL.
 * The lookup is public and static, so it works without a component.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(TMP_Text))]
[DisallowMultipleComponent]
public class TMPLinkClickHandler : MonoBehaviour, IPointerClickHandler
{
    [Serializable]
    public class LinkUrlEntry
    {
        public string linkId;
        public string url;
    }

    [SerializeField]
    private List<LinkUrlEntry> links = new List<LinkUrlEntry>();

    private TMP_Text mTargetText;

    private void Awake()
    {
        EnsureTargetText();
    }

    private void OnEnable()
    {
        EnsureTargetText();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (mTargetText == null || eventData == null)
        {
            return;
        }

        // pressEventCamera is null for overlay canvases, which the hit test accepts; -1 means no
        // link was hit.
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(mTargetText, eventData.position, eventData.pressEventCamera);
        if (linkIndex == -1)
        {
            return;
        }

        string linkId = mTargetText.textInfo.linkInfo[linkIndex].GetLinkID();
        string url;
        // Unknown IDs and entries with blank URLs both log a warning and open nothing.
        if (!TryResolveUrl(links, linkId, out url))
        {
            Debug.LogWarning("[TMPLinkClickHandler] 未配置链接：" + linkId, this);
            return;
        }

        Application.OpenURL(url);
    }

    /// <summary>
    /// Case is ignored and the first matching ID decides. Example: entries ("Help", "") then
    /// ("help", "x") give false for "HELP", because the first match's blank URL ends the search.
    /// </summary>
    public static bool TryResolveUrl(IReadOnlyList<LinkUrlEntry> entries, string linkId, out string url)
    {
        // url is empty, not null, whenever the result is false.
        url = string.Empty;
        if (entries == null || string.IsNullOrWhiteSpace(linkId))
        {
            return false;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            LinkUrlEntry entry = entries[i];
            if (entry == null || string.IsNullOrWhiteSpace(entry.linkId))
            {
                continue;
            }

            if (!string.Equals(entry.linkId, linkId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(entry.url))
            {
                return false;
            }

            url = entry.url;
            return true;
        }

        return false;
    }

    private void EnsureTargetText()
    {
        if (mTargetText == null)
        {
            mTargetText = GetComponent<TMP_Text>();
        }
    }
}
