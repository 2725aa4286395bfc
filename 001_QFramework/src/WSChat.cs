/*
 * Serializable shapes for listen and user_info messages. Field initializers preset type, and for
 * text chat also state, so a new instance carries them unless they are overwritten.
 */
using System;

[Serializable]
public class WSTextChatMessage
{
    public string type = "listen";
    public string state = "detect";
    public string text;
    public string sticker;
    public string requestId;
    public string skillId;
}

[Serializable]
public class WSListenModeMessage
{
    public string type = "listen";
    public string mode;
    public int sample_rate;
}

[Serializable]
public class WSListenStateMessage
{
    public string type = "listen";
    public string state;
    public string requestId;
    public string skillId;
}

[Serializable]
public class WSUserInfoMessage
{
    public string type = "user_info";
    public WSUserInfoData data;
}

[Serializable]
public class WSUserInfoData
{
    public string costume;
    public string location;
    public string current_activity;
}
