/*
 * Reads only the type field of a JSON message, which lets WsEventChannel learn a frame's type
 * without knowing its full shape.
 */
using System;

[Serializable]
public class WSBaseMessage
{
    public string type;
}
