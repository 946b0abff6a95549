using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BBLogLibraryCore;

namespace VCLogServer
{
    /// <summary>
    /// The server's send-report dialog: email, description and the sessions to send. Send closes
    /// it with DialogResult true; Cancel or closing it gives false.
    /// </summary>
    public partial class SendReportWindow : Window
    {
        public SendReportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes the number of sessions each choice covers into its item, as the converter's
        /// settings dialog does.
        /// </summary>
        public void UpdateLogCollect(int[] logCollectCount)
        {
            for (int i = 0; i < cbxLogsToSend.Items.Count && i < logCollectCount.Length; i++)
            {
                ComboBoxItem item = cbxLogsToSend.Items[i] as ComboBoxItem;
                string sessionsText = logCollectCount[i] == 1 ? Properties.Resources.one_session : string.Format(Properties.Resources.n_sessions, logCollectCount[i]);
                switch ((BBLogCollect)i)
                {
                    case BBLogCollect.Last2Sessions: item.Content = string.Format(Properties.Resources.Last_two_sessions_p, sessionsText); break;
                    case BBLogCollect.Today: item.Content = string.Format(Properties.Resources.Last_day_p, sessionsText); break;
                    case BBLogCollect.Last2Days: item.Content = string.Format(Properties.Resources.Last_2_days_p, sessionsText); break;
                    case BBLogCollect.Last5Days: item.Content = string.Format(Properties.Resources.Last_5_days_p, sessionsText); break;
                }
            }
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Send, logs for item {0}", cbxLogsToSend.SelectedIndex);
            DialogResult = true;
        }
    }
}
