/*
 * Entry point that runs the sample MainWindow on an STA thread, which WPF requires.
 */
using System.Windows;

namespace NORVALOR.Shared.Example;

public static class Program
{
    [STAThread]
    public static void Main() => new Application().Run(new MainWindow());
}
