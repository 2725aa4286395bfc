// Test helper: what a missing view prefab that the program loads through ResKit would hold (UIKit's stand-in does this
// for panels only): component T on a new GameObject under a parent, and for each null serialized reference to a
// GameObject, a Transform or a component, a blank child of that type, filled the same way.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tests.Memo
{
    static class PrefabStandIn
    {
        public static T Place<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false); // filled before its components wake, as an instantiated prefab is
            go.transform.SetParent(parent, false);
            var component = go.AddComponent<T>();
            Fill(component, 0);
            go.SetActive(true);
            return component;
        }

        static void Fill(Component owner, int depth)
        {
            if (depth > 4) return;
            for (var type = owner.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var t = field.FieldType == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : field.FieldType;
                    bool serialized = field.IsPublic ? !field.IsDefined(typeof(System.NonSerializedAttribute)) : field.IsDefined(typeof(SerializeField), true);
                    if (field.IsInitOnly || !serialized || t.IsAbstract || typeof(Camera).IsAssignableFrom(t) || typeof(Canvas).IsAssignableFrom(t)
                        || !(t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t)) || field.GetValue(owner) is Object o && o != null) continue;
                    var child = new GameObject(field.Name);
                    child.transform.SetParent(owner.transform, false);
                    if (t == typeof(GameObject)) field.SetValue(owner, child);
                    else if (typeof(Transform).IsAssignableFrom(t)) field.SetValue(owner, child.transform);
                    else
                    {
                        var component = child.AddComponent(t);
                        field.SetValue(owner, component);
                        Fill(component, depth + 1);
                    }
                }
        }
    }
}
