using System.Windows;

namespace AppRescate;

/// <summary>
/// The program's start: opens MainWindow (StartupUri in App.xaml).
/// </summary>
public partial class App : Application
{
}
