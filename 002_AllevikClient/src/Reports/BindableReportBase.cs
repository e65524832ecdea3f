/*
 * Base for reports bound to one view: the view is fixed at construction, subclasses raise change
 * notices through OnPropertyChanged, and Dispose does nothing unless overridden.
 */
using System.ComponentModel;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Reports
{
    /// <summary>
    /// A report over one view.
    /// </summary>
    public abstract class BindableReportBase<TEntity> : IBindableReportBase<TEntity> where TEntity : class, IViewEntityBase
    {
        protected BindableReportBase(IView<TEntity> view)
        {
            View = view;
        }

        public IView<TEntity> View { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no handler attached nothing is raised.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public virtual void Dispose()
        {
        }
    }
}
