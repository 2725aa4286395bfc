// Stand-in for IngameDebugConsole's DebugLogConsole: registered commands are kept and ExecuteCommand
// runs the one whose name and argument count match, with the arguments parsed to its parameter types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace IngameDebugConsole
{
    public static class DebugLogConsole
    {
        sealed class Command
        {
            public string Name;
            public string Description;
            public Delegate Method;
            public Type[] ParameterTypes;
        }

        /// <summary>
        /// Starts empty, and no command reads Description; IngameDebugConsole registers a built-in
        /// help command that lists the commands with their descriptions.
        /// </summary>
        static readonly List<Command> sCommands = new List<Command>();

        public static void AddCommand(string command, string description, Action method) =>
            Add(command, description, method, Type.EmptyTypes);

        public static void AddCommand<T1>(string command, string description, Action<T1> method) =>
            Add(command, description, method, new[] { typeof(T1) });

        // Removes every overload registered under the name.
        public static void RemoveCommand(string command)
        {
            sCommands.RemoveAll(c => string.Equals(c.Name, command, StringComparison.OrdinalIgnoreCase));
        }

        public static void ExecuteCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return;
            var tokens = Split(command.Trim(), out var rest);
            string name = tokens[0];
            int argCount = tokens.Count - 1;

            Command match = null, singleString = null;
            foreach (var c in sCommands)
            {
                if (!string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (c.ParameterTypes.Length == argCount) { match = c; break; }
                if (c.ParameterTypes.Length == 1 && c.ParameterTypes[0] == typeof(string)) singleString = c;
            }

            object[] args;
            if (match != null)
            {
                args = new object[argCount];
                for (int i = 0; i < argCount; i++)
                {
                    if (!TryParse(tokens[i + 1], match.ParameterTypes[i], out args[i]))
                    {
                        Debug.LogWarning("Couldn't parse " + tokens[i + 1] + " to " + match.ParameterTypes[i].Name);
                        return;
                    }
                }
            }
            else if (singleString != null && argCount > 1)
            {
                // A lone string parameter takes the whole rest of the line.
                match = singleString;
                args = new object[] { rest };
            }
            else
            {
                Debug.LogWarning("Can't find command: " + name);
                return;
            }

            try { match.Method.DynamicInvoke(args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static void Add(string command, string description, Delegate method, Type[] parameterTypes)
        {
            if (string.IsNullOrEmpty(command) || method == null) return;
            sCommands.RemoveAll(c => string.Equals(c.Name, command, StringComparison.OrdinalIgnoreCase)
                                     && c.ParameterTypes.Length == parameterTypes.Length);
            sCommands.Add(new Command { Name = command, Description = description, Method = method, ParameterTypes = parameterTypes });
        }

        // Splits on whitespace; quoted parts (" or ') stay together without their quotes.
        static List<string> Split(string input, out string rest)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            char quote = '\0';
            bool inToken = false;
            rest = string.Empty;
            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];
                if (quote != '\0')
                {
                    if (ch == quote) quote = '\0';
                    else current.Append(ch);
                    continue;
                }
                if (char.IsWhiteSpace(ch))
                {
                    if (inToken)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                        inToken = false;
                        if (tokens.Count == 1) rest = input.Substring(i).Trim();
                    }
                    continue;
                }
                inToken = true;
                if (ch == '"' || ch == '\'') quote = ch;
                else current.Append(ch);
            }
            if (inToken) tokens.Add(current.ToString());
            return tokens;
        }

        static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool) && (text == "1" || text == "0")) value = text == "1";
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
