/*
 * Wraps a reflected property as a bindable filter choice whose display name is fixed once in the
 * constructor and returned by ToString, so list controls show it.
 */
using Allevik.Client.Localization;
using Allevik.Client.Views.Entities;
using System;
using System.Reflection;

namespace Allevik.Client.Views
{
	public class BindableFilterProperty :
		IBindableFilterProperty
    {
        public PropertyInfo PropertyInfo { get; private set; }
        public String Name { get; private set; }

        internal BindableFilterProperty(PropertyInfo propertyInfo)
        {
            PropertyInfo = propertyInfo;
            // Guid and Guid? properties get their localized name formatted into
            // Text.SelectExplicit; every other type uses the localized name unchanged.
            Name = propertyInfo.PropertyType == typeof(Guid) || propertyInfo.PropertyType == typeof(Guid?) ?
                String.Format(Text.SelectExplicit, ViewPropertyAttribute.GetLocalizedName(propertyInfo)) :
                ViewPropertyAttribute.GetLocalizedName(propertyInfo);
        }

        public override String ToString()
        {
            return Name;
        }
    }
}
