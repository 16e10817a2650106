/*
 * Shows small borderless result windows stacked up from the bottom-right of the work area, with at
 * most four open at once. Show creates a finished result toast. ShowProgress creates a persistent
 * toast that the caller later updates with UpdateProgress and ends with CompleteWithResult. Every
 * toast is added to the shared OpenToasts list and removes itself from it when it closes, and each
 * add or remove restacks the list. Static entry points marshal onto the application dispatcher,
 * and instance updates are queued onto the toast's own dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TaldeBex.Models;
using TaldeBex.Services;

namespace TaldeBex.UI;

public partial class ToastNotification : Window
{
    /// <summary>
    /// The list is ordered oldest first, and the last entry is the newest. It is only touched on
    /// the UI thread through the dispatcher calls.
    /// </summary>
    private static readonly List<ToastNotification> OpenToasts = new();
    private const int MaxVisibleToasts = 4;

    private static readonly Brush AuroraBadgeBrush = CreateAuroraBadgeBrush();
    private static readonly Brush ErrorBadgeBrush = CreateErrorBadgeBrush();

    private readonly DispatcherTimer _autoCloseTimer;
    private string _targetFilePath = string.Empty;

    public ToastNotification()
    {
        InitializeComponent();

        _autoCloseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4.5)
        };

        // The timer is started only by PopulateResult, so a progress toast stays open until a
        // result arrives or the user closes it.
        _autoCloseTimer.Tick += (_, _) =>
        {
            _autoCloseTimer.Stop();
            Close();
        };
    }

    /// <summary>Toast persistente exibido durante operação em lote (auto-fechamento desativado).</summary>
    public static ToastNotification ShowProgress(string title, string subtitle)
    {
        // Invoke blocks until the toast exists, so callers on worker threads get a usable instance
        // back.
        return Application.Current.Dispatcher.Invoke(() =>
        {
            TrimOldest();
            ToastNotification toast = new();
            toast.RegisterLifecycle();
            toast.TitleText.Text = title;
            toast.DetailsText.Text = subtitle;
            toast.BadgeBorder.Background = AuroraBadgeBrush;
            toast.BadgePath.Data = BrandAssets.IconOrbital;
            toast.BadgePath.Fill = Brushes.Transparent;
            toast.BadgePath.Stroke = Brushes.White;
            toast.OpenFolderBtn.Visibility = Visibility.Collapsed;
            toast.JobProgressBar.Visibility = Visibility.Visible;
            // The bar stays indeterminate until the first UpdateProgress call provides real
            // counts.
            toast.JobProgressBar.IsIndeterminate = true;

            OpenToasts.Add(toast);
            RestackToasts();
            toast.Show();
            return toast;
        });
    }

    public void UpdateProgress(int completed, int total, string title)
    {
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            TitleText.Text = title;
            JobProgressBar.IsIndeterminate = false;
            // Clamping to 1 keeps the maximum positive when total is 0.
            JobProgressBar.Maximum = Math.Max(1, total);
            JobProgressBar.Value = completed;
        }));
    }

    public void CompleteWithResult(ConversionResult result)
    {
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            JobProgressBar.Visibility = Visibility.Collapsed;
            PopulateResult(result);
        }));
    }

    public static void Show(ConversionResult result)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            TrimOldest();

            ToastNotification toast = new();
            toast.RegisterLifecycle();
            toast.PopulateResult(result);

            OpenToasts.Add(toast);
            RestackToasts();
            toast.Show();
        });
    }

    /// <summary>Remove o toast da pilha quando a janela é fechada (auto-close ou manual).</summary>
    private void RegisterLifecycle()
    {
        Closed += (_, _) =>
        {
            OpenToasts.Remove(this);
            RestackToasts();
        };
    }

    /// <summary>
    /// Closing a toast fires its Closed handler, which removes it from OpenToasts. That removal is
    /// what lets the loop move on until fewer than four remain, leaving room for the new toast.
    /// </summary>
    private static void TrimOldest()
    {
        while (OpenToasts.Count >= MaxVisibleToasts)
        {
            ToastNotification oldest = OpenToasts[0];
            oldest.Close();
        }
    }

    private static Brush CreateAuroraBadgeBrush()
    {
        LinearGradientBrush gradient = new(
            Color.FromRgb(0x02, 0x84, 0xC7),
            Color.FromRgb(0x0E, 0xA5, 0xE9),
            new Point(0, 0),
            new Point(1, 1));
        gradient.Freeze();
        return gradient;
    }

    private static Brush CreateErrorBadgeBrush()
    {
        SolidColorBrush brush = new(Color.FromRgb(239, 68, 68));
        brush.Freeze();
        return brush;
    }

    private void PopulateResult(ConversionResult result)
    {
        _targetFilePath = result.OutputPath;

        if (result.Success)
        {
            BadgePath.Data = BrandAssets.IconCheck;
            BadgePath.Fill = Brushes.Transparent;
            BadgePath.Stroke = Brushes.White;
            BadgeBorder.Background = AuroraBadgeBrush;
            // Batch results show the summary message as the title. A single result shows just the
            // output file name.
            TitleText.Text = result.BatchCount > 1
                ? result.Message
                : System.IO.Path.GetFileName(result.OutputPath);

            string sizeSuffix = string.IsNullOrEmpty(result.SizeSummary) ? string.Empty : $" · {result.SizeSummary}";
            // Shows the duration rounded to whole milliseconds, with the size summary appended
            // when there is one, for example "1235 ms · …".
            DetailsText.Text = $"{result.Duration.TotalMilliseconds:F0} ms{sizeSuffix}";
            OpenFolderBtn.Visibility = Visibility.Visible;
        }
        else
        {
            BadgePath.Data = BrandAssets.IconClose;
            BadgePath.Fill = Brushes.Transparent;
            BadgePath.Stroke = Brushes.White;
            BadgeBorder.Background = ErrorBadgeBrush;

            TitleText.Text = "Falha na operação";
            DetailsText.Text = result.ErrorMessage;
            OpenFolderBtn.Visibility = Visibility.Collapsed;
        }

        // Stopping before starting restarts the full 4.5 s countdown, including when a progress
        // toast is completed.
        _autoCloseTimer.Stop();
        _autoCloseTimer.Start();
    }

    /// <summary>Empilha toasts verticalmente a partir do canto inferior direito, respeitando a barra de tarefas.</summary>
    private static void RestackToasts()
    {
        Rect workArea = SystemParameters.WorkArea;
        for (int i = 0; i < OpenToasts.Count; i++)
        {
            // Index ^(i + 1) walks from the newest toast backwards, so the newest sits lowest.
            // With a height of 100 and a work-area bottom of 1040, the newest gets Top 920, the
            // next 830, and so on.
            ToastNotification toast = OpenToasts[^(i + 1)];
            toast.Left = workArea.Right - toast.Width - 20;
            toast.Top = workArea.Bottom - toast.Height - 20 - (i * (toast.Height - 10));
        }
    }

    /// <summary>
    /// Reveals the stored output path through ConversionManager, then dismisses the toast.
    /// </summary>
    private void OnOpenFolderClicked(object sender, RoutedEventArgs e)
    {
        ConversionManager.RevealPathInExplorer(_targetFilePath);
        Close();
    }
}
