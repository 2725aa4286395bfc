// Part of the UIKit stand-in: a panel's prefab, like all art, is missing here, so a panel opened
// without it gets what a blank prefab gives it. Each null reference it serializes to a widget (a
// GameObject, a Transform, a uGUI/TMP/list component, or a component of the program other than a
// panel or scene controller) becomes a blank child object of that type, whose own widget
// references are filled the same way. Other references stay null.
using System;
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

        internal static void Fill(Component owner, int depth = 0)
        {
            if (depth > 6) return;
            bool stub = owner.GetType().Assembly == typeof(BlankPrefab).Assembly;
            for (var type = owner.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(Fields))
                {
                    if (field.IsInitOnly || !Serialized(field, stub)) continue;
                    var widgetType = WidgetType(field.FieldType);
                    if (widgetType == null || field.GetValue(owner) is Object current && current != null) continue;
                    field.SetValue(owner, Blank(owner.transform, Name(field), widgetType, depth));
                }
            }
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

        static Type WidgetType(Type type)
        {
            if (type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type)) return type;
            if (type == typeof(TMP_Text)) return typeof(TextMeshProUGUI);
            if (type == typeof(Graphic) || type == typeof(MaskableGraphic)) return typeof(Image);
            if (!typeof(Component).IsSubclassOf(typeof(Object)) || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) return null;
            if (type.Assembly == typeof(BlankPrefab).Assembly) return type == typeof(Camera) || typeof(Canvas).IsAssignableFrom(type) ? null : type;
            // The program's own widgets (pages, window controls, motions, views); a panel or a scene controller
            // is never part of another prefab.
            return typeof(MonoBehaviour).IsAssignableFrom(type) && !typeof(UIPanel).IsAssignableFrom(type)
                && !typeof(ViewController).IsAssignableFrom(type) ? type : null;
        }

        static object Blank(Transform parent, string name, Type type, int depth)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            if (type == typeof(GameObject)) return child;
            if (typeof(Transform).IsAssignableFrom(type)) return child.transform;
            var component = child.AddComponent(type);
            Fill(component, depth + 1);
            return component;
        }
    }
}
