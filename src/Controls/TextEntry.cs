using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Melrizo.Services;

namespace Melrizo.Controls;

/// <summary>
/// Gated text fields: with a pad, focus passes over a text field like any button, so a gated
/// TextBox stays read-only until it is opened on purpose (A, Enter, a click or a tap, or just
/// typing). While open it takes the keys; Enter, Esc, pad A/B/Start or leaving it closes it.
/// Styles read IsEditing to show the open state.
/// </summary>
public static class TextEntry
{
    public static readonly DependencyProperty GateProperty = DependencyProperty.RegisterAttached(
        "Gate", typeof(bool), typeof(TextEntry), new PropertyMetadata(false, OnGateChanged));

    private static readonly DependencyPropertyKey IsEditingKey = DependencyProperty.RegisterAttachedReadOnly(
        "IsEditing", typeof(bool), typeof(TextEntry), new PropertyMetadata(false));

    public static readonly DependencyProperty IsEditingProperty = IsEditingKey.DependencyProperty;

    public static bool GetGate(DependencyObject box) => (bool)box.GetValue(GateProperty);

    public static void SetGate(DependencyObject box, bool value) => box.SetValue(GateProperty, value);

    public static bool GetIsEditing(DependencyObject box) => (bool)box.GetValue(IsEditingProperty);

    /// <summary>Opens the field for typing: writable, focused, the caret after the text.</summary>
    public static void Begin(TextBox box)
    {
        if (!GetGate(box) || GetIsEditing(box)) return;
        box.IsReadOnly = false;
        box.SetValue(IsEditingKey, true);
        if (!box.IsKeyboardFocusWithin) box.Focus();
        box.CaretIndex = box.Text.Length;
    }

    /// <summary>
    /// Closes the field: read-only again but still focused, so the pad goes on from here. commit
    /// hands the text to its binding now (focus stays, so a LostFocus binding would wait).
    /// </summary>
    public static void End(TextBox box, bool commit)
    {
        if (!GetIsEditing(box)) return;
        box.SetValue(IsEditingKey, false);
        if (commit) box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        box.IsReadOnly = true;
        box.Select(box.Text.Length, 0);
        TouchKeyboard.Hide();
    }

    /// <summary>The gated TextBox that element is, or lies inside (a template part of it).</summary>
    public static TextBox? FieldOf(object? element)
    {
        for (var d = element as DependencyObject; d != null; d = Parent(d))
            if (d is TextBox box && GetGate(box)) return box;
        return null;
    }

    private static DependencyObject? Parent(DependencyObject d) =>
        d is Visual or Visual3D
            ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);

    private static void OnGateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        box.PreviewKeyDown -= OnPreviewKeyDown;
        box.PreviewTextInput -= OnPreviewTextInput;
        box.PreviewMouseLeftButtonUp -= OnPointerUp;
        box.PreviewTouchUp -= OnPointerUp;
        box.LostKeyboardFocus -= OnLostKeyboardFocus;
        if (e.NewValue is not true)
        {
            box.ClearValue(TextBox.IsReadOnlyProperty);
            box.SetValue(IsEditingKey, false);
            return;
        }
        box.IsReadOnly = !GetIsEditing(box);
        box.PreviewKeyDown += OnPreviewKeyDown;
        box.PreviewTextInput += OnPreviewTextInput;
        box.PreviewMouseLeftButtonUp += OnPointerUp;
        box.PreviewTouchUp += OnPointerUp;
        box.LostKeyboardFocus += OnLostKeyboardFocus;
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var box = (TextBox)sender;
        if (e.Key is not (Key.Enter or Key.Escape) || Keyboard.Modifiers != ModifierKeys.None) return;
        if (GetIsEditing(box)) End(box, true);
        else if (e.Key == Key.Enter) Begin(box);
        else return;
        e.Handled = true;
    }

    // Typing into a closed field opens it; the key typed then lands in the now writable box.
    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox box && !GetIsEditing(box) && !string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0]))
            Begin(box);
    }

    private static void OnPointerUp(object? sender, RoutedEventArgs e) => Begin((TextBox)sender!);

    private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var box = (TextBox)sender;
        // Focus moving between the box's own parts is not leaving it.
        if (e.NewFocus is DependencyObject to && FieldOf(to) == box) return;
        End(box, true);
    }
}
