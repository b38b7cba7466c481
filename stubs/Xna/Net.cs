// Stand-in for XNA 3.1 networking (Microsoft.Xna.Framework.Net): the game imports the namespace and
// uses nothing of it, so it only has to exist.
namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// None of the real namespace's types, such as NetworkSession, exist here.
    /// </summary>
    internal static class NetPlaceholder
    {
    }
}
