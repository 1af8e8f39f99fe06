// Stand-in for Blazorise (its package is not used here): the validation types that the module calls.
namespace Blazorise
{
    public enum ValidationStatus { None, Success, Error }

    public enum TextRole { Text, Password }

    public enum ButtonType { Button, Submit, Reset }

    public enum Color { Primary, Secondary, Success, Danger, Warning, Info, Light, Dark }

    public enum IconName { Users, Trash }

    public class ValidatorEventArgs(object? value)
    {
        public object? Value { get; } = value;
        public ValidationStatus Status { get; set; }
        public string? ErrorText { get; set; }
    }

    public static class ValidationRule
    {
        public static void IsNotEmpty(ValidatorEventArgs e)
            => e.Status = string.IsNullOrWhiteSpace(e.Value as string) ? ValidationStatus.Error : ValidationStatus.Success;
    }
}
