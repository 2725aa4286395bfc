/*
 * Two commands write the pet window's topmost flag in PetRuntimeModel: one forces it on, the other
 * inverts its current value.
 */
using QFramework;
using UnityEngine;

public class PetWindowCommand_Topmost : AbstractCommand
{
    protected override void OnExecute() { this.GetModel<PetRuntimeModel>().IsTopmost.Value = true; }
}

public class PetWindowCommand_ToggleTopmost : AbstractCommand
{
    protected override void OnExecute() { var m = this.GetModel<PetRuntimeModel>(); m.IsTopmost.Value = !m.IsTopmost.Value; }
}
