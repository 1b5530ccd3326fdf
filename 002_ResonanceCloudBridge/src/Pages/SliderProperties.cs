using System.Windows;
using System.Windows.Media;

namespace ResonanceCloudBridge.Pages
{
	/// <summary>
	/// Attached property that lets XAML give a slider an image for its thumb, read from a template
	/// binding.
	/// </summary>
	public static class SliderProperties
	{
		/// <summary>
		/// No default value and no change callback, so setting it only stores the image for
		/// bindings to read.
		/// </summary>
		public static readonly DependencyProperty ThumbImageSourceProperty = DependencyProperty.RegisterAttached(
			"ThumbImageSource", // property name
			typeof(ImageSource), // property type
			typeof(SliderProperties), // class that will contain the property
			new PropertyMetadata(null) // without change processing
		);

		// recommended get/set methods
		public static ImageSource? GetThumbImageSource(DependencyObject obj)
		{
			return (ImageSource?)obj.GetValue(ThumbImageSourceProperty);
		}

		public static void SetThumbImageSource(DependencyObject obj, ImageSource value)
		{
			obj.SetValue(ThumbImageSourceProperty, value);
		}
	}
}
