/*
 * Pairs base view settings with a predicate definition for entity type T. Both can be assigned
 * only within the assembly.
 */
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    public class QuickViewSettings<T> where T : IViewEntityBase
    {
        public ViewBaseSettings BaseSettings { get; internal set; }
        public PredicateDefinition<T> PredicateDefinition { get; internal set; }
    }
}
