/*
 * Speech-to-text message shape; display is nullable, so an omitted flag can be told apart from
 * false.
 */
using System;

[Serializable]
public class WSSTTMessage
{
    public string type;
    public string text;
    public string session_id;
    public string request_id;
    public string skill_id;
    public bool? display;
}
