/*
 * ScriptableObject asset holding a display version string, loadable from Resources by its fixed
 * name. LoadVersionText formats the running build's Application.version, so "1.2.3" becomes
 * "v1.2.3".
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ClientVersionConfig", menuName = "ObviTro/Client Version Config")]
public class ClientVersionConfig : ScriptableObject
{
    public const string ResourceName = "ClientVersionConfig";

    [Tooltip("Displayed client version. Format: vX.Y.Z")]
    public string Version = "v1.0.0";

    public static ClientVersionConfig Load()
    {
        return Resources.Load<ClientVersionConfig>(ResourceName);
    }

    public static string LoadVersionText()
    {
        return ClientVersionUtility.ToDisplayVersion(Application.version);
    }
}
