/*
 * Holds the shared tooltip state that TooltipSystem writes: lifecycle state, text, the hovered
 * trigger's instance ID, visibility and a change counter.
 */
using QFramework;

public class TooltipModel : AbstractModel
{
    public const float DefaultShowDelaySeconds = 0.5f;

    protected override void OnInit() { }

    public TooltipState State { get; set; }
    public string BodyText { get; set; } = string.Empty;
    public int SourceId { get; set; }
    public bool IsVisible { get; set; }
    public int Version { get; set; }
    public TooltipPlacementConfig Placement { get; set; } = TooltipPlacementConfig.Default;
}
