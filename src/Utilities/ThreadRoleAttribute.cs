using System;

namespace MazeRace.Utilities
{
    // Which thread a method runs on; a marker only
    public enum Role
    {
        UpdateThread,
        RenderThread
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ThreadRoleAttribute : Attribute
    {
        /// <summary>
        /// The role is not stored, so reflection cannot read it back.
        /// </summary>
        public ThreadRoleAttribute(Role role) { }
    }
}
