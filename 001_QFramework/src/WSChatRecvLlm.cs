/*
 * Shapes for partial and full LLM replies; segment_index is nullable, so an absent index stays
 * null instead of reading as zero.
 */
using System;

[Serializable]
public class WSLLMPartialMessage
{
    public string type;
    public string content;
    public string request_id;
    public string skill_id;
    public int? segment_index;
}

[Serializable]
public class WSLLMResponseMessage
{
    public string type;
    public string content;
    public string request_id;
    public string skill_id;
    public string sticker;
}
