using System.Windows;

namespace ShuchuKun;

public partial class App : Application
{
    // App.xaml StartupUri で MainWindow.xaml を起動する。
    // StartupUri を使うと WPF が MainWindow を単一インスタンスで生成・保持するため、
    // 独自に new MainWindow() しない。
    public App()
    {
    }
}
