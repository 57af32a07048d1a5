/*
 * A Json.NET contract resolver that marks every Guid and Guid? property as ignored. Such members
 * are then left out when objects are written and not set from input when they are read.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LuaEngine.Extensions
{
    /// <summary>
    /// Leaves Guid members out of the serialized object
    /// </summary>
    public class IgnoreGuidsResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            if (property.PropertyType == typeof(Guid) || property.PropertyType == typeof(Guid?))
            {
                property.Ignored = true;
            }
            return property;
        }
    }
}
