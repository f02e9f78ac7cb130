// Stand-in for the UWP window API (Windows.UI.Core, Windows.UI.Xaml), which does not exist on
// net10.0: one window whose Activated event the host raises through RaiseActivated, as the OS
// would when the app gains or loses focus.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.UI.Core
{
    public enum CoreWindowActivationState
    {
        CodeActivated,
        Deactivated,
        PointerActivated
    }

    public class WindowActivatedEventArgs
    {
        public CoreWindowActivationState WindowActivationState { get; set; }
    }

    public class CoreWindow
    {
        public event Windows.Foundation.TypedEventHandler<CoreWindow, WindowActivatedEventArgs> Activated;

        /// <summary>Raises Activated as the OS would; the stand-in's only addition.</summary>
        public void RaiseActivated(CoreWindowActivationState state)
        {
            Activated?.Invoke(this, new WindowActivatedEventArgs { WindowActivationState = state });
        }
    }
}

namespace Windows.UI.Xaml
{
    public class Window
    {
        public static Window Current { get; } = new Window();
        public Windows.UI.Core.CoreWindow CoreWindow { get; } = new Windows.UI.Core.CoreWindow();
    }
}
