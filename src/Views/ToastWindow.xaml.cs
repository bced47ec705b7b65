/*
 * Shows a brief message bubble over an owner window. It appears near the owner's bottom centre,
 * fades in, stays for a short while, fades out and then closes itself. The static Show method
 * creates and displays the window, so callers never keep a reference to it.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ImageBanUploader.Views;

public partial class ToastWindow : Window
{
    private static readonly Duration FadeInDuration = new Duration(TimeSpan.FromMilliseconds(200));
    private static readonly TimeSpan VisibleDuration = TimeSpan.FromMilliseconds(1600);
    private static readonly Duration FadeOutDuration = new Duration(TimeSpan.FromMilliseconds(400));

    private ToastWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    public static void Show(Window owner, string message)
    {
        var toast = new ToastWindow(message) { Owner = owner };

        // Positioning waits for Loaded because ActualWidth and ActualHeight are only known after
        // layout. The toast is centred horizontally and placed 24 DIPs above the owner's bottom
        // edge.
        toast.Loaded += (_, _) =>
        {
            var ownerTopLeft = GetOwnerTopLeftInDips(owner);
            toast.Left = ownerTopLeft.X + (owner.ActualWidth - toast.ActualWidth) / 2;
            toast.Top = ownerTopLeft.Y + owner.ActualHeight - toast.ActualHeight - 24;

            var fadeIn = new DoubleAnimation(0, 1, FadeInDuration);
            toast.BeginAnimation(OpacityProperty, fadeIn);

            // The timer starts together with the fade-in, so fade-out begins 1.6 s after load and
            // the window closes about 2 s after load.
            var timer = new DispatcherTimer { Interval = VisibleDuration };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                var fadeOut = new DoubleAnimation(1, 0, FadeOutDuration);
                fadeOut.Completed += (_, _) => toast.Close();
                toast.BeginAnimation(OpacityProperty, fadeOut);
            };
            timer.Start();
        };

        toast.Show();
    }

    private static Point GetOwnerTopLeftInDips(Window owner)
    {
        // PointToScreen returns device pixels, while Left and Top are in DIPs. At 150 % scaling, a
        // physical 300 becomes 200 after the transform. Left and Top are used when no composition
        // target is available.
        var physical = owner.PointToScreen(new Point(0, 0));
        var source = PresentationSource.FromVisual(owner);
        if (source?.CompositionTarget != null)
        {
            return source.CompositionTarget.TransformFromDevice.Transform(physical);
        }

        return new Point(owner.Left, owner.Top);
    }
}
