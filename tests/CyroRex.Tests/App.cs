// Stand-in for the one member of the WPF App class that the tested files use, computed as
// App.xaml.cs computes it.
using System.Reflection;

namespace CyroRex;

public static class App
{
    public static string Version
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}
