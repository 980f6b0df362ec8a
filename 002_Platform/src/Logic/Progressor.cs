using System;
using System.Threading.Tasks;

namespace Risk.Platform.Logic {
    /// <summary>
    /// Allows the two long running processes, Importing and Exporting, to provide varrying progress 
    /// updates across a variety of UI's:
    ///    - Winforms UI (which receives synchronous updates across the UI thread)
    ///    - WPF UI (which prefers asynchronous updates), and 
    ///    - Core libraries such as License Converter or Console which may provide no UI.
    /// </summary>
    public interface IProgressReporter {
        
        /// <summary>
        /// Callbacks that progress and status reports are passed on to.
        /// </summary>
        Action<int> ProgressAction { get; set; }
        Action<string> StatusAction { get; set; }

        /// <summary>
        /// Returns a Task so that callers on UIs preferring asynchronous updates can await the
        /// report.
        /// </summary>
        Task ReportProgress(int p);

        Task ReportStatus(string message);

        Task RegisterSucceededHandler(Task task, Action action);
        /// <summary>
        /// The generic form hands the task's result to the action.
        /// </summary>
        Task RegisterSucceededHandler<TResult>(Task<TResult> task, Action<TResult> action);

        /// <summary>
        /// Faulted handlers receive the exception, while cancelled handlers take no argument.
        /// </summary>
        Task RegisterFaultedHandler(Task task, Action<Exception> action);
        Task RegisterFaultedHandler<TResult>(Task<TResult> task, Action<Exception> action);

        Task RegisterCancelledHandler(Task task, Action action);
        Task RegisterCancelledHandler<TResult>(Task<TResult> task, Action action);
    }

    /// <summary>
    /// Provides basic UI actions for export, import and info actions within CAPave
    /// </summary>
    public interface IProgressActions {
        /// <summary>
        /// A simple percentage-based progress report 
        /// </summary>
        /// <param name="progressAmount">
        /// A percentage of a task completed (always between 1 - 100)
        /// </param>
        void SetProgress(int progressAmount);
        /// <summary>
        /// Provides detailed information about the specific task in progress from the currently working task.
        /// </summary>
        /// <param name="message">A file, function or other information of the ongoing task.</param>
        void SetStatus(string message);

        /// <summary>
        /// Completion callbacks receive the export or calculation output, and DeleteComplete and
        /// CalculationCancelled carry nothing.
        /// </summary>
        void ExportComplete(Platform.DbAccess.Export.ExportCompleteOutput exportResults);
        void CalculationComplete(Platform.DbAccess.Calculators.CalculationCompleteOutput calculationOutput);

        void DeleteComplete();

        void CalculationCancelled();
    }
}
