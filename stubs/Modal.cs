// Stand-in for the Elvavex framework's dialogs: the service keeps the open dialogs, and ModalHost
// (placed once in the host's layout) shows them and calls back on their buttons.
namespace Elvavex.Web
{
    public enum ModalButtonType { Ok, Cancel, Yes, No, Finish }

    public enum MessageLevel { Info, Success, Warning, Error }

    public enum ModalEditType { Text, Password }

    public class ModalInputOptions
    {
        public ModalEditType EditType { get; set; }
    }

    public interface IModalService
    {
        /// <summary>A message; onOk decides whether OK closes it.</summary>
        Task ShowMessageAsync(string title, string text, Func<Task<bool>>? onOk = null);
        Task ShowMessageAsync(MessageLevel level, string text);
        /// <summary>A Yes/No question; onButton decides whether the button closes it.</summary>
        Task ShowConfirmAsync(string title, string text, Func<ModalButtonType, Task<bool>> onButton);
        Task ShowExceptionAsync(Exception ex);
        /// <summary>An input with OK/Cancel; after OK it stays open when onButton showed an error.</summary>
        Task ShowInputAsync<T>(string title, string text, Func<ModalButtonType, T, Task> onButton, Func<ModalInputOptions, Task<T>> init);
    }

    public class ModalDialog
    {
        public string Title { get; init; } = "";
        public string Text { get; init; } = "";
        public MessageLevel Level { get; init; }
        public ModalButtonType[] Buttons { get; init; } = [ModalButtonType.Ok];
        public ModalEditType? InputType { get; init; }
        public string? Input { get; set; }
        /// <summary>Called on a button with the input; true closes the dialog.</summary>
        public Func<ModalButtonType, string?, Task<bool>> OnButton { get; init; } = (_, _) => Task.FromResult(true);
    }

    public class ModalService : IModalService
    {
        int errorsShown;

        public List<ModalDialog> Dialogs { get; } = new();

        public event Action? Changed;

        void open(ModalDialog dialog)
        {
            Dialogs.Add(dialog);
            Changed?.Invoke();
        }

        public async Task ClickAsync(ModalDialog dialog, ModalButtonType button)
        {
            if (await dialog.OnButton(button, dialog.Input)) Dialogs.Remove(dialog);
            Changed?.Invoke();
        }

        public Task ShowMessageAsync(string title, string text, Func<Task<bool>>? onOk = null)
        {
            open(new ModalDialog { Title = title, Text = text, OnButton = async (_, _) => onOk == null || await onOk() });
            return Task.CompletedTask;
        }

        public Task ShowMessageAsync(MessageLevel level, string text)
        {
            open(new ModalDialog { Title = level.ToString(), Text = text, Level = level });
            return Task.CompletedTask;
        }

        public Task ShowConfirmAsync(string title, string text, Func<ModalButtonType, Task<bool>> onButton)
        {
            open(new ModalDialog { Title = title, Text = text, Buttons = [ModalButtonType.Yes, ModalButtonType.No], OnButton = (b, _) => onButton(b) });
            return Task.CompletedTask;
        }

        public Task ShowExceptionAsync(Exception ex)
        {
            errorsShown++;
            open(new ModalDialog { Title = MessageLevel.Error.ToString(), Text = ex.Message, Level = MessageLevel.Error });
            return Task.CompletedTask;
        }

        public async Task ShowInputAsync<T>(string title, string text, Func<ModalButtonType, T, Task> onButton, Func<ModalInputOptions, Task<T>> init)
        {
            var options = new ModalInputOptions();
            var value = await init(options);
            open(new ModalDialog
            {
                Title = title, Text = text, Buttons = [ModalButtonType.Ok, ModalButtonType.Cancel],
                InputType = options.EditType, Input = Convert.ToString(value),
                OnButton = async (b, input) =>
                {
                    var errors = errorsShown;
                    await onButton(b, (T)Convert.ChangeType(input ?? "", typeof(T)));
                    return b != ModalButtonType.Ok || errorsShown == errors;
                }
            });
        }
    }
}
