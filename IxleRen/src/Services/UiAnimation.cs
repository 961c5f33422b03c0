/*
 * Plays short entrance, hover and pulse animations on WPF elements. Every effect is gated by
 * IsActive, which combines the app's Enabled switch with the system client-area and menu animation
 * settings. A page entrance is queued on the dispatcher at ContextIdle. It fades and slides the
 * page, then walks the visual tree for Card controls and fades those in with a capped stagger.
 * Every animation uses FillBehavior.Stop, so each property returns to its local value when the
 * animation ends. Slide and scale effects share one TransformGroup on the element's
 * RenderTransform and reuse its existing translate or scale child rather than stacking new ones.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxleRen.Services;

public static class UiAnimation
{
    /// <summary>
    /// Times are in milliseconds. MaxCardStagger caps how many delay steps build up, so with 45 ms
    /// steps no element waits longer than 8 × 45 = 360 ms.
    /// </summary>
    private const int PageDurationMs = 230;
    private const int CardDurationMs = 300;
    private const int CardStaggerMs = 45;
    private const int MaxCardStagger = 8;
    private const int HoverDurationMs = 160;
    private const int PulseDurationMs = 200;
    private const int WindowDurationMs = 240;

    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// This is evaluated on each access rather than cached, so a change to Enabled affects the next
    /// animation that starts.
    /// </summary>
    public static bool IsActive =>
        Enabled && SystemParameters.ClientAreaAnimation && SystemParameters.MenuAnimation;

    public static void AnimatePageEntrance(FrameworkElement page)
    {
        if (page == null)
        {
            return;
        }

        // A page that is already loaded is queued at once; otherwise queuing waits for Loaded.
        // ContextIdle ranks below render priority, so Run starts after pending layout and
        // rendering, when the page's Cards are in the visual tree.
        if (page.IsLoaded)
        {
            page.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(Run));
        }
        else
        {
            page.Loaded += (_, _) => page.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(Run));
        }

        void Run()
        {
            // The check happens when Run executes, not when it is queued, because the dispatcher
            // may run it later.
            if (!IsActive)
            {
                return;
            }

            FadeSlideIn(page, 10, PageDurationMs);
            // The cards get their own fade and 10 px slide in the same pass as the page, so the
            // first card starts together with the page.
            StaggerCards(page, CardDurationMs, CardStaggerMs);
        }
    }

    public static void StaggerCards(DependencyObject root, int durationMs = CardDurationMs, int staggerMs = CardStaggerMs, int maxStagger = MaxCardStagger)
    {
        if (root == null || !IsActive)
        {
            return;
        }

        var cards = new List<FrameworkElement>();
        CollectCards(root, cards);
        if (cards.Count == 0)
        {
            return;
        }

        for (int i = 0; i < cards.Count; i++)
        {
            // Each element waits one more step than the one before, up to maxStagger steps. With
            // the defaults, card 0 starts at 0 ms, card 3 at 135 ms, and card 8 and every later
            // card at 360 ms.
            int delay = Math.Min(i, maxStagger) * staggerMs;
            FadeSlideIn(cards[i], offsetY: 10, durationMs: durationMs, delayMs: delay);
        }
    }

    public static void StaggerElements(IEnumerable<FrameworkElement> elements, double offsetY = 12, int durationMs = CardDurationMs, int staggerMs = CardStaggerMs, int maxStagger = MaxCardStagger)
    {
        if (elements == null || !IsActive)
        {
            return;
        }

        int index = 0;
        foreach (var element in elements)
        {
            // Null entries are skipped without advancing index, so they leave no gap in the
            // delays.
            if (element == null) continue;
            int delay = Math.Min(index, maxStagger) * staggerMs;
            FadeSlideIn(element, offsetY: offsetY, durationMs: durationMs, delayMs: delay);
            index++;
        }
    }

    /// <summary>
    /// This is a depth-first walk that adds Wpf.Ui Cards in tree order. It keeps descending into a
    /// Card, so a nested Card is added after its parent. If GetChildrenCount throws, that subtree
    /// is skipped.
    /// </summary>
    private static void CollectCards(DependencyObject root, List<FrameworkElement> result)
    {
        int children;
        try
        {
            children = VisualTreeHelper.GetChildrenCount(root);
        }
        catch
        {
            return;
        }

        for (int i = 0; i < children; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Wpf.Ui.Controls.Card card)
            {
                result.Add(card);
            }
            CollectCards(child, result);
        }
    }

    public static void FadeSlideIn(FrameworkElement element, double offsetY = 16, int durationMs = 260, int delayMs = 0, double fromOpacity = 0, double fromScale = 1.0)
    {
        if (element == null)
        {
            return;
        }

        // With animation off, any running opacity animation is removed and the element is set
        // fully visible, so an element left at a lower opacity still shows.
        if (!IsActive)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            return;
        }

        var duration = TimeSpan.FromMilliseconds(durationMs);
        // A negative delay is clamped so the animation starts immediately.
        var begin = TimeSpan.FromMilliseconds(Math.Max(0, delayMs));

        // At the end, Opacity returns to its local value, which must already be 1 for the element
        // to stay visible.
        var fade = new DoubleAnimation(fromOpacity, 1, duration)
        {
            BeginTime = begin,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        element.BeginAnimation(UIElement.OpacityProperty, fade);

        // Offsets and scales within a tiny tolerance of no change are skipped, so no transform is
        // added to an element that does not need one.
        if (Math.Abs(offsetY) > 0.01)
        {
            var translate = EnsureTranslate(element);
            translate.BeginAnimation(TranslateTransform.YProperty, Slide(offsetY, 0, duration, begin));
        }

        if (Math.Abs(fromScale - 1.0) > 0.001)
        {
            // The origin is centred so the scale grows from the middle rather than the top-left
            // corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            var scale = EnsureScale(element);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, Slide(fromScale, 1, duration, begin));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, Slide(fromScale, 1, duration, begin));
        }
    }

    public static void SlideX(FrameworkElement element, double to, int durationMs = HoverDurationMs)
    {
        if (element == null || !IsActive)
        {
            return;
        }

        // X animates from its current value to `to`. Because of FillBehavior.Stop, X falls back to
        // the transform's base value when the animation ends (0 for a new transform).
        var translate = EnsureTranslate(element);
        translate.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(to, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
    }

    public static void PulseScale(FrameworkElement element, double from = 0.97, int durationMs = PulseDurationMs)
    {
        if (element == null || !IsActive)
        {
            return;
        }

        // Both axes run from `from` to 1. With the default 0.97, the element starts 3% smaller and
        // grows back around its centre.
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        var scale = EnsureScale(element);
        var duration = TimeSpan.FromMilliseconds(durationMs);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(from, 1, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(from, 1, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
    }

    public static void PrepareWindowOpen(System.Windows.Window window)
    {
        // The content is hidden so that AnimateWindowOpen can fade it in from zero. With animation
        // off, opacity is left alone and the window appears at once.
        if (!IsActive || window?.Content is not FrameworkElement content)
        {
            return;
        }

        content.Opacity = 0;
    }

    public static void AnimateWindowOpen(System.Windows.Window window, bool withScale = true, int durationMs = WindowDurationMs)
    {
        if (window?.Content is not FrameworkElement content)
        {
            return;
        }

        // PrepareWindowOpen left the local Opacity at 0; the fade (FillBehavior.Stop) returns to
        // the local value when it ends, so that value must be 1. With offsetY 0 there is only a
        // fade, plus a slight 0.985 to 1 zoom when withScale is true.
        content.Opacity = 1;
        FadeSlideIn(content, offsetY: 0, durationMs: durationMs, fromOpacity: 0, fromScale: withScale ? 0.985 : 1.0);
    }

    private static IEasingFunction Ease(EasingMode mode) => new CubicEase { EasingMode = mode };

    /// <summary>
    /// This builder serves FadeSlideIn's translate and scale animations with the same timing,
    /// easing and Stop behaviour as the fade, so all parts finish together.
    /// </summary>
    private static DoubleAnimation Slide(double from, double to, TimeSpan duration, TimeSpan begin)
    {
        return new DoubleAnimation(from, to, duration)
        {
            BeginTime = begin,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
    }

    /// <summary>
    /// Any RenderTransform the element already has is wrapped in a TransformGroup, so it keeps
    /// applying as the group's first child. Later calls find the group and return it unchanged.
    /// </summary>
    private static TransformGroup EnsureGroup(FrameworkElement element)
    {
        if (element.RenderTransform is TransformGroup existing)
        {
            return existing;
        }

        var group = new TransformGroup();
        var current = element.RenderTransform;
        // The identity transform is dropped because it contributes nothing to the group.
        if (current != null && !ReferenceEquals(current, Transform.Identity))
        {
            group.Children.Add(current);
        }

        element.RenderTransform = group;
        return group;
    }

    private static TranslateTransform EnsureTranslate(FrameworkElement element)
    {
        var group = EnsureGroup(element);
        // The first TranslateTransform in the group is reused, so repeated animations drive one
        // transform instead of adding up offsets.
        foreach (var child in group.Children)
        {
            if (child is TranslateTransform existing)
            {
                return existing;
            }
        }

        var translate = new TranslateTransform();
        group.Children.Add(translate);
        return translate;
    }

    private static ScaleTransform EnsureScale(FrameworkElement element)
    {
        var group = EnsureGroup(element);
        foreach (var child in group.Children)
        {
            if (child is ScaleTransform existing)
            {
                return existing;
            }
        }

        // A new scale starts at 1,1, so adding it leaves the element's size unchanged until it is
        // animated.
        var scale = new ScaleTransform(1, 1);
        group.Children.Add(scale);
        return scale;
    }
}
