/*
 * Plays a recorded clip in a MediaElement, driven by one play/pause toggle button, a position
 * slider and a volume slider. After the media opens, the slider's maximum becomes the clip length
 * in seconds, and a one-second DispatcherTimer copies the playback position into it.
 * DoubleConvertor is a one-way converter that formats doubles for bindings.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Data;

namespace fenriFen
{
	/// <summary>
	/// Frm_HistoryVideo.xaml 的交互逻辑
	/// </summary>
	public partial class Frm_HistoryVideo : Window
	{
		/// <summary>
		/// Created only in media_MediaOpened, so it stays null until the media opens.
		/// </summary>
		DispatcherTimer timer;

		public Frm_HistoryVideo()
		{
			this.InitializeComponent();
			// Runs the toggle once at startup, so the media starts playing if the button's initial
			// content is "▶".
			button_Click(this, null);
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			media.Close();
			media.Source = null;
		}

		private void button_Click(object sender, RoutedEventArgs e)
		{
			// The button's text is the only play/pause state. "▶" means paused, so a click plays
			// and shows "◼"; any other content pauses.
			if (button.Content.ToString() == "▶")
			{
				button.Content = "◼";
				media.Play();
			}
			else
			{
				button.Content = "▶";
				media.Pause();
			}
		}

		private void media_MediaOpened(object sender, RoutedEventArgs e)
		{
			// NaturalDuration only has a TimeSpan once the media is open, which is why this is set
			// here and not in the constructor.
			sldPosition.Maximum = media.NaturalDuration.TimeSpan.TotalSeconds;

			timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromSeconds(1);
			timer.Tick += timer_Tick;
			timer.Start();
		}

		private void timer_Tick(Object sender, EventArgs e)
		{
			sldPosition.Value = media.Position.TotalSeconds;
		}

		/// <summary>
		/// Raised both by user drags and by timer_Tick setting Value, so every tick writes the
		/// position it just read back into media.Position.
		/// </summary>
		private void sldPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			media.Position = TimeSpan.FromSeconds(sldPosition.Value);
		}

		private void sldVolumn_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			media.Volume = sldVolumn.Value;
		}
	}

	public class DoubleConvertor : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// A non-empty string parameter is a numeric format applied to the value unboxed as
			// double. For example, 12.345 with "f1" gives "12.3". Without such a parameter,
			// value.ToString() is returned.
			return ((parameter is String) && parameter.ToString() != "") ? ((double)value).ToString(parameter.ToString()) : value.ToString();
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Returns null, so the converter only works for one-way bindings.
			return null;
		}
	}
}
