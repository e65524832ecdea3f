#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

using System;

namespace Allevik.Client
{
    /// <summary>
    /// Initializer attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DatabaseInitializerAttribute : Attribute
    {
        /// <summary>
        /// Initializer attribute.
        /// </summary>
        public DatabaseInitializerAttribute(string resourceKey, int ordinal = int.MaxValue)
        {
            // Ordinal defaults to int.MaxValue, so an initializer given no explicit order ranks
            // after every one that sets an ordinal.
            ResourceKey = resourceKey;
            // ResourceKey is stored as given; a null or empty key is not rejected here.
            Ordinal = ordinal;
        }

        /// <summary>
        /// Initialization order.
        /// </summary>
        public int Ordinal { get; private set; }

        /// <summary>
        /// Resource key of the initialization command.
        /// </summary>
        public string ResourceKey { get; private set; }
    }
}
