using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BBCustomControlsNew
{
    public class BBProgressDialogOptions
    {
        public string Caption { get; set; }
        public string Text { get; set; }
        public bool Topmost { get; set; }
    }

    /// <summary>
    /// A progress bar with Cancel for a long task. Cancel and the close button only request the
    /// cancel through CancelToken; the task's owner closes the dialog.
    /// </summary>
    public class BBProgressDialog : BBDialogBase
    {
        readonly ProgressBar progressBar = new ProgressBar() { Height = 16, Width = 360, Maximum = 100 };
        bool taskRunning;

        public CancellationTokenSource CancelToken { get; } = new CancellationTokenSource();

        public double Progress
        {
            get { return progressBar.Value; }
            set { progressBar.Value = value; }
        }

        public double Maximum
        {
            get { return progressBar.Maximum; }
            set { progressBar.Maximum = value; }
        }

        BBProgressDialog(BBProgressDialogOptions options)
        {
            Title = options.Caption;
            Topmost = options.Topmost;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Button cancel = new Button() { Content = "Cancel", MinWidth = 80, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
            cancel.Click += (sender, e) => CancelToken.Cancel();
            StackPanel panel = new StackPanel() { Margin = new Thickness(20, 16, 20, 16) };
            panel.Children.Add(new TextBlock() { Text = options.Text, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(progressBar);
            panel.Children.Add(cancel);
            Content = panel;
            // While a task runs the window stays until the task returns; closing only asks it to
            // stop.
            Closing += (sender, e) =>
            {
                if (taskRunning)
                {
                    CancelToken.Cancel();
                    e.Cancel = true;
                }
            };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            btnClose.Click += (sender, e) => CancelToken.Cancel();
        }

        /// <summary>
        /// Makes the dialog without showing it.
        /// </summary>
        public static BBProgressDialog Create(BBProgressDialogOptions options)
        {
            return new BBProgressDialog(options);
        }

        /// <summary>
        /// Shows the dialog modeless and returns at once.
        /// </summary>
        public static BBProgressDialog Show(BBProgressDialogOptions options)
        {
            BBProgressDialog dialog = new BBProgressDialog(options);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// Shows the dialog modally while task runs off the UI thread; closes it when the task
        /// returns and gives its result (false if it threw).
        /// </summary>
        public bool ShowWithAsyncTask(Func<BBProgressDialog, object, bool> task, object param = null)
        {
            bool result = false;
            taskRunning = true;
            Loaded += (sender, e) => Task.Run(() => task(this, param)).ContinueWith(t =>
            {
                result = t.Status == TaskStatus.RanToCompletion && t.Result;
                taskRunning = false;
                Close();
            }, TaskScheduler.FromCurrentSynchronizationContext());
            ShowDialog();
            return result;
        }
    }
}
