/*
 * Builds one WPF row for a setup step: a 20x20 icon cell, a label that stretches, and status text
 * on the right. Running, Done and Error move the row between states. Each runs on the dispatcher
 * of the thread that created the row, so worker threads can call them. Done and Error share one
 * badge and change its glyph and colours, and both stop the spinner first. Root is the element to
 * add to a layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Welbera.Setup;

/// <summary>หนึ่งขั้นตอน: ไอคอน (รอ/กำลังทำ/เสร็จ/ผิดพลาด) + ชื่อ + ข้อความสถานะ</summary>
sealed class StepRow
{
    private readonly Grid _icon;
    private readonly Ellipse _pending;
    private readonly Border _doneBg;
    private readonly TextBlock _doneMark;
    private readonly System.Windows.Shapes.Path _spinner;
    private readonly TextBlock _label;
    private readonly TextBlock _status;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    public Border Root { get; }

    public StepRow(string name)
    {
        _pending = new Ellipse { Width = 20, Height = 20, Fill = Brush("#F0F2F7") };
        _doneMark = new TextBlock { Text = "✓", FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("#199A5B") };
        _doneBg = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
            Background = Brush("#E5F7EE"), Child = _doneMark, Visibility = Visibility.Collapsed };
        // The arc goes clockwise from the top point (10,2) to the left point (2,10) around the
        // centre (10,10), which makes three quarters of a circle. The 0.5,0.5 origin makes it
        // rotate about that centre.
        _spinner = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 10,2 A 8,8 0 1 1 2,10"),
            Stroke = Brush("#2FA8F5"), StrokeThickness = 2.4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Width = 20, Height = 20, Visibility = Visibility.Collapsed,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform()
        };
        // All three icon layers sit in the same cell, so they overlap, and their visibility
        // decides which one shows.
        _icon = new Grid { Width = 20, Height = 20 };
        _icon.Children.Add(_pending);
        _icon.Children.Add(_doneBg);
        _icon.Children.Add(_spinner);

        _label = new TextBlock { Text = name, FontSize = 13, Foreground = Brush("#9AA1B5"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        _status = new TextBlock { Text = "", FontSize = 11, Foreground = Brush("#8A90A6"),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 0, 0, 0) };

        // The columns are icon (Auto), label (Star, fills the remaining width and trims with an
        // ellipsis), and status (Auto).
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_icon, 0); Grid.SetColumn(_label, 1); Grid.SetColumn(_status, 2);
        grid.Children.Add(_icon); grid.Children.Add(_label); grid.Children.Add(_status);

        Root = new Border
        {
            Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            Child = grid
        };
        // Captured here so Set can marshal calls from any thread back to the thread that created
        // the row.
        _dispatcher = Root.Dispatcher;
    }

    /// <summary>
    /// Parses "#RRGGBB" text and makes a new brush on every call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex)!);

    /// <summary>
    /// Invoke is synchronous, so the caller waits until the UI thread has applied the change.
    /// </summary>
    private void Set(Action a) => _dispatcher.Invoke(a);

    public void Running(string status) => Set(() =>
    {
        _pending.Visibility = Visibility.Collapsed; _doneBg.Visibility = Visibility.Collapsed;
        _spinner.Visibility = Visibility.Visible;
        // A repeated Running call only updates the text and colours. It does not restart the spin
        // from 0, so the rotation stays smooth at 900 ms per turn.
        if (!((RotateTransform)_spinner.RenderTransform).HasAnimatedProperties)
        {
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900))
                { RepeatBehavior = RepeatBehavior.Forever };
            ((RotateTransform)_spinner.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, anim);
        }
        Root.Background = Brush("#F3F9FF");
        _label.Foreground = Brush("#26304A"); _label.FontWeight = FontWeights.Medium;
        _status.Text = status; _status.Foreground = Brush("#2F8FE0");
    });

    public void Done(string status) => Set(() =>
    {
        // StopSpin also collapses the pending circle, so after Done or Error only the badge is
        // visible.
        StopSpin();
        // The glyph and colours are set again because an earlier Error may have changed them.
        _doneBg.Background = Brush("#E5F7EE"); _doneMark.Text = "✓"; _doneMark.Foreground = Brush("#199A5B");
        _doneBg.Visibility = Visibility.Visible;
        Root.Background = Brushes.Transparent;
        _label.Foreground = Brush("#26304A"); _label.FontWeight = FontWeights.Normal;
        _status.Text = status; _status.Foreground = Brush("#199A5B");
    });

    public void Error(string status) => Set(() =>
    {
        StopSpin();
        // The label weight is left unchanged, so a step that was running keeps the Medium weight.
        _doneBg.Background = Brush("#FBECEC"); _doneMark.Text = "✕"; _doneMark.Foreground = Brush("#D64545");
        _doneBg.Visibility = Visibility.Visible;
        Root.Background = Brush("#FDF6F6");
        _label.Foreground = Brush("#26304A");
        _status.Text = status; _status.Foreground = Brush("#D64545");
    });

    private void StopSpin()
    {
        _spinner.Visibility = Visibility.Collapsed; _pending.Visibility = Visibility.Collapsed;
        ((RotateTransform)_spinner.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, null);
    }
}
