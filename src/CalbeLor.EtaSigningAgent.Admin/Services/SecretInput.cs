using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace CalbeLor.EtaSigningAgent.Admin.Services;

/// <summary>A secret the user typed; read once, then cleared, so it never sits in a bound property.</summary>
public interface ISecretInput
{
    string Read();
    void Clear();
}

/// <summary><see cref="ISecretInput"/> over a PasswordBox.</summary>
public sealed class PasswordBoxSecretInput(PasswordBox box) : ISecretInput
{
    public string Read() => box.Password;

    public void Clear() => box.Clear();
}

/// <summary>Turns a PasswordBox bound as a command parameter into an <see cref="ISecretInput"/>.</summary>
public sealed class SecretInputConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is PasswordBox box ? new PasswordBoxSecretInput(box) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
