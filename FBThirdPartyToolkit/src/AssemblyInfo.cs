using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
// ClipperWindow.xaml names the window through this URI.
[assembly: XmlnsDefinition("http://schemas.lorretro.com/FBThirdPartyToolkit/wpf/2006/xaml", "FBThirdPartyToolkit.MahApps")]
