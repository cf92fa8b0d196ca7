/*
 * Catches any exception that nothing else handles and shows its full text in a message box; the
 * handler is subscribed when the application starts.
 */
using System;
using System.Windows;

namespace Import2015TP_WPF
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // 异常捕获：在出现无法未捕获异常，没有处理时发生
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.CurrentDomain_UnhandledException);
            // The handler is attached before the base startup runs, so it is in place for
            // everything that follows.
            base.OnStartup(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.ExceptionObject.ToString());
        }
    }
}
