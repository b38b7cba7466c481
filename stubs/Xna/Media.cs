// Stand-in for XNA 3.1 media (Microsoft.Xna.Framework.Media): the game imports the namespace and
// uses nothing of it, so it only has to exist.
namespace Microsoft.Xna.Framework.Media
{
    /// <summary>
    /// None of the real namespace's types, such as MediaPlayer or Song, exist here.
    /// </summary>
    internal static class MediaPlaceholder
    {
    }
}
