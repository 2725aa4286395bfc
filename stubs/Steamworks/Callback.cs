// Stand-in for Steamworks.NET callbacks with the Steam client not running: a callback keeps its
// handler and is never fired.
namespace Steamworks
{
    // Steam's overlay-activated notification; no field is read by the program.
    public struct GameOverlayActivated_t
    {
    }

    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        readonly DispatchDelegate mFunc;

        Callback(DispatchDelegate func) { mFunc = func; }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);
    }
}
