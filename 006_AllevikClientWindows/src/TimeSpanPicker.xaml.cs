/*
 * Edits a TimeSpan as separate hour, minute and second values. Changing Value raises
 * PropertyChanged for Hours, Minutes and Seconds. Hours includes whole days. The Minutes and
 * Seconds setters treat 60 and -1 as steps that carry into the next larger unit and never go below
 * zero hours.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
	public partial class TimeSpanPicker : UserControl, INotifyPropertyChanged
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register ("Value", typeof (TimeSpan), typeof (TimeSpanPicker), new PropertyMetadata (TimeSpan.Zero, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => {
			var tsp = sender as TimeSpanPicker;
			tsp.OnPropertyChanged ("Hours");
			tsp.OnPropertyChanged ("Minutes");
			tsp.OnPropertyChanged ("Seconds");
		}));

		public TimeSpanPicker ()
		{
			InitializeComponent ();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged (PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke (this, e);
		}

		protected void OnPropertyChanged (string propertyName)
		{
			OnPropertyChanged (new PropertyChangedEventArgs (propertyName));
		}

		public TimeSpan Value
		{
			get { return (TimeSpan) GetValue (ValueProperty); }
			set { SetValue (ValueProperty, value); }
		}

		public int Hours
		{
			get { return Value.Days * 24 + Value.Hours; }
			// The hour count is split back into days and hours, so 30 gives 1 day 6 hours, and
			// minutes and seconds are kept.
			set { this.Value = new TimeSpan (value / 24, value % 24, this.Value.Minutes, this.Value.Seconds); }
		}

		public int Minutes
		{
			get { return Value.Minutes; }
			set
			{
				// 60 carries into the next hour with minutes reset to 0, so 1h 59m becomes 2h 0m.
				// -1 borrows an hour and sets minutes to 59, and does nothing at zero hours.
				if (value == 60)
				{
					// increment
					var i = Value.Days * 24 + Value.Hours + 1;
					Value = new TimeSpan (i / 24, i % 24, 0, Value.Seconds);
				}
				else if (value == -1)
				{
					// decrement
					var i = Value.Days * 24 + Value.Hours - 1;
					if (i >= 0)
						Value = new TimeSpan (i / 24, i % 24, 59, Value.Seconds);
				}
				else
					Value = new TimeSpan (Value.Days, Value.Hours, value, Value.Seconds);
			}
		}

		public int Seconds
		{
			get { return Value.Seconds; }
			set
			{
				if (value == 60)
				{
					// increment
					var i = Value.Minutes + 1;
					if (i == 60)
					{
						var j = Value.Days * 24 + Value.Hours + 1;
						Value = new TimeSpan (j / 24, j % 24, 0, 0);
					}
					else
						Value = new TimeSpan (Value.Days, Value.Hours, i, 0);
				}
				else if (value == -1)
				{
					// decrement
					var i = Value.Minutes - 1;
					// When minutes are already zero, -1 seconds borrows an hour, so 2:00:00
					// becomes 1:59:59. At 0:00:00 the value stays unchanged.
					if (i == -1)
					{
						var j = Value.Days * 24 + Value.Hours - 1;
						if (j >= 0)
							Value = new TimeSpan (j / 24, j % 24, 59, 59);
					}
					else
						Value = new TimeSpan (Value.Days, Value.Hours, i, 59);
				}
				else
					Value = new TimeSpan (Value.Days, Value.Hours, Value.Minutes, value);
			}
		}
	}
}
