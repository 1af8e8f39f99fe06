// Stand-in for the Elvavex framework's editables: a module describes how its content is edited
// (fields, options, actions, events) and the admin's list page and editor follow that description.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvavex.Web.Models
{
    public enum EditFieldType { SingleLine, Text, Label, Email, Checkbox, Number, DateTime }

    public enum GridFieldType { Label, Link }

    public enum EditableEventType { AfterLoad, AfterClear }

    public class EditableContext
    {
        public string? SiteName { get; set; }
        public string? ModuleKey { get; set; }
        public bool ForCreate { get; set; }
        public object? Target { get; set; }

        public T GetTarget<T>() => (T)Target!;
    }

    public class EditableEventArgs(EditableContext context, EditableEventType eventType)
    {
        public EditableContext Context { get; } = context;
        public EditableEventType EventType { get; } = eventType;
    }

    public interface IEditableAction
    {
        string Title { get; }
        Func<EditableActionEventArgs, Task> Action { get; }
    }

    public class EditableAction : IEditableAction
    {
        public string Title { get; set; } = "";
        public Func<EditableActionEventArgs, Task> Action { get; set; } = _ => Task.CompletedTask;
    }

    public class EditableActionEventArgs(object modalWindow)
    {
        public object ModalWindow { get; } = modalWindow;
        /// <summary>Finish tells the editor that the action changed its item.</summary>
        public ModalButtonType? ModalResult { get; set; }
    }

    /// <summary>The editor's window, as an action sees it.</summary>
    public class ModalWindow(EditableContext context, IModalService modalService)
    {
        public readonly EditableContext context = context;
        public IModalService ModalService { get; } = modalService;
    }

    public class EditableOptions
    {
        public bool AllowAutosave { get; set; }
        public string EditTitle { get; set; } = "";
        public string EditDescription { get; set; } = "";
        public Func<EditableContext, string>? OnGetDeleteConfirm { get; set; }
    }

    public interface IEditable<in T>
    {
        IEnumerable<EditableFieldInfo> GetFields(EditableContext context);
        EditableOptions GetOptions(EditableContext context);
        IEnumerable<IEditableAction> GetCustomActions(EditableContext context);
        Task OnEvent(EditableEventArgs e);
    }

    public abstract class ContentEditable<T> : IEditable<T>
    {
        public abstract IEnumerable<EditableFieldInfo> GetFields(EditableContext context);
        public virtual EditableOptions GetOptions(EditableContext context) => new();
        public virtual IEnumerable<IEditableAction> GetCustomActions(EditableContext context) => [];
        public virtual Task OnEvent(EditableEventArgs e) => Task.CompletedTask;
    }

    /// <summary>One edited property: its editor, title, rules and place in the list's grid.</summary>
    public class EditableFieldInfo(PropertyInfo property)
    {
        Action<EditableFieldInfo, object, object?>? setValue;

        public PropertyInfo Property { get; } = property;
        public string Title { get; private set; } = property.Name;
        public EditFieldType Editor { get; private set; } = defaultEditor(property.PropertyType);
        public string? NotNullText { get; private set; }
        public string? EmailValidationText { get; private set; }
        public int? GridOrder { get; private set; }
        public GridFieldType GridType { get; private set; }

        static EditFieldType defaultEditor(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(bool) ? EditFieldType.Checkbox
                 : type == typeof(int) ? EditFieldType.Number
                 : type == typeof(DateTime) ? EditFieldType.DateTime
                 : EditFieldType.SingleLine;
        }

        public EditableFieldInfo WithTitle(string title) { Title = title; return this; }
        public EditableFieldInfo WithEditor(EditFieldType editor) { Editor = editor; return this; }
        public EditableFieldInfo WithNotNull(string text) { NotNullText = text; return this; }
        public EditableFieldInfo WithEmailValidation(string validationText) { EmailValidationText = validationText; return this; }
        public EditableFieldInfo WithSetValue(Action<EditableFieldInfo, object, object?> setValue) { this.setValue = setValue; return this; }

        public EditableFieldInfo WithGrid(int order, GridFieldType type, string? title = null, bool columnSortable = false, string? format = null, bool columnFilterable = true)
        {
            GridOrder = order;
            GridType = type;
            if (title != null) Title = title;
            return this;
        }

        public object? GetValue(object target) => Property.GetValue(target);

        public void SetValue(object target, object? value)
        {
            if (setValue != null) setValue(this, target, value);
            else if (Property.CanWrite) Property.SetValue(target, value);
        }

        /// <summary>The messages of the rules that value breaks.</summary>
        public async Task<IEnumerable<string>> ValidateAsync(object? value)
        {
            var errors = new List<string>();
            if (NotNullText != null && string.IsNullOrWhiteSpace(Convert.ToString(value))) errors.Add(NotNullText);
            else if (EmailValidationText != null && !await new EmailValidation().Validate(null, value)) errors.Add(EmailValidationText);
            return errors;
        }
    }

    public static class EditableHelpers
    {
        public static EditableFieldInfo Field<T>(IEditable<T> editable, Expression<Func<T, object?>> field) => new(propertyOf(field));

        /// <summary>A field of a content type kept in repository.</summary>
        public static EditableFieldInfo ContentField<T>(IEditable<T> editable, Expression<Func<T, object?>> field, string repository) => new(propertyOf(field));

        static PropertyInfo propertyOf<T>(Expression<Func<T, object?>> field)
        {
            var body = field.Body is UnaryExpression unary ? unary.Operand : field.Body;
            return (PropertyInfo)((MemberExpression)body).Member;
        }
    }
}

namespace Elvavex.Web.Components.Editable
{
    /// <summary>Where an editor's lookup field finds its items.</summary>
    public abstract class LookupOptions
    {
        public string RepositoryName { get; set; } = "base";
        public abstract Task<IEnumerable> GetData(string search);
        public abstract string GetLookupText(object item);
        public abstract Task<string> GetSelectedText(object selectedValue);
    }
}
