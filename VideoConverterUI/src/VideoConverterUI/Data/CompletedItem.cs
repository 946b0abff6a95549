/*
 * Presents a completed conversion result for data binding: most properties read the wrapped
 * completed-file record and format it for display, while the Name and Path setters write into that
 * record's fields by reference through SetProperty. A separate value converter turns an image path
 * into a Visibility by checking whether the file loads as an image.
 */
using PrideVex;

namespace VideoConverterUI.Data
{
	public class CompletedItem : BBModelBase
	{
		VCUtils.VCCompletedFile completedFile;

		/// <summary>
		/// Audio-only results show a fixed bundled image instead of a generated thumbnail path.
		/// </summary>
		public string ThumbSource => completedFile.IsAudioOnly ? "Images/AudioOnly.png" : completedFile.GetThumbPath();

		public string Name { get { return completedFile.Name; } set { SetProperty(ref completedFile.Name, value); } }
		public string Path { get { return completedFile.Path; } set { SetProperty(ref completedFile.Path, value); } }

		public bool IsAudioOnly => completedFile.IsAudioOnly;
		public string ContainerExt => completedFile.Container.name.ToUpper();
		public string SizeStr => BBUtils.GetSizeFormatted(completedFile.Size);
		public string DimensionsStr => $"{completedFile.Dimensions.width}x{completedFile.Dimensions.height}";
		public string DurationStr => BBUtils.TimeToStringTwoZeros(completedFile.Duration, BBUtils.TimeRoundKind.Seconds);

		public bool IsPathEqual(string path) => BBUtils.PathsEqual(completedFile.Path, path);

		public CompletedItem(VCUtils.VCCompletedFile completedFile)
		{
			this.completedFile = completedFile;
		}
	}

	public class ImageSourceToVisibilityConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is string)
			{
				try
				{
					// Loads the whole image just to test it, then disposes it so the file is not
					// kept locked.
					using (System.Drawing.Image.FromFile(value as string))
						return System.Windows.Visibility.Visible;
				}
				catch { }
			}
			// Reached for non-string values and for files that are missing or fail to load as an
			// image.
			return System.Windows.Visibility.Collapsed;
		}

		public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// One-way only: returning DoNothing leaves the binding source unchanged.
			return System.Windows.Data.Binding.DoNothing;
		}
	}
}
