// Stand-in for UnityEngine.Renderer and Collider2D: nothing is drawn or simulated; world bounds sit at
// the object's position (empty) unless a renderer's bounds were set, and the flags keep their state.
namespace UnityEngine
{
    public class Renderer : Component
    {
        Bounds? mBounds;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }

        /// <summary>World-space bounds: the value set, else an empty box at the object's position.</summary>
        public Bounds bounds
        {
            get => mBounds ?? new Bounds(transform.position, Vector3.zero);
            set => mBounds = value;
        }
    }

    public class Collider2D : Behaviour
    {
        /// <summary>No shape is simulated here: an empty box at the object's position.</summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
}
