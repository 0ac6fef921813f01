using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BelvoFen;

/// <summary>
/// Short ease-out transitions for surface colours, entering panels and row parts shown on hover.
/// They run only while the element's inherited Enabled flag and the Windows "show animations"
/// setting both allow it; otherwise every change snaps to its end state, and turning motion off
/// finishes running ones.
/// </summary>
internal static class Motion
{
    static readonly Duration Span = TimeSpan.FromMilliseconds(160);
    static readonly IEasingFunction Ease = (IEasingFunction)new CubicEase { EasingMode = EasingMode.EaseOut }.GetAsFrozen();
    // Inherited, so setting it on the window reaches every row template below it; the callback
    // runs on each element whose value changes and completes what is still moving there.
    static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(Motion),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits, (d, e) => { if (!(bool)e.NewValue) Finish(d); }));
    static readonly DependencyProperty SurfaceStateProperty = DependencyProperty.RegisterAttached("SurfaceState", typeof(SurfaceState), typeof(Motion));
    static readonly DependencyProperty EntryProperty = DependencyProperty.RegisterAttached("Entry", typeof(AnimationTimeline), typeof(Motion));
    static readonly DependencyProperty RevealProperty = DependencyProperty.RegisterAttached("Reveal", typeof(AnimationTimeline), typeof(Motion));
    // Set by the row templates' triggers: the surface eases to the brush, the element eases in or out.
    public static readonly DependencyProperty SurfaceProperty = DependencyProperty.RegisterAttached("Surface", typeof(Brush), typeof(Motion),
        new PropertyMetadata(null, (d, e) => SetSurface((Border)d, (Brush)e.NewValue)));
    public static readonly DependencyProperty ShownProperty = DependencyProperty.RegisterAttached("Shown", typeof(bool), typeof(Motion),
        new PropertyMetadata(true, (d, e) => Reveal((FrameworkElement)d, (bool)e.NewValue)));

    internal static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);
    internal static void SetShown(FrameworkElement element, bool value) => element.SetValue(ShownProperty, value);
    internal static bool Allowed(DependencyObject element) => SystemParameters.ClientAreaAnimation && (bool)element.GetValue(EnabledProperty);

    static void Finish(DependencyObject element)
    {
        if (element.GetValue(SurfaceStateProperty) is SurfaceState state) state.Snap();
        if (element is not UIElement moving) return;
        if (moving.GetValue(EntryProperty) != null) ResetEntry(moving);
        if (moving.GetValue(RevealProperty) != null) Settle(moving);
    }

    /// <summary>
    /// Fades the element to shown or hidden from where it stands; one with a TranslateTransform
    /// also slides in from four DIPs to the right. It takes clicks only while shown, at once.
    /// </summary>
    static void Reveal(FrameworkElement element, bool shown)
    {
        element.IsHitTestVisible = shown;
        if (!element.IsLoaded || !Allowed(element)) { Settle(element); return; }
        var fade = new DoubleAnimation(shown ? 1 : 0, Span) { EasingFunction = Ease };
        fade.Completed += (_, _) => { if (element.GetValue(RevealProperty) == fade) Settle(element); };
        element.SetValue(RevealProperty, fade);
        element.BeginAnimation(UIElement.OpacityProperty, fade);
        if (shown && element.RenderTransform is TranslateTransform { IsFrozen: false } slide)
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(4, 0, Span) { EasingFunction = Ease });
    }

    /// <summary>Ends a reveal at its target without an animation clock.</summary>
    static void Settle(UIElement element)
    {
        element.ClearValue(RevealProperty);
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = (bool)element.GetValue(ShownProperty) ? 1 : 0;
        if (element.RenderTransform is TranslateTransform { IsFrozen: false } slide) { slide.BeginAnimation(TranslateTransform.XProperty, null); slide.X = 0; }
    }

    /// <summary>Fades the element in; a non-zero offset also slides it that many DIPs vertically into place.</summary>
    internal static void Enter(UIElement element, double offset)
    {
        ResetEntry(element);
        if (!Allowed(element)) return;
        var fade = new DoubleAnimation(0, 1, Span) { EasingFunction = Ease };
        // Only the latest entry may finish: a superseded fade must not reset a newer one.
        fade.Completed += (_, _) => { if (element.GetValue(EntryProperty) == fade) ResetEntry(element); };
        element.SetValue(EntryProperty, fade);
        element.BeginAnimation(UIElement.OpacityProperty, fade);
        if (offset == 0) return;
        if (element.RenderTransform == null || element.RenderTransform == Transform.Identity) element.RenderTransform = new TranslateTransform();
        if (element.RenderTransform is TranslateTransform { IsFrozen: false } slide)
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offset, 0, Span) { EasingFunction = Ease });
    }

    /// <summary>Drops any entry effect, leaving the element fully opaque and in place without an animation clock.</summary>
    internal static void ResetEntry(UIElement element)
    {
        element.ClearValue(EntryProperty);
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = 1;
        if (element.RenderTransform is TranslateTransform { IsFrozen: false } slide) { slide.BeginAnimation(TranslateTransform.YProperty, null); slide.Y = 0; }
    }

    /// <summary>
    /// Moves the surface's fill to the brush's colour. The surface paints with a private brush,
    /// so the shared palette brush is never animated or changed.
    /// </summary>
    internal static void SetSurface(Border surface, Brush brush)
    {
        if (surface.GetValue(SurfaceStateProperty) is SurfaceState state) state.Retarget(brush);
        else surface.SetValue(SurfaceStateProperty, new SurfaceState(surface, brush));
    }

    sealed class SurfaceState
    {
        readonly Border surface;
        readonly SolidColorBrush fill = new();
        Brush target;
        AnimationTimeline running;
        // True while listening to the target's Changed event: only for a loaded surface and a
        // palette brush that can change (frozen brushes cannot), so unloaded rows are not held.
        bool subscribed;

        internal SurfaceState(Border surface, Brush brush)
        {
            this.surface = surface; target = brush; surface.Background = fill;
            // A reloaded (recycled) surface starts at the current palette colour.
            surface.Loaded += (_, _) => { Subscribe(); Snap(); };
            surface.Unloaded += (_, _) => Unsubscribe();
            if (surface.IsLoaded) Subscribe();
            Snap();
        }

        static Color Of(Brush brush) => brush is SolidColorBrush solid ? solid.Color : Colors.Transparent;
        void Changed(object sender, EventArgs e) => Snap();
        void Subscribe() { if (!subscribed && target is { IsFrozen: false }) { target.Changed += Changed; subscribed = true; } }
        void Unsubscribe() { if (subscribed) { target.Changed -= Changed; subscribed = false; } }

        internal void Snap() { running = null; fill.BeginAnimation(SolidColorBrush.ColorProperty, null); fill.Color = Of(target); }

        internal void Retarget(Brush brush)
        {
            if (!ReferenceEquals(brush, target)) { Unsubscribe(); target = brush; if (surface.IsLoaded) Subscribe(); }
            if (!surface.IsLoaded || !Allowed(surface)) { Snap(); return; }
            if (running == null && fill.Color == Of(target)) return;
            Color from = fill.Color, to = Of(target);
            // Fading to or from transparent keeps the visible RGB, so the fill never passes
            // through a pale tint of the transparent colour's white.
            if (to.A == 0) to = Color.FromArgb(0, from.R, from.G, from.B);
            if (from.A == 0) from = Color.FromArgb(0, to.R, to.G, to.B);
            var animation = new ColorAnimation(from, to, Span) { EasingFunction = Ease };
            animation.Completed += (_, _) => { if (running == animation) Snap(); };
            running = animation;
            fill.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }
    }
}
