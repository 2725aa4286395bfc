/*
 * Whenever the pet is set to stay topmost, any focus gain or loss re-sends the topmost window
 * command through the QFramework architecture; otherwise focus changes are ignored.
 */
using UnityEngine;
using UnityEngine.UI;
using QFramework;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;
using UnityWebSocket;
public class WindowUpdateTop : MonoBehaviour, IController
{
    public IArchitecture GetArchitecture()
    {
        return GameApp.Interface;
    }
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!this.GetModel<PetRuntimeModel>().IsTopmost.Value)
        {
            return; // 如果不是置顶状态，直接返回
        }

        if (hasFocus)
        {
            this.SendCommand(new PetWindowCommand_Topmost());
        }
        else
        {
            this.SendCommand(new PetWindowCommand_Topmost());
        }
    }
}
