/*
 * Opens one message window for a running task through the window factory, after storing the task's
 * title and start date in public properties. While a window is held, no second one is opened,
 * whether by ShowMessage or by the preview. CloseGuardWindow destroys the window and clears the
 * reference so that another window can be shown.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services
{
    public class MissingTaskMessageService : IDisposable
    {
        public string CurrentTaskTitle { get; set; }
        public DateTime CurrentTaskStartDate { get; set; }

        private readonly ILogger<MissingTaskMessageService> _logger;
        private readonly MessageWindowFactory _messageWindowFactory;
        private BrowserWindow _guardWindow = null;

        public MissingTaskMessageService(ILogger<MissingTaskMessageService> logger,
                    MessageWindowFactory messageWindowFactory
            )
        {
            _logger = logger;
            _logger.LogInformation("MissingTaskMessageService config");
            _messageWindowFactory = messageWindowFactory;
        }

        /// <summary>
        /// Does nothing while a window is already held or when task is null. The method is async
        /// void, so callers cannot await it, and any error is caught and logged here.
        /// </summary>
        public async void ShowMessage(WorkingTask task)
        {
            try
            {
                if (_guardWindow == null && task != null)
                {
                    Startup.Window.Restore();

                    this.CurrentTaskStartDate = task.startDate.Value;
                    this.CurrentTaskTitle = task.TaskNumberWithName;

                    _logger.LogInformation("SHOW MissingTaskMessage window");
                    _guardWindow = await _messageWindowFactory.CreateWindowAsync("MissingTaskMessage");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on show MissingTaskMessage " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys the window and drops the reference, so the next ShowMessage or preview can open
        /// a new window.
        /// </summary>
        public void CloseGuardWindow()
        {
            _logger.LogInformation("close MissingTaskMessage window");
            if (_guardWindow != null)
            {
                _guardWindow.Destroy();
                if (_guardWindow != null)
                {
                    _guardWindow = null;
                }
            }
        }

        /// <summary>
        /// Fills the properties from the task, or with placeholders such as a start 45 minutes in
        /// the past, then opens the window with the factory's second argument set to true.
        /// </summary>
        public async Task ShowPreviewWindowAsync(WorkingTask task = null)
        {
            // Prevent opening the window preview if the actual window is already shown (it would conflict)
            if (_guardWindow != null)
            {
                return;
            }

            this.CurrentTaskStartDate = task?.startDate ?? DateTime.Now.AddMinutes(-45);
            this.CurrentTaskTitle = task?.TaskNumberWithName ?? "#PREVIEW_003 | Podgląd okna MissingTaskMessage";

            Startup.Window?.Restore();
            _guardWindow = await _messageWindowFactory.CreateWindowAsync("MissingTaskMessage", true);
        }

        public void Dispose()
        {
            CloseGuardWindow();
        }
    }
}
