// Stand-in for the ExceptionReporter package (not served): shows an exception's report, with the configured
// application, company and date, in a message box.
using System.Windows;

namespace ExceptionReporting
{
    public class ExceptionReporter
    {
        public ExceptionReportConfig Config { get; } = new ExceptionReportConfig();

        public void Show(Exception exception)
        {
            var date = Config.ExceptionDateKind == DateTimeKind.Utc
                ? Config.ExceptionDate.ToUniversalTime()
                : Config.ExceptionDate;
            MessageBox.Show($"{Config.AppName} ({Config.CompanyName}), {date:yyyy-MM-dd HH:mm:ss} {Config.ExceptionDateKind}\n\n{exception}",
                $"{Config.AppName}: error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public class ExceptionReportConfig
    {
        public string AppName { get; set; }
        public string CompanyName { get; set; }
        public DateTime ExceptionDate { get; set; }
        public DateTimeKind ExceptionDateKind { get; set; }
    }
}
