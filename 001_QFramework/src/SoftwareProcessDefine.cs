using UnityEngine;

/// <summary>
/// This component currently does nothing in Start or Update.
/// </summary>
public class SoftwareProcessDefine : MonoBehaviour
{

    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
