/*
 * TTS message shape with stream, audio and segment fields; the plain int fields read as zero when
 * absent, while the nullable segment_index stays null.
 */
using System;

[Serializable]
public class WSTTSMessage
{
    public string type;
    public string state;
    public string session_id;
    public string request_id;
    public string skill_id;
    public string scene;
    public string source;
    public string stream_id;
    public string audio_format;
    public int sample_rate;
    public int channels;
    public string text;
    public int? segment_index;
    public string emotion;
    public int seq;
    public string audio_base64;
    public int total_chunks;
}
