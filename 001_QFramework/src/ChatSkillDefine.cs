/*
 * Maps each chat input mode to the skill id string the chat layer uses for it. Skill1 resolves to
 * stock advice and Skill2 to horoscope. A mode outside the four handled values throws
 * ArgumentOutOfRangeException.
 */
using System;

/// <summary>
/// 聊天技能业务编码。
/// 只保存聊天业务需要识别的 skillId 常量，不存储其他挂件或装备数据。
/// </summary>
public static class ChatSkillDefine
{
    public const string Normal = "";
    public const string StockAdvice = "stock_advice";
    public const string Horoscope = "horoscope";
    public const string Memo = "memo";

    public static string GetSkillId(SkillChatMode mode)
    {
        switch (mode)
        {
            case SkillChatMode.Normal:
                return Normal;
            case SkillChatMode.Skill1:
                return StockAdvice;
            case SkillChatMode.Skill2:
                return Horoscope;
            case SkillChatMode.Memo:
                return Memo;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        }
    }
}
