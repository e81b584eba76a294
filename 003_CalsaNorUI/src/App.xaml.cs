/*
 * WPF application class with an empty constructor; it adds no startup behavior.
 */
using System.Windows;

namespace CalsaNor.UI
{
    public class App : Application
    {
        public App()
        {
        }
    }
}
