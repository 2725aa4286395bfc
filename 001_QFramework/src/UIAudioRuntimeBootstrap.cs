/*
 * After the first scene loads, creates one hidden object that persists across scenes and carries a
 * UIGlobalClickSoundListener.
 */
using UnityEngine;

/// <summary>
/// UI 音效运行时兜底入口。让项目内所有已激活的 UICanvas 都自动获得全局 Click 声音。
/// </summary>
public static class UIAudioRuntimeBootstrap
{
    private const string ListenerObjectName = "[UIAudio] Global Click Sound Listener";

    /// <summary>
    /// Unity 场景加载后创建一个隐藏监听器。
    /// 它不依赖任何按钮节点上的发送组件，因此和具体按钮组装无关。
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void EnsureGlobalClickSoundListener()
    {
        // Returns without creating anything if such a listener is already found, so only one is
        // added.
        if (Object.FindObjectOfType<UIGlobalClickSoundListener>() != null)
        {
            return;
        }

        GameObject go = new GameObject(ListenerObjectName);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<UIGlobalClickSoundListener>();
    }
}
