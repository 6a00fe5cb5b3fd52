/*
 * Picks the row template for a log entry. Level-1 operations use the task template and operations
 * at other levels use the operation template. Events and non-LogEntry items use the event
 * template.
 */
using System.Windows;
using System.Windows.Controls;
using Garrodex.Maxdb.Vss.LogViewer.Model;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    public class LogEntryDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate OperationDataTemplate { get; set; }
        public DataTemplate TaskDataTemplate { get; set; }
        public DataTemplate EventDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var logEntryModel = item as LogEntry;
            if (logEntryModel != null &&
                logEntryModel.Level == 1 && logEntryModel.IsOperation)
            {
                return TaskDataTemplate;
            }
            // This also catches null and non-LogEntry items, because the null-conditional then
            // yields null, not true.
            if(logEntryModel?.IsOperation != true)
                return EventDataTemplate;

            return OperationDataTemplate;
        }
    }
}
