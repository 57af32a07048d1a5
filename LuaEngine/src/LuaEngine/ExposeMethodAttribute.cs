using System;

namespace LuaEngine
{
    /// <summary>
    /// Marks a data channel method that scripts may call
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExposeMethodAttribute : Attribute
    {
    }
}
