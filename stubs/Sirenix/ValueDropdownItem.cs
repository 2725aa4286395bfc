// Stand-in for Odin Inspector's ValueDropdownItem<T>: a text/value pair for inspector dropdowns.
namespace Sirenix.OdinInspector
{
    public struct ValueDropdownItem<T>
    {
        public string Text;
        public T Value;

        public ValueDropdownItem(string text, T value)
        {
            Text = text;
            Value = value;
        }
    }
}
