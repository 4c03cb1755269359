/*
 * Resolves a type by its assembly-qualified name, finds a public method on it by name and creates
 * an instance to invoke it on.
 */
using System;
using System.Reflection;

namespace Torvoza.ApiBusiness
{
    public static class BusinessCommon
    {
        /// <summary>
        /// 按程序集限定名创建插件实例；类型或方法不存在时返回 false。
        /// </summary>
        public static bool CreatePluginInstance(string typeName, string methodName, ref object obj, ref MethodInfo method)
        {
            Type type = Type.GetType(typeName, false);
            MethodInfo found = type == null ? null : type.GetMethod(methodName);
            if (found == null)
            {
                return false;
            }
            // These are assigned only after both lookups succeed, so on false obj and method keep
            // the caller's values.
            obj = Activator.CreateInstance(type);
            method = found;
            return true;
        }
    }
}
