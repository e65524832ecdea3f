/*
 * A splash window that shows a progress bar and status text and can animate its own width. Its
 * dependency properties start indeterminate, with a range of 0 to 100, a value of 0 and a default
 * status text, and callers bind or set them during startup. Once the content has rendered, the
 * window waits for a finite screen working area. It then sits 20 units above the area's bottom and
 * becomes opaque. Width changes keep the window centred. Widening moves the window before the grid
 * grows, and narrowing shrinks the grid before the window, so the window is never narrower than
 * the content.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace Allevik.Client.Windows
{
	public partial class ProSplashWindow : Window
	{
		public ProSplashWindow()
		{
			InitializeComponent();
		}

		public bool IsIndeterminate
		{
			get => (bool)GetValue(IsIndeterminateProperty);

			set => SetValue(IsIndeterminateProperty, value);
		}

		public double Maximum
		{
			get => (double)GetValue(MaximumProperty);

			set => SetValue(MaximumProperty, value);
		}

		public double Minimum
		{
			get => (double)GetValue(MinimumProperty);

			set => SetValue(MinimumProperty, value);
		}

		public string StatusText
		{
			get => (string)GetValue(StatusTextProperty);

			set => SetValue(StatusTextProperty, value);
		}

		public double Value
		{
			get => (double)GetValue(ValueProperty);

			set => SetValue(ValueProperty, value);
		}

		async void ContentRenderedHandler(object sender, EventArgs e)
		{
			var bottom = Screen.GetWorkingArea(this).Bottom;
			// Polls every 100 ms while the working area's bottom is infinite or NaN, and gives up
			// once the window is no longer loaded.
			while (IsLoaded && (double.IsInfinity(bottom) || double.IsNaN(bottom)))
			{
				await Task.Delay(100);
				bottom = Screen.GetWorkingArea(this).Bottom;
			}

			if (IsLoaded)
			{
				// For example, a bottom of 1040 and a Height of 200 give a Top of 820.
				Top = bottom - Height - 20;
				// Opacity is raised only after a usable position has been set, and never if the
				// window was unloaded while waiting.
				Opacity = 1;
			}
		}

		public async Task AnimateWidthChangeAsync(double newWidth, TimeSpan duration)
		{
			var widening = newWidth > Width;
			// Half the change in width shifts Left so the centre stays put. Going from 300 to 400
			// gives 50, so Left moves 50 to the left. Going from 400 to 300 gives -50, so Left
			// moves 50 to the right.
			var leftAdjustment = (newWidth - Width) / 2;

			if (widening)
			{
				this.MoveWindow(Left - leftAdjustment, Top, newWidth, Height);
				await grid.AnimateAsync(MinWidthProperty, new DoubleAnimation(newWidth, duration) { EasingFunction = new CircleEase() { EasingMode = EasingMode.EaseInOut } });
			}
			else
			{
				await grid.AnimateAsync(MinWidthProperty, new DoubleAnimation(newWidth, duration) { EasingFunction = new CircleEase() { EasingMode = EasingMode.EaseInOut } });
				this.MoveWindow(Left - leftAdjustment, Top, newWidth, Height);
			}
		}

		public Task AnimateDownloadOpacityAsync(double newOpacity, TimeSpan duration)
		{
			// Unlike the width animation, this fade has no easing function.
			return downloadIcon.AnimateAsync(OpacityProperty, new DoubleAnimation(newOpacity, duration));
		}

		public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(ProSplashWindow), new PropertyMetadata(true));

		public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(ProSplashWindow), new PropertyMetadata(100.0));

		public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(ProSplashWindow), new PropertyMetadata(0.0));

		public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register("StatusText", typeof(string), typeof(ProSplashWindow), new PropertyMetadata("Enabling Pro Features"));

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(ProSplashWindow), new PropertyMetadata(0.0));
	}
}
