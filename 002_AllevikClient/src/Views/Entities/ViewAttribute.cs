/*
 * A view entity for an attribute: a fixed enumerated flag, plus a name and notes that the client
 * updates through the base class's Set helper.
 */
using System;

namespace Allevik.Client.Views.Entities
{
    public class ViewAttribute : ViewItemAttributeValueContainerEntityBase, IViewAttribute
    {
        private string _Name;
        private string _Notes;

        public ViewAttribute(ClientProxy clientProxy, Guid id, string name, string notes, bool isEnumerated)
            : base(clientProxy, id)
        {
            _Name = name;
            _Notes = notes;
            IsEnumerated = isEnumerated;
        }

        /// <summary>
        /// Fixed at construction; only the name and notes have setters.
        /// </summary>
        public bool IsEnumerated { get; }
        public string Name { get => _Name; internal set => Set(ref _Name, value); }
        public string Notes { get => _Notes; internal set => Set(ref _Notes, value); }
        /// <summary>
        /// Returns the instance itself, matching the WrapTarget members that the proxy code
        /// unwraps.
        /// </summary>
        public ViewAttribute WrapTarget => this;
    }
}
