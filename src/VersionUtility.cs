/*
 * Supplies version strings: a type's assembly version, the runtime version, and this assembly's
 * target framework name.
 */
using System;
using System.Reflection;
using System.Runtime.Versioning;

namespace Fennevio.AppProtect
{
    static internal class VersionUtility
    {
        public static string GetVersionOfType(Type type)
        {
            return type.Assembly.GetName().Version.ToString();
        }

        public static string GetCoreClrVersion()
        {
            return Environment.Version.ToString();
        }

        public static string GetTargetFramework()
        {
            var attribute = typeof(VersionUtility).Assembly.GetCustomAttribute<TargetFrameworkAttribute>();
            // This is null when the assembly has no TargetFrameworkAttribute.
            return attribute?.FrameworkName;
        }
    }
}
