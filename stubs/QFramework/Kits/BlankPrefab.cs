// Part of the UIKit stand-in: a panel's prefab, like all art, is missing here, so a panel opened
// without it gets what a blank prefab gives it, as every prefab instance has it in Unity:
// - each null serialized reference to a widget (a GameObject, a Transform, a uGUI/TMP/list component,
//   or a component of the program other than a panel) becomes a blank object of that type, whose own
//   references are filled the same way, nearest first;
// - a reference to a program component that the placeholder already holds where a prefab points
//   back (the owner or one of its holders of that type, or what a holder keeps of that type: a page
//   its dialogs point back at, a shared dialog) is that one object, never a new copy; a type that one
//   class keeps in several fields (motions, forms, guards) is a part, and each field gets its own;
// - a reference to a uGUI component that the owner's own object carries is that component;
// - serialized arrays and lists are never null (empty);
// - a blank widget sits under a container of its own, so hiding `widget.transform.parent` hides that
//   container, not the owner;
// - an Image or other sprite holder, and a sprite reference, carries a blank sprite (missing art);
// - a click guard sits on the button it guards: on the owner's button of the same name (BtnX for
//   BtnXGuard or mXGuard), or the owner's only button, else on a blank button of its own.
// Other references stay null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QFramework
{
    internal static class BlankPrefab
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 8;
        static readonly Dictionary<Assembly, HashSet<Type>> sParts = new Dictionary<Assembly, HashSet<Type>>();
        static Sprite sBlankSprite;

        internal static void Fill(Component owner, Transform root = null)
        {
            root ??= owner.transform;
            var queue = new Queue<(Component, int)>();
            queue.Enqueue((owner, 0));
            while (queue.Count > 0)
            {
                var (component, depth) = queue.Dequeue();
                FillOne(component, root, depth, queue);
            }
        }

        static void FillOne(Component owner, Transform root, int depth, Queue<(Component, int)> queue)
        {
            GiveSprite(owner);
            bool stub = owner.GetType().Assembly == typeof(BlankPrefab).Assembly;
            foreach (var field in SerializedFields(owner.GetType(), stub))
            {
                if (field.GetValue(owner) != null && !(field.GetValue(owner) is Object current && current == null)) continue;
                if (NewValue(field.FieldType) is object value)
                {
                    field.SetValue(owner, value);
                    continue;
                }
                if (field.FieldType == typeof(Sprite))
                {
                    var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
                    sprite.name = Name(field);
                    field.SetValue(owner, sprite);
                    continue;
                }
                var widgetType = WidgetType(field.FieldType);
                if (widgetType == null || depth >= MaxDepth) continue;
                var existing = Existing(owner, root, widgetType);
                if (existing != null)
                {
                    field.SetValue(owner, existing);
                    continue;
                }
                field.SetValue(owner, Blank(owner, Name(field), widgetType, queue, depth + 1));
            }
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type, bool stub)
        {
            for (; type != null && type != typeof(MonoBehaviour) && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(Fields))
                    if (!field.IsInitOnly && Serialized(field, stub)) yield return field;
        }

        static bool Serialized(FieldInfo field, bool stub)
        {
            if (field.IsPublic) return !field.IsNotSerialized;
            if (field.IsDefined(typeof(SerializeField), true)) return true;
            // The stand-ins keep their inspector references in auto-properties.
            return stub && field.Name.EndsWith(">k__BackingField", StringComparison.Ordinal);
        }

        static string Name(FieldInfo field)
            => field.Name.StartsWith("<", StringComparison.Ordinal) ? field.Name.Substring(1, field.Name.IndexOf('>') - 1) : field.Name;

        // An empty array or list, or a serializable plain class, as Unity deserializes a missing value.
        static object NewValue(Type type)
        {
            if (type.IsArray) return Serializable(type.GetElementType()) ? Array.CreateInstance(type.GetElementType(), 0) : null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return Serializable(type.GetGenericArguments()[0]) ? Activator.CreateInstance(type) : null;
            if (!type.IsClass || type.IsAbstract || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
                || !type.IsDefined(typeof(SerializableAttribute), false) || type.GetConstructor(Type.EmptyTypes) == null) return null;
            return Activator.CreateInstance(type);
        }

        static bool Serializable(Type type)
            => typeof(Object).IsAssignableFrom(type) || type.IsValueType || type == typeof(string) || type.IsDefined(typeof(SerializableAttribute), false);

        static Type WidgetType(Type type)
        {
            if (type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type)) return type;
            if (type == typeof(TMP_Text)) return typeof(TextMeshProUGUI);
            if (type == typeof(Graphic) || type == typeof(MaskableGraphic)) return typeof(Image);
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) return null;
            if (type.Assembly == typeof(BlankPrefab).Assembly) return type == typeof(Camera) || typeof(Canvas).IsAssignableFrom(type) ? null : type;
            // The program's own widgets (pages, window controls, motions, views); a panel is never part of another prefab.
            return typeof(MonoBehaviour).IsAssignableFrom(type) && !typeof(UIPanel).IsAssignableFrom(type) ? type : null;
        }

        // What the placeholder already holds for a reference of this type, or null.
        static Object Existing(Component owner, Transform root, Type type)
        {
            if (type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type)) return null;
            if (type.Assembly == typeof(BlankPrefab).Assembly) return owner.GetType().Assembly == type.Assembly ? null : owner.GetComponent(type);
            if (IsPart(type)) return null;
            for (var node = owner.transform; node != null; node = node == root ? null : node.parent)
                foreach (var holder in node.gameObject.GetComponents<Component>())
                {
                    if (type.IsInstanceOfType(holder)) return holder;
                    if (holder is Transform) continue;
                    foreach (var field in SerializedFields(holder.GetType(), false))
                        if (type.IsAssignableFrom(field.FieldType) && field.GetValue(holder) is Object held && held != null) return held;
                }
            return null;
        }

        // A type that one class of its assembly keeps in several serialized fields is a part of each holder.
        static bool IsPart(Type type)
        {
            if (!sParts.TryGetValue(type.Assembly, out var parts))
            {
                parts = new HashSet<Type>();
                Type[] types;
                try { types = type.Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var holder in types.Where(t => typeof(Component).IsAssignableFrom(t)))
                    foreach (var group in SerializedFields(holder, false).GroupBy(f => f.FieldType).Where(g => g.Count() > 1))
                        parts.Add(group.Key);
                sParts[type.Assembly] = parts;
            }
            return parts.Contains(type);
        }

        static object Blank(Component owner, string name, Type type, Queue<(Component, int)> queue, int depth)
        {
            if (IsClickGuard(type) && PairedButton(owner, name, queue, depth) is Button button)
            {
                var guard = button.gameObject.AddComponent(type);
                queue.Enqueue((guard, depth));
                return guard;
            }
            var made = MakeBlank(owner, name, type);
            // The new object's components, those that it requires among them, are filled in turn.
            if (made is Component component && !(made is Transform))
                foreach (var part in component.gameObject.GetComponents<Component>())
                    if (!(part is Transform)) queue.Enqueue((part, depth));
            return made;
        }

        static object MakeBlank(Component owner, string name, Type type)
        {
            var container = new GameObject(name + " (container)");
            container.transform.SetParent(owner.transform, false);
            var child = new GameObject(name);
            child.transform.SetParent(container.transform, false);
            if (type == typeof(GameObject)) return child;
            if (typeof(Transform).IsAssignableFrom(type)) return child.transform;
            if (IsClickGuard(type)) child.AddComponent<Button>();
            return child.AddComponent(type);
        }

        static bool IsClickGuard(Type type) => type.Name == "ButtonClickGuard";

        // The owner's button that a guard field names (X, or without its m, or BtnX, for mXGuard), else the owner's only
        // button; made first where it is still null.
        static Button PairedButton(Component owner, string guardName, Queue<(Component, int)> queue, int depth)
        {
            var name = guardName.EndsWith("Guard", StringComparison.Ordinal) ? guardName.Substring(0, guardName.Length - "Guard".Length) : guardName;
            var bare = name.StartsWith("m", StringComparison.Ordinal) ? name.Substring(1) : name;
            var buttons = SerializedFields(owner.GetType(), false).Where(f => f.FieldType == typeof(Button)).ToList();
            var field = buttons.FirstOrDefault(f => f.Name == name || f.Name == bare || f.Name == "Btn" + bare)
                        ?? (buttons.Count == 1 ? buttons[0] : null);
            if (field == null) return null;
            if (!(field.GetValue(owner) is Button button) || button == null)
            {
                button = (Button)Blank(owner, field.Name, typeof(Button), queue, depth);
                field.SetValue(owner, button);
            }
            return button;
        }

        static void GiveSprite(Component component)
        {
            var property = component.GetType().GetProperty("sprite", typeof(Sprite));
            if (property == null || !property.CanWrite || property.GetValue(component) is Sprite current && current != null) return;
            property.SetValue(component, BlankSprite);
        }

        static Sprite BlankSprite => sBlankSprite ??= Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
    }
}
