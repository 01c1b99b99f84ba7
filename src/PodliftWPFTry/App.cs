/*
 * Declares the WPF application class; its constructor only calls the base constructor.
 */
using System.Windows;

namespace PodliftWPFTry
{
    public class App : System.Windows.Application
    {
        public App() : base()
        {
        }
    }
}
