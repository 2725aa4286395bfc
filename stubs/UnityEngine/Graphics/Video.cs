// Stand-in for UnityEngine.Video. The program only imports the namespace (no video is played here),
// so only the player component itself stands in it.
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
    }
}
