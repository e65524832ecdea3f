namespace Allevik.Client.Views
{
    /// <summary>
    /// Attribute allowed only on methods. It stores the resource key string given to its
    /// constructor and exposes it read-only.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class QuickViewOperationAttribute : System.Attribute
    {
        public string ResourceKey { get; private set; }
        public QuickViewOperationAttribute(string resourceKey)
        {
            ResourceKey = resourceKey;
        }
    }
}
