using System.Windows;

namespace RigCheck;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    public bool StartHidden { get; set; }
}
