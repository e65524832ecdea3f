/*
 * Moves a filter's UIEditScratch value into its list-valued FilterParameter. Execute checks the
 * parameter against six generic filter interfaces and IEditableAttributeValueFilter, in that
 * order, and runs the same steps for whichever matches. It does nothing when FilterParameter is
 * not an IList or already contains the scratch value; otherwise it adds the value and resets the
 * scratch to DefaultUIEditScratch. CanExecute always returns true, and any other argument,
 * including null, throws NotSupportedException.
 */
using System;
using System.Windows.Input;

using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Windows
{
	public class ViewPredicateEditorAddElementCommand : ICommand
	{
		public event EventHandler CanExecuteChanged;

		/// <summary>
		/// Raises CanExecuteChanged with this command as sender; it does nothing when no handler is
		/// attached.
		/// </summary>
		protected virtual void OnCanExecuteChanged(EventArgs e)
		{
			CanExecuteChanged?.Invoke(this, e);
		}

		/// <summary>
		/// Determines whether an element can be added.
		/// </summary>
		/// <param name="parameter">Not used.</param>
		/// <returns>Returns <code>true</code></returns>
		public Boolean CanExecute(Object parameter)
		{
			// Always enabled; the duplicate and non-list cases are handled silently inside Execute
			// instead.
			return true;
		}

		/// <summary>
		/// Adds the filter's edit scratch value to its parameter list.
		/// </summary>
		/// <param name="parameter">Filter to which to add the element.</param>
		public void Execute(Object parameter)
		{
			// The first interface the object implements wins; a null parameter matches none and
			// reaches the final throw.
			if(parameter is IEditableFilter<IViewAttribute> attributeFilter)
			{
				// A filter whose parameter holds a single value rather than a list is left
				// unchanged.
				if(!(attributeFilter.FilterParameter is System.Collections.IList filterParameters))
					return;
				// Contains uses the list's equality, so a list [3, 5] with scratch 5 stays [3, 5]
				// and the scratch keeps 5.
				if(filterParameters.Contains(attributeFilter.UIEditScratch))
					return;

				filterParameters.Add(attributeFilter.UIEditScratch);
				// Reset so the next entry starts fresh: scratch 7 added to [3, 5] gives [3, 5, 7],
				// then the scratch becomes DefaultUIEditScratch.
				attributeFilter.UIEditScratch = attributeFilter.DefaultUIEditScratch;
			}
			else if(parameter is IEditableFilter<IViewEnumerationValue> enumerationValueFilter)
			{
				if(!(enumerationValueFilter.FilterParameter is System.Collections.IList filterParameters))
					return;
				if(filterParameters.Contains(enumerationValueFilter.UIEditScratch))
					return;

				filterParameters.Add(enumerationValueFilter.UIEditScratch);
				enumerationValueFilter.UIEditScratch = enumerationValueFilter.DefaultUIEditScratch;
			}
			else if(parameter is IEditableFilter<IViewInterest> interestFilter)
			{
				if(!(interestFilter.FilterParameter is System.Collections.IList filterParameters))
					return;
				if(filterParameters.Contains(interestFilter.UIEditScratch))
					return;

				filterParameters.Add(interestFilter.UIEditScratch);
				interestFilter.UIEditScratch = interestFilter.DefaultUIEditScratch;
			}
			else if(parameter is IEditableFilter<IViewItem> itemFilter)
			{
				if(!(itemFilter.FilterParameter is System.Collections.IList filterParameters))
					return;
				if(filterParameters.Contains(itemFilter.UIEditScratch))
					return;

				filterParameters.Add(itemFilter.UIEditScratch);
				itemFilter.UIEditScratch = itemFilter.DefaultUIEditScratch;
			}
			else if(parameter is IEditableFilter<IViewPeriod> periodFilter)
			{
				if(!(periodFilter.FilterParameter is System.Collections.IList filterParameters))
					return;
				if(filterParameters.Contains(periodFilter.UIEditScratch))
					return;

				filterParameters.Add(periodFilter.UIEditScratch);
				periodFilter.UIEditScratch = periodFilter.DefaultUIEditScratch;
			}
			else if(parameter is IEditableFilter<IViewPerson> personFilter)
			{
				if(!(personFilter.FilterParameter is System.Collections.IList filterParameters))
					return;
				if(filterParameters.Contains(personFilter.UIEditScratch))
					return;

				filterParameters.Add(personFilter.UIEditScratch);
				personFilter.UIEditScratch = personFilter.DefaultUIEditScratch;
			}
			else if(parameter is IEditableAttributeValueFilter eaf)
			{
				if(!(eaf.FilterParameter is System.Collections.IList filterParameters))
					return;
				if(filterParameters.Contains(eaf.UIEditScratch))
					return;

				filterParameters.Add(eaf.UIEditScratch);
				eaf.UIEditScratch = eaf.DefaultUIEditScratch;
			}
			else
				throw new NotSupportedException();
		}
	}
}
