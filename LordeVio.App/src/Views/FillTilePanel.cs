/*
 * Lays children out in a row-major grid whose column count is how many MinItemWidth-wide cells fit
 * in the width, then widens every cell equally to share that width. Row height follows cell width
 * through AspectRatio, clamped between MinItemHeight and MaxItemHeight. MeasureOverride and
 * ArrangeOverride both call Layout, so they agree on columns and cell size for the same width.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LordeVio.App.Views;

/// <summary>
/// Fill-tile grid panel — the catalog quick-tile grid fills the available width
/// with cells at least <see cref="MinItemWidth"/> wide.
/// </summary>
public sealed class FillTilePanel : Panel
{
    /// <summary>
    /// AffectsMeasure on all four properties means changing any of them re-runs measure and arrange
    /// with the new sizes.
    /// </summary>
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(FillTilePanel),
            new FrameworkPropertyMetadata(138.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty AspectRatioProperty =
        DependencyProperty.Register(nameof(AspectRatio), typeof(double), typeof(FillTilePanel),
            new FrameworkPropertyMetadata(0.6, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MinItemHeightProperty =
        DependencyProperty.Register(nameof(MinItemHeight), typeof(double), typeof(FillTilePanel),
            new FrameworkPropertyMetadata(84.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MaxItemHeightProperty =
        DependencyProperty.Register(nameof(MaxItemHeight), typeof(double), typeof(FillTilePanel),
            new FrameworkPropertyMetadata(120.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinItemWidth { get => (double)GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public double AspectRatio { get => (double)GetValue(AspectRatioProperty); set => SetValue(AspectRatioProperty, value); }
    public double MinItemHeight { get => (double)GetValue(MinItemHeightProperty); set => SetValue(MinItemHeightProperty, value); }
    public double MaxItemHeight { get => (double)GetValue(MaxItemHeightProperty); set => SetValue(MaxItemHeightProperty, value); }

    /// <summary>
    /// Computes column count + cell size from the available width.
    /// Keeps at least <see cref="MinItemWidth"/> per cell, floored to integer columns.
    /// </summary>
    private (int Columns, double ItemWidth, double RowHeight) Layout(double availableWidth)
    {
        if (double.IsInfinity(availableWidth) || availableWidth <= 0)
        {
            // With an unbounded or non-positive width, the panel assumes room for four
            // minimum-width columns.
            availableWidth = MinItemWidth * 4;
        }

        // Example: 600 / 138 floors to 4 columns; a width narrower than MinItemWidth still gets
        // one column.
        var columns = Math.Max(1, (int)Math.Floor(availableWidth / MinItemWidth));
        // Cell width is floored to two decimals, so columns never add up to more than the
        // available width: 600 / 4 gives 150.00.
        var itemWidth = Math.Floor(availableWidth / columns * 100) / 100;
        // Example: 150 * 0.6 rounds to 90, which lies inside the default 84..120 range, so rows
        // are 90 high.
        var rowHeight = Math.Clamp(Math.Round(itemWidth * AspectRatio), MinItemHeight, MaxItemHeight);
        return (columns, itemWidth, rowHeight);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var (columns, itemWidth, rowHeight) = Layout(availableSize.Width);
        var childSize = new Size(itemWidth, rowHeight);
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(childSize);
        }

        // Ceiling division: 10 children in 4 columns need 3 rows.
        var rows = (InternalChildren.Count + columns - 1) / columns;
        return new Size(
            double.IsInfinity(availableSize.Width) ? columns * itemWidth : availableSize.Width,
            rows * rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (columns, itemWidth, rowHeight) = Layout(finalSize.Width);
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            // Child i goes to column i % columns and row i / columns; with 4 columns, i = 5 lands
            // in column 1, row 1.
            InternalChildren[i].Arrange(new Rect(
                (i % columns) * itemWidth,
                (i / columns) * rowHeight,
                itemWidth,
                rowHeight));
        }

        return finalSize;
    }
}
