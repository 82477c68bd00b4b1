// Stand-in for Jotunn's plugin identity, network compatibility attribute and Extensions namespace.
using System;

namespace Jotunn
{
    public static partial class Main
    {
        /// <summary>The GUID plugins name in [BepInDependency] to load after Jotunn.</summary>
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    /// <summary>
    /// Declares how servers and clients must match this mod. Nothing reads it: the game's server and
    /// its version handshake are not rebuilt.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Post.cs imports this namespace but calls none of its extensions; a namespace needs a type to exist.</summary>
    public static class Placeholder
    {
    }
}
