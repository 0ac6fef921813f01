/*
 * Shows clip images in WPF Image elements through two attached properties, with decoding done in
 * the background and results cached. Setting Item or Mode on an Image calls Changed. On first use,
 * Changed attaches Loaded, Unloaded and visibility handlers, and each of these events runs
 * Refresh. Refresh cancels the image's previous request, clears the image, and then either uses a
 * cached bitmap or starts a background decode. Decode runs on the thread pool behind a shared
 * two-slot semaphore. Its result is applied only if the image still shows the same clip and bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelvoFen
{
    public static class AsyncCardPreview
    {
        /// <summary>
        /// Becomes the image's tooltip when the layout can't be read or a decode fails; Refresh
        /// clears it at the start of each pass.
        /// </summary>
        const string PreviewUnavailable = "缩略图暂不可用 · 可尝试查看原图";

        /// <summary>
        /// Shared by every image, so at most two decodes run at once and the rest wait in Decode.
        /// </summary>
        static readonly SemaphoreSlim decoders = new SemaphoreSlim(2);

        /// <summary>
        /// Both public properties use Changed as their callback, so changing either the clip or the
        /// mode restarts loading.
        /// </summary>
        public static readonly DependencyProperty ItemProperty = DependencyProperty.RegisterAttached(
            "Item", typeof(Clip), typeof(AsyncCardPreview), new PropertyMetadata(null, Changed));

        public static readonly DependencyProperty ModeProperty = DependencyProperty.RegisterAttached(
            "Mode", typeof(string), typeof(AsyncCardPreview), new PropertyMetadata("card", Changed));

        /// <summary>
        /// Private per-image state. When it is missing, Changed knows the event handlers have not
        /// been attached yet.
        /// </summary>
        static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
            "State", typeof(Request), typeof(AsyncCardPreview));

        sealed class Request
        {
            /// <summary>
            /// Holds the request now in flight, or null. Refresh cancels it before starting
            /// another.
            /// </summary>
            internal CancellationTokenSource Cancellation;
        }

        public static void SetMode(DependencyObject target, string value) { target.SetValue(ModeProperty, value); }
        public static string GetMode(DependencyObject target) { return (string)target.GetValue(ModeProperty); }
        public static void SetItem(DependencyObject target, Clip value) { target.SetValue(ItemProperty, value); }
        public static Clip GetItem(DependencyObject target) { return (Clip)target.GetValue(ItemProperty); }

        static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            // Targets that are not Image elements are ignored.
            Image image = target as Image;
            if (image == null) return;
            // The handlers are attached only once per image, so later property changes don't stack
            // extra Refresh calls.
            if (image.GetValue(StateProperty) == null)
            {
                image.SetValue(StateProperty, new Request());
                image.Loaded += (s, e) => Refresh(image);
                image.Unloaded += (s, e) => Refresh(image);
                image.IsVisibleChanged += (s, e) => Refresh(image);
            }
            Refresh(image);
        }

        static async void Refresh(Image image)
        {
            Request state = (Request)image.GetValue(StateProperty);
            // Every pass starts by dropping the old request, image and tooltip. This means
            // Unloaded and hidden images are simply cleared by the return on the next check.
            state.Cancellation?.Cancel();
            state.Cancellation = null;
            image.Source = null;
            image.InvalidateProperty(FrameworkElement.ToolTipProperty);

            Clip item = GetItem(image);
            byte[] data = item?.Png;
            // Nothing is decoded for images that are unloaded, hidden or have no Png bytes.
            if (!image.IsLoaded || !image.IsVisible || data == null) return;

            string mode = GetMode(image);
            // The mode is part of the key, so one clip keeps separate cached bitmaps per mode.
            string key = item.Id + ":" + mode;
            BitmapSource cached = PreviewCache.Find(key);
            if (cached != null)
            {
                image.Source = cached;
                return;
            }

            ListImageLayout layout;
            try { layout = ListImageLayout.FromBytes(data); }
            catch (Exception)
            {
                image.SetCurrentValue(FrameworkElement.ToolTipProperty, PreviewUnavailable);
                return;
            }

            if (mode == "list")
            {
                // A one-pixel placeholder reserves the final row height before decoding.
                double width = Math.Min(960, layout.Width);
                // For example, a layout 1920 wide with a 540-high region gives width 960 and
                // height 960*540/1920 = 270. The DPIs 96/960 and 96/270 make the single pixel
                // measure 960 by 270 device-independent units.
                double height = Math.Max(1.0, width * layout.Region.Height / layout.Width);
                BitmapSource placeholder = BitmapSource.Create(1, 1, 96.0 / width, 96.0 / height, PixelFormats.Bgra32, null, new byte[4], 4);
                placeholder.Freeze();
                image.Source = placeholder;
            }

            CancellationTokenSource request = new CancellationTokenSource();
            state.Cancellation = request;
            CancellationToken token = request.Token;
            try
            {
                BitmapSource preview = await Task.Run(() => Decode(key, mode, layout, data, token), token);
                // Drops the result if this request was cancelled, the image went away, or the item
                // or its Png array was swapped during the await.
                if (!token.IsCancellationRequested && image.IsLoaded && image.IsVisible &&
                    ReferenceEquals(GetItem(image), item) && item.Png == data)
                    image.Source = preview;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Errors after cancellation are stale, so no tooltip is shown for them.
                if (!token.IsCancellationRequested)
                    image.SetCurrentValue(FrameworkElement.ToolTipProperty, PreviewUnavailable);
            }
            finally
            {
                // A newer Refresh may already have stored its own source here, and that one must
                // not be cleared.
                if (state.Cancellation == request) state.Cancellation = null;
                request.Dispose();
            }
        }

        /// <summary>
        /// Runs on a pool thread. ConfigureAwait(false) keeps it off the UI thread after the
        /// semaphore wait.
        /// </summary>
        static async Task<BitmapSource> Decode(string key, string mode, ListImageLayout layout, byte[] data, CancellationToken token)
        {
            await decoders.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // A request cancelled while queued stops here, without decoding.
                token.ThrowIfCancellationRequested();
                return PreviewCache.Get(key, () =>
                {
                    if (mode == "list") return layout.Decode(data);
                    // Mode "small" decodes at 128 pixels; any other non-list mode, including the
                    // default "card", decodes at 640.
                    int size = mode == "small" ? 128 : 640;
                    return PreviewCache.Decode(data, size, size);
                });
            }
            finally
            {
                decoders.Release();
            }
        }
    }
}
