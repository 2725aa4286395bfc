// Plain stand-in of the program's server: chat replies and pet bubble lines. There is no language model here, so a reply
// is built from the user's own text, in the pet's reply language: it quotes the text and answers what can be answered
// from it (greetings, the time and date, the weather, simple arithmetic, where the pet is, a memo it prepared).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Backend
{
    public static class Chat
    {
        public static bool IsChinese(string text) => text.Any(c => c >= 0x4e00 && c <= 0x9fff);

        public static string Compose(Account user, string text, string sticker, MemoConfirmation memo)
        {
            text = (text ?? string.Empty).Trim();
            // The pet answers in its reply language (POST /tts/voice-config: 1 Chinese, 2 English); in another one it
            // follows the user's text.
            bool zh = user.State.OutputLanguage == 1 || user.State.OutputLanguage != 2
                && (text.Length == 0 ? user.State.ContentLocale != "en" : IsChinese(text));
            if (text.Length == 0)
                return zh ? "收到你的表情啦，我也回你一个！" : "Got your sticker — here is one back!";
            string quote = text.Length > 40 ? text.Substring(0, 40) + "…" : text;
            var now = DateTimeOffset.Now;
            string answer;
            if (memo != null)
            {
                string content = (string)memo.Memo["content"];
                var when = Time.Parse((string)memo.Memo["schedule"]?["startTime"]);
                string at = when.HasValue ? when.Value.ToLocalTime().ToString("M月d日 HH:mm", CultureInfo.InvariantCulture) : null;
                answer = zh
                    ? "好的，我帮你准备了一条备忘录「" + content + "」" + (at != null ? "，时间是 " + at : "") + "。请确认一下吧。"
                    : "Sure, I prepared a memo \"" + content + "\"" + (when.HasValue ? " for " + when.Value.ToLocalTime().ToString("MMM d HH:mm", CultureInfo.InvariantCulture) : "") + ". Please confirm it.";
            }
            else if (Regex.IsMatch(text, @"(-?\d+(?:\.\d+)?)\s*([+\-*/×÷])\s*(-?\d+(?:\.\d+)?)"))
            {
                var m = Regex.Match(text, @"(-?\d+(?:\.\d+)?)\s*([+\-*/×÷])\s*(-?\d+(?:\.\d+)?)");
                double a = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), b = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                string op = m.Groups[2].Value;
                string result = (op == "/" || op == "÷") && b == 0 ? (zh ? "不能除以零" : "undefined (division by zero)")
                    : (op == "+" ? a + b : op == "-" ? a - b : op == "*" || op == "×" ? a * b : a / b).ToString("0.####", CultureInfo.InvariantCulture);
                answer = zh ? "我算了一下：" + m.Value + " = " + result + "。" : "I worked it out: " + m.Value + " = " + result + ".";
            }
            else if (Regex.IsMatch(text, @"几点|时间|what time", RegexOptions.IgnoreCase))
                answer = zh ? "现在是 " + now.ToString("HH:mm", CultureInfo.InvariantCulture) + "。" : "It is " + now.ToString("HH:mm", CultureInfo.InvariantCulture) + " now.";
            else if (Regex.IsMatch(text, @"几号|日期|星期几|what day|date", RegexOptions.IgnoreCase))
                answer = zh ? "今天是 " + now.ToString("yyyy年M月d日", CultureInfo.InvariantCulture) + "，星期" + "日一二三四五六"[(int)now.DayOfWeek] + "。"
                    : "Today is " + now.ToString("dddd, MMMM d, yyyy", CultureInfo.InvariantCulture) + ".";
            else if (Regex.IsMatch(text, @"天气|weather", RegexOptions.IgnoreCase))
            {
                var w = Game.Weather(user, Time.Now);
                string code = (string)w["weather"];
                int index = Array.IndexOf(Catalog.WeatherCodes, code);
                answer = zh ? "今天" + (string)w["city"] + "的天气是" + Catalog.WeatherNames[index][0] + "，大约 " + (double)w["temperatureC"] + "°C。"
                    : "Today in " + (string)w["city"] + " it is " + Catalog.WeatherNames[index][1].ToLowerInvariant() + ", about " + (double)w["temperatureC"] + "°C.";
            }
            else if (Regex.IsMatch(text, @"旅行|在哪|where are you|travel", RegexOptions.IgnoreCase))
            {
                answer = zh ? "我现在在家，不过很快又要出发啦。" : "I'm at home now, but I'll set off again soon.";
                var city = Travel.CityToday(user);
                if (city != null)
                    answer = zh ? "我正在" + Game.L(user, city.NameId) + "旅行，给你寄信哦！" : "I'm travelling in " + Texts.Get(city.NameId, "en") + " — I'll write to you!";
            }
            else if (Regex.IsMatch(text, @"^(你好|您好|嗨|哈喽|hi|hello|hey)\b?", RegexOptions.IgnoreCase))
                answer = zh ? "你好呀！我是你的小宠物，今天过得怎么样？" : "Hello! I'm your little pet. How is your day going?";
            else if (Regex.IsMatch(text, @"[?？]|吗$|什么|怎么|为什么|\b(what|why|how|who)\b", RegexOptions.IgnoreCase))
                answer = zh ? "这个问题我还在想呢，你觉得呢？" : "I'm still thinking about that one. What do you think?";
            else
                answer = zh ? "我记住啦，能和我多说一点吗？" : "Got it. Tell me more?";
            return zh ? "你说「" + quote + "」。" + answer : "You said \"" + quote + "\". " + answer;
        }

        // Sentence-sized pieces of a reply, for the partial messages.
        public static List<string> Split(string reply)
        {
            var parts = Regex.Split(reply, @"(?<=[。！？!?.])\s*").Where(p => p.Length > 0).ToList();
            return parts.Count == 0 ? new List<string> { reply } : parts;
        }

        public static string BubbleLine(Account user, int clicks)
        {
            bool en = user.State.ContentLocale == "en";
            int hour = DateTimeOffset.Now.Hour;
            if (clicks % 5 == 0) return en ? "Hey, that tickles! (" + clicks + " pokes)" : "别戳啦，好痒！（第 " + clicks + " 下）";
            if (hour < 6) return en ? "It's late… shall we rest?" : "好晚了，早点休息吧～";
            if (hour < 12) return en ? "Good morning! Ready for today?" : "早上好！今天也要加油哦～";
            if (hour < 18) return en ? "Afternoon break? I'm right here." : "下午好，要不要休息一下？";
            return en ? "Good evening! How was your day?" : "晚上好，今天过得怎么样？";
        }
    }
}
