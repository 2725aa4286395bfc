/*
 * Declares a QFramework system whose initialization does nothing.
 */
using QFramework;
using UnityEngine;

public class AIBackendCfgSystem:AbstractSystem
{
    protected override void OnInit()
    {
    }

    
}
