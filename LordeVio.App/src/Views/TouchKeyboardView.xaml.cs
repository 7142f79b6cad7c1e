/*
 * On-screen keyboard control whose key click handlers edit the bound TargetText string, which
 * binds two-way by default. Shift and Caps Lock are dependency properties that share a change
 * callback, and that callback recomputes the read-only IsUppercase flag. Shift acts once: typing a
 * character or a space clears it, while Backspace leaves it as it is. SearchCommand is only
 * exposed for binding and is not invoked in this code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LordeVio.App.Views;

public partial class TouchKeyboardView : UserControl
{
  public static readonly DependencyProperty TargetTextProperty =
    DependencyProperty.Register(nameof(TargetText), typeof(string), typeof(TouchKeyboardView),
      new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

  public static readonly DependencyProperty SearchCommandProperty =
    DependencyProperty.Register(nameof(SearchCommand), typeof(ICommand), typeof(TouchKeyboardView));

  // Shift & Caps Lock durumlarını tutan bağımlılık özellikleri
  public static readonly DependencyProperty IsShiftActiveProperty =
    DependencyProperty.Register(nameof(IsShiftActive), typeof(bool), typeof(TouchKeyboardView),
      new PropertyMetadata(false, OnShiftOrCapsChanged));

  public static readonly DependencyProperty IsCapsLockActiveProperty =
    DependencyProperty.Register(nameof(IsCapsLockActive), typeof(bool), typeof(TouchKeyboardView),
      new PropertyMetadata(false, OnShiftOrCapsChanged));

  /// <summary>
  /// Only this class holds the key, so only it can set IsUppercase; outside code sees just the
  /// public IsUppercaseProperty.
  /// </summary>
  private static readonly DependencyPropertyKey IsUppercasePropertyKey =
    DependencyProperty.RegisterReadOnly(nameof(IsUppercase), typeof(bool), typeof(TouchKeyboardView),
      new PropertyMetadata(false));

  public static readonly DependencyProperty IsUppercaseProperty = IsUppercasePropertyKey.DependencyProperty;

  public string TargetText
  {
    get => (string)GetValue(TargetTextProperty);
    set => SetValue(TargetTextProperty, value);
  }

  public ICommand? SearchCommand
  {
    get => (ICommand?)GetValue(SearchCommandProperty);
    set => SetValue(SearchCommandProperty, value);
  }

  public bool IsShiftActive
  {
    get => (bool)GetValue(IsShiftActiveProperty);
    set => SetValue(IsShiftActiveProperty, value);
  }

  public bool IsCapsLockActive
  {
    get => (bool)GetValue(IsCapsLockActiveProperty);
    set => SetValue(IsCapsLockActiveProperty, value);
  }

  public bool IsUppercase => (bool)GetValue(IsUppercaseProperty);

  private static void OnShiftOrCapsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    var view = (TouchKeyboardView)d;
    // XOR means either flag alone gives uppercase, while both on cancel out. Caps on plus Shift on
    // gives false.
    view.SetValue(IsUppercasePropertyKey, view.IsCapsLockActive ^ view.IsShiftActive);
  }

  public TouchKeyboardView()
  {
    InitializeComponent();
  }

  private void CharKey_Click(object sender, RoutedEventArgs e)
  {
    // The button's string Content is appended as it stands, since no case change happens here.
    // Non-string or empty content is ignored, and Shift then stays active.
    if (sender is Button button && button.Content is string charContent && !string.IsNullOrEmpty(charContent))
    {
      TargetText += charContent;
      if (IsShiftActive)
      {
        IsShiftActive = false;
      }
    }
  }

  private void SpaceKey_Click(object sender, RoutedEventArgs e)
  {
    TargetText += " ";
    if (IsShiftActive)
    {
      IsShiftActive = false;
    }
  }

  private void BackspaceKey_Click(object sender, RoutedEventArgs e)
  {
    if (TargetText.Length > 0)
    {
      // The range drops the last character. The length check is needed because [..^1] throws on an
      // empty string.
      TargetText = TargetText[..^1];
    }
  }

  private void ShiftKey_Click(object sender, RoutedEventArgs e)
  {
    IsShiftActive = !IsShiftActive;
  }

  private void CapsLockKey_Click(object sender, RoutedEventArgs e)
  {
    IsCapsLockActive = !IsCapsLockActive;
  }
}
