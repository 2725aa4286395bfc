/*
 * Exposes a slot button's parts and switches between the empty placeholder and the item icon,
 * depending on whether something is equipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class TravelEquipSlotButtonItem : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private GameObject emptyPlaceholder;
    [SerializeField] private Image iconImage;
    [SerializeField] private TMP_Text labelText;

    public Button Button => button;
    public Image IconImage => iconImage;
    public TMP_Text Label => labelText;

    public void SetEquippedVisualState(bool hasEquippedItem)
    {
        if (emptyPlaceholder != null)
        {
            emptyPlaceholder.SetActive(!hasEquippedItem);
        }

        if (iconImage != null)
        {
            iconImage.gameObject.SetActive(hasEquippedItem);
        }
    }
}
