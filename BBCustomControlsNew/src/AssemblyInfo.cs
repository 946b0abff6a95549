using System.Windows;

// The dialogs take their look from this assembly's Themes/Generic.xaml, so they look right before
// any application style is merged, and in the log server, which merges none of its own.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
