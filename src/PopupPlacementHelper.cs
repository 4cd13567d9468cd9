/*
 * An attached property that, when set to true on a Popup, switches the popup to custom placement
 * and supplies a callback that decides where it opens next to its PlacementTarget. The callback
 * opens the popup below the target unless the space below, less a 10-unit margin, is both smaller
 * than the popup and smaller than the space above. It also shifts the popup left to keep its right
 * edge inside the window margin, without pushing its left edge under 10. When the target, its
 * window or the transform is unavailable, the popup goes directly below the target's left edge.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace FLEXConvertor
{
    public static class PopupPlacementHelper
    {
        public static readonly DependencyProperty BindPlacementCallbackProperty =
            DependencyProperty.RegisterAttached(
                "BindPlacementCallback",
                typeof(bool),
                typeof(PopupPlacementHelper),
                new PropertyMetadata(false, OnBindPlacementCallbackChanged));

        public static bool GetBindPlacementCallback(DependencyObject obj)
        {
            return (bool)obj.GetValue(BindPlacementCallbackProperty);
        }

        public static void SetBindPlacementCallback(DependencyObject obj, bool value)
        {
            obj.SetValue(BindPlacementCallbackProperty, value);
        }

        private static void OnBindPlacementCallbackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Acts only on a Popup and only when the new value is true. The callback captures this
            // popup, so each popup gets its own closure.
            if (d is Popup popup && (bool)e.NewValue)
            {
                popup.Placement = PlacementMode.Custom;
                popup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                {
                    if (popup.PlacementTarget is not FrameworkElement target)
                    {
                        return new CustomPopupPlacement[]
                        {
                            new CustomPopupPlacement(new Point(0, targetSize.Height), PopupPrimaryAxis.Vertical)
                        };
                    }

                    var root = Window.GetWindow(target);
                    if (root == null)
                    {
                        return new CustomPopupPlacement[]
                        {
                            new CustomPopupPlacement(new Point(0, targetSize.Height), PopupPrimaryAxis.Vertical)
                        };
                    }

                    Point targetPos;
                    try
                    {
                        // Finds the target's top-left corner in window coordinates.
                        // TransformToAncestor throws when the window is not an ancestor of the
                        // target, and the catch turns that into the default placement.
                        targetPos = target.TransformToAncestor(root).Transform(new Point(0, 0));
                    }
                    catch
                    {
                        return new CustomPopupPlacement[]
                        {
                            new CustomPopupPlacement(new Point(0, targetSize.Height), PopupPrimaryAxis.Vertical)
                        };
                    }

                    double rootHeight = root.ActualHeight;
                    double spaceBelow = rootHeight - (targetPos.Y + targetSize.Height);
                    double spaceAbove = targetPos.Y;

                    spaceBelow -= 10;
                    spaceAbove -= 10;

                    double yOffset;
                    // Example: a window 600 high and a target at Y 500 that is 30 high leave 60
                    // below and 490 above. A 200-high popup passes neither test, so yOffset is
                    // -200 and the popup opens above.
                    if (spaceBelow >= popupSize.Height || spaceBelow >= spaceAbove)
                    {
                        yOffset = targetSize.Height;
                    }
                    else
                    {
                        yOffset = -popupSize.Height;
                    }

                    double xOffset = 0;
                    double rootWidth = root.ActualWidth;
                    double popupRight = targetPos.X + popupSize.Width;

                    if (popupRight > rootWidth - 10)
                    {
                        // Example: a window 800 wide, target X 700 and popup width 300 put the
                        // right edge at 1000, so xOffset is -210. A 900-wide popup would give -810
                        // and a left edge of -110, so it is clamped to -690 and starts at 10.
                        xOffset = (rootWidth - 10) - popupRight;
                        if (targetPos.X + xOffset < 10)
                        {
                            xOffset = 10 - targetPos.X;
                        }
                    }

                    return new CustomPopupPlacement[]
                    {
                        new CustomPopupPlacement(new Point(xOffset, yOffset), PopupPrimaryAxis.Vertical)
                    };
                };
            }
        }
    }
}
