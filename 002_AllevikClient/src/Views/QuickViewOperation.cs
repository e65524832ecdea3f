namespace Allevik.Client.Views
{
    /// <summary>
    /// Describes an operation by name, view entity type and reflected method. These can be set only
    /// within the assembly, and WrapTarget returns the instance itself.
    /// </summary>
    public class QuickViewOperation : IQuickViewOperation, IWrapped<QuickViewOperation>
    {
        public string Name { get; internal set; }

        public System.Type ViewEntityType { get; internal set; }

        public System.Reflection.MethodInfo MethodInfo { get; internal set; }

        public QuickViewOperation WrapTarget 
        { 
            get 
            { 
                return this;
            } 
        }
    }
}
