// Stand-in for the Microsoft.WindowsAPICodePack.Taskbar namespace (package not served here).
// TaskManager imports the namespace and calls nothing in it; C# needs one type for the import.
namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public static class TaskbarManager
    {
    }
}
