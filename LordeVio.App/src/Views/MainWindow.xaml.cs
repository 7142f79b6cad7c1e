using System.ComponentModel;
using System.Windows;

namespace LordeVio.App.Views;

/// <summary>
/// Ana pencere: gezinme servisinin o anki ekranını, görünüm modeline göre seçilen şablonla gösterir.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppLifetime _lifetime;

    public MainWindow(AppLifetime lifetime)
    {
        _lifetime = lifetime;
        InitializeComponent();
    }

    /// <summary>
    /// Pencereyi kapatmak programdan çıkmaktır: yanlışlıkla kapatmaya karşı sorulur, onaylanınca
    /// müşteri ekranı dahil tüm program kapanır.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_lifetime.IsExiting) return;
        e.Cancel = true;
        if (AppDialog.Show("Programdan çıkmak istediğinize emin misiniz?", "LordeVio — Çıkış",
                AppDialogButtons.YesNo, AppDialogIcon.Question) == AppDialogResult.Yes)
            Dispatcher.BeginInvoke(_lifetime.RequestExit);
    }
}
