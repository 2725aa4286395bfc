/*
 * Shape of a reminder operation message: an operation string plus a nested reminder holding id,
 * time and event text.
 */
using System;

[Serializable]
public class WSReminderOperationMessage
{
    public string type;
    public string operation;
    public WSReminderData data;
}

[Serializable]
public class WSReminderData
{
    public int reminder_id;
    public string reminder_time;
    public string reminder_event;
}
