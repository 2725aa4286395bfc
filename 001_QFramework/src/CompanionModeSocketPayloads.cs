/*
 * Socket payloads for companion mode: a switch request carrying the wanted mode, and a state push
 * that echoes the requesting message id.
 */
using System;

[Serializable]
public class WSCompanionModeSwitchData
{
    public string mode;
}

[Serializable]
public class WSCompanionModeStateData
{
    public string mode;
    public string request_msgid;
}
