/*
 * Picks the tooltip view for a trigger. Triggers under a UIKit UIRoot use the UIHintTooltip panel,
 * opening or reshowing it. Triggers under the scene controller's UIPos_Init use the pet host's
 * view.
 */
using QFramework;
using QFramework.Example;
using UnityEngine;
using TDPet.Client;

public static class TooltipPresentation
{
    public static TooltipView GetView(TooltipTrigger source)
    {
        if (source.GetComponentInParent<UIRoot>() != null)
        {
            UIHintTooltip panel = UIKit.GetPanel<UIHintTooltip>();
            if (panel == null)
            {
                panel = UIKit.OpenPanel<UIHintTooltip>();
            }
            else
            {
                UIKit.ShowPanel<UIHintTooltip>();
            }
            return panel.View;
        }

        SceneController controller = SceneController.Default;
        if (controller == null
            || controller.UIPos_Init == null
            || !source.transform.IsChildOf(controller.UIPos_Init))
        {
            Debug.LogError("[Tooltip] Trigger has no UIKit or pet UI host: " + source.name, source);
            // Callers treat null as no tooltip for this hover.
            return null;
        }

        return PetTooltipHost.GetOrCreate(controller.UIPos_Init);
    }
}
