using System.Windows.Markup;

namespace Melrizo.Services;

/// <summary>Translates a string, told apart from a binding by a bare argument: {loc:T Term}.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// Lets XAML writers map Text back to the constructor argument, so {loc:T Term} and Text=Term
    /// mean the same.
    /// </summary>
    [ConstructorArgument("text")]
    public string Text { get; set; } = "";

    /// <summary>
    /// Needed for the property form {loc:T Text=Term}.
    /// </summary>
    public TExtension() { }

    public TExtension(string text) => Text = text;

    /// <summary>
    /// Translated once when the XAML loads; the string is not a binding and does not follow a later
    /// language change.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Text);
}
